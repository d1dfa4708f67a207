/*
 * Runs a network manager over system link inside one process, with two managers as host and guest
 * that pump Update between calls the way a game loop would. The tests check the order of joined
 * and left events, readiness, packet delivery, the async state machine and what happens when
 * nobody is signed in. Every manager made through Manager, and every session opened directly, adds
 * its Abort or Dispose to _close, and Dispose runs them all. The constructor signs every gamer
 * out, so a test that needs a gamer calls ShowSignIn itself. The last test drives a GamerSession's
 * own job loop against a host manager.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Engine.Network;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Net;
using talrerex.Engine.Network;
using Xunit;

namespace Engine.Tests
{
    /// <summary>
    /// System link inside this process: every session a test opens is closed in Dispose, since open
    /// sessions live as long as the process.
    /// </summary>
    public class NetworkTests : IDisposable
    {
        /// <summary>
        /// A local player that keeps the first string of each packet and counts receive errors, so
        /// a test can see what arrived and what failed.
        /// </summary>
        public class Player : LocalNetworkPlayer
        {
            public readonly List<string> Received = new List<string>();
            public int Errors;

            public override void HandleMessage(PacketReader reader, NetworkGamer sender)
            {
                // Each packet is read as exactly one string; the test that sends an empty packet
                // expects it to show up as one error and not as an entry here.
                Received.Add(reader.ReadString());
            }

            public override void OnReceiveError(Exception err)
            {
                Errors++;
            }
        }

        /// <summary>
        /// Flattens transitions into "from&gt;to" and failures into "from!ExceptionName" strings,
        /// so a whole sequence is checked with one Assert.Equal.
        /// </summary>
        class Observer : INetworkStateObserver
        {
            public readonly List<string> Seen = new List<string>();

            public void StateChange(AsyncNetState fromState, AsyncNetState toState)
            {
                Seen.Add(fromState + ">" + toState);
            }

            public void StateError(AsyncNetState fromState, Exception error)
            {
                Seen.Add(fromState + "!" + error.GetType().Name);
            }
        }

        /// <summary>
        /// Cleanup actions, run in the order they were added; a session left open would outlive the
        /// test.
        /// </summary>
        readonly List<Action> _close = new List<Action>();

        public NetworkTests()
        {
            // Without this, a sign-in left over from an earlier test would let
            // HostingWithNobodySignedInFailsUntilShowSignIn host on its first try.
            SignedInGamer.SignOutAll();
        }

        public void Dispose()
        {
            _close.ForEach(close => close());
        }

        NetworkManager<Player> Manager(Observer observer = null)
        {
            NetworkManager<Player> manager = new NetworkManager<Player>();
            if (observer != null)
            {
                manager.AddObserver(observer);
            }
            // Registered before the manager is returned, so the session is ended even when an
            // assertion fails partway through.
            _close.Add(manager.Abort);
            return manager;
        }

        static PacketWriter Packet(params string[] texts)
        {
            PacketWriter writer = new PacketWriter();
            // Each text becomes its own string in the packet, in order; Packet() with no texts
            // yields an empty packet.
            Array.ForEach(texts, writer.Write);
            return writer;
        }

        /// <summary>The host creates a session and the guest finds and joins it, each pumping Update as a game does.</summary>
        static void HostAndJoin(NetworkManager<Player> host, NetworkManager<Player> guest)
        {
            // Order matters: host.Update finishes creating the session before the guest searches,
            // and each guest Update finishes one step (find, then join) before the next starts.
            host.CreateSessionAsHost();
            host.Update();
            guest.FindSession(4);
            guest.Update();
            guest.JoinSession();
            guest.Update();
        }

        [Fact]
        public void TwoManagersHostJoinTalkAndLeave()
        {
            NetworkManager<Player>.ShowSignIn();
            NetworkManager<Player> host = Manager(), guest = Manager();
            List<string> events = new List<string>();
            host.GamerJoined += (s, e) => events.Add("host: joined " + e.Gamer.Id);
            host.GamerLeft += (s, e) => events.Add("host: left " + e.Gamer.Id);
            guest.GamerJoined += (s, e) => events.Add("guest: joined " + e.Gamer.Id);

            HostAndJoin(host, guest);
            // The host learns of the guest only on this Update, which is why "host: joined 1" is
            // the last event.
            host.Update();
            // Id 0 is the host's gamer and id 1 the guest's; the guest sees the host first and
            // then itself.
            Assert.Equal(new[] { "host: joined 0", "guest: joined 0", "guest: joined 1", "host: joined 1" }, events);
            Assert.True(guest.RemotePlayers[0].IsHost);
            Assert.Equal(1, Assert.Single(host.RemotePlayers).Peer.Id);
            Assert.Single(guest.LocalPlayers);

            // Readiness is addressed by gamer id; id 1 is the guest's own gamer, and the host sees
            // the change without another Update.
            guest.TogglePlayerReady(1, true);
            Assert.True(host.RemotePlayers[0].IsReady);
            // Id 0 is the host's gamer, not the guest's local player at index 0.
            guest.TogglePlayerReady(0, false);
            Assert.True(host.RemotePlayers[0].IsReady);
            // An empty packet, which the guest fails to read as a string and counts as one error.
            host.LocalPlayers[0].Send(new PacketWriter());
            host.LocalPlayers[0].Send(Packet("to guest"));
            guest.LocalPlayers[0].Send(Packet("to host"));
            host.Update();
            guest.Update();
            Assert.Equal(new[] { "to guest" }, guest.LocalPlayers[0].Received);
            Assert.Equal(1, guest.LocalPlayers[0].Errors);
            Assert.Equal(new[] { "to host" }, host.LocalPlayers[0].Received);

            // The host notices the departure only on its next Update, which raises GamerLeft and
            // removes the remote player.
            guest.Abort();
            host.Update();
            Assert.Equal("host: left 1", events[events.Count - 1]);
            Assert.Empty(host.RemotePlayers);
        }

        [Fact]
        public void APeerIsToldWhenTheHostEndsTheSession()
        {
            NetworkManager<Player>.ShowSignIn();
            NetworkManager<Player> host = Manager(), guest = Manager();
            int ended = 0;
            guest.SessionEnded += (s, e) => ended++;
            HostAndJoin(host, guest);

            host.Abort();
            guest.Update();
            // A second Update must not raise SessionEnded again; the count stays at 1.
            guest.Update();
            Assert.Equal(1, ended);
        }

        [Fact]
        public void AsyncStatesGoFromFindToListingToJoinedAndResetClearsThem()
        {
            NetworkManager<Player>.ShowSignIn();
            // The session is created by the static call, so no host manager exists; its Dispose is
            // queued by hand.
            NetworkSession hosted = NetworkManager<Player>.CreateSession(4, 8);
            _close.Add(hosted.Dispose);
            Observer observer = new Observer();
            NetworkManager<Player> guest = Manager(observer);

            guest.FindSession(4);
            Assert.Equal(AsyncNetState.FindingSession, guest.State);
            Assert.True(guest.IsBusy);
            // This Update finishes the find and moves to Listing; NoSession turning false means
            // something was listed.
            guest.Update();
            Assert.False(guest.NoSession);
            guest.JoinSession(0);
            guest.Update();
            // Queued before Reset, while NetworkSession still refers to the joined session.
            _close.Add(guest.NetworkSession.Dispose);
            // Only transitions finished inside Update are reported; starting a find or a join is
            // not seen by the observer.
            Assert.Equal(new[] { "FindingSession>Listing", "JoiningSession>InSession" }, observer.Seen);
            // LastState holds the state the most recent transition left.
            Assert.Equal(AsyncNetState.JoiningSession, guest.LastState);
            Assert.Single(guest.LocalPlayers);

            // Reset returns to Idle and clears the listed sessions and both player lists.
            guest.Reset();
            Assert.Equal(AsyncNetState.Idle, guest.State);
            Assert.True(guest.NoSession);
            Assert.Empty(guest.LocalPlayers);
            Assert.Empty(guest.RemotePlayers);
        }

        [Fact]
        public void AFindWithNoSessionListsNothingAndJoinDoesNothing()
        {
            NetworkManager<Player>.ShowSignIn();
            NetworkManager<Player> guest = Manager();

            guest.FindSession(4);
            guest.Update();
            // With nothing listed, the join is ignored: the state stays Listing and the manager is
            // not busy.
            guest.JoinSession();

            Assert.True(guest.NoSession);
            Assert.Equal(AsyncNetState.Listing, guest.State);
            Assert.False(guest.IsBusy);
        }

        [Fact]
        public void HostingWithNobodySignedInFailsUntilShowSignIn()
        {
            Observer observer = new Observer();
            NetworkManager<Player> host = Manager(observer);

            host.CreateSessionAsHost();
            // The failure surfaces on Update: the observer gets the error from CreatingSession,
            // Error keeps the exception, and the manager goes back to Idle with no session.
            host.Update();
            Assert.Equal(new[] { "CreatingSession!InvalidOperationException" }, observer.Seen);
            Assert.IsType<InvalidOperationException>(host.Error);
            Assert.Equal(AsyncNetState.Idle, host.State);
            Assert.Null(host.NetworkSession);

            // After a sign-in the same manager hosts at once; the earlier failure needs no reset.
            NetworkManager<Player>.ShowSignIn();
            host.CreateSessionAsHost();
            host.Update();
            Assert.Equal(AsyncNetState.InSession, host.State);
            Assert.Single(host.LocalPlayers);
        }

        [Fact]
        public void GamerSessionSignsInWaitsFindsAgainJoinsAndReadsPackets()
        {
            GamerSession gamerSession = new GamerSession();
            int pause = GamerSession.PauseIdle;
            // Each call with PauseIdle moves the session's job loop one step; this first step
            // signs a gamer in.
            gamerSession.UpdateInProgressJobs(pause);
            Assert.Single(Gamer.SignedInGamers);
            for (int i = 0; i < 2; i++)
            {
                // Signed in and the pause over, then a search that finds nothing and goes back to Idle.
                gamerSession.UpdateInProgressJobs(pause);
            }
            // The host is created only after the first search came back empty, so the next search
            // has something to join.
            NetworkManager<Player> host = Manager();
            host.CreateSessionAsHost();
            host.Update();
            Assert.Empty(host.RemotePlayers);

            for (int i = 0; i < 3; i++)
            {
                // The pause, the search, the join.
                gamerSession.UpdateInProgressJobs(pause);
            }
            // The guest's join reaches the host's player list only on the host's Update.
            host.Update();
            Assert.Single(host.RemotePlayers);

            host.LocalPlayers[0].Send(Packet("This is server"));
            // The joined session is held in the private _session field and is read by reflection
            // to reach its local gamer.
            NetworkSession joined = (NetworkSession)typeof(GamerSession).GetField("_session", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(gamerSession);
            Assert.True(joined.LocalGamers[0].IsDataAvailable);
            gamerSession.UpdateInProgressJobs(pause);
            // The next job step reads the waiting packet, so no data remains.
            Assert.False(joined.LocalGamers[0].IsDataAvailable);
        }
    }
}
