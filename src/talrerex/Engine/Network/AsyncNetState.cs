using Microsoft.Xna.Framework.Net;

namespace talrerex.Engine.Network
{
    /// <summary>
    /// Status of the asynchronous network activity
    /// </summary>
    public enum AsyncNetState
    {
      /// <summary>
      /// Each busy state names one background job; Idle means no job is running.
      /// </summary>
      CreatingSession,
      FindingSession,
      Listing,
      JoiningSession,
      JoiningInvited,
      InSession,
      Idle
    }

    
}
