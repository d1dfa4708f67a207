using System;
using Microsoft.Xna.Framework.Net;

namespace talrerex.Engine.Network
{
    /// <summary>
    /// Network callback for tha BaseNetworkThread component
    /// </summary>
    public interface IAsyncNetwork
    {
        /// <summary>
        /// Used by the background thread to signal error
        /// </summary>
        void OnError(Exception err, AsyncNetState job);

        /// <summary>
        /// Used by the background thread to signal creation of session succeed
        /// </summary>
        void CreateSessionDone(NetworkSession session);

        /// <summary>
        /// Used by the background thread to signal joining a session succeed
        /// </summary>
        void JoinSessionDone(NetworkSession session);

        /// <summary>
        /// Used by the background thread to sign joining invited session succeed
        /// </summary>
        void JoinInvitedDone(NetworkSession session);

        /// <summary>
        /// Used by the background thread to listing session done
        /// </summary>
        void FindSessionDone(AvailableNetworkSessionCollection sessions);

        /// <summary>
        /// State of the background thread
        /// </summary>
        Boolean IsBusy { get; }
        
    } //end IAsyncNetwork
}
