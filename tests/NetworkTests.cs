using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Example;
using UnityEngine;
using Xunit;

namespace PeldeBex.Rista.Tests
{
    // The plug-in runs here as the example starts it; the other end is a bare connection of the
    // stand-in game's own on the loopback address.
    public class NetworkTests : GameFixture
    {
        /// <summary>
        /// Server is the id this side's server sends first in its peer info and puts as sender on
        /// its routed calls; World is the long it sends third.
        /// </summary>
        const long Server = 5, World = 77;
        readonly List<StandInConnection> Ends = new List<StandInConnection>();
        TcpListener Listener;

        static string Rpc(string name) => Plugin.Mod.RpcName(name);
        static long Me => ZDOMan.GetSessionID();

        // Steps frames while the bare ends take what arrived, until the condition holds.
        void Until(Func<bool> done)
        {
            // At most 2000 rounds of one frame, one poll of every end and a sleep of at least a
            // millisecond, so a condition that never holds ends in the failed assert below instead
            // of a hang.
            for (int i = 0; i < 2000 && !done(); i++)
            {
                Game.Step();
                foreach (var end in Ends) end.Poll();
                Thread.Sleep(1);
            }
            Assert.True(done());
        }

        StandInConnection End(StandInConnection end)
        {
            Ends.Add(end);
            return end;
        }

        // A bare player with Rista joining the game's world: its version, then its peer info.
        StandInConnection Join(long session, string name, long player, string id)
        {
            // Version before peer info; an add the host takes before the version is dropped, as
            // APlayersLinesCountOnlyOnceItPassedTheHandshake shows.
            var end = End(StandInConnection.Connect(IPAddress.Loopback.ToString(), StandInGame.Port));
            end.Send(Rpc("Version"), "0.1.0");
            end.Send("PeerInfo", session, name, player, id);
            return end;
        }

        // The game joins a bare server of the test's own, which answers with or without Rista.
        StandInConnection Host(bool rista, params object[] version)
        {
            // The listener and the game's start happen once per test; a later Host call accepts
            // the game's next connection on the same port after the test has made it join again.
            if (Listener == null)
            {
                Listener = new TcpListener(IPAddress.Loopback, 0);
                Listener.Start();
                Start("--name", "Bob", "--join", IPAddress.Loopback + ":" + ((IPEndPoint)Listener.LocalEndpoint).Port, "--id", "42");
            }
            var end = End(new StandInConnection(Listener.AcceptTcpClient()));
            // Host(true) sends 0.1.0 then 0; Host(true, 1, key, value) sends 0.1.0, 1, key, value.
            if (rista) end.Send(Rpc("Version"), new object[] { "0.1.0" }.Concat(version.Length > 0 ? version : new object[] { 0 }).ToArray());
            // The last field, false here, is the one OnlyAnAdminsClearGoesForEverybody reads as
            // the admin flag.
            end.Send("PeerInfo", Server, "W", World, 0.0, false);
            return end;
        }

        /// <summary>
        /// Every routed call of that name the end has received so far, in arrival order, each
        /// reduced to the one byte array its package holds.
        /// </summary>
        static List<byte[]> Got(StandInConnection end, string name) =>
            end.Routed.Where(r => r.Name == Rpc(name)).Select(r => new ZPackage(r.Pkg.GetArray()).ReadByteArray()).ToList();
        /// <summary>
        /// A Strokes or Removed array that fails to decode yields null, which makes SelectMany
        /// throw and fails the test; an unreadable refusal counts as Refusal.None instead.
        /// </summary>
        static List<Stroke> Lines(StandInConnection end) =>
            Got(end, "Strokes").SelectMany(d => Wire.TryDecodeStrokes(d, out var m) ? m.Strokes : null).ToList();
        static List<long> Removed(StandInConnection end) =>
            Got(end, "Removed").SelectMany(d => Wire.TryDecodeRemoved(d, out var ids) ? ids : null).ToList();
        static List<Refusal> Refused(StandInConnection end) =>
            Got(end, "Refused").Select(d => Wire.TryDecodeRefused(d, out _, out var r) ? r : Refusal.None).ToList();

