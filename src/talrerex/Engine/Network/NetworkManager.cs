/*
 * Manages one XNA system-link session for a set of local players of type T and the remote peers
 * seen in that session. Callers start a create, find or join through the async helper, which is
 * built with this instance. The create, join and find "Done" methods then store the resulting
 * session or session list and hook the session's events. Update must run every frame: it advances
 * the helper, pumps the session and drains incoming packets for each connected local player.
 * Session join and leave events keep the local and remote player lists in step and are passed on
 * to this class's own subscribers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.GamerServices;
using NetworkState = Microsoft.Xna.Framework.Net.NetworkSessionState;

using Engine.Base;


namespace talrerex.Engine.Network {
    public class NetworkManager<T> : IAsyncNetwork
        where T : LocalNetworkPlayer, new()
    {
        public event EventHandler<GameEndedEventArgs> GameEnded;
        public event EventHandler<GamerJoinedEventArgs> GamerJoined;
        public event EventHandler<GamerLeftEventArgs> GamerLeft;
        public event EventHandler<GameStartedEventArgs> GameStarted;
        public event EventHandler<HostChangedEventArgs> HostChanged;
        public event EventHandler<NetworkSessionEndedEventArgs> SessionEnded;

        public Exception Error { get; set; }
        /// <summary>
        /// True both before any search has stored a result (null) and when a search found nothing;
        /// FindSession and Reset set the list back to null.
        /// </summary>
        public bool NoSession { get { return (_activeSessions == null) || (_activeSessions.Count == 0); } }
        public NetworkSession NetworkSession { get { return _networkSession; } }
        /// <summary>
        /// The create, find and join entry points compare against this state to ignore a repeat
        /// request while the same operation is still running.
        /// </summary>
        public AsyncNetState State { get { return _asyncHelper.CurrentState; } set { _asyncHelper.CurrentState = value; } }
        public AsyncNetState LastState { get { return _asyncHelper.LastState; } }
        public AvailableNetworkSessionCollection ActiveSessions { get { return _activeSessions; } }
        public List<T> LocalPlayers { get { return _localPlayers; } }
        public List<PeerNetworkPlayer> RemotePlayers { get { return _remotePlayers; } }

        public void AddObserver(INetworkStateObserver observer) {
            // Adding an observer that is already present does nothing, so Update passes each
            // observer to the helper only once.
            if (!_observers.Contains(observer)) {
                _observers.Add(observer);
            }
        }

        public void RemoveObserver(INetworkStateObserver observer) {
            _observers.Remove(observer);
        }

        public void Reset() {
            // Unlike Abort, this also forgets the found session list, so NoSession becomes true.
            _activeSessions = null;
            _remotePlayers.Clear();
            _localPlayers.Clear();
            if (_networkSession != null) {
                _networkSession.Dispose();
            }
            _networkSession = null;
            _asyncHelper.Clear();
        }

        public static void ShowSignIn() {
            // The sign-in guide opens only when no gamer is signed in, with one pane and offline
            // profiles allowed.
            if (Gamer.SignedInGamers.Count < 1) {
                Guide.ShowSignIn(1, false);
            }
        }

        public static NetworkSession CreateSession(int maxLocal, int maxAll)  {
            var session = NetworkSession.Create(NetworkSessionType.SystemLink, maxLocal, maxAll);
            // Host migration lets another peer take over if the host leaves, and join-in-progress
            // admits gamers after the game has started.
            session.AllowHostMigration = true;
            session.AllowJoinInProgress = true;
            return session;
        }

        

        public void Fush() {
            
        }

        public bool IsLocalhost(out int id) {
            // Gives the position in the local player list of the first local player that is host,
            // or -1 and false; for local players [guest, host] the result is id 1.
            id = -1;
            for (var i = 0; i < _localPlayers.Count; i++) {
                var local = _localPlayers[i];
                if (local.IsHost) {
                    id = i;
                    return true;
                }
            }
            return false;
        }

        public bool IsLocal(int id) {
            for (var i = 0; i < _localPlayers.Count; i++) {
                var local = _localPlayers[i];
                // Compares the gamer Id, not the list position.
                if (local.Gamer.Id == id) {
                    return true;
                }
            }
            return false;
        }

        public void CreateSessionAsHost() {
            if (State == AsyncNetState.CreatingSession) {
                return;
            }
           
            // Any current session is disposed before a new one is requested, so at most one
            // session is held.
            if (_networkSession != null) {
                _networkSession.Dispose();
                _networkSession = null;
            }
            // Requests room for 4 local gamers and 8 in total.
            _asyncHelper.CreateSession(4, 8);
        }

        public void FindSession(int max) {
            if (State == AsyncNetState.FindingSession) {
                return;
            }
            if (_networkSession != null) {
                _networkSession.Dispose();
                _networkSession = null;
            }
            // Old results are cleared so NoSession stays true until FindSessionDone stores the new
            // list.
            _activeSessions = null;
            _asyncHelper.FindSession(max);
        }

        void JoinSessionImpl(AvailableNetworkSession availableNetworkSession) {
            _asyncHelper.JoinSession(availableNetworkSession);
        }

        public void JoinSession() {
            if (State == AsyncNetState.JoiningSession) {
                return;
            }
            if (NoSession) {
                return;
            }
            // Always joins the first session found by the last search.
            JoinSessionImpl(ActiveSessions[0]);
        }

        public void JoinSession(int index) {
            if (State == AsyncNetState.JoiningSession) {
                return;
            }
            if (NoSession) {
                return;
            }
            JoinSessionImpl(ActiveSessions[index]);
        }



        public NetworkManager() {
            _asyncHelper = new AsyncNetworkHelper(this);
            _observers = new List<INetworkStateObserver>();
            Init();

        }

        public void Init() {
            // Each call replaces the lists, so references obtained earlier from LocalPlayers or
            // RemotePlayers keep pointing at the old lists.
            _reader = new PacketReader();
            _localPlayers = new List<T>();
            _remotePlayers = new List<PeerNetworkPlayer>();
        }

        public void Update() {
            // The helper advances even with no session, so a pending create, find or join can
            // complete and hand over its session.
            _asyncHelper.Update(_observers);
            if (_networkSession == null) {
                return;
            }
            // The session update comes first because it pumps the network, so IsDataAvailable
            // below reflects packets that arrived since the last frame.
            _networkSession.Update();

            NetworkGamer sender;          
            var time = new Stopwatch();
            time.Start();
            for (var i = 0; i < _localPlayers.Count; i++) {
                // A disconnected player gets neither packet handling nor its own Update.
                if (!_localPlayers[i].IsConnected)
                    continue;
                // Drains every queued packet into the single shared reader. A failing receive or
                // handler is logged and reported to that player, and the loop then carries on with
                // the next packet.
                while (_localPlayers[i].Gamer.IsDataAvailable) {
                    try {
                        _localPlayers[i].Gamer.ReceiveData(_reader, out sender);
                        _localPlayers[i].HandleMessage(_reader, sender);
                    } catch (Exception exp) {
                        Log.Instance.Warn("Error in update {0}", exp.Message);
                        _localPlayers[i].OnReceiveError(exp);
                    }
                }
                _localPlayers[i].Update();
            }
            time.Stop();
            var cost = time.ElapsedMilliseconds;
            // Only the packet loop is timed; any pass over 3 ms is logged.
            if (cost > 3) {
                Log.Instance.Info("network update is slow {0}", cost);
            }
                
        }

        public int LocalIndex {
            get {
                // Gives the position of the first local gamer within the session's AllGamers, not
                // within LocalPlayers.
                for (var i = 0; i < _networkSession.AllGamers.Count; i++) {
                    if (_networkSession.AllGamers[i].IsLocal)
                        return i;
                }
                return -1;
            }
        }

        /// <summary>
        /// Matches the gamer id; TogglePlayerReadyByIdx selects by list index. Only the first
        /// match changes.
        /// </summary>
        public void TogglePlayerReady(int id, bool ready) {
            for (var i = 0; i < _localPlayers.Count; i++) {
                var local = _localPlayers[i];
                if (local.Gamer.Id == id) {
                    _localPlayers[i].Gamer.IsReady = ready;
                    break;
                }
            }
        }

        public void TogglePlayerReadyByIdx(int idx, bool ready) {
            // idx is a position in the local player list; an idx outside the list throws
            // ArgumentOutOfRangeException.
            var player = _localPlayers[idx];
            player.Gamer.IsReady = ready;
        }

        public bool GetPlayerReadyByIdx(int idx) {
            var player = _localPlayers[idx];
            return player.Gamer.IsReady;
        }

        /// <summary>
        /// Unlike Reset, this keeps the found session list.
        /// </summary>
        public void Abort() {
            if (_networkSession != null) {
                _networkSession.Dispose();
                _networkSession = null;
            }
            _localPlayers.Clear();
            _remotePlayers.Clear();
            _asyncHelper.Clear();
        }

        #region "Event Hook"

        void HookSessionEvents() {
            // Hook session events.
            _networkSession.GamerJoined += GamerJoinedEventHandler;
            _networkSession.GamerLeft += GamerLeftEventHandler;
            _networkSession.HostChanged += HostChangedEventHandler;
            _networkSession.GameStarted += NetworkSession_GameStarted;
            _networkSession.GameEnded += NetworkSession_GameEnded;
            _networkSession.SessionEnded += NetworkSession_SessionEnded;
        }

        void NetworkSession_SessionEnded(object sender, NetworkSessionEndedEventArgs e) {
            // Each forwarder raises its event only when someone has subscribed.
            if (SessionEnded != null) {
                SessionEnded(sender, e);
            }
        }

        void NetworkSession_GameEnded(object sender, GameEndedEventArgs e) {
            if (GameEnded != null) {
                GameEnded(sender, e);
            }
        }

        

        void NetworkSession_GameStarted(object sender, GameStartedEventArgs e) {
            if (GameStarted != null) {
                GameStarted(sender, e);
            }
        }

        void GamerJoinedEventHandler(object sender, GamerJoinedEventArgs e) {
            // find remote user for lists (this handles any session type - system link or player match)
            var found = false;
            // Local gamers are matched by reference, so a player already added, such as the host
            // added in CreateSessionDone, is not added twice if the session reports it as joining.
            if (e.Gamer.IsLocal) {
                for (var i = 0; i < _localPlayers.Count; i++) {
                    var local = _localPlayers[i];
                    if (local.Gamer == e.Gamer) {
                        found = true;
                        break;
                    }
                }
                if (!found) {
                    // Players created here get their gamer through the initializer, whereas
                    // CreateSessionDone calls Initialize.
                    _localPlayers.Add(new T {Gamer = e.Gamer as LocalNetworkGamer});
                }
            } else {
                for (var i = 0; i < _remotePlayers.Count; i++) {                   
                    if (_remotePlayers[i].Peer == e.Gamer) {
                        found = true;
                        break;
                    }                    
                }
                if (!found) {
                    // Remote peers are matched by reference to the gamer as well, so a repeated
                    // join event adds no second entry.
                    _remotePlayers.Add(new PeerNetworkPlayer {Peer = e.Gamer});
                }
            }
            // call our delegate to clients
            if (GamerJoined != null) {
                GamerJoined(sender, e);
            }
        }

        /// <summary>
        /// Subscribers are told about the leave, then the gamer leaves the local or remote list.
        /// </summary>
        void GamerLeftEventHandler(object sender, GamerLeftEventArgs e) {
            // call handlers
            if (GamerLeft != null) {
                GamerLeft(sender, e);
            }
            // Removal happens after subscribers run, so handlers can still find the leaving player
            // in the lists; the same gamer is removed from whichever list holds it.
            _localPlayers.RemoveAll(local => local.Gamer == e.Gamer);
            _remotePlayers.RemoveAll(remote => remote.Peer == e.Gamer);
        }

        void HostChangedEventHandler(object sender, HostChangedEventArgs e) {
            if (HostChanged != null) {
                HostChanged(sender, e);
            }
        }

        #endregion

        #region "IAsyncNetwork"

        public void OnError(Exception err, AsyncNetState job) {
            // Logs the failed job with the message and stack trace and keeps the exception in
            // Error; the state is not changed here.
            Log.Instance.Error(string.Format("Network ({0}), msg : {1} \r\n{2}", job, err.Message, err.StackTrace));
            Error = err;
        }

        public void CreateSessionDone(NetworkSession session) {
            _networkSession = session;
            var local = new T();
            // The creating gamer is taken as the first entry of the new session and becomes the
            // first local player.
            local.Initialize(_networkSession.AllGamers[0] as LocalNetworkGamer);
            _localPlayers.Add(local);

            HookSessionEvents();
        }

        public void JoinSessionDone(NetworkSession session) {
            _networkSession = session;
            // The joining side adds no local player here; local players come in through
            // GamerJoinedEventHandler.
            HookSessionEvents();
        }

        public void JoinInvitedDone(NetworkSession session) {
        }

        public void FindSessionDone(AvailableNetworkSessionCollection sessions) {
            // JoinSession picks its target from this stored list.
            _activeSessions = sessions;
        }

        /// <summary>
        /// Reports the helper's busy flag, which is separate from State.
        /// </summary>
        public bool IsBusy { get { return _asyncHelper.Busy; } }

        #endregion

        #region "Variables"

        NetworkSession _networkSession;
        PacketReader _reader;
        List<T> _localPlayers;
        List<PeerNetworkPlayer> _remotePlayers;
        AsyncNetworkHelper _asyncHelper;
        AvailableNetworkSessionCollection _activeSessions;
        List<INetworkStateObserver> _observers;

        #endregion
    }
}
