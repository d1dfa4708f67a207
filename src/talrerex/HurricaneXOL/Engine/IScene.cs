/*
 * Memberless interface; IActor.SetIScene hands it to an actor.
 */
namespace com.talrerex.HurricaneXOL.Engine
{
    public interface IScene
    {
    }
}