        /// <summary>
        /// Sender 0 and target Me: a client's request addressed to the hosting game.
        /// </summary>
        static void Ask(StandInConnection end, string name, byte[] data) => end.SendRouted(0, Me, Rpc(name), data);

        /// <summary>
        /// Opens the large map and drags the left button from x 600 to x 700 at height y with
        /// LeftAlt held.
        /// </summary>
        void Draw(int y) => Do("map large", "key down LeftAlt", "mouse down left 600 " + y, "mouse move 700 " + y, "mouse up left", "key up LeftAlt");

        static string Saved() { RistaControl.FlushNow(); return File.ReadAllText(RistaControl.ServerFile); }

        public override void Dispose()
        {
            foreach (var end in Ends) end.Close();
            Listener?.Stop();
            base.Dispose();
        }

        [Fact]
        public void JoiningAHostWithRistaSharesTheLinesDrawnBefore()
        {
            var server = Host(true);
            string theirs = null;
            server.Rpc.Register<ZPackage>(Rpc("Version"), (r, p) => theirs = p.ReadString());
            server.SendRouted(Server, Me, Rpc("Strokes"), Wire.EncodeSnapshot(new[] { Make.Line(1, 9) })[0]);
            Until(() => ClientState.View.Count == 1 && theirs == "0.1.0");
            Do("map large");
            string screen = Session.Describe();
            Assert.Contains("note: Shared with everyone here.", screen);
            Assert.Contains("large layer: 1 lines", screen);
        }

        [Fact]
        public void ASnapshotReplacesThePlayersCopyOfTheLines()
        {
            var server = Host(true);
            server.SendRouted(Server, Me, Rpc("Strokes"), Wire.EncodeSnapshot(new[] { Make.Line(1, 9), Make.Line(2, 9) })[0]);
            server.SendRouted(Server, Me, Rpc("Strokes"), Wire.EncodeSnapshot(new[] { Make.Line(3, 9) })[0]);
            Until(() => ClientState.View.Get(3) != null);
            Assert.Equal(1, ClientState.View.Count);
        }

        [Fact]
        public void ThePlayerTakesLinesRemovalsAndRefusalsOnlyFromItsServer()
        {
            var server = Host(true);
            server.SendRouted(Server, Me, Rpc("Strokes"), Wire.EncodeSnapshot(new[] { Make.Line(1, 9) })[0]);
            const long other = Server + 1;
            server.SendRouted(other, Me, Rpc("Strokes"), Wire.EncodeSnapshot(new[] { Make.Line(2, 9) })[0]);
            server.SendRouted(other, Me, Rpc("Removed"), Wire.EncodeRemoved(new List<long> { 1 })[0]);
            server.SendRouted(other, Me, Rpc("Refused"), Wire.EncodeRefused(0, Refusal.TooFast));
            var last = new StrokesMessage();
            last.Strokes.Add(Make.Line(3, 9));
            server.SendRouted(Server, Me, Rpc("Strokes"), Wire.EncodeStrokes(last));
            Until(() => ClientState.View.Get(3) != null);
            Assert.Equal(new long[] { 1, 3 }, ClientState.View.Snapshot().Select(s => s.Id).OrderBy(id => id));
            Assert.Null(Player.LastMessage);
        }

        [Fact]
        public void AJoinedPlayersChangesReachTheServerItsFileAndEveryone()
        {
            Start("--name", "Ann", "--host", "0");
            var bob = Join(11, "Bob", 111, "b");
            Ask(bob, "Add", Wire.EncodeAdd(Make.Request()));
            Until(() => Lines(bob).Count == 1 && ClientState.View.Count == 1);
            long id = Lines(bob)[0].Id;
            // Owner 111 is the player id Bob gave in his peer info.
            Assert.Equal(111, Lines(bob)[0].Owner);
            Assert.Contains(" Bob ", Saved());

            Ask(bob, "Erase", Wire.EncodeErase(new List<long> { id }));
            Until(() => Removed(bob).Contains(id) && ClientState.View.Count == 0);
            Ask(bob, "Add", Wire.EncodeAdd(Make.Request()));
            Ask(bob, "Add", Wire.EncodeAdd(Make.Request()));
            Until(() => ClientState.View.Count == 2);
            // One removal so far, from the erase; this Mine clear takes the two new lines,
            // bringing Bob's removals to 3 and the view to 0.
            Ask(bob, "Clear", Wire.EncodeClear(ClearMode.Mine, 0));
            Until(() => Removed(bob).Count == 3 && ClientState.View.Count == 0);
            Assert.DoesNotContain(" Bob ", Saved());

            Draw(300);
            Until(() => Lines(bob).Any(s => s.Owner == ClientState.Me));
        }

