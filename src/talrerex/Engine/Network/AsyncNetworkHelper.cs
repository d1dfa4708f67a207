using System;
using System.Collections.Generic;
#if NETFX_CORE
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.ApplicationModel.DataTransfer;
#elif WINDOWS_PHONE
using System.IO.IsolatedStorage;
#else
#endif
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Net;
using talrerex.Engine.Network;

namespace talrerex.Engine.Network
{
  public class AsyncNetworkHelper
  {
    delegate void VoidDelegate(IAsyncResult ar, AsyncNetworkHelper target, IAsyncNetwork worker);
    private static Dictionary<AsyncNetState, VoidDelegate> _asyncWorkers = new Dictionary<AsyncNetState, VoidDelegate>(){
      {AsyncNetState.CreatingSession, EndCreateSession},
      {AsyncNetState.FindingSession, EndFindingSession},
      {AsyncNetState.JoiningSession, EndJoiningSession},
      {AsyncNetState.JoiningInvited, EndJoiningInvited}
    };

    public Exception Error { get; set; }
    public AsyncNetState CurrentState { get { return _state; } set { _state = value; } }
    public AsyncNetState LastState { get; private set; }
    public bool Busy
    {
      get { return _inprogress != null; }
    }

    private IAsyncResult _inprogress;
    private AsyncNetState _state;
    private IAsyncNetwork _worker;

    public AsyncNetworkHelper(IAsyncNetwork worker)
    {
      _state = AsyncNetState.Idle;
      LastState = AsyncNetState.Idle;
      _worker = worker;
    }

    public void CreateSession(int maxLocal, int maxAll)
    {
      if (_inprogress != null && _state == AsyncNetState.CreatingSession)
        return;
      _inprogress = NetworkSession.BeginCreate(NetworkSessionType.SystemLink, maxLocal, maxAll, null, null);
      _state = AsyncNetState.CreatingSession;
    }
    public void FindSession(int maxLocal)
    {
      if (_inprogress != null && _state == AsyncNetState.FindingSession)
        return;
      _inprogress = NetworkSession.BeginFind(NetworkSessionType.SystemLink, maxLocal, null, null, null);
      _state = AsyncNetState.FindingSession;
    }
    public void JoinSession(AvailableNetworkSession session)
    {
      if (_inprogress != null && _state == AsyncNetState.JoiningSession)
        return;
      _inprogress = NetworkSession.BeginJoin(session, null, null);
      _state = AsyncNetState.JoiningSession;
    }
    public void JoinInvited(int maxLocal, int maxAll)
    {
      if (_inprogress != null && _state == AsyncNetState.JoiningInvited)
        return;
      _inprogress = NetworkSession.BeginJoinInvited(maxLocal, null, null);
      _state = AsyncNetState.JoiningInvited;
    }
    public void Update(List<INetworkStateObserver> observers)
    {
      if (_inprogress != null)
      {
        if (!_inprogress.IsCompleted)
        { 
          return;
        }
        try
        {
          LastState = _state;
          _asyncWorkers[_state].Invoke(_inprogress, this, _worker);
          switch (_state)
          {
            case AsyncNetState.CreatingSession:
              _state = AsyncNetState.InSession;
              break;
            case AsyncNetState.FindingSession:
              _state = AsyncNetState.Listing;
              break;
            case AsyncNetState.JoiningSession:
              _state = AsyncNetState.InSession;
              break;
            case AsyncNetState.JoiningInvited:
              _state = AsyncNetState.InSession;
              break;
            default:
              break;
          }
          for (int i = 0; i < observers.Count; i++)
          {
            observers[i].StateChange(LastState, _state);
          }
        }
        catch (Exception ex)
        {
          _worker.OnError(ex, _state);
          Error = ex;
          for (int i = 0; i < observers.Count; i++)
          {
            observers[i].StateError(_state, ex);
          }
          _state = AsyncNetState.Idle;
        }
        _inprogress = null;
      }
    }
    private static void EndCreateSession(IAsyncResult ar, AsyncNetworkHelper target, IAsyncNetwork worker)
    {
      if (ar != null)
      {
        var session = NetworkSession.EndCreate(ar);
        worker.CreateSessionDone(session);
      }
    }
    private static void EndFindingSession(IAsyncResult ar, AsyncNetworkHelper target, IAsyncNetwork worker)
    {
      if (ar != null)
      {
        var sessions = NetworkSession.EndFind(ar);
        worker.FindSessionDone(sessions);
      }
    }
    private static void EndJoiningSession(IAsyncResult ar, AsyncNetworkHelper target, IAsyncNetwork worker)
    {
      if (ar != null)
      {
        var session = NetworkSession.EndJoin(ar);
        worker.JoinSessionDone(session);
      }
    }
    private static void EndJoiningInvited(IAsyncResult ar, AsyncNetworkHelper target, IAsyncNetwork worker)
    {
      if (ar != null)
      {
        var session = NetworkSession.EndJoinInvited(ar);
        worker.JoinInvitedDone(session);
      }
    }
    public void Clear()
    {
      _state = AsyncNetState.Idle;
      LastState = AsyncNetState.Idle;
      _inprogress = null;
    }
  }
}
