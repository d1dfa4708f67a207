/*
 * Declares no members, so implementing it only marks a type.
 */
namespace com.talrerex.HurricaneXOL.Engine
{
    public interface ILightActor
    {
    }
}
