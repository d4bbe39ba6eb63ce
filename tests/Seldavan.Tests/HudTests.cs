using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Seldavan;
using TMPro;
using UnityEngine;
using UnityPlayer;
using Xunit;

namespace Seldavan.Tests
{
    public sealed class HudTests : IDisposable
    {
        public HudTests()
        {
            // Shutdown destroys every object that has a Transform and resets the time, the pending
            // input and the quit code, so leftovers from an earlier test cannot leak into this
            // one.
            Player.Shutdown();
            Table.Isolate();
            UiLocalization.SetEnglish(false);
            // Boot invokes every RuntimeInitializeOnLoadMethod method, with the BeforeSceneLoad
            // ones first, and those methods are what create the client.
            Player.Boot(typeof(MobilePoolHud).Assembly);
        }
        public void Dispose() => Player.Shutdown();

        /// <summary>
        /// Only the last frame's text is returned, and a count of 0 gives null.
        /// </summary>
        static string Frames(int count) { string screen = null; for (int i = 0; i < count; i++) screen = Player.Frame(.05f); return screen; }
        /// <summary>
        /// The frame that takes the click may be redrawn halfway through, so the second frame is
        /// the one that shows the screen the click led to.
        /// </summary>
        static string Click(string caption) { Player.Click(caption); return Frames(2); }
        /// <summary>
        /// One frame lets the text field take the typed name before the create button is pressed.
        /// </summary>
        static string Create(string name) { Player.Type(name); Frames(1); return Click("СОЗДАТЬ"); }
        static string Log => Path.Combine(Application.persistentDataPath, "playtest");
        /// <summary>
        /// Before any log file exists this returns an empty array, so the PlayUntil predicates see
        /// an empty log rather than an error.
        /// </summary>
        static JObject[] Lines() => PlaytestRecorder.LatestPath(Log) is string path ? File.ReadAllLines(path).Select(JObject.Parse).ToArray() : new JObject[0];
        static Renderer Body(string name) => UnityEngine.Object.FindObjectsByType<Renderer>().First(r => r.name == name);

        // Plays frames, pulling the cue on each turn the screen offers it, until the log holds the wanted line.
        static JObject[] PlayUntil(Func<JObject[], bool> done)
        {
            // 4000 frames of 0.05 s give the match at most 200 s of game time.
            for (int i = 0; i < 4000; i++)
            {
                // A pull of -240 in y sends pointer-down, drag and pointer-up events to the Cue
                // object and its children, and it yields the 0.8 power checked in the classic
                // test.
                if (Frames(1).Contains("ТЯНИ ↓")) Player.Drag("Cue", 0f, -240f);
                if (done(Lines())) return Lines();
            }
            throw new Exception("the match did not get there");
        }

        [Fact]
        public void LaunchBuildsAndDressesTheTableAndFramesTheCamera()
        {
            var client = GameObject.Find("Seldavan Client");
            Camera camera = client.GetComponent<Camera>();
            Assert.NotNull(client.GetComponent<MobilePoolHud>());
            foreach (string name in new[] { "Frame", "Cloth", "Long cushion", "End cushion", "Table pedestal", "Leg", "Cue stick" }) Assert.NotNull(GameObject.Find(name));
            // The table has six pockets, each a renderer of its own under the same name.
            Assert.Equal(6, UnityEngine.Object.FindObjectsByType<Renderer>().Count(r => r.name == "Pocket"));
            Assert.NotNull(GameObject.Find("Seldavan club art"));
            Assert.Equal("Oiled American walnut", Body("Frame").sharedMaterial.name);
            Assert.Equal("Forest tournament baize", Body("Cloth").sharedMaterial.name);
            // The stick's own renderer starts disabled, while its maple shaft child exists.
            Assert.False(Body("Cue stick").enabled);
            Assert.Contains(GameObject.Find("Cue stick").GetComponentsInChildren<Renderer>(), r => r.name == "Maple shaft");
            // The balls are numbered 0 to 6 plus 8, with no 7.
            foreach (int number in new[] { 0, 1, 2, 3, 4, 5, 6, 8 }) Assert.Equal("Polished phenolic ball " + number, Body("Ball " + number).sharedMaterial.name);
            Assert.Null(GameObject.Find("Ball 7"));
            Assert.Equal(2f * PoolSimulation.Radius, GameObject.Find("Ball 1").transform.localScale.x, 5);
            Color[][] room = Table.Private<Color[][]>(RenderSettings.customReflectionTexture, "faces");
            // With 64 texels per row, 32 * 64 + 32 is row 32, column 32. The red value there must
            // be above 2 on the upward face and below 1 on the downward one.
            Assert.True(room[(int)CubemapFace.PositiveY][32 * 64 + 32].r > 2f && room[(int)CubemapFace.NegativeY][32 * 64 + 32].r < 1f);
            Vector3 toTable = -camera.transform.position;
            // The camera sits at the distance CameraFraming requires for the origin, to 3
            // decimals, and a dot product above .999 means it looks within about 2.6 degrees of
            // the table.
            Assert.Equal(CameraFraming.RequiredDistance(camera.transform.rotation, Vector3.zero, camera.fieldOfView, camera.aspect), toTable.magnitude, 3);
            Assert.True(Vector3.Dot(toTable.normalized, camera.transform.rotation * Vector3.forward) > .999f);

            string screen = Frames(2);
            Assert.Contains("Бильярд · выберите, с кем играть", screen);
            // The sound toggle is the only TextMeshPro text in the scene at launch.
            Assert.Equal("Звук · включён", UnityEngine.Object.FindObjectsByType<TextMeshProUGUI>().Single().text);
            Click("Звук · включён");
            Assert.Contains("Звук · выключен", Frames(1));
        }

