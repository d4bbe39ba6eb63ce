// The wire client's example: two seats of one match on the dedicated server, one shot to its TurnResolved, then a resume.
using System;
using System.Threading;
using Seldavan;
using UnityEngine;

// Plays one shot of a match over the wire, against a server on the local machine whose port comes
// from SELDAVAN_PORT, or 7777 when that is unset. The host creates the match and the guest joins
// it with the returned join code. The host then aims, shoots and polls until a TurnResolved event
// arrives. A third connection resumes the host's seat with the host's match id, token and next
// command number. The exit code is 0 only if the turn resolved.
int port = int.Parse(Environment.GetEnvironmentVariable("SELDAVAN_PORT") ?? "7777");
using var host = new MatchWireClient("127.0.0.1", port);
using var guest = new MatchWireClient("127.0.0.1", port);
MatchWireResponse created = host.CreateMatch();
Console.WriteLine($"create: {created.status}, match {created.matchId}, seat {created.seat}");
MatchWireResponse joined = guest.JoinMatch(created.joinCode);
Console.WriteLine($"join: {joined.status}, seat {joined.seat}");

// Normalizing (1, 0.02) gives about (0.9998, 0.02), a direction almost straight along x.
Vector2 aim = new Vector2(1f, 0.02f).normalized;
Console.WriteLine("aim: " + host.Submit(new MatchCommand { Kind = MatchCommandKind.Aim, Direction = aim }).commandResult);
Console.WriteLine("shoot: " + host.Submit(new MatchCommand { Kind = MatchCommandKind.Shoot, Direction = aim, Power = 0.85f }).commandResult);

long seen = 0;
bool resolved = false;
MatchSnapshot snapshot = null;
// At most 300 polls 100 ms apart, about 30 seconds; the body always runs at least once, so
// snapshot is set after the loop.
for (int i = 0; i < 300 && !resolved; i++)
{
    MatchWireResponse poll = host.Poll(seen);
    if (poll.eventGap) Console.WriteLine("event gap: resync from the snapshot");
    foreach (MatchEvent e in poll.events)
    {
        Console.WriteLine($"event {e.Number}: {e.Kind} player {e.Player}" + (e.Kind == MatchEventKind.BallPocketed ? $" ball {e.Ball} pocket {e.Pocket}" : ""));
        // seen carries the number of the last printed event into the next Poll.
        seen = e.Number;
        resolved |= e.Kind == MatchEventKind.TurnResolved;
    }
    snapshot = poll.snapshot;
    if (!resolved) Thread.Sleep(100);
}
Console.WriteLine($"message: {snapshot.Message}; points {snapshot.Points[0]}:{snapshot.Points[1]}; player {snapshot.Player} to play");

using var again = new MatchWireClient("127.0.0.1", port);
MatchWireResponse resumed = again.Resume(host.MatchId, host.Token, host.NextCommandNumber);
Console.WriteLine($"resume: {resumed.status}, seat {resumed.seat}, phase {resumed.snapshot.Phase}");
return resolved ? 0 : 1;