        [Fact]
        public void APlayersLinesCountOnlyOnceItPassedTheHandshake()
        {
            Start("--name", "Ann", "--host", "0");
            var bob = End(StandInConnection.Connect(IPAddress.Loopback.ToString(), StandInGame.Port));
            bob.Send("PeerInfo", 11L, "Bob", 111L, "b");
            // Sent after the peer info but before the version, this add is not kept: once the x 5
            // line arrives the view holds 1 line, not 2.
            Ask(bob, "Add", Wire.EncodeAdd(Make.Request()));
            bob.Send(Rpc("Version"), "0.1.0");
            Ask(bob, "Add", Wire.EncodeAdd(Make.Request(x: 5)));
            Until(() => Lines(bob).Any(s => s.Xs[0] == 5));
            Assert.Equal(1, ClientState.View.Count);
        }

        [Fact]
        public void AStrokeThatWontReadIsRefusedWithWhyWhenItsTokenCanBeRead()
        {
            Start("--name", "Ann", "--host", "0");
            var bob = Join(11, "Bob", 111, "b");
            Ask(bob, "Add", Wire.EncodeAdd(Make.Request(201)));
            Ask(bob, "Add", Wire.EncodeAdd(Make.Request(1)));
            // Request(201) is refused as TooManyPoints and Request(1) as Invalid; these three raw
            // bytes get no refusal at all, since no token can be read from them.
            Ask(bob, "Add", new byte[] { 1, 2, 3 });
            Ask(bob, "Add", Wire.EncodeAdd(Make.Request()));
            Until(() => Lines(bob).Count == 1);
            Assert.Equal(new[] { Refusal.TooManyPoints, Refusal.Invalid }, Refused(bob));
        }

        [Fact]
        public void OnlyAnAdminsClearGoesForEverybody()
        {
            Start("--name", "Ann", "--host", "0");
            File.WriteAllText(Path.Combine(Dir, "adminlist.txt"), "42\n");
            Assert.Equal(2, RistaControl.TestAddAs(9, "Ann", 2, Vector3.zero));
            var admins = new Dictionary<StandInConnection, bool>();
            var cid = Join(12, "Cid", 112, "7");
            var bob = Join(11, "Bob", 111, "42");
            foreach (var end in Ends)
                end.Rpc.Register<ZPackage>("PeerInfo", (r, p) => { p.ReadLong(); p.ReadString(); p.ReadLong(); p.ReadDouble(); admins[end] = p.ReadBool(); });
            Until(() => admins.Count == 2 && Lines(cid).Count == 2);
            Assert.False(admins[cid]);
            Assert.True(admins[bob]);

            Ask(cid, "Clear", Wire.EncodeClear(ClearMode.All, 0));
            // Cid's clear of all is refused as NotAdmin and removes nothing; Bob's removes both
            // lines, and both ends hear of both removals.
            Until(() => Refused(cid).Contains(Refusal.NotAdmin));
            Assert.Equal(2, ClientState.View.Count);
            Ask(bob, "Clear", Wire.EncodeClear(ClearMode.All, 0));
            Until(() => Removed(cid).Count == 2 && Removed(bob).Count == 2 && ClientState.View.Count == 0);
        }

        [Fact]
        public void ARefusalGivesThePlayerItsMessage()
        {
            var server = Host(true);
            Until(() => ZNet.World != null);
            Draw(300);
            Until(() => Got(server, "Add").Count == 1);
            Assert.Equal(Me, server.Routed[0].Sender);
            // The token read back from the game's own add is what ties the refusal below to that
            // request.
            Assert.True(Wire.TryPeekAdd(Got(server, "Add")[0], out int token, out _));
            server.SendRouted(Server, Me, Rpc("Refused"), Wire.EncodeRefused(token, Refusal.TooFast));
            Until(() => Player.LastMessage == RefusalText.For(Refusal.TooFast));
        }

