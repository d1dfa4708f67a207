using com.talrerex.HurricaneXOL.Engine;

namespace Engine.Scene.SpecialEffect
{
    /// <summary>
    /// Both methods bind a remote-call object to the node at the given index of this effect
    /// instance.
    /// </summary>
    public interface ISFXSystemInstanceEx:ISFXSystemInstance
    {
        /// <summary>
        /// Used by the RPC client
        /// </summary>
        void SetRPC(int nodeIndex, SFXNodeInstanceRPC rpc);

        /// <summary>
        /// Used by the RPC server
        /// </summary>
        void SetTransformRPC(int nodeIndex, SFXNodeInstanceRPC rpc);
    }
}