        [Fact]
        public void MenuRefusesAnEmptyNameTurnsEnglishAndExportsNothingYet()
        {
            Frames(1);
            // An empty name is refused with the length rule.
            Assert.Contains("Имя: от 1 до 20 символов", Create(""));
            Assert.Contains("Пока нет данных для экспорта", Click("Поделиться журналом"));
            Click("ЯЗЫК / LANGUAGE");
            string english = Frames(1);
            Assert.Contains("Billiards · choose your opponent", english);
            Assert.Contains("[Share playtest log]", english);
            Assert.Contains("No data to export yet", english);
            Assert.Contains("Sound · on", english);
            // In English the toggle's caption is just LANGUAGE.
            Click("LANGUAGE");
            Assert.Contains("Бильярд · выберите, с кем играть", Frames(1));
        }

        [Fact]
        public void ClassicAgainstTheComputerRecordsThePlayersBreakAndTheComputersShot()
        {
            Frames(1);
            Create("Анна");
            Assert.Contains("Ходит Анна", Click("ИГРАТЬ"));
            // The log ends up holding the human's break followed by the bot's reply.
            JObject[] lines = PlayUntil(log => log.Any(l => (string)l["type"] == "shot_end" && (string)l["player"] == "bot"));
            string me = (string)lines[0]["player_ids"][0];
            Assert.Equal("bot", (string)lines[0]["player_ids"][1]);
            Assert.Equal(me, (string)lines[1]["breaker"]);
            var shots = lines.Where(l => (string)l["type"] == "shot_end").ToList();
            Assert.Equal(me, (string)shots[0]["player"]);
            Assert.Equal(0.8f, (float)shots[0]["power"], 3);
            Assert.Contains(lines, l => (string)l["type"] == "rack_starter");
            Click("МЕНЮ");
            // Returning to the menu writes session_end as the final log line.
            Assert.Equal("session_end", (string)Lines().Last()["type"]);
        }

        [Fact]
        public void RotationForTwoBreaksByItselfAndRecordsTheFirstPlayersShot()
        {
            Frames(1);
            Create("Анна"); Create("Борис");
            Click("ROTATION"); Click("Вдвоём на одном устройстве");
            Click("ИГРАТЬ");
            string screen = "";
            // The loop waits up to 1000 frames for the pull prompt, that is, until the automatic
            // break has finished.
            for (int i = 0; i < 1000 && !screen.Contains("ТЯНИ ↓"); i++) screen = Frames(1);
            Assert.Contains("Ходит Борис", screen);
            Assert.Contains("Цель №1", screen);
            JObject[] lines = PlayUntil(log => log.Any(l => (string)l["type"] == "shot_end"));
            Assert.Equal(AlternatingRotationRules.Id, (string)lines[1]["ruleset_id"]);
            // In rotation the break is made automatically, by neither player.
            Assert.Equal("neutral_auto", (string)lines[1]["breaker"]);
            Assert.Equal((string)lines[0]["player_ids"][0], (string)lines[1]["starter"]);
            Assert.Equal((string)lines[0]["player_ids"][0], (string)lines.Last()["player"]);
            Assert.Equal(new[] { "Борис", "Анна" }, lines[0]["player_names"].Select(t => (string)t));
        }
    }
}
