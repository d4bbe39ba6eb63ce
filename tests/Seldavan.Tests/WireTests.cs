/*
 * Tests the loopback match server and its newline-framed JSON protocol. Each WireTests instance
 * starts a server on a system-chosen port and disposes it after the test, so clients connect to
 * server.Port. BootstrapTests start the server as a Unity component configured through the
 * SELDAVAN_PORT environment variable and check the exit code that Shutdown returns.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Seldavan;
using UnityEngine;
using Xunit;

namespace Seldavan.Tests
{
    public sealed class WireTests : IDisposable
    {
        readonly MatchWireServer server = new MatchWireServer();
        /// <summary>
        /// Port 0 lets the system choose a free port, read back through server.Port.
        /// </summary>
        public WireTests() => server.Start(IPAddress.Loopback, 0);
        public void Dispose() => server.Dispose();
        MatchWireClient Client() => new MatchWireClient("127.0.0.1", server.Port);
        /// <summary>
        /// A new command object on every read.
        /// </summary>
        static MatchCommand Shot => new MatchCommand { Kind = MatchCommandKind.Shoot, Direction = Vector2.right, Power = 0.3f };

        [Fact]
        public void TwoSeatsPlayAShotToItsTurnResolvedAndResume()
        {
            using var host = Client(); using var guest = Client(); using var third = Client();
            // The creator gets seat 0 and the join code puts the guest in seat 1 of the same
            // match; a third join is refused as full.
            var created = host.CreateMatch();
            Assert.Equal(("ok", 0), (created.status, created.seat));
            Assert.Equal(1, server.MatchCount);
            var joined = guest.JoinMatch(created.joinCode);
            Assert.Equal(("ok", 1, created.matchId), (joined.status, joined.seat, joined.matchId));
            Assert.Equal("full", third.JoinMatch(created.joinCode).status);

            // Seat 1 may not shoot first. Resending command number 1 is rejected as Duplicate, and
            // a further shot during the first is out of phase.
            Assert.Equal(MatchCommandResult.InvalidPhase, guest.Submit(Shot).commandResult);
            var accepted = host.Submit(Shot);
            Assert.Equal(("ok", MatchCommandResult.Accepted), (accepted.status, accepted.commandResult));
            var duplicate = host.Send(new MatchWireRequest { type = "command", matchId = host.MatchId, token = host.Token, commandNumber = 1, command = Shot });
            Assert.Equal(("rejected", MatchCommandResult.Duplicate), (duplicate.status, duplicate.commandResult));
            Assert.Equal(MatchCommandResult.InvalidPhase, host.Submit(Shot).commandResult);

            MatchWireResponse poll = null;
            // Polls every 50 ms, up to 200 times, until TurnResolved arrives. Asking from five
            // past the last event number flags a gap.
            for (int i = 0; i < 200 && (poll == null || !poll.events.Any(e => e.Kind == MatchEventKind.TurnResolved)); i++) { Thread.Sleep(50); poll = guest.Poll(0); }
            Assert.False(poll.eventGap);
            Assert.Equal(MatchEventKind.ShotCommitted, poll.events[1].Kind);
            Assert.Contains(poll.events, e => e.Kind == MatchEventKind.TurnResolved);
            Assert.True(guest.Poll(poll.snapshot.LastEvent + 5).eventGap);

            using var back = Client();
            // A fresh connection resumes seat 0 with the host's token and next command number, 2
            // after one accepted shot; a wrong token is unauthorized.
            var resumed = back.Resume(host.MatchId, host.Token, host.NextCommandNumber);
            Assert.Equal(("ok", 0), (resumed.status, resumed.seat));
            Assert.Equal(2, back.NextCommandNumber);
            Assert.Equal("unauthorized", back.Resume(host.MatchId, "wrong", 0).status);
        }

        [Fact]
        public void RefusesUnknownMatchesVersionsTypesAndBadJson()
        {
            using var client = Client();
            // Refusals by kind: an unknown match is not_found and version 1 fails with version. A
            // wrong or empty token is unauthorized, and an unknown request type is bad_request.
            Assert.Equal("not_found", client.JoinMatch("nope").status);
            Assert.Equal("not_found", client.Send(new MatchWireRequest { type = "poll", matchId = "nope" }).status);
            Assert.Equal("version", client.Send(new MatchWireRequest { type = "create", version = 1 }).status);
            var created = client.CreateMatch();
            Assert.Equal("unauthorized", client.Send(new MatchWireRequest { type = "poll", matchId = created.matchId, token = "x" }).status);
            Assert.Equal("unauthorized", client.Send(new MatchWireRequest { type = "poll", matchId = created.matchId, token = "" }).status);
            Assert.Equal("bad_request", client.Send(new MatchWireRequest { type = "dance", matchId = created.matchId, token = created.token }).status);

            // A raw socket sends a line that is not JSON and still gets a framed bad_json reply. A
            // client that never created or joined a match throws on Submit.
            using var raw = new TcpClient("127.0.0.1", server.Port);
            var stream = raw.GetStream();
            stream.Write(Encoding.UTF8.GetBytes("{ not json\n"));
            Assert.Contains("\"bad_json\"", MatchWireCodec.ReadFrame(stream, MatchWireCodec.MaxResponseBytes));
            Assert.Throws<InvalidOperationException>(() => new MatchWireClient("127.0.0.1", server.Port).Submit(Shot));
        }

        [Fact]
        public void ServerBindsOnlyLoopbackAndFramesAreBounded()
        {
            using var other = new MatchWireServer();
            // Binding anything but loopback throws, and so does starting an already running
            // server.
            Assert.Throws<InvalidOperationException>(() => other.Start(IPAddress.Any, 0));
            Assert.Throws<InvalidOperationException>(() => server.Start(IPAddress.Loopback, 0));
            // With a limit of 10, a 20-character line fails to read and a 10-character payload
            // fails to write. An empty stream reads as null, and a byte with no newline before the
            // end throws EndOfStreamException.
            var big = new MemoryStream(Encoding.UTF8.GetBytes(new string('x', 20) + "\n"));
            Assert.Throws<InvalidDataException>(() => MatchWireCodec.ReadFrame(big, 10));
            Assert.Throws<InvalidDataException>(() => MatchWireCodec.WriteFrame(new MemoryStream(), new string('x', 10), 10));
            Assert.Null(MatchWireCodec.ReadFrame(new MemoryStream(), 10));
            Assert.Throws<EndOfStreamException>(() => MatchWireCodec.ReadFrame(new MemoryStream(new byte[] { 65 }), 10));
        }
    }

    public class BootstrapTests
    {
        /// <summary>
        /// Sets the port variable, adds the bootstrap component, runs the optional callback while
        /// serving and returns Shutdown's exit code. The variable is cleared even if something
        /// throws.
        /// </summary>
        static int Start(string port, Action whileServing = null)
        {
            Environment.SetEnvironmentVariable("SELDAVAN_PORT", port);
            try
            {
                new GameObject("server").AddComponent<MatchServerBootstrap>();
                whileServing?.Invoke();
                return UnityPlayer.Player.Shutdown();
            }
            finally { Environment.SetEnvironmentVariable("SELDAVAN_PORT", null); }
        }

        [Fact]
        public void BadPortQuitsWithTwo()
        {
            // A non-numeric port and one above 65535 both end with exit code 2.
            Assert.Equal(2, Start("abc"));
            Assert.Equal(2, Start("70000"));
        }

        [Fact]
        public void GoodPortServesACreate()
        {
            // Binds port 0 to learn a free port, then releases it for the bootstrap to use.
            var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
            // While serving, a create succeeds and the exit code is 0. After shutdown the port
            // refuses connections.
            Assert.Equal(0, Start(port.ToString(), () => { using var client = new MatchWireClient("127.0.0.1", port); Assert.Equal("ok", client.CreateMatch().status); }));
            Assert.ThrowsAny<SocketException>(() => new MatchWireClient("127.0.0.1", port));
        }
    }
}
