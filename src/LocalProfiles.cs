/*
 * Keeps named local player profiles, plus the ids of the last chosen first and second profiles, in
 * one JSON file. The constructor loads the file once, and Save rewrites it in full after every
 * change. Create, RememberPair and RememberSolo check their input against the in-memory list,
 * change it, then save. Find is the shared lookup by id that the remember methods use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Seldavan
{
    // Отдельной нативной папки нет: в WebGL Unity сохраняет этот файл в постоянную IndexedDB через Application.persistentDataPath.
    [Serializable]
    public sealed class LocalPlayerProfile
    {
        /// <summary>
        /// A 32-hex-digit GUID without dashes, set by Create. Find compares it with ordinal string
        /// equality.
        /// </summary>
        public string id;
        public string name;
        /// <summary>
        /// The UTC creation time in round-trip "o" format, kept as text.
        /// </summary>
        public string createdUtc;
    }

    [Serializable]
    internal sealed class LocalProfileFile
    {
        public string lastFirst;
        public string lastSecond;
        /// <summary>
        /// Initialised here so a new, empty store already has a list to add to.
        /// </summary>
        public List<LocalPlayerProfile> profiles = new List<LocalPlayerProfile>();
    }

    public sealed class LocalProfiles
    {
        private readonly string path;
        private readonly LocalProfileFile data;
        public IReadOnlyList<LocalPlayerProfile> All => data.profiles;
        public string LastFirst => data.lastFirst;
        public string LastSecond => data.lastSecond;

        public LocalProfiles(string directory)
        {
            Directory.CreateDirectory(directory);
            path = Path.Combine(directory, "profiles.json");
            // A missing file is not an error: the store starts empty and nothing is written until
            // the first Save.
            if (!File.Exists(path)) { data = new LocalProfileFile(); return; }
            // On any read or parse failure, the bad file is renamed to profiles.json.unreadable,
            // replacing an older one, and the store starts empty. The next Save therefore cannot
            // overwrite the unreadable data.
            try
            {
                data = JsonUtility.FromJson<LocalProfileFile>(File.ReadAllText(path));
                // A parse that yields no object or no list is handled the same way as a parse
                // exception.
                if (data == null || data.profiles == null) throw new InvalidDataException("Invalid profiles file");
            }
            catch (Exception ex) { Debug.LogError("Could not read local profiles: " + ex.Message); File.Move(path, path + ".unreadable", true); data = new LocalProfileFile(); }
        }

        public LocalPlayerProfile Find(string id) => data.profiles.Find(p => p.id == id);

        public LocalPlayerProfile Create(string rawName)
        {
            var name = rawName?.Trim();
            // Length counts UTF-16 code units after trimming, so "  Ann  " is stored as "Ann".
            // Null, blank and over-20-unit names are rejected.
            if (string.IsNullOrEmpty(name) || name.Length > 20) throw new ArgumentException("Имя: от 1 до 20 символов");
            // Control characters anywhere are refused. Then a name equal to an existing one
            // ignoring case ("ann" vs "Ann") is refused as a duplicate.
            foreach (var c in name) if (char.IsControl(c)) throw new ArgumentException("Имя содержит недопустимый символ");
            // Локальный браузерный слот, а не аккаунт.
            if (data.profiles.Exists(p => string.Equals(p.name, name, StringComparison.OrdinalIgnoreCase))) throw new ArgumentException("Такое имя уже есть");
            var profile = new LocalPlayerProfile { id = Guid.NewGuid().ToString("N"), name = name, createdUtc = DateTime.UtcNow.ToString("o") };
            data.profiles.Add(profile);
            // The profile is added before Save, so if saving throws it still stays in the
            // in-memory list.
            Save();
            return profile;
        }

        public void RememberPair(string firstId, string secondId)
        {
            // Equal ids (including both null) and ids with no matching profile are rejected before
            // anything changes.
            if (firstId == secondId || Find(firstId) == null || Find(secondId) == null) throw new ArgumentException("Выберите два разных профиля");
            data.lastFirst = firstId; data.lastSecond = secondId; Save();
        }

        public void RememberSolo(string profileId)
        {
            if (Find(profileId) == null) throw new ArgumentException("Выберите профиль");
            // Only lastFirst changes; lastSecond keeps whatever pair was remembered earlier.
            data.lastFirst = profileId; Save();
        }

        private void Save()
        {
            // The whole data object is rewritten each time, and BrowserStorage.Flush is called
            // only after the write returns.
            File.WriteAllText(path, JsonUtility.ToJson(data, true));
            BrowserStorage.Flush();
        }
    }
}
