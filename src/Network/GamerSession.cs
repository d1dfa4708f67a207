/*
 * Drives system-link session discovery as a state machine that is advanced by calling
 * UpdateInProgressJobs repeatedly with the elapsed time. SetState starts the asynchronous create,
 * find or join for a state. Later updates wait until that operation completes and then finish it
 * with the matching End call and move to the next state. Idle waits for a signed-in gamer and then
 * for PauseIdle to build up before searching. A search that finds sessions joins the first one,
 * and an empty search returns to Idle. Once in a session, each update pumps the session and drains
 * incoming packets.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.GamerServices;

namespace Engine.Network
{
    public class GamerSession
    {
        /// <summary>
        /// Starts as Idle without SetState running, so the Idle update rather than SetState does
        /// the first sign-in check.
        /// </summary>
        State _curState = State.Idle;

        /// <summary>
        /// Compared with the sum of deltaTime values: at 16 per update, a search starts after 125
        /// updates.
        /// </summary>
        public static int PauseIdle = 2000;
        /// <summary>
        /// -1 means the count has not started because no gamer is signed in.
        /// </summary>
        int _idleTimer = -1;

        /// <summary>
        /// Pending asynchronous operation; null for states that have none.
        /// </summary>
        IAsyncResult _inprogress;

        NetworkSession _session;
        AvailableNetworkSessionCollection _availableSessions;
        AvailableNetworkSession _targetSession;

        PacketReader _reader = new PacketReader( 1024 );
        PacketWriter _writer = new PacketWriter();

        enum State
        {       
            CreatingSession,        // start creating a session
            FindingSession,         // performing async network session find
            JoiningSession,         // performing async network session joiner
            InSession,              // waiting in a session for a while
            InGame,                 // really start
            Idle
        }

        public bool EnsureSignedIn()
        {
            // When no gamer is signed in, this opens the sign-in guide and returns false, so
            // callers retry on a later update.
            if ( Gamer.SignedInGamers.Count < 1 )
            {
                // Show live sign in screen
                Guide.ShowSignIn( 1, false );

                return false;
            }

            return true;
        }

        void SetState( State targetState )
        {
            // Re-entering the current state starts nothing, so an operation already running is not
            // restarted.
            if ( _curState == targetState )
                return;

            _curState = targetState;

            // Cleared before the switch so that InSession and Idle are not held back by the result
            // of the previous state.
            _inprogress = null;

            switch ( _curState )
            {
                case State.CreatingSession:
                    {
                        // Up to 4 local gamers and 8 gamers in total.
                        _inprogress = NetworkSession.BeginCreate( NetworkSessionType.SystemLink, 4, 8, null, null );
                    }
                    break;

                case State.FindingSession:
                    {
                        _inprogress = NetworkSession.BeginFind( NetworkSessionType.SystemLink, 4, null, null, null );
                    }
                    break;

                case State.JoiningSession:
                    {
                        _inprogress = NetworkSession.BeginJoin( _targetSession, null, null );
                    }
                    break;

                case State.Idle:
                    {
                        // Starts the pause only if a gamer is signed in; otherwise the Idle update
                        // keeps checking.
                        _idleTimer = EnsureSignedIn() ? 0 : -1;
                    }
                    break;
            }
        }

        public void UpdateInProgressJobs( int deltaTime )
        {
            // Nothing advances while a pending async operation has not completed.
            if ( _inprogress != null && !_inprogress.IsCompleted )
                return;

            switch ( _curState )
            {
                case State.CreatingSession:
                    {
                        _session = NetworkSession.EndCreate( _inprogress );

                        _session.AllowHostMigration = true;
                        _session.AllowJoinInProgress = false;

                        HookSessionEvents();

                        // now wait
                        SetState( State.InSession );
                    }
                    break;

                case State.FindingSession:
                    {
                        _availableSessions = NetworkSession.EndFind( _inprogress );

                        if ( _availableSessions.Count > 0 )
                        {
                            // Always joins the first session returned by the search.
                            _targetSession = _availableSessions[0];
                            SetState( State.JoiningSession );
                        }
                        else
                        {
                            // Back to Idle: a new search starts after the pause.
                            SetState( State.Idle );
                        }
                    }
                    break;

                case State.JoiningSession:
                    {
                        _session = NetworkSession.EndJoin( _inprogress );

                        HookSessionEvents();

                        SetState( State.InSession );
                    }
                    break;

                case State.InSession:
                    {
                        UpdateInSession( deltaTime );
                    }
                    break;

                case State.Idle:
                    {
                        // EnsureSignedIn runs on every update while the timer is negative, so the
                        // sign-in guide is requested again each time.
                        if ( _idleTimer < 0 && EnsureSignedIn() )
                            _idleTimer = 0;

                        if ( _idleTimer < 0 )
                            return;

                        _idleTimer += deltaTime;

                        if ( _idleTimer >= PauseIdle )
                        {
                            SetState( State.FindingSession );
                        }
                    }
                    break;
            }
        }

        void UpdateInSession( int deltaTime )
        {
            // Must run every update so the session sends and receives and raises its events.
            _session.Update();

            // Expects at least one local gamer in the session.
            LocalNetworkGamer gamer = (LocalNetworkGamer)_session.LocalGamers[0];

            while ( gamer.IsDataAvailable )
            {
                NetworkGamer sender;

                gamer.ReceiveData( _reader, out sender );

                // Only packets from remote gamers are read, as one string each.
                if ( !sender.IsLocal )
                {
                    string first = _reader.ReadString();
                }
            }
        }

        void SendInformation()
        {
            if ( _curState == State.InSession )
            {
                LocalNetworkGamer gamer = (LocalNetworkGamer)_session.LocalGamers[0];

                _writer.Write( "This is server" );

                // SendData with no recipient sends to every gamer in the session.
                gamer.SendData( _writer, SendDataOptions.Chat );
            }
        }

        /// <summary>
        /// Runs once for each new session object, after create or join.
        /// </summary>
        void HookSessionEvents()
        {
            _session.GamerJoined += GamerJoinedEventHandler;
            _session.GamerLeft += GamerLeftEventHandler;
            _session.HostChanged += HostChangedEventHandler;
        }

        void GamerJoinedEventHandler( object sender, GamerJoinedEventArgs e )
        {
            System.Diagnostics.Trace.WriteLine( e.Gamer.Gamertag + " joined the current session" );
        }

        void GamerLeftEventHandler( object sender, GamerLeftEventArgs e )
        {
            System.Diagnostics.Trace.WriteLine( e.Gamer.Gamertag + " left the current session" );
        }

        void HostChangedEventHandler( object sender, HostChangedEventArgs e )
        {
        }
    }
}
