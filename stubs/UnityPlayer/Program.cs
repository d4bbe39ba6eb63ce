// Stand-in player: does the Unity engine's part of starting the game and no more. It calls the game's
// [RuntimeInitializeOnLoadMethod] methods, runs the frames in real time, prints the text each frame draws,
// and takes clicks, typing and drags from standard input.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Object = UnityEngine.Object;

namespace UnityPlayer
{
    public static class Player
    {
        static float fixedTime, holdUntil;

        public static void Boot(Assembly game)
        {
            var methods = game.GetTypes().SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                .Select(m => (method: m, attribute: m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>())).Where(p => p.attribute != null)
                .OrderBy(p => p.attribute.loadType == RuntimeInitializeLoadType.BeforeSceneLoad ? 0 : 1).ToList();
            foreach (var (method, _) in methods) method.Invoke(null, null);
        }

        static List<Behaviour> Live() => Object.FindObjectsByType<Behaviour>().Where(b => b.enabled).ToList();

        // One frame: the fixed steps due by now, then Update and OnGUI; returns the text the frame drew.
        public static string Frame(float deltaTime)
        {
            Time.time += deltaTime;
            Time.deltaTime = Time.fixedDeltaTime;
            while (fixedTime + Time.fixedDeltaTime <= Time.time) { fixedTime += Time.fixedDeltaTime; foreach (Behaviour b in Live()) Object.Send(b, "FixedUpdate"); }
            Time.deltaTime = deltaTime;
            foreach (Behaviour b in Live()) Object.Send(b, "Update");
            GUI.drawn.Clear();
            foreach (Behaviour b in Live()) Object.Send(b, "OnGUI");
            return string.Join("\n", GUI.drawn.Concat(Object.FindObjectsByType<TextMeshProUGUI>().Select(t => t.text).Where(t => t.Length > 0)));
        }

        public static void Click(string caption) => GUI.pendingClick = caption;
        public static void Type(string text) => GUI.pendingText = text;

        public static void Drag(string objectName, float dx, float dy)
        {
            GameObject target = GameObject.Find(objectName);
            if (target == null) { Console.Error.WriteLine("No object named " + objectName); return; }
            var e = new PointerEventData();
            foreach (var h in target.GetComponentsInChildren<IPointerDownHandler>()) h.OnPointerDown(e);
            e.delta = new Vector2(dx, dy); e.position += e.delta;
            foreach (var h in target.GetComponentsInChildren<IDragHandler>()) h.OnDrag(e);
            foreach (var h in target.GetComponentsInChildren<IPointerUpHandler>()) h.OnPointerUp(e);
        }

        // Ends the game: OnDestroy on every live behaviour, then the exit code asked for.
        public static int Shutdown()
        {
            foreach (GameObject go in Object.FindObjectsByType<Transform>().Select(t => t.gameObject).ToList()) Object.Destroy(go);
            int code = Application.quitCode ?? 0;
            Application.quitCode = null; Time.time = fixedTime = holdUntil = 0f; GUI.pendingClick = GUI.pendingText = null;
            return code;
        }

        // One input line: click CAPTION, type TEXT, drag OBJECT DX DY, wait SECONDS or quit.
        static void Command(string line)
        {
            Console.WriteLine("> " + line);
            string verb = line.Split(' ')[0], rest = line.Length > verb.Length ? line.Substring(verb.Length + 1) : "";
            string[] parts = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            switch (verb)
            {
                case "click": Click(rest); break;
                case "type": Type(rest); break;
                case "drag" when parts.Length == 3: Drag(parts[0], Number(parts[1]), Number(parts[2])); break;
                case "wait": holdUntil = Time.time + Number(rest); break;
                case "quit": Application.Quit(0); break;
                default: Console.Error.WriteLine("Unknown command: " + line); break;
            }
        }
        static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

        static int Main()
        {
            var input = new BlockingCollection<string>();
            new Thread(() => { string line; while ((line = Console.In.ReadLine()) != null) if (line.Trim().Length > 0) input.Add(line.Trim()); }) { IsBackground = true }.Start();
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; Application.Quit(0); };
            using var term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; Application.Quit(0); });
            Boot(typeof(Seldavan.MatchServerBootstrap).Assembly);
            var clock = Stopwatch.StartNew();
            double last = 0;
            string shown = "", previous = null;
            bool settled = false;
            int frames = 0;
            while (Application.quitCode == null)
            {
                // The next line waits until the last one has acted and the screen it left is settled and printed.
                if (Time.time >= holdUntil && settled && input.TryTake(out string line)) { Command(line); settled = false; frames = 2; }
                double now = clock.Elapsed.TotalSeconds;
                string screen = Frame((float)Math.Min(now - last, .1));
                last = now;
                // A line that the frames after it left untaken is dropped, so the next one can come.
                if (frames > 0 && --frames == 0 && (GUI.pendingClick != null || GUI.pendingText != null))
                {
                    Console.Error.WriteLine(GUI.pendingClick != null ? "No button captioned " + GUI.pendingClick : "No text field on the screen");
                    GUI.pendingClick = GUI.pendingText = null;
                }
                // A screen counts once two frames in a row agree, so a frame changed halfway by a click is not shown.
                if (frames == 0 && screen == previous)
                {
                    if (screen != shown) { Console.WriteLine("----\n" + screen); shown = screen; }
                    settled = true;
                }
                previous = screen;
                Thread.Sleep(Math.Max(0, 16 - (int)((clock.Elapsed.TotalSeconds - now) * 1000)));
            }
            return Shutdown();
        }
    }
}
