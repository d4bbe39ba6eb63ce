/*
 * Exercises the on-device files: the local profile list, the JSONL playtest log and the saved
 * language choice. Each test writes under its own GUID-named folder inside
 * Application.persistentDataPath, which the last test confirms lies under the temporary directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Seldavan;
using UnityEngine;
using Xunit;

namespace Seldavan.Tests
{
    public class StorageTests
    {
        static string Folder() => Path.Combine(Application.persistentDataPath, Guid.NewGuid().ToString("N"));

        [Fact]
        public void ProfilesAreCreatedPersistedAndPairedAndBadNamesRefused()
        {
            string folder = Folder();
            var profiles = new LocalProfiles(folder);
            // Names are trimmed before they are stored.
            var anna = profiles.Create("  Анна ");
            var boris = profiles.Create("Борис");
            Assert.Equal("Анна", anna.name);
            // An empty name and a 21-character name both break the 1-to-20 length rule. A tab is
            // an invalid character, and a name differing from an existing one only in case counts
            // as a duplicate.
            foreach (var (name, refusal) in new[] { ("", "Имя: от 1 до 20 символов"), (new string('я', 21), "Имя: от 1 до 20 символов"), ("a\tb", "Имя содержит недопустимый символ"), ("анна", "Такое имя уже есть") })
                Assert.Equal(refusal, Assert.Throws<ArgumentException>(() => profiles.Create(name)).Message);
            Assert.Equal("Выберите два разных профиля", Assert.Throws<ArgumentException>(() => profiles.RememberPair(anna.id, anna.id)).Message);
            Assert.Equal("Выберите профиль", Assert.Throws<ArgumentException>(() => profiles.RememberSolo("nobody")).Message);
            // Boris is remembered as first and Anna as second; a pair of one profile and an
            // unknown solo id were refused above.
            profiles.RememberPair(boris.id, anna.id);

            // A new LocalProfiles on the same folder reads back both profiles and the remembered
            // pair. RememberSolo then replaces LastFirst, and that change is also written to disk.
            var reloaded = new LocalProfiles(folder);
            Assert.Equal(new[] { "Анна", "Борис" }, reloaded.All.Select(p => p.name));
            Assert.Equal(boris.id, reloaded.LastFirst);
            Assert.Equal(anna.id, reloaded.LastSecond);
            reloaded.RememberSolo(anna.id);
            Assert.Equal(anna.id, new LocalProfiles(folder).LastFirst);

            // A corrupt profiles.json does not throw: the next load starts with an empty list.
            File.WriteAllText(Path.Combine(folder, "profiles.json"), "{ broken");
            Assert.Empty(new LocalProfiles(folder).All);
        }

        [Fact]
        public void RecorderWritesOneJsonLinePerEventAndExportsTheLatest()
        {
            string folder = Folder();
            // Before any log exists, LatestPath is null and export reports that there is nothing
            // to export.
            Assert.Null(PlaytestRecorder.LatestPath(folder));
            Assert.Equal("Пока нет данных для экспорта", PlaytestRecorder.ExportLatest(folder));
            var first = new LocalPlayerProfile { id = "p1", name = "Анна" }; var second = new LocalPlayerProfile { id = "p2", name = "Бот" };
            var recorder = new PlaytestRecorder(folder, first, second);
            var match = new MatchSession("m");
            MatchSnapshot before = match.Snapshot();
            recorder.BeginRack(before);
            var command = new MatchCommand { Kind = MatchCommandKind.Shoot, Direction = Vector2.right, Power = 0.9f };
            match.Apply(0, 1, command);
            var events = new List<MatchEvent>();
            // Plays one real shot, collecting events until TurnResolved, so RecordShot gets
            // genuine before and after snapshots.
            for (int i = 0; i < 5000 && !events.Any(e => e.Kind == MatchEventKind.TurnResolved); i++) { match.Step(); match.EventsSince(0, events); }
            recorder.RecordShot(0, before, match.Snapshot(), command, events);
            recorder.NoteStarter(1);
            recorder.EndRack(match.Snapshot());
            recorder.RematchRequested(false);
            // EndSession is called twice, yet only one session_end line is expected.
            recorder.EndSession(); recorder.EndSession();

            // Each line parses as its own JSON object with schema_version 1. Seats are written as
            // profile ids: breaker p1 for seat 0, and starter p2 after NoteStarter(1).
            // state_before has 8 entries, the 7 racked balls plus the cue ball.
            var lines = File.ReadAllLines(recorder.PathOnDevice).Select(JObject.Parse).ToList();
            Assert.Equal(new[] { "session_start", "rack_start", "shot_end", "rack_starter", "rack_end", "rematch_requested", "session_end" }, lines.Select(l => (string)l["type"]));
            Assert.All(lines, l => Assert.Equal(1, (int)l["schema_version"]));
            Assert.Equal(PlaytestRecorder.Ruleset, (string)lines[0]["ruleset"]);
            Assert.Equal(new[] { "p1", "p2" }, lines[0]["player_ids"].Select(t => (string)t));
            Assert.Equal("p1", (string)lines[1]["breaker"]);
            Assert.Equal(7, (int)lines[1]["ball_count"]);
            Assert.Equal(1, (int)lines[2]["shot_number"]);
            Assert.Equal(0.9f, (float)lines[2]["power"]);
            Assert.Equal(8, lines[2]["state_before"].Count());
            Assert.Equal("p2", (string)lines[4]["starter"]);
            Assert.Equal(1, (int)lines[4]["shot_count"]);
            Assert.Equal(1, (int)lines[6]["racks_played"]);

            // Export names the newest log in its message and copies that file's full text to the
            // system clipboard.
            Assert.Equal(recorder.PathOnDevice, PlaytestRecorder.LatestPath(folder));
            Assert.Equal("JSONL скопирован · " + recorder.PathOnDevice, PlaytestRecorder.ExportLatest(folder));
            Assert.Equal(File.ReadAllText(recorder.PathOnDevice), GUIUtility.systemCopyBuffer);
        }

        [Fact]
        public void RotationRecorderLogsShotsAndAClockLoss()
        {
            string folder = Folder();
            // Hand-made shot counting balls 1 and 2: it is logged with a multi_pot_count of 2 and
            // later as one double in rack_end. The session's one-second player clock then runs out
            // within 2000 steps.
            var recorder = new PlaytestRecorder(folder, new LocalPlayerProfile { id = "a" }, new LocalPlayerProfile { id = "b" }, AlternatingRotationRules.Id);
            var session = new AlternatingRotationSession("r", 1, new RotationConfig { PlayerSeconds = 1, ShotSeconds = 0 });
            recorder.BeginRack(session.Snapshot());
            recorder.RecordRotationShot(new RotationShotRecord { Shooter = 1, Counted = new[] { 1, 2 }, FoulType = null, Potted = new[] { 1, 2 }, Respotted = new int[0], StateBefore = new MatchBallState[0], StateAfter = new MatchBallState[0] });
            for (int i = 0; i < 2000 && session.Snapshot().Phase != MatchPhase.Finished; i++) session.Step();
            recorder.RecordRotationClockLoss(session.Snapshot());
            recorder.EndRack(session.Snapshot());
            var lines = File.ReadAllLines(recorder.PathOnDevice).Select(JObject.Parse).ToList();
            Assert.Equal(new[] { "session_start", "rack_start", "shot_end", "player_timeout", "rack_end" }, lines.Select(l => (string)l["type"]));
            // The rotation break is automatic, so breaker is neutral_auto. Starter and timed-out
            // player are both seat 1, id b. rack_end gives the reason as player_timeout where the
            // session snapshot says player_clock.
            Assert.Equal("neutral_auto", (string)lines[1]["breaker"]);
            Assert.Equal("b", (string)lines[1]["starter"]);
            Assert.Equal(2, (int)lines[2]["multi_pot_count"]);
            Assert.Equal("b", (string)lines[3]["player"]);
            Assert.Equal("player_timeout", (string)lines[4]["win_reason"]);
            Assert.Equal(1, (int)lines[4]["double_count"]);
        }

        [Fact]
        public void EnglishIsPersistedAndTranslatesPhrasesAndWords()
        {
            Assert.StartsWith(Path.GetTempPath(), Application.persistentDataPath);
            UiLocalization.SetEnglish(false);
            Assert.Equal("Разбейте пирамиду", UiLocalization.Translate("Разбейте пирамиду"));
            UiLocalization.Toggle();
            // Toggle saves the choice under Seldavan.Language in PlayerPrefs.json. Translate
            // handles fixed phrases and phrases carrying a number such as 2 or #3. The finally
            // block restores Russian because the setting is static.
            try
            {
                Assert.True(UiLocalization.English);
                Assert.Contains("Seldavan.Language", File.ReadAllText(Path.Combine(Application.persistentDataPath, "PlayerPrefs.json")));
                Assert.Equal("Break the rack", UiLocalization.Translate("Разбейте пирамиду"));
                Assert.Equal("Pocketed 2 · opponent's turn", UiLocalization.Translate("Забито 2 · ход соперника"));
                Assert.Equal("Computer", UiLocalization.Translate("Бот"));
                Assert.Equal("Target #3", UiLocalization.Translate("Цель №3"));
            }
            finally { UiLocalization.SetEnglish(false); }
        }
    }
}
