/*
 * Accepts loopback TCP connections and runs all match work on one background thread. Each
 * connection runs on a thread-pool worker. The worker reads a framed JSON request, queues it as a
 * Pending and blocks until the runner thread fills in a response and signals it. The runner loop
 * accepts new sockets, drains the request queue through Handle and steps every match at a fixed
 * 100 Hz cadence. Rooms and join codes are used only on the runner thread, so those dictionaries
 * need no lock, while the client list is shared with socket threads and guarded by clientLock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

namespace Seldavan
{
    /// <summary>Concurrent TCP transport. Socket threads never mutate a match directly.</summary>
    public sealed class MatchWireServer : IDisposable
    {
        public const int MaxMatches = 64;
        public const int MaxConnections = 128;
        /// <summary>
        /// Keyed by match id and read or written only on the runner thread, inside Handle.
        /// </summary>
        readonly Dictionary<string, Room> rooms = new Dictionary<string, Room>();
        /// <summary>
        /// Maps each room's separate join code to the same Room instance stored in rooms, so a join
        /// needs no match id.
        /// </summary>
        readonly Dictionary<string, Room> joinCodes = new Dictionary<string, Room>();
        /// <summary>
        /// Hand-off between connection threads, which enqueue, and the runner thread, which
        /// dequeues; it is the only path by which requests cross threads.
        /// </summary>
        readonly ConcurrentQueue<Pending> requests = new ConcurrentQueue<Pending>();
        /// <summary>
        /// Tracked so that Accept can enforce MaxConnections and Dispose can close every open
        /// socket.
        /// </summary>
        readonly List<TcpClient> clients = new List<TcpClient>();
        readonly object clientLock = new object();
        readonly MatchHost host = new MatchHost();
        TcpListener listener;
        Thread runner;
        /// <summary>
        /// Marked volatile so the runner and the connection loops see the false written by Dispose
        /// without taking a lock.
        /// </summary>
        volatile bool running;
        public int Port { get; private set; }
        public int MatchCount { get { return host.Count; } }

        public void Start(IPAddress address, int port)
        {
            if (running) throw new InvalidOperationException("Server already started");
            // This authenticated wire format has no transport encryption. Never expose it publicly.
            if (address == null || !IPAddress.IsLoopback(address))
                throw new InvalidOperationException("Unencrypted test transport must bind to loopback");
            listener = new TcpListener(address, port);
            listener.Start();
            // Reads the bound port back, so passing 0 yields the port the operating system
            // actually chose.
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            running = true;
            runner = new Thread(Run) { IsBackground = true, Name = "Seldavan match server" };
            runner.Start();
        }

        void Run()
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            // One tick is a hundredth of a second in Stopwatch units, which is why matches step at
            // 100 Hz.
            long tick = System.Diagnostics.Stopwatch.Frequency / 100;
            long due = clock.ElapsedTicks + tick;
            while (running)
            {
                try
                {
                    while (listener.Pending()) Accept();
                    Pending pending;
                    while (requests.TryDequeue(out pending))
                    {
                        try
                        {
                            pending.Response = Handle(pending.Request);
                        }
                        catch (Exception error)
                        {
                            // Only the exception's type name goes back to the client, and the loop
                            // carries on with the next request.
                            pending.Response = Fail("server_error", error.GetType().Name);
                        }
                        finally
                        {
                            // Set in finally so the waiting connection thread wakes even when
                            // Handle throws.
                            pending.Done.Set();
                        }
                    }
                    // Missed steps are caught up, but at most five per pass, so a slow step cannot
                    // starve request handling.
                    int guard = 0;
                    while (clock.ElapsedTicks >= due && guard++ < 5)
                    {
                        host.StepAll((id, error) => Debug.LogError(
                            "Match " + id + ": " + error));
                        due += tick;
                    }
                    // If the loop is still more than 20 ticks (0.2 s) behind after hitting the
                    // cap, the backlog is dropped and the schedule restarts one tick from now,
                    // rather than running a long burst of steps.
                    if (guard >= 5 && clock.ElapsedTicks > due + tick * 20)
                        due = clock.ElapsedTicks + tick;
                    Thread.Sleep(1);
                }
                catch (SocketException)
                {
                    // Stop unblocks Pending during normal shutdown; anything else is noticed.
                    if (running) Debug.LogError("Match listener failed");
                }
                catch (ObjectDisposedException) { break; }
                catch (Exception error) { Debug.LogException(error); Thread.Sleep(10); }
            }
            // No connection thread may be left waiting behind a stopped loop.
            Pending stopped;
            // Runs after the loop ends so each queued caller gets a "stopped" response instead of
            // waiting out its full timeout.
            while (requests.TryDequeue(out stopped))
            {
                stopped.Response = Fail("stopped", "Server stopped");
                stopped.Done.Set();
            }
        }

        void Accept()
        {
            TcpClient tcp = listener.AcceptTcpClient();
            tcp.NoDelay = true;
            // The 15 s limits in both directions match the 15 s wait for a response in ClientLoop.
            tcp.ReceiveTimeout = tcp.SendTimeout = 15000;
            lock (clientLock)
            {
                // Over the limit the socket is closed at once, and the peer sees the connection
                // drop with no response.
                if (clients.Count >= MaxConnections) { tcp.Close(); return; }
                clients.Add(tcp);
            }
            // Each accepted client gets its own pool worker, so its blocking reads never stall the
            // runner.
            ThreadPool.QueueUserWorkItem(_ => ClientLoop(tcp));
        }

        void ClientLoop(TcpClient tcp)
        {
            // The listed socket and framing exceptions end the connection silently; finally always
            // removes the client from the list.
            try
            {
                using (tcp)
                using (var stream = tcp.GetStream())
                    while (running)
                {
                    string frame = MatchWireCodec.ReadFrame(stream, MatchWireCodec.MaxRequestBytes);
                    // A null frame is treated as the peer closing the stream and ends the loop
                    // normally.
                    if (frame == null) break;
                    MatchWireRequest request;
                    try { request = JsonUtility.FromJson<MatchWireRequest>(frame); }
                    catch { MatchWireCodec.WriteFrame(stream, JsonUtility.ToJson(Fail("bad_json", "Invalid JSON")), MatchWireCodec.MaxResponseBytes); continue; }
                    var pending = new Pending { Request = request };
                    requests.Enqueue(pending);
                    // If the runner does not answer within 15 s, the connection is dropped rather
                    // than replying late.
                    if (!pending.Done.Wait(15000)) break;
                    MatchWireCodec.WriteFrame(stream, JsonUtility.ToJson(pending.Response), MatchWireCodec.MaxResponseBytes);
                    pending.Done.Dispose();
                }
            }
            catch (Exception error) when (error is System.IO.IOException ||
                error is SocketException || error is ObjectDisposedException ||
                error is System.IO.InvalidDataException) { }
            finally { lock (clientLock) clients.Remove(tcp); }
        }

        MatchWireResponse Handle(MatchWireRequest request)
        {
            // Every request must carry the current protocol version, and a request that fails to
            // deserialize to an object also lands here.
            if (request == null || request.version != MatchSession.ProtocolVersion)
                return Fail("version", "Unsupported protocol version");
            if (request.type == "create")
            {
                // Capacity is checked against the matches that host reports, not against the size
                // of rooms.
                if (host.Count >= MaxMatches) return Fail("capacity", "Server is full");
                string id = Guid.NewGuid().ToString("N");
                // The join code and the two seat tokens are separate GUIDs in 32-hex-digit form,
                // and only the creator receives token 0.
                var room = new Room { Match = host.Create(id, 0), JoinCode = Guid.NewGuid().ToString("N") };
                rooms.Add(id, room);
                joinCodes.Add(room.JoinCode, room);
                return new MatchWireResponse { status = "ok", matchId = id, joinCode = room.JoinCode,
                    seat = 0, token = room.Tokens[0], snapshot = room.Match.Snapshot() };
            }
            if (request.type == "join")
            {
                Room joinRoom;
                if (string.IsNullOrEmpty(request.joinCode) || !joinCodes.TryGetValue(request.joinCode, out joinRoom))
                    return Fail("not_found", "Match not found");
                // A join code admits one joiner; a second attempt gets "full".
                if (joinRoom.Joined) return Fail("full", "Both seats are occupied");
                joinRoom.Joined = true;
                return new MatchWireResponse { status = "ok", matchId = joinRoom.Match.Id, seat = 1,
                    token = joinRoom.Tokens[1], snapshot = joinRoom.Match.Snapshot() };
            }
            Room matchRoom;
            if (string.IsNullOrEmpty(request.matchId) || !rooms.TryGetValue(request.matchId, out matchRoom))
                return Fail("not_found", "Match not found");
            // Token 0 is accepted at any time, but token 1 counts only after a join. For example,
            // presenting Tokens[1] before anyone joins yields -1, which is reported as
            // unauthorized.
            int seat = request.token == matchRoom.Tokens[0] ? 0
                : matchRoom.Joined && request.token == matchRoom.Tokens[1] ? 1 : -1;
            if (seat < 0) return Fail("unauthorized", "Invalid seat token");
            // Resume returns the caller's own token again, so a reconnecting client can restore
            // its seat.
            if (request.type == "resume")
                return new MatchWireResponse { status = "ok", matchId = matchRoom.Match.Id, seat = seat,
                    token = matchRoom.Tokens[seat], snapshot = matchRoom.Match.Snapshot() };
            if (request.type == "command")
            {
                MatchCommandResult result = matchRoom.Match.Apply(seat, request.commandNumber, request.command);
                // A rejected command still comes back with a fresh snapshot, so the client can
                // resync its state.
                return new MatchWireResponse { status = result == MatchCommandResult.Accepted
                    ? "ok" : "rejected", commandResult = result, matchId = matchRoom.Match.Id,
                    seat = seat, snapshot = matchRoom.Match.Snapshot() };
            }
            if (request.type == "poll")
            {
                var events = new List<MatchEvent>();
                // A false result from EventsSince reaches the client as eventGap, alongside a full
                // snapshot.
                bool complete = matchRoom.Match.EventsSince(request.afterEvent, events);
                return new MatchWireResponse { status = "ok", matchId = matchRoom.Match.Id, seat = seat,
                    snapshot = matchRoom.Match.Snapshot(), events = events.ToArray(), eventGap = !complete };
            }
            return Fail("bad_request", "Unknown request type");
        }

        static MatchWireResponse Fail(string status, string message)
        {
            return new MatchWireResponse { status = status, message = message };
        }

        public void Dispose()
        {
            running = false;
            if (listener != null) listener.Stop();
            // Closing the sockets unblocks ReadFrame in each client loop so those loops can exit.
            lock (clientLock) foreach (var client in clients) client.Close();
            // The join is skipped when Dispose runs on the runner itself, since that thread cannot
            // wait on itself; otherwise it waits at most 2 s.
            if (runner != null && Thread.CurrentThread != runner)
                runner.Join(2000);
        }

        sealed class Room
        {
            public MatchSession Match;
            public string JoinCode;
            public bool Joined;
            /// <summary>
            /// Both tokens are drawn when the Room is built: index 0 for the creator's seat and
            /// index 1 for the joiner's.
            /// </summary>
            public readonly string[] Tokens = { Guid.NewGuid().ToString("N"), Guid.NewGuid().ToString("N") };
        }
        sealed class Pending
        {
            public MatchWireRequest Request;
            public MatchWireResponse Response;
            /// <summary>
            /// Starts unset, and the runner sets it only after Response has been filled in.
            /// </summary>
            public readonly ManualResetEventSlim Done = new ManualResetEventSlim(false);
        }
    }
}
