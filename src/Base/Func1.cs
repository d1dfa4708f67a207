namespace Engine.Base
{
    /// <summary>A one-argument callback (the texture-load callback of ResourceManager).</summary>
    public delegate TResult Func1<T, TResult>(T arg);
}
