// Stand-in for the Unity engine: application, time, logging, player prefs and JSON utility.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public enum RuntimeInitializeLoadType { AfterSceneLoad, BeforeSceneLoad }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeLoadType loadType { get; }
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType = RuntimeInitializeLoadType.AfterSceneLoad) { this.loadType = loadType; }
    }

    public static class Application
    {
        public static string version => "0.1";
        public static bool runInBackground { get; set; }
        // The exit code asked for by Quit; the player ends its loop once it is set.
        public static int? quitCode { get; internal set; }
        /// <summary>
        /// Only records the first exit code asked for, while Unity's Quit shuts down the running
        /// player.
        /// </summary>
        public static void Quit(int exitCode = 0) { if (quitCode == null) quitCode = exitCode; }
        public static string persistentDataPath
        {
            get
            {
                string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Seldavan");
                Directory.CreateDirectory(path);
                return path;
            }
        }
    }

    public static class SystemInfo { public static string deviceModel => Environment.MachineName; }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = .02f;
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1280 by 720 here, while Unity reports the real screen or window size, so
        /// layouts built on these values never see another size.
        /// </summary>
        public static int width => 1280;
        public static int height => 720;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.Out.WriteLine(message);
        public static void LogError(object message) => Console.Error.WriteLine(message);
        public static void LogException(Exception exception) => Console.Error.WriteLine(exception);
    }

    public static class PlayerPrefs
    {
        static Dictionary<string, string> values;
        static string File => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");
        static Dictionary<string, string> Values => values ??= System.IO.File.Exists(File)
            ? JsonConvert.DeserializeObject<Dictionary<string, string>>(System.IO.File.ReadAllText(File)) : new Dictionary<string, string>();
        public static int GetInt(string key, int defaultValue = 0) => Values.TryGetValue(key, out string v) && int.TryParse(v, out int i) ? i : defaultValue;
        public static void SetInt(string key, int value) => Values[key] = value.ToString();
        public static void Save() => System.IO.File.WriteAllText(File, JsonConvert.SerializeObject(Values));
    }

    // Unity's rule: an object's public instance fields, inherited ones first, never properties; enums as numbers.
    public static class JsonUtility
    {
        sealed class FieldsOnly : DefaultContractResolver
        {
            protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization) =>
                type.GetFields(BindingFlags.Public | BindingFlags.Instance).Where(f => !f.IsInitOnly)
                    .OrderBy(f => Depth(f.DeclaringType)).Select(f =>
                    {
                        JsonProperty property = CreateProperty(f, memberSerialization);
                        property.Readable = property.Writable = true;
                        return property;
                    }).ToList();
            static int Depth(Type type) { int depth = 0; for (; type != null; type = type.BaseType) depth++; return depth; }
        }
        static readonly JsonSerializerSettings Settings = new JsonSerializerSettings { ContractResolver = new FieldsOnly() };

        public static string ToJson(object obj, bool prettyPrint = false) =>
            obj == null ? "" : JsonConvert.SerializeObject(obj, prettyPrint ? Formatting.Indented : Formatting.None, Settings);
        public static T FromJson<T>(string json) => JsonConvert.DeserializeObject<T>(json, Settings);
    }
}
