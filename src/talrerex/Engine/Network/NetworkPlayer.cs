/*
 * Wraps XNA network gamers for game code. PeerNetworkPlayer answers readiness, host, connection
 * and gamertag queries with false or an empty string while no gamer is attached, and its Update
 * runs the overridable UpdateImpl only when one is. LocalNetworkPlayer adds the local gamer and
 * keeps it and Peer on the same object. It sends packets through that gamer and offers empty
 * virtual hooks for incoming messages and receive errors.
 */
namespace talrerex.Engine.Network
{
    using Microsoft.Xna.Framework.Net;
    using Microsoft.Xna.Framework.GamerServices;
    using com.talrerex.HurricaneXOL.Engine;

    public class PeerNetworkPlayer
    {
        private NetworkGamer _peer;

        public NetworkGamer Peer
        {
            get { return _peer; }
            internal set { _peer = value; }
        }

        public bool IsReady
        {
            get
            {
                return (_peer != null) && _peer.IsReady;
            }
        }

        public bool IsHost
        {
            get {
                return (_peer != null) && _peer.IsHost;
            }
        }

        public bool IsConnected
        {
            get
            {
                // Stays true until the gamer has left the session.
                return (_peer != null) && (!_peer.HasLeftSession);
            }
        }

        public string GamerTag
        {
            get 
            {
                if (_peer != null)
                {
                    return _peer.Gamertag;
                }
                else
                {
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// When called through Update, UpdateImpl never runs without a peer, so overrides reached
        /// this way see a non-null Peer.
        /// </summary>
        public void Update()
        {
            if (_peer == null)
            {
                return;
            }
            UpdateImpl();
        }

        protected virtual void UpdateImpl()
        {
        }
    }

    public class LocalNetworkPlayer : PeerNetworkPlayer, INetworkPlayer
    {
        protected LocalNetworkGamer _gamer;

        public LocalNetworkGamer Gamer
        {
            get { return _gamer; }
            internal set
            {
                Initialize( value );
                Peer = value;
            }
        }

        public LocalNetworkPlayer() { }
        public LocalNetworkPlayer( LocalNetworkGamer gamer )
        {
            Initialize( gamer );
        }

        /// <summary>
        /// Sets both the typed local gamer and the base Peer, so the base queries and Send work on
        /// the same gamer.
        /// </summary>
        internal void Initialize( LocalNetworkGamer gamer )
        {
            _gamer = gamer;
            Peer = gamer;
        }

        public virtual void HandleMessage( PacketReader reader, NetworkGamer sender ) { }

        public virtual void OnReceiveError( System.Exception err ) { }

        /// <summary>
        /// Does nothing when no gamer is attached, and this overload sends with
        /// SendDataOptions.None.
        /// </summary>
        public void Send( PacketWriter writer )
        {
            if ( _gamer != null )
            {
                _gamer.SendData( writer, SendDataOptions.None );
            }
        }

        public void Send( PacketWriter writer, SendDataOptions options )
        {
            if ( _gamer != null )
            {
                _gamer.SendData( writer, options );
            }
        }
    }
}
