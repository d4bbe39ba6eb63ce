/*
 * Runs the local client. A start-up hook adds this component to a new camera object unless the
 * process has the -seldavan-server argument. Awake builds the table from primitives, and OnGUI
 * shows the menu while no session exists and the match HUD otherwise. Every player or bot command
 * goes through Send to the session, which owns the match state. FixedUpdate steps the session,
 * reads its new events and copies its snapshot into a local simulation that the bot planner and
 * cue clearance read. From ShotCommitted to TurnResolved that simulation instead replays the shot
 * itself for sounds and highlights, and a playtest recorder logs each rack.
 */
using System;
using System.Collections.Generic;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Seldavan
{
    /// <summary>The client's start: builds and dresses the table, frames the camera, shows the menu and runs local matches.</summary>
    public sealed class MobilePoolHud : MonoBehaviour
    {
        /// <summary>
        /// Pitched 58 degrees down with no yaw; Awake backs the camera away from the origin along
        /// this rotation's forward, so the table is framed from above one end.
        /// </summary>
        static readonly Quaternion View = Quaternion.Euler(58f, 0f, 0f);
        /// <summary>
        /// Indexed by ball number, so every ball number the simulation or a snapshot reports must
        /// lie within 0 to 15.
        /// </summary>
        readonly GameObject[] balls = new GameObject[16];
        /// <summary>
        /// Not the authority: it is overwritten from session snapshots by Mirror and only advances
        /// by itself while a committed shot is replayed.
        /// </summary>
        readonly PoolSimulation local = new PoolSimulation();
        readonly CompetitiveRules rules = new CompetitiveRules();
        /// <summary>
        /// events is a reused buffer that EventsSince fills; shotEvents gathers every event from an
        /// accepted shot until its TurnResolved.
        /// </summary>
        readonly List<MatchEvent> events = new List<MatchEvent>(), shotEvents = new List<MatchEvent>();
        Camera view;
        Transform cueBody;
        PoolAudio audioPlayer;
        SkeuoGui gui;
        LocalProfiles profiles;
        /// <summary>
        /// first and second hold profile ids; notice and result are untranslated texts that the HUD
        /// passes through T when drawing.
        /// </summary>
        string logFolder, first, second, newName = "", notice, result;
        /// <summary>
        /// replaying is true from a ShotCommitted event until the TurnResolved that ends the
        /// replay; rackEnded stops the rack end from being recorded twice.
        /// </summary>
        bool soundOn = true, rotation, solo = true, replaying, rackEnded, starterNoted;
        BotDifficulty level = BotDifficulty.Regular;
        ILocalMatchSession session;
        /// <summary>
        /// A non-null shotBefore means an accepted shot still waits for its TurnResolved to be
        /// recorded.
        /// </summary>
        MatchSnapshot snapshot, shotBefore;
        MatchCommand shotCommand;
        PlaytestRecorder recorder;
        LocalPlayerProfile[] players;
        /// <summary>
        /// commandNumber rises on every Send, accepted or not; lastEvent is the newest event number
        /// read from the session.
        /// </summary>
        long commandNumber, lastEvent;
        int racks, shotSeat;
        /// <summary>
        /// power runs from 0 to 1; botWait counts seconds toward the bot's one-second pause.
        /// </summary>
        float aimAngle, power, elevation, visible, botWait;
        /// <summary>
        /// tip is the spin offset, kept within radius 0.8; spot is the ball-in-hand position the
        /// player moves before placing.
        /// </summary>
        Vector2 tip, spot;

        public string SoundLabel => UiLocalization.Translate(soundOn ? "Звук · включён" : "Звук · выключен");

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Launch()
        {
            // The camera is created with the object, so Awake's GetComponent<Camera> finds it.
            foreach (var arg in Environment.GetCommandLineArgs()) if (arg == "-seldavan-server") return;
            var root = new GameObject("Seldavan Client", typeof(Camera));
            DontDestroyOnLoad(root);
            root.AddComponent<MobilePoolHud>();
        }

        void Awake()
        {
            view = GetComponent<Camera>();
            // The physics step matches the session's, so each FixedUpdate advances the session and
            // the local replay by the same time.
            Time.fixedDeltaTime = MatchSession.FixedStep;
            float length = PoolSimulation.HalfLength * 2f, width = PoolSimulation.HalfWidth * 2f;
            Body("Frame", PrimitiveType.Cube, new Vector3(0f, -.06f, 0f), new Vector3(length + .26f, .1f, width + .26f));
            Body("Cloth", PrimitiveType.Cube, new Vector3(0f, -.005f, 0f), new Vector3(length, .01f, width));
            for (int side = -1; side <= 1; side += 2)
            {
                // Each cushion's centre sits 0.025 past the cloth edge, so its 0.05 thickness puts
                // the inner face exactly on the edge.
                Body("Long cushion", PrimitiveType.Cube, new Vector3(0f, .02f, side * (PoolSimulation.HalfWidth + .025f)), new Vector3(length, .04f, .05f));
                Body("End cushion", PrimitiveType.Cube, new Vector3(side * (PoolSimulation.HalfLength + .025f), .02f, 0f), new Vector3(.05f, .04f, width));
                for (int end = -1; end <= 1; end += 2) Body("Leg", PrimitiveType.Cube, new Vector3(side * PoolSimulation.HalfLength * .8f, -.45f, end * PoolSimulation.HalfWidth * .7f), new Vector3(.12f, .6f, .12f));
            }
            foreach (Vector2 p in local.Pockets) Body("Pocket", PrimitiveType.Cylinder, new Vector3(p.x, -.004f, p.y), new Vector3(.12f, .005f, .12f));
            Body("Table pedestal", PrimitiveType.Cube, new Vector3(0f, -.3f, 0f), new Vector3(length * .7f, .3f, width * .6f));
            // Parked two units below the table until Update shows it, at the same scale Update
            // gives a cue of full visible length.
            cueBody = Body("Cue stick", PrimitiveType.Cylinder, new Vector3(0f, -2f, 0f), new Vector3(1f / 90.909091f, 1f / 3.125f, 1f / 90.909091f)).transform;
            // The local rack only tells Awake which balls exist and where to create their objects;
            // NewRack later overwrites the positions from the session.
            local.Rack(7);
            foreach (PoolSimulation.Ball ball in local.Balls)
                balls[ball.Number] = Body("Ball " + ball.Number, PrimitiveType.Sphere, new Vector3(ball.Position.x, PoolSimulation.Radius, ball.Position.y), Vector3.one * (2f * PoolSimulation.Radius));
            BilliardsArt.Install(view);
            foreach (PoolSimulation.Ball ball in local.Balls) BilliardsArt.DressBall(balls[ball.Number], ball.Number);
            view.transform.rotation = View;
            // Moves the camera back along its view direction by the distance CameraFraming
            // computes for this field of view and aspect, looking at the origin.
            view.transform.position = -(View * Vector3.forward) * CameraFraming.RequiredDistance(View, Vector3.zero, view.fieldOfView, view.aspect);
            audioPlayer = gameObject.AddComponent<PoolAudio>();
            gui = new SkeuoGui();
            profiles = new LocalProfiles(Application.persistentDataPath);
            logFolder = Path.Combine(Application.persistentDataPath, "playtest");
            // Preselects the profiles chosen last time.
            first = profiles.LastFirst; second = profiles.LastSecond;
            var label = new GameObject("Sound label", typeof(TextMeshProUGUI), typeof(HudSoundLabel));
            label.transform.SetParent(transform, false);
            label.GetComponent<HudSoundLabel>().Hud = this;
            Pointer("Table").Pointer = Drag;
            HudPointer cue = Pointer("Cue");
            cue.Down = () => power = 0f;
            // Dragging down raises power, 300 pixels giving full power: a delta.y of -150 from
            // zero gives 0.5.
            cue.Pointer = e => power = Mathf.Clamp01(power - e.delta.y / 300f);
            cue.Up = Release;
            // 60 pixels move the tip one unit, and the offset never leaves a circle of radius 0.8.
            Pointer("Tip").Pointer = e => tip = Vector2.ClampMagnitude(tip + e.delta / 60f, .8f);
        }

        GameObject Body(string name, PrimitiveType type, Vector3 position, Vector3 scale)
        {
            var body = GameObject.CreatePrimitive(type);
            body.name = name; body.transform.position = position; body.transform.localScale = scale;
            return body;
        }

        HudPointer Pointer(string name) => new GameObject(name, typeof(HudPointer)).GetComponent<HudPointer>();

        /// <summary>
        /// Pocketed balls drop to y = -1, under the table; Height lifts balls that leave the cloth.
        /// </summary>
        void MoveBalls(MatchBallState[] states)
        {
            foreach (MatchBallState b in states)
                balls[b.Number].transform.position = new Vector3(b.Position.x, b.InPlay ? PoolSimulation.Radius + b.Height : -1f, b.Position.y);
        }

        /// <summary>
        /// Replaces the local balls outright, velocities included, so a replay starts from the
        /// session's state.
        /// </summary>
        void Mirror(MatchSnapshot s)
        {
            local.Balls.Clear();
            foreach (MatchBallState b in s.Balls) local.Balls.Add(new PoolSimulation.Ball { Number = b.Number, Position = b.Position, Velocity = b.Velocity, Height = b.Height, InPlay = b.InPlay });
        }

        static string T(string text) => UiLocalization.Translate(text);
        /// <summary>
        /// In solo play seat 1 is the bot; two players on one device always count as human. It
        /// needs snapshot to be set whenever session is.
        /// </summary>
        bool HumanTurn => session != null && !(solo && snapshot.Player == 1);
        Vector2 Aim => new Vector2(Mathf.Cos(aimAngle * Mathf.Deg2Rad), Mathf.Sin(aimAngle * Mathf.Deg2Rad));
        /// <summary>
        /// Rotation sessions decide kitchen placement themselves; classic play limits the cue ball
        /// to the kitchen only on the break.
        /// </summary>
        bool KitchenOnly => session is AlternatingRotationSession r ? r.KitchenPlacement : snapshot.Break;

        void StartMatch()
        {
            try
            {
                // Any ArgumentException in this block, this missing profile or one from the
                // profile calls, becomes the notice and no match starts.
                LocalPlayerProfile me = profiles.Find(first) ?? throw new ArgumentException("Выберите профиль");
                if (solo) profiles.RememberSolo(first); else profiles.RememberPair(first, second);
                players = new[] { me, solo ? new LocalPlayerProfile { id = "bot", name = "Бот" } : profiles.Find(second) };
            }
            catch (ArgumentException e) { notice = e.Message; return; }
            recorder = new PlaytestRecorder(logFolder, players[0], players[1], rotation ? AlternatingRotationRules.Id : PlaytestRecorder.Ruleset);
            racks = 0; NewRack();
        }

        void NewRack()
        {
            string id = Guid.NewGuid().ToString("N");
            // Rotation's Alternate starter: the first player changes from rack to rack.
            session = rotation ? new AlternatingRotationSession(id, racks % 2, RotationConfig.Default) : new MatchSession(id);
            // racks was read before this increment, so the first rack passes 0 to the rotation
            // session and a rematch passes 1, switching starters.
            racks++; commandNumber = lastEvent = 0; aimAngle = 0f; notice = result = null; replaying = rackEnded = starterNoted = false; shotBefore = null;
            // The local simulation and the rules are brought in line with the new session before
            // the recorder sees the rack.
            snapshot = session.Snapshot(); Mirror(snapshot); rules.ApplySnapshot(snapshot);
            recorder.BeginRack(snapshot);
        }

        void Leave()
        {
            // A null session sends OnGUI back to the menu and makes FixedUpdate and Update return
            // at once.
            recorder.EndSession(); session = null; notice = result = null;
            cueBody.position = new Vector3(0f, -2f, 0f);
        }

        void Send(MatchCommand command)
        {
            // Taken fresh from the session rather than the cached snapshot, so a recorded shot
            // starts from the exact state before it.
            MatchSnapshot before = session.Snapshot();
            // Commands always go in as the seat whose turn it is, for humans and the bot alike;
            // the command number is spent even if the command is refused.
            MatchCommandResult outcome = session.Apply(snapshot.Player, ++commandNumber, command);
            if (outcome != MatchCommandResult.Accepted)
            {
                // Placement gets its own message, InvalidPhase means the balls are still moving,
                // and any other refusal shows the enum name.
                notice = command.Kind == MatchCommandKind.PlaceCue ? "Здесь поставить нельзя" : outcome == MatchCommandResult.InvalidPhase ? "Шары в движении" : outcome.ToString();
                return;
            }
            notice = null; snapshot = session.Snapshot();
            // Copies a placed cue ball into the local simulation at once, so clearance and aiming
            // see the new position before the next FixedUpdate.
            if (command.Kind == MatchCommandKind.PlaceCue) Mirror(snapshot);
            if (command.Kind == MatchCommandKind.Shoot) { shotBefore = before; shotCommand = command; shotSeat = before.Player; shotEvents.Clear(); result = null; }
        }

        void Drag(PointerEventData e)
        {
            if (!HumanTurn) return;
            // In ball in hand one pixel moves the spot 0.002 units: a 100-pixel drag moves it 0.2.
            if (snapshot.Phase == MatchPhase.BallInHand) { spot += e.delta * .002f; return; }
            if (snapshot.Phase != MatchPhase.Aiming || e.delta.x == 0f) return;
            // 0.2 degrees per pixel, so 450 pixels turn the aim 90 degrees; every horizontal drag
            // step sends an Aim command.
            aimAngle += e.delta.x * .2f;
            Send(new MatchCommand { Kind = MatchCommandKind.Aim, Direction = Aim, Tip = tip });
        }

        void Release()
        {
            // A release under 1% power is treated as a cancel.
            if (!HumanTurn || snapshot.Phase != MatchPhase.Aiming || power < .01f) { power = 0f; return; }
            // Raises the cue just enough to clear the balls for this aim and tip.
            CueClearance.Solve(local, Aim, tip, 0f, out elevation);
            Send(new MatchCommand { Kind = MatchCommandKind.Shoot, Direction = Aim, Tip = tip, Power = power, Elevation = elevation });
            power = 0f;
        }

        void FixedUpdate()
        {
            if (session == null) return;
            session.Step();
            snapshot = session.Snapshot();
            bool resolved = false;
            int starter = -1;
            // Only events numbered after lastEvent come back, and lastEvent advances as each one
            // is read, so none is handled twice.
            session.EventsSince(lastEvent, events);
            foreach (MatchEvent e in events)
            {
                lastEvent = e.Number;
                if (shotBefore != null) shotEvents.Add(e);
                if (e.Kind == MatchEventKind.ShotCommitted)
                {
                    // The replay starts from the ball state last copied from the session and runs
                    // until TurnResolved.
                    local.Shoot(e.Direction, PoolSimulation.ShotSpeed(e.Power), e.Tip, e.Elevation); replaying = true;
                    if (soundOn) audioPlayer.CueStrike(PoolSimulation.ShotSpeed(e.Power));
                }
                if (e.Kind == MatchEventKind.TurnResolved) resolved = true;
                // Notes the starter once per classic rack, at the first TurnStarted after the
                // break phase.
                if (e.Kind == MatchEventKind.TurnStarted && !rotation && !starterNoted && !snapshot.Break) { starter = e.Player; starterNoted = true; }
            }
            if (replaying)
            {
                local.Step(MatchSession.FixedStep);
                if (soundOn) { audioPlayer.PlayImpacts(local.ImpactEvents); audioPlayer.UpdateRolling(local.Balls, MatchSession.FixedStep); }
            }
            if (resolved && replaying)
            {
                var highlights = ShotHighlights.Collect(local);
                // No highlights, or no object ball pocketed in this shot, leaves result null;
                // otherwise the labels are joined after a heading.
                result = highlights.Count == 0 || !shotEvents.Exists(e => e.Kind == MatchEventKind.BallPocketed && e.Ball != 0) ? null : "ИТОГ УДАРА · " + string.Join(" · ", highlights.ConvertAll(ShotHighlights.Label));
                replaying = false;
            }
            // Rotation shots are recorded from the session's own shot records below, but
            // shotBefore is cleared in both modes.
            if (resolved && shotBefore != null) { if (!rotation) recorder.RecordShot(shotSeat, shotBefore, snapshot, shotCommand, shotEvents); shotBefore = null; }
            if (starter >= 0) recorder.NoteStarter(starter);
            if (session is AlternatingRotationSession rotationSession)
                while (rotationSession.TryTakeShot(out RotationShotRecord record)) recorder.RecordRotationShot(record);
            // Copying is held back during a replay so the shot being replayed is not overwritten;
            // ball objects follow the session snapshot either way.
            if (!replaying) Mirror(snapshot);
            rules.ApplySnapshot(snapshot);
            MoveBalls(snapshot.Balls);
            // After a foul the ball-in-hand spot starts at (-0.8, 0).
            if (resolved && snapshot.Phase == MatchPhase.BallInHand) spot = new Vector2(-.8f, 0f);
            // Finished stays set across many fixed steps, and rackEnded keeps the rack from being
            // closed more than once.
            if (snapshot.Phase == MatchPhase.Finished && !rackEnded)
            {
                rackEnded = true;
                if (rotation) recorder.RecordRotationClockLoss(snapshot);
                recorder.EndRack(snapshot);
            }
        }

        void Update()
        {
            // Nothing happens during a replay, for the cue drawing and the bot alike.
            if (session == null || replaying) return;
            if (HumanTurn && snapshot.Phase == MatchPhase.Aiming)
            {
                CueClearance.Solve(local, Aim, tip, 0f, out elevation);
                // The visible length falls below CueClearance.Length when something blocks the
                // full cue.
                visible = CueClearance.VisibleLength(local, Aim, tip, elevation, CueClearance.Length);
                cueBody.localScale = new Vector3(1f / 90.909091f, visible / CueClearance.Length / 3.125f, 1f / 90.909091f);
                // Pitch 90 lays the cylinder flat and elevation tilts it; yaw comes from the aim
                // vector, so an aim of (1, 0) gives 90 degrees, along world x.
                cueBody.rotation = Quaternion.Euler(90f + elevation, Mathf.Atan2(Aim.x, Aim.y) * Mathf.Rad2Deg, 0f);
                // Centred half its visible length back from the contact point, so the near end of
                // the cylinder touches the cue ball.
                cueBody.position = CueClearance.Contact(local.Cue.Position, Aim, tip) - CueClearance.Direction(Aim, elevation) * (visible * .5f);
            }
            // The bot only acts on its own Aiming or BallInHand turn, and the pause restarts each
            // time its turn begins.
            if (HumanTurn || (snapshot.Phase != MatchPhase.Aiming && snapshot.Phase != MatchPhase.BallInHand)) { botWait = 0f; return; }
            botWait += Time.deltaTime;
            if (botWait < 1f) return;
            botWait = 0f;
            if (snapshot.Phase == MatchPhase.BallInHand)
            {
                bool placed = rotation ? BotShotPlanner.TryPlaceRotationCue(local, snapshot.TargetBall, KitchenOnly, level, out Vector2 at) : BotShotPlanner.TryPlaceCue(local, rules, out at);
                // Without a placement from the planner it tries (-0.8, 0); if that is refused the
                // bot tries again a second later.
                Send(new MatchCommand { Kind = MatchCommandKind.PlaceCue, CuePosition = placed ? at : new Vector2(-.8f, 0f) });
                return;
            }
            BotShotPlan plan;
            bool planned = rotation ? BotShotPlanner.TryPlanRotation(local, snapshot.TargetBall, level, out plan) : BotShotPlanner.TryPlan(local, rules, level, out plan);
            Vector2 direction = planned ? plan.Direction : Vector2.right;
            CueClearance.Solve(local, direction, Vector2.zero, 0f, out float raise);
            // Without a plan the bot shoots straight along x at 0.85 power, always with the tip at
            // the centre.
            Send(new MatchCommand { Kind = MatchCommandKind.Shoot, Direction = direction, Power = plan.Strength > 0f ? PoolSimulation.PowerForShotSpeed(plan.Strength) : .85f, Elevation = raise });
        }

        void OnGUI()
        {
            if (session == null) Menu(); else Match();
        }

        void Menu()
        {
            // The panel is 600 pixels wide and centred; profile rows start at y = 150 and step
            // down 34 pixels each.
            float x = Screen.width * .5f - 300f, y = 150f;
            gui.WoodPanel(new Rect(x, 20f, 600f, 70f));
            gui.TitleLine(new Rect(x + 20f, 30f, 560f, 2f));
            GUI.Label(new Rect(x, 40f, 600f, 40f), T("Бильярд · выберите, с кем играть"));
            gui.LeatherPanel(new Rect(x, 100f, 600f, 600f));
            GUI.Label(new Rect(x + 20f, 110f, 560f, 30f), T("Ваш профиль"));
            foreach (LocalPlayerProfile p in profiles.All)
            {
                // Choosing a profile other than first makes it first and moves the old first to
                // second: first A and second B, then C clicked, gives first C and second A.
                if (gui.Button(new Rect(x + 20f, y, 270f, 30f), p.name, false, p.id == first || p.id == second) && p.id != first) { second = first; first = p.id; }
                y += 34f;
            }
            GUI.Label(new Rect(x + 300f, 150f, 280f, 30f), T("ИГРОК 1") + ": " + (profiles.Find(first)?.name ?? "—") + " · " + T("ИГРОК 2") + ": " + (solo ? T("Бот") : profiles.Find(second)?.name ?? "—"));
            newName = GUI.TextField(new Rect(x + 20f, y, 270f, 30f), newName);
            if (gui.Button(new Rect(x + 300f, y, 140f, 30f), T("СОЗДАТЬ")))
            {
                // A new profile becomes the first player the same way, and the text field clears
                // only when Create succeeds.
                try { LocalPlayerProfile made = profiles.Create(newName); second = first; first = made.id; newName = ""; notice = null; }
                catch (ArgumentException e) { notice = e.Message; }
            }
            y += 44f;
            if (gui.Button(new Rect(x + 20f, y, 130f, 34f), "CLASSIC", false, !rotation)) rotation = false;
            if (gui.Button(new Rect(x + 160f, y, 130f, 34f), "ROTATION", false, rotation)) rotation = true;
            if (gui.Button(new Rect(x + 300f, y, 280f, 34f), T("Против компьютера"), false, solo)) solo = true;
            if (gui.Button(new Rect(x + 300f, y + 38f, 280f, 34f), T("Вдвоём на одном устройстве"), false, !solo)) solo = false;
            y += 80f;
            if (solo)
                foreach (var (caption, difficulty) in new[] { ("НОВИЧОК", BotDifficulty.Beginner), ("ОБЫЧНЫЙ", BotDifficulty.Regular), ("СИЛЬНЫЙ", BotDifficulty.Strong) })
                    if (gui.Button(new Rect(x + 20f + (int)difficulty * 190f, y, 180f, 34f), T(caption), false, level == difficulty)) level = difficulty;
            y += 44f;
            if (gui.Button(new Rect(x + 20f, y, 560f, 40f), T("ИГРАТЬ"), true)) StartMatch();
            y += 50f;
            if (gui.Button(new Rect(x + 20f, y, 180f, 34f), T("ЯЗЫК / LANGUAGE"))) UiLocalization.Toggle();
            if (gui.Button(new Rect(x + 210f, y, 180f, 34f), SoundLabel)) soundOn = !soundOn;
            if (gui.Button(new Rect(x + 400f, y, 180f, 34f), T("Поделиться журналом")))
            {
                try { notice = PlaytestRecorder.ExportLatest(logFolder); }
                catch (Exception e) { notice = "Ошибка экспорта: " + e.Message; }
            }
            if (notice != null) GUI.Label(new Rect(x + 20f, y + 44f, 560f, 30f), T(notice));
        }

        void Match()
        {
            float w = Screen.width, h = Screen.height;
            gui.WoodPanel(new Rect(0f, 0f, w, 56f));
            GUI.Label(new Rect(20f, 8f, 500f, 40f), T(players[0].name) + "  " + snapshot.Points[0] + " : " + snapshot.Points[1] + "  " + T(players[1].name));
            GUI.Label(new Rect(540f, 8f, 300f, 40f), T("Ходит ") + T(players[snapshot.Player].name));
            // Classic play always shows the turn clock; rotation shows it only while ShotSeconds
            // is positive and adds each seat's own clock, flagged under 30 seconds.
            if (!rotation || snapshot.ShotSeconds > 0f) gui.Timer(new Rect(860f, 8f, 90f, 40f), Clock(snapshot.TurnSeconds), snapshot.TurnSeconds < 10f);
            if (rotation)
                for (int seat = 0; seat < 2; seat++) gui.Timer(new Rect(960f + seat * 100f, 8f, 90f, 40f), Clock(snapshot.PlayerSeconds[seat]), snapshot.PlayerSeconds[seat] < 30f);
            // Returns at once because Leave has cleared the session the rest of the HUD reads.
            if (gui.Button(new Rect(w - 110f, 10f, 100f, 36f), T("МЕНЮ"))) { Leave(); return; }
            GUI.Label(new Rect(20f, 64f, 800f, 30f), T(snapshot.Message));
            if (rotation && snapshot.TargetBall > 0) GUI.Label(new Rect(840f, 64f, 200f, 30f), T("Цель №") + snapshot.TargetBall);
            if (result != null) GUI.Label(new Rect(20f, 96f, 800f, 30f), T(result));
            if (notice != null) GUI.Label(new Rect(20f, 128f, 800f, 30f), T(notice));
            if (snapshot.Phase == MatchPhase.Finished)
            {
                // A negative Winner means a draw.
                GUI.Label(new Rect(w * .5f - 200f, h * .5f - 60f, 400f, 30f), snapshot.Winner >= 0 ? T("Победитель: ") + T(players[snapshot.Winner].name) : T("Ничья"));
                // NewRack raises racks, so a rotation rematch swaps the starting seat.
                if (gui.Button(new Rect(w * .5f - 200f, h * .5f, 190f, 40f), T("Ещё партия"), true)) { recorder.RematchRequested(true); NewRack(); }
                if (gui.Button(new Rect(w * .5f + 10f, h * .5f, 190f, 40f), T("Закончить"))) { recorder.RematchRequested(false); Leave(); }
                return;
            }
            // No controls are shown while a shot is moving or being replayed.
            if (replaying || snapshot.Phase == MatchPhase.ShotInMotion) return;
            if (!HumanTurn) { GUI.Label(new Rect(20f, h - 60f, 600f, 30f), T(snapshot.Phase == MatchPhase.BallInHand ? "Бот ставит биток" : "Бот выбирает удар")); return; }
            if (snapshot.Phase == MatchPhase.BallInHand)
            {
                GUI.Label(new Rect(20f, h - 100f, 600f, 30f), T("БИТОК С РУКИ · ВЫБЕРИТЕ МЕСТО"));
                GUI.Label(new Rect(20f, h - 60f, 600f, 30f), T(local.IsFree(spot, KitchenOnly) ? "Место свободно" : "Здесь поставить нельзя"));
                if (gui.Button(new Rect(w - 260f, h - 70f, 240f, 50f), T("ПОСТАВИТЬ БИТОК"), true)) Send(new MatchCommand { Kind = MatchCommandKind.PlaceCue, CuePosition = spot });
                return;
            }
            GUI.Label(new Rect(20f, h - 60f, 700f, 30f), T("ПО СТОЛУ — ПРИЦЕЛ · КИЙ — СИЛА · ТОЧКА — ВРАЩЕНИЕ"));
            if (visible < CueClearance.Length) GUI.Label(new Rect(20f, h - 100f, 700f, 30f), T("Кий укорочен · удар доступен"));
            gui.ActionFace(new Rect(w - 130f, h - 330f, 110f, 220f), T("ТЯНИ ↓"), T("СИЛА") + " " + Mathf.RoundToInt(power * 100f) + "%");
            gui.PowerTrack(new Rect(w - 400f, h - 90f, 260f, 40f), power);
            gui.TipRing(new Rect(w - 130f, h - 100f, 80f, 80f));
        }

        /// <summary>
        /// Rounds up to whole seconds: 75.2 gives 76, shown as 1:16; 9 gives 0:09.
        /// </summary>
        static string Clock(float seconds) { int s = Mathf.CeilToInt(seconds); return s / 60 + ":" + (s % 60).ToString("00"); }

        /// <summary>
        /// Closes the recorder's session if a match was ever started.
        /// </summary>
        void OnDestroy() { if (recorder != null) recorder.EndSession(); }
    }
}
