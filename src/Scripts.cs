/*
 * Bridges UI pointer input to delegates, mirrors HUD sound text into a label, writes playtest
 * telemetry as JSON lines, and synthesizes pool audio. HudPointer turns EventSystem callbacks into
 * assignable actions, and HudSoundLabel polls a MobilePoolHud every frame. PlaytestRecorder
 * appends one JSON object per line to a per-session file. BeginRack sets the rack id and resets
 * the per-rack counters that the shot, clock-loss and rack-end calls then read; those calls do
 * nothing until BeginRack has run. PoolAudio builds its clips in code during Awake, then throttles
 * impact sounds and fades a looping roll by ball speed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;

namespace Seldavan
{
    /// <summary>
    /// Up is invoked by both OnPointerUp and OnPointerExit, so leaving the element and then
    /// releasing raises Up twice; subscribers must tolerate repeated calls.
    /// </summary>
    public sealed class HudPointer : MonoBehaviour, IPointerDownHandler, IDragHandler, IPointerUpHandler, IPointerExitHandler
    {
        public Action Down;
        public Action Up;
        /// <summary>
        /// Receives the initial press and every drag update, so a subscriber gets one continuous
        /// stream of pointer positions from down through drag.
        /// </summary>
        public Action<PointerEventData> Pointer;
        public Action<PointerEventData> DownPointer;
        public Action<PointerEventData> UpPointer;

        public void OnPointerDown(PointerEventData e)
        {
            Down?.Invoke();
            DownPointer?.Invoke(e);
            // Order is Down, then DownPointer, then Pointer, so a Down handler can reset state
            // before the first position arrives.
            Pointer?.Invoke(e);
        }

        public void OnDrag(PointerEventData e)
        {
            Pointer?.Invoke(e);
        }

        public void OnPointerUp(PointerEventData e)
        {
            Up?.Invoke();
            UpPointer?.Invoke(e);
        }

        public void OnPointerExit(PointerEventData e)
        {
            // Exit raises only the parameterless Up and not UpPointer, so code that needs the
            // release position gets nothing when the pointer leaves the element.
            Up?.Invoke();
        }
    }

    public sealed class HudSoundLabel : MonoBehaviour
    {
        public MobilePoolHud Hud;
        TextMeshProUGUI label;
        void Awake()
        {
            // Takes the first TextMeshProUGUI found on this object or its children.
            label = GetComponentInChildren<TextMeshProUGUI>();
        }
        void Update()
        {
            // Copies the text every frame; while Hud is unassigned the label keeps whatever text
            // it already had.
            if (Hud != null) label.text = Hud.SoundLabel;
        }
    }

    /// <summary>Append-only local match telemetry for playtest sessions.</summary>
    public sealed class PlaytestRecorder
    {
        const int SchemaVersion = 1;
        public const string Ruleset = "SELDAVAN_COMPETITIVE_0_1";
        /// <summary>
        /// JsonUtility serializes the public fields of each subclass together with these inherited
        /// ones, so every line carries type, session_id, timestamp and schema_version.
        /// </summary>
        [Serializable] class Entry { public string type; public string session_id; public string timestamp; public int schema_version = SchemaVersion; }
        [Serializable] sealed class SessionStart : Entry { public string build_version; public string ruleset; public string device_model; public string[] player_ids; public string[] player_names; }
        [Serializable] sealed class RackStart : Entry { public string rack_id; public string ruleset_id; public int ball_count; public string breaker; public string starter; }
        [Serializable] sealed class StarterEvent : Entry { public string rack_id; public string starter; }
        /// <summary>
        /// Shared by RecordShot and RecordRotationShot; fields a caller does not set are written
        /// with default values.
        /// </summary>
        [Serializable] sealed class ShotEnd : Entry { public string rack_id; public string starter; public string foul_type; public int shot_number; public string player; public int decision_time_ms; public int shot_time_ms; public int[] score_before; public int[] score_after; public int[] captured_before; public int[] captured_after; public int balls_remaining_before; public int balls_remaining_after; public bool black_legal_before; public int[] potted_balls; public int[] credited_balls; public int[] balls_potted; public int[] balls_counted; public int[] balls_respotted; public bool foul; public string foul_reason; public bool ball_in_hand_next; public string[] combo_events; public float aim_angle; public float power; public Vector2 spin; public MatchBallState[] state_before; public MatchBallState[] state_after; public string ruleset_id; public int target_before; public int multi_pot_count; public int player_clock_before_ms; public int player_clock_after_ms; }
        [Serializable] sealed class RackEnd : Entry { public string rack_id; public string winner; public string breaker; public string starter; public int[] score; public int[] fouls; public int duration_ms; public int shot_count; public int rack_duration_ms; public int total_shots; public int foul_count; public int[] final_score; public string ruleset_id; public string win_reason; public int double_count; public int triple_count; }
        [Serializable] sealed class Rematch : Entry { public string rack_id; public bool rematch_requested; }
        [Serializable] sealed class PlayerTimeout : Entry { public string rack_id; public string ruleset_id; public string player; public string winner; public int[] score; }
        [Serializable] sealed class SessionEnd : Entry { public int racks_played; public int rematches; }
        readonly string sessionId, path;
        readonly LocalPlayerProfile[] players;
        readonly string activeRuleset;
        /// <summary>
        /// starterId stays null until BeginRack sets it for the rotation ruleset or NoteStarter
        /// sets it later.
        /// </summary>
        string rackId, breakerId, starterId;
        long rackStartTick;
        int shotCount, racksPlayed, rematches, doubleCount, tripleCount;
        /// <summary>
        /// Per-rack foul tally indexed by seat 0 or 1; it is reset in BeginRack and cloned into
        /// rack_end.
        /// </summary>
        readonly int[] fouls = new int[2];
        bool ended;

        /// <summary>
        /// Creates the directory if needed and writes session_start at once, so the file exists as
        /// soon as the recorder is constructed.
        /// </summary>
        public PlaytestRecorder(string directory, LocalPlayerProfile first, LocalPlayerProfile second, string ruleset = Ruleset)
        {
            sessionId = Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(directory);
            players = new[] { first, second };
            activeRuleset = ruleset;
            path = Path.Combine(directory, "session_" + sessionId + ".jsonl");
            Append(new SessionStart { type = "session_start", build_version = Application.version, ruleset = activeRuleset, device_model = SystemInfo.deviceModel, player_ids = new[] { first.id, second.id }, player_names = new[] { first.name, second.name } });
        }

        public string PathOnDevice => path;
        public int ShotCount => shotCount;
        public int Fouls(int seat) => fouls[seat];

        public void BeginRack(MatchSnapshot snapshot)
        {
            // The snapshot Tick is kept as the rack's start, and EndRack measures duration from
            // it.
            rackId = Guid.NewGuid().ToString("N"); rackStartTick = snapshot.Tick; breakerId = players[snapshot.Player].id; starterId = null;
            // Only the rotation ruleset fixes the starter at rack start; under other rulesets
            // NoteStarter supplies it later.
            if (activeRuleset == AlternatingRotationRules.Id) starterId = players[snapshot.Starter].id;
            shotCount = 0; doubleCount = tripleCount = 0; fouls[0] = fouls[1] = 0;
            // ball_count is one less than the ball array length (16 entries gives 15). Under the
            // rotation ruleset the breaker is written as the literal neutral_auto instead of a
            // player id.
            Append(new RackStart { type = "rack_start", rack_id = rackId, ruleset_id = activeRuleset, ball_count = snapshot.Balls.Length - 1, breaker = activeRuleset == AlternatingRotationRules.Id ? "neutral_auto" : breakerId, starter = starterId });
        }

        public void NoteStarter(int seat)
        {
            // The first valid call wins; later calls and seats outside 0..1 are ignored, so
            // rack_starter is logged at most once per rack.
            if (starterId != null || seat < 0 || seat > 1) return;
            starterId = players[seat].id;
            Append(new StarterEvent { type = "rack_starter", rack_id = rackId, starter = starterId });
        }

        public void RecordShot(int seat, MatchSnapshot before, MatchSnapshot after, MatchCommand command, List<MatchEvent> events)
        {
            // Shots reported before any BeginRack are dropped without incrementing the counter.
            if (rackId == null) return;
            shotCount++;
            List<int> pocketed = new List<int>(); bool foul = false;
            foreach (MatchEvent e in events) { if (e.Kind == MatchEventKind.BallPocketed) pocketed.Add(e.Ball); if (e.Kind == MatchEventKind.Foul) foul = true; }
            if (foul) fouls[seat]++;
            List<int> credited = new List<int>();
            // Balls are credited only on a non-foul, non-break shot that raised the shooter's
            // points. For example, pocketed {0, 3, 5} with points going 2 to 4 credits {3, 5}, and
            // the next line tags it double.
            if (!foul && !before.Break && after.Points[seat] > before.Points[seat])
                foreach (int ball in pocketed) if (ball != 0) credited.Add(ball);
            string[] combos = credited.Count >= 3 ? new[] { "triple_or_more" } : credited.Count == 2 ? new[] { "double" } : Array.Empty<string>();
            // decision_time_ms is TurnDuration minus the remaining TurnSeconds, in milliseconds (a
            // 30 s turn with 22.5 s left gives 7500). aim_angle is Atan2 in degrees, from -180 to
            // 180, measured from the +x axis.
            Append(new ShotEnd { type = "shot_end", rack_id = rackId, shot_number = shotCount, player = players[seat].id, decision_time_ms = Mathf.RoundToInt((MatchSession.TurnDuration - before.TurnSeconds) * 1000f), score_before = (int[])before.Points.Clone(), score_after = (int[])after.Points.Clone(), balls_remaining_before = Remaining(before), balls_remaining_after = Remaining(after), black_legal_before = BlackLegal(before), potted_balls = pocketed.ToArray(), credited_balls = credited.ToArray(), foul = foul, foul_reason = foul ? after.Message : null, ball_in_hand_next = after.Phase == MatchPhase.BallInHand, combo_events = combos, aim_angle = Mathf.Atan2(command.Direction.y, command.Direction.x) * Mathf.Rad2Deg, power = command.Power, spin = command.Tip, state_before = before.Balls, state_after = after.Balls });
        }

        public void RecordRotationShot(RotationShotRecord shot)
        {
            if (rackId == null || shot == null) return;
            // A non-shot record is still logged, as turn_timeout, but repeats the current
            // shot_number instead of advancing it.
            if (shot.WasShot) shotCount++;
            bool foul = shot.FoulType != null;
            if (foul) fouls[shot.Shooter]++;
            // One counted ball adds to neither tally, two add one double, and three or more add
            // one triple.
            if (shot.Counted.Length == 2) doubleCount++;
            if (shot.Counted.Length >= 3) tripleCount++;
            // Several fields are written twice under different names (captured_* and score_*,
            // balls_* and *_balls, foul_type and foul_reason). ball_in_hand_next is true only for
            // the scratch and cue_off_table foul strings.
            Append(new ShotEnd { type = shot.WasShot ? "shot_end" : "turn_timeout", rack_id = rackId, ruleset_id = activeRuleset, shot_number = shotCount, starter = starterId, player = players[shot.Shooter].id, decision_time_ms = Mathf.RoundToInt(shot.DecisionSeconds * 1000f), shot_time_ms = Mathf.RoundToInt(shot.DecisionSeconds * 1000f), target_before = shot.TargetBefore, score_before = shot.ScoreBefore, score_after = shot.ScoreAfter, captured_before = shot.ScoreBefore, captured_after = shot.ScoreAfter, balls_remaining_before = Remaining(shot.StateBefore), balls_remaining_after = Remaining(shot.StateAfter), potted_balls = shot.Potted, credited_balls = shot.Counted, balls_potted = shot.Potted, balls_counted = shot.Counted, balls_respotted = shot.Respotted, foul = foul, foul_reason = shot.FoulType, foul_type = shot.FoulType, ball_in_hand_next = shot.FoulType == "scratch" || shot.FoulType == "cue_off_table", combo_events = shot.Combos, multi_pot_count = shot.Counted.Length, player_clock_before_ms = Mathf.RoundToInt(shot.ClockBefore * 1000f), player_clock_after_ms = Mathf.RoundToInt(shot.ClockAfter * 1000f), aim_angle = Mathf.Atan2(shot.Command.Direction.y, shot.Command.Direction.x) * Mathf.Rad2Deg, power = shot.Command.Power, spin = shot.Command.Tip, state_before = shot.StateBefore, state_after = shot.StateAfter });
        }

        public void RecordRotationClockLoss(MatchSnapshot snapshot)
        {
            // Only a rack lost on the player clock is logged here; any other win reason returns
            // without writing.
            if (rackId == null || snapshot.WinReason != "player_clock") return;
            // The loser is derived as the other seat, so Winner must be 0 or 1. The clock loss
            // also counts as a foul in the rack tally.
            int loser = 1 - snapshot.Winner; fouls[loser]++;
            Append(new PlayerTimeout { type = "player_timeout", rack_id = rackId, ruleset_id = activeRuleset, player = players[loser].id, winner = players[snapshot.Winner].id, score = (int[])snapshot.Points.Clone() });
        }

        public void EndRack(MatchSnapshot snapshot)
        {
            // rackId is not cleared here, so shots recorded after EndRack still carry this rack's
            // id until the next BeginRack.
            if (rackId == null) return; racksPlayed++;
            // Duration is elapsed ticks times FixedStep in milliseconds; 3600 ticks at a 1/60 s
            // step gives 60000. A clock loss reports player_timeout, any other rotation rack
            // reports majority, and other rulesets report null. A negative Winner writes a null
            // winner.
            Append(new RackEnd { type = "rack_end", rack_id = rackId, winner = snapshot.Winner >= 0 ? players[snapshot.Winner].id : null, breaker = activeRuleset == AlternatingRotationRules.Id ? "neutral_auto" : breakerId, starter = starterId, ruleset_id = activeRuleset, win_reason = snapshot.WinReason == "player_clock" ? "player_timeout" : activeRuleset == AlternatingRotationRules.Id ? "majority" : null, score = (int[])snapshot.Points.Clone(), fouls = (int[])fouls.Clone(), duration_ms = (int)((snapshot.Tick - rackStartTick) * MatchSession.FixedStep * 1000f), rack_duration_ms = (int)((snapshot.Tick - rackStartTick) * MatchSession.FixedStep * 1000f), shot_count = shotCount, total_shots = shotCount, foul_count = fouls[0] + fouls[1], final_score = (int[])snapshot.Points.Clone(), double_count = doubleCount, triple_count = tripleCount });
        }

        /// <summary>
        /// The request is logged with the current rackId whatever the answer, but only a yes adds
        /// to the rematch count.
        /// </summary>
        public void RematchRequested(bool yes) { Append(new Rematch { type = "rematch_requested", rack_id = rackId, rematch_requested = yes }); if (yes) rematches++; }
        /// <summary>
        /// The ended flag makes repeat calls no-ops, so session_end is written at most once.
        /// </summary>
        public void EndSession() { if (ended) return; ended = true; Append(new SessionEnd { type = "session_end", racks_played = racksPlayed, rematches = rematches }); }

        public static string LatestPath(string directory)
        {
            if (!Directory.Exists(directory)) return null;
            string[] files = Directory.GetFiles(directory, "session_*.jsonl");
            // Sorts newest first by last write time, so the most recently appended session is
            // chosen and not necessarily the most recently created one.
            Array.Sort(files, (a, b) => File.GetLastWriteTimeUtc(b).CompareTo(File.GetLastWriteTimeUtc(a)));
            return files.Length == 0 ? null : files[0];
        }

        public static string ExportLatest(string directory)
        {
            string p = LatestPath(directory);
            // When there is nothing to export, returns a status message instead of a path, so
            // callers display the result and do not treat it as a file name.
            if (p == null) return "Пока нет данных для экспорта";
            string body = File.ReadAllText(p);
            // The whole file goes to the system clipboard and is also handed to
            // BrowserStorage.DownloadLog under its own file name.
            GUIUtility.systemCopyBuffer = body; BrowserStorage.DownloadLog(body, Path.GetFileName(p));
            return "JSONL скопирован · " + p;
        }

        void Append(Entry entry)
        {
            // The round-trip format gives an ISO 8601 UTC timestamp that sorts lexically.
            entry.session_id = sessionId; entry.timestamp = DateTime.UtcNow.ToString("o");
            // Each entry opens, appends to and closes the file, so a crash loses at most the entry
            // being written and earlier lines stay valid JSONL.
            File.AppendAllText(path, JsonUtility.ToJson(entry) + "\n");
            // BrowserStorage.Flush is called after every single line rather than batched.
            BrowserStorage.Flush();
        }

        public static void PublishExisting(string directory) { }

        static int Remaining(MatchSnapshot snapshot) => Remaining(snapshot.Balls);
        /// <summary>
        /// Counts in-play balls other than number 0; the break and timeout records use this for
        /// balls_remaining.
        /// </summary>
        static int Remaining(MatchBallState[] balls) { int n = 0; foreach (MatchBallState b in balls) if (b.Number != 0 && b.InPlay) n++; return n; }
        static bool BlackLegal(MatchSnapshot snapshot)
        {
            // During the break the eight is never legal. Otherwise it is legal only when every
            // ball other than 0 and 8 is out of play, so one remaining object ball makes it false.
            if (snapshot.Break) return false;
            foreach (MatchBallState ball in snapshot.Balls) if (ball.Number != 0 && ball.Number != 8 && ball.InPlay) return false;
            return true;
        }
    }

    public sealed class PoolAudio : MonoBehaviour
    {
        const int SampleRate = 22050;
        AudioSource impacts, rolling;
        AudioClip synthCue, synthBall, synthCushion, synthPocket;
        /// <summary>
        /// One timestamp slot per impact kind, indexed by its integer value; the initial -1 lets
        /// the first sound of each kind play right away.
        /// </summary>
        readonly float[] lastPlayed = { -1f, -1f, -1f };

        void Awake()
        {
            // Every impact clip plays through this one source, so each call sets its pitch just
            // before PlayOneShot.
            impacts = gameObject.AddComponent<AudioSource>();
            impacts.playOnAwake = false; impacts.spatialBlend = 0f; impacts.volume = 0.70f;
            rolling = gameObject.AddComponent<AudioSource>();
            rolling.playOnAwake = false; rolling.loop = true; rolling.spatialBlend = 0f;
            // The roll loops from Awake at zero volume, and UpdateRolling only fades it in and out
            // rather than starting or stopping it.
            rolling.clip = BuildRoll(); rolling.volume = 0f; rolling.Play();
            synthCue = BuildImpulse("Cue on ball", 0.075f, 0.12f, 240f, 1000f, 3);
            synthBall = BuildImpulse("Ball collision", 0.064f, 0.12f, 480f, 2200f, 11);
            synthCushion = BuildImpulse("Cushion", 0.095f, 0.25f, 190f, 740f, 23);
            synthPocket = BuildImpulse("Ball in pocket", 0.16f, 0.28f, 110f, 390f, 37);
        }

        public void CueStrike(float speed)
        {
            // Speed is normalized against 4.2; a speed of 2.1 gives 0.5, so pitch is about 0.995
            // and volume 0.64.
            float normalized = Mathf.Clamp01(speed / 4.2f);
            impacts.pitch = Mathf.Lerp(0.87f, 1.12f, normalized);
            impacts.PlayOneShot(synthCue, Mathf.Lerp(0.38f, 0.9f, normalized));
        }

        public void PlayImpacts(List<PoolSimulation.ImpactEvent> events)
        {
            int played = 0;
            // At most three sounds play per call; events skipped by the cooldown do not count
            // toward that limit.
            for (int i = 0; i < events.Count && played < 3; i++)
            {
                PoolSimulation.ImpactEvent ev = events[i];
                PoolSimulation.ImpactKind kind = ev.Kind;
                float cooldown = kind == PoolSimulation.ImpactKind.Ball ? 0.018f : 0.045f;
                // Ball clicks may repeat after 18 ms, while cushion and pocket sounds need 45 ms
                // since the last sound of the same kind.
                if (Time.time - lastPlayed[(int)kind] < cooldown) continue;
                lastPlayed[(int)kind] = Time.time;
                float normalized = Mathf.Clamp01(ev.Speed / 3.5f);
                impacts.pitch = Mathf.Lerp(0.86f, 1.17f, normalized);
                float volume = Mathf.Lerp(0.17f, 0.83f, normalized);
                // Any kind other than Cushion or Ball uses the pocket clip, which then plays at
                // 85% volume.
                AudioClip synth = kind == PoolSimulation.ImpactKind.Cushion ? synthCushion : kind == PoolSimulation.ImpactKind.Ball ? synthBall : synthPocket;
                impacts.PlayOneShot(synth, kind == PoolSimulation.ImpactKind.Pocket ? volume * 0.85f : volume);
                played++;
            }
        }

        public void UpdateRolling(List<PoolSimulation.Ball> balls, float dt)
        {
            float measured = 0f;
            for (int i = 0; i < balls.Count; i++)
            {
                PoolSimulation.Ball b = balls[i];
                // Only in-play balls resting on the cloth (height under 0.005) add to the total,
                // each contributing its speed minus a 0.06 dead zone.
                if (b.InPlay && b.Height < 0.005f) measured += Mathf.Max(0f, b.Velocity.magnitude - 0.06f);
            }
            // Total speed is normalized against 4 and capped at a volume of 0.055; a measured
            // total of 2 targets 0.0275.
            float target = Mathf.Clamp01(measured / 4f) * 0.055f;
            // Exponential smoothing with a factor that depends on dt keeps the fade rate
            // frame-rate independent; at dt = 1/60 the volume moves about 15% toward the target
            // each frame.
            rolling.volume = Mathf.Lerp(rolling.volume, target, 1f - Mathf.Exp(-dt * 10f));
            rolling.pitch = Mathf.Lerp(0.72f, 1.12f, Mathf.Clamp01(measured / 6f));
        }

        static AudioClip BuildImpulse(string name, float seconds, float noiseMix, float lowFrequency, float highFrequency, int seed)
        {
            // The sample count is rounded up, so 0.075 s at 22050 Hz gives 1654 frames.
            int frames = Mathf.CeilToInt(seconds * SampleRate);
            float[] samples = new float[frames];
            // A fixed seed makes each clip's noise identical on every run.
            System.Random random = new System.Random(seed);
            for (int i = 0; i < frames; i++)
            {
                float t = i / (float)SampleRate;
                // The clip name picks the decay, so the pocket clip decays more slowly (22 per
                // second rather than 38); renaming it changes its sound.
                float decay = Mathf.Exp(-t * (name == "Ball in pocket" ? 22f : 38f));
                // The linear attack reaches full level after 1/1600 s, about 14 samples, which
                // softens the onset click.
                float attack = Mathf.Clamp01(t * 1600f);
                float low = Mathf.Sin(Mathf.PI * 2f * lowFrequency * t) * 0.48f;
                float high = Mathf.Sin(Mathf.PI * 2f * highFrequency * t) * 0.25f;
                float grain = ((float)random.NextDouble() * 2f - 1f) * noiseMix;
                samples[i] = (low + high + grain) * decay * attack;
            }
            AudioClip clip = AudioClip.Create(name, frames, 1, SampleRate, false);
            clip.SetData(samples, 0);
            return clip;
        }

        static AudioClip BuildRoll()
        {
            // Exactly one second of samples, which the rolling source loops.
            int frames = SampleRate;
            float[] samples = new float[frames];
            System.Random random = new System.Random(41);
            // One-pole low-pass state carried across samples; each step keeps 94% of the previous
            // value and mixes in 6% fresh noise.
            float smoothed = 0f;
            for (int i = 0; i < frames; i++)
            {
                // Low-pass noise is felt as cloth, not a synthetic tone; amplitude is driven at runtime by speed.
                smoothed = smoothed * 0.94f + ((float)random.NextDouble() * 2f - 1f) * 0.06f;
                samples[i] = smoothed * 0.45f;
            }
            AudioClip clip = AudioClip.Create("Cloth roll", frames, 1, SampleRate, false);
            clip.SetData(samples, 0);
            return clip;
        }
    }
}
