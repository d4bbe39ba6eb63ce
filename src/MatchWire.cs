/*
 * Defines the JSON request and response messages of the match protocol, plus newline-delimited
 * UTF-8 framing with size caps. MatchWireClient is a blocking client that sends one request and
 * waits for one response per call. It takes its match id, token and seat from a successful create,
 * join or resume, and numbers commands from there; Submit and Poll throw before that. Responses
 * carrying another protocol version are rejected.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using UnityEngine;

namespace Seldavan
{
    [Serializable]
    public sealed class MatchWireRequest
    {
        public int version = MatchSession.ProtocolVersion;
        public string type;
        public string matchId;
        public string joinCode;
        public string token;
        public long commandNumber;
        public long afterEvent;
        public MatchCommand command;
    }

    [Serializable]
    public sealed class MatchWireResponse
    {
        /// <summary>
        /// Defaults to MatchSession.ProtocolVersion; Send throws on any response whose version
        /// differs.
        /// </summary>
        public int version = MatchSession.ProtocolVersion;
        public string status;
        public string message;
        public string matchId;
        public string joinCode;
        public string token;
        /// <summary>
        /// Defaults to -1, the same value the client uses for having no seat.
        /// </summary>
        public int seat = -1;
        public MatchCommandResult commandResult;
        public MatchSnapshot snapshot;
        public MatchEvent[] events;
        public bool eventGap;
    }

    public static class MatchWireCodec
    {
        public const int MaxRequestBytes = 4096;
        public const int MaxResponseBytes = 32768;

        public static string ReadFrame(Stream stream, int maximum)
        {
            // Reads one byte at a time up to a newline, which is left out of the result. A close
            // before any byte returns null, and a close mid-frame throws. With maximum 4096, 4096
            // payload bytes are allowed and the 4097th non-newline byte throws.
            var bytes = new List<byte>(Math.Min(maximum, 1024));
            while (true)
            {
                var value = stream.ReadByte();
                if (value < 0)
                {
                    if (bytes.Count == 0) return null;
                    throw new EndOfStreamException();
                }
                if (value == '\n') return Encoding.UTF8.GetString(bytes.ToArray());
                if (bytes.Count >= maximum) throw new InvalidDataException("Frame too large");
                bytes.Add((byte)value);
            }
        }

        public static void WriteFrame(Stream stream, string json, int maximum)
        {
            // Here the cap includes the newline, so the JSON can be at most maximum - 1 bytes.
            var data = Encoding.UTF8.GetBytes(json + "\n");
            if (data.Length > maximum) throw new InvalidDataException("Frame too large");
            stream.Write(data, 0, data.Length); stream.Flush();
        }
    }

    public sealed class MatchWireClient : IDisposable
    {
        private readonly TcpClient tcp;
        private readonly NetworkStream stream;
        public string MatchId { get; private set; }
        public string Token { get; private set; }
        public int Seat { get; private set; } = -1;
        public long NextCommandNumber { get; private set; }

        public MatchWireClient(string host, int port)
        {
            // The five-second timeouts make a stalled read or write throw instead of blocking
            // forever. NoDelay sends each small frame at once.
            tcp = new TcpClient { NoDelay = true, ReceiveTimeout = 5000, SendTimeout = 5000 };
            tcp.Connect(host, port);
            stream = tcp.GetStream();
        }

        public MatchWireResponse CreateMatch() { return Remember(Send(new MatchWireRequest { type = "create" })); }
        public MatchWireResponse JoinMatch(string joinCode) { return Remember(Send(new MatchWireRequest { type = "join", joinCode = joinCode })); }
        public MatchWireResponse Resume(string matchId, string token, long lastCommandNumber)
        {
            if (lastCommandNumber < 0) throw new ArgumentOutOfRangeException(nameof(lastCommandNumber));
            var response = Remember(Send(new MatchWireRequest { type = "resume", matchId = matchId, token = token }));
            // Restores the counter after Remember reset it, so the next Submit uses
            // lastCommandNumber + 1.
            if (response.status == "ok") NextCommandNumber = lastCommandNumber;
            return response;
        }
        public MatchWireResponse Submit(MatchCommand command)
        {
            if (Seat < 0) throw new InvalidOperationException("Join a match first");
            // Pre-increment: after create or join, the first command sent is number 1.
            return Send(new MatchWireRequest { type = "command", matchId = MatchId, token = Token, commandNumber = ++NextCommandNumber, command = command });
        }
        public MatchWireResponse Poll(long afterEvent = 0)
        {
            if (Seat < 0) throw new InvalidOperationException("Join a match first");
            return Send(new MatchWireRequest { type = "poll", matchId = MatchId, token = Token, afterEvent = afterEvent });
        }

        public MatchWireResponse Send(MatchWireRequest request)
        {
            MatchWireCodec.WriteFrame(stream, JsonUtility.ToJson(request), MatchWireCodec.MaxRequestBytes);
            // Request and reply are paired in order on the one stream, so overlapping calls would
            // read each other's replies.
            var line = MatchWireCodec.ReadFrame(stream, MatchWireCodec.MaxResponseBytes);
            if (line == null) throw new EndOfStreamException("Server disconnected");
            var response = JsonUtility.FromJson<MatchWireResponse>(line);
            if (response == null || response.version != MatchSession.ProtocolVersion) throw new InvalidDataException("Unsupported server response");
            return response;
        }

        private MatchWireResponse Remember(MatchWireResponse response)
        {
            // Only an "ok" reply replaces the match identity and restarts numbering at 0. Any
            // other status leaves the previous identity in place.
            if (response.status == "ok") { MatchId = response.matchId; Token = response.token; Seat = response.seat; NextCommandNumber = 0; }
            return response;
        }
        public void Dispose() { tcp.Close(); }
    }
}
