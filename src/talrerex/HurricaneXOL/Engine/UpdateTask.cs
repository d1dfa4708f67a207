using System;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace com.talrerex.HurricaneXOL.Engine
{
    using com.talrerex.HurricaneXOL.Base;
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
