/*
 * Callbacks that report each change between asynchronous network states, and any error raised
 * while leaving a state.
 */
using System;
using Microsoft.Xna.Framework.Net;

namespace talrerex.Engine.Network
{
    public interface INetworkStateObserver
    {
        void StateChange(AsyncNetState fromState, AsyncNetState toState);

        void StateError(AsyncNetState fromState, Exception error);
    }
}
