namespace com.talrerex.HurricaneXOL.Engine
{
    public class UpdateTask
    {
        public delegate void Execute(float deltaTime, ViewState viewState);
        public Execute excute;

        /// <summary>Runs the task's delegate; a task without one does nothing.</summary>
        public void DoExecute(float deltaTime, ViewState viewState)
        {
            if (excute != null)
            {
                excute(deltaTime, viewState);
            }
        }
    }
}