        [Fact]
        public void FadeAfterDaysIsTheServersWhileJoined()
        {
            var server = Host(true, 1, "Drawings.FadeAfterDays", "3");
            // While joined, the effective value is the server's 3 and the local one stays 0; once
            // the server is gone, the local 0 is in force again.
            Until(() => Plugin.Cfg.FadeAfterDays.Value == 3);
            Assert.Equal(0, Plugin.Cfg.FadeAfterDays.Local.Value);
            server.Close();
            Until(() => ZNet.instance == null);
            Assert.Equal(0, Plugin.Cfg.FadeAfterDays.Value);
        }

        [Fact]
        public void AServerWithoutRistaKeepsTheLinesOnThisMachine()
        {
            var server = Host(false);
            Until(() => ZNet.World != null);
            Draw(300);
            // This side sent no version call, so the line is kept locally and, when the game
            // leaves, written to the private file in the test folder.
            Assert.Contains("your lines stay on this machine", Session.Describe());
            Assert.Equal(1, ClientState.View.Count);
            server.Close();
            Until(() => ZNet.instance == null);
            Assert.StartsWith(Dir, RistaControl.PrivateFile);
            Assert.True(File.Exists(RistaControl.PrivateFile));

            // Rejoining a server that sends the same peer info loads the line back from that file,
            // and nothing routed reaches the server.
            StandInGame.JoinWorld(IPAddress.Loopback.ToString(), ((IPEndPoint)Listener.LocalEndpoint).Port, "Bob", "42");
            server = Host(false);
            Until(() => ZNet.World != null && ClientState.View.Count == 1);
            Assert.Empty(server.Routed);
        }

        [Fact]
        public void ALeavingPlayerIsForgottenAndGetsEveryLineAgain()
        {
            Start("--name", "Ann", "--host", "0");
            Do("map large");
            var bob = Join(11, "Bob", 111, "b");
            // Eleven adds in a row: ten come back as lines and the eleventh is refused as TooFast.
            for (int i = 0; i < 11; i++) Ask(bob, "Add", Wire.EncodeAdd(Make.Request()));
            Until(() => Lines(bob).Count == 10 && Refused(bob).Contains(Refusal.TooFast));
            Until(() => RistaControl.PanelNote == "Shared with everyone here.");
            bob.Close();
            Until(() => ZNet.instance.GetPeers().Count == 0 && RistaControl.PanelNote == "Saved with this world.");

            // Same ids on a new connection: three adds pass without refusal, and 13 on this end is
            // the ten kept lines sent again plus the three new ones.
            bob = Join(11, "Bob", 111, "b");
            for (int i = 0; i < 3; i++) Ask(bob, "Add", Wire.EncodeAdd(Make.Request()));
            Until(() => Lines(bob).Count == 13);
            Assert.Empty(Refused(bob));
        }

        [Fact]
        public void ADedicatedServerKeepsFadesListsAndClears()
        {
            Start("--world", "Z", "--dedicated", "0");
            Assert.True(Application.isBatchMode && Player.m_localPlayer == null && Minimap.instance == null);
            Do("config Drawings FadeAfterDays 1");
            var bob = Join(11, "Bob", 111, "b");
            Ask(bob, "Add", Wire.EncodeAdd(Make.Request()));
            Until(() => Lines(bob).Count == 1);
            Assert.Contains(" Bob ", Saved());

            Do("console rista list");
            Assert.Contains("Bob (id 111): 1 lines", Out.ToString());

            Do("skip 1800", "wait 11");
            Until(() => Removed(bob).Count == 1);
            Ask(bob, "Add", Wire.EncodeAdd(Make.Request()));
            Until(() => Lines(bob).Count == 2);
            Do("console rista clear all");
            Until(() => Removed(bob).Count == 2);
            Assert.DoesNotContain(" Bob ", Saved());
        }
    }
}
