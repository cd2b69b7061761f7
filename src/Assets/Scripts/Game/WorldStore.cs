/*
 * Stores each world as a folder under Root holding a world.json written with JsonUtility from
 * WorldMeta, whose public fields carry the seed, player state, inventory slots, clock and weather.
 * List reads every folder's json, Create makes a unique folder and saves its first metadata, Save
 * rewrites the json through a temp file, and Delete removes a world's folder. SeedFrom turns typed
 * text into a world seed.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Stratum.Game
{
    /// <summary>
    /// Worlds live in their own folders under persistentDataPath, each with a world.json.
    /// Saving is local & immediate.
    /// </summary>
    [Serializable]
    public sealed class WorldMeta
    {
        public int version = 1;
        public string name;
        public int seed;
        public bool creative;
        public bool hasPlayer;
        public float px, py, pz, yaw, pitch;
        public bool flying;
        public float sx, sy, sz;        // the WorldGen-sampled spawn (0,0,0 = unknown → sample once)
        public float time = 0.30f;
        public int day = 1;
        public int selected;
        public float health = 20, food = 20, saturation = 5;
        public System.Collections.Generic.List<SlotSave> slots = new System.Collections.Generic.List<SlotSave>();
        public long created, lastPlayed;
        public int difficulty = 2;      // 0 peaceful, 1 easy, 2 normal, 3 hard
        public bool hasBed;
        public int xpLevel, xpPoints;
        public float weatherLeft = 900f;
        public int weather;             // 0 clear, 1 rain, 2 storm
        public int bx, by, bz;          // bed spawn
        public double minutesPlayed;
        /// <summary>
        /// Not written to the json; List and Create set it from the folder path, and Save and
        /// Delete read it.
        /// </summary>
        [NonSerialized] public string Folder;
    }

    [Serializable]
    public sealed class SlotSave
    {
        public string item;
        public int count, wear;
    }

    public static class WorldStore
    {
        public static string Root =>
            Path.Combine(Application.persistentDataPath, "worlds");

        public static System.Collections.Generic.List<WorldMeta> List()
        {
            var worlds = new System.Collections.Generic.List<WorldMeta>();
            if (!Directory.Exists(Root)) return worlds;
            foreach (var dir in Directory.GetDirectories(Root))
            {
                string json = Path.Combine(dir, "world.json");
                if (!File.Exists(json)) continue;
                try
                {
                    var m = JsonUtility.FromJson<WorldMeta>(File.ReadAllText(json));
                    m.Folder = dir;
                    worlds.Add(m);
                }
                catch (Exception e) { Debug.LogWarning($"skipping world {dir}: {e.Message}"); }
            }
            // Newest lastPlayed comes first; a world whose json fails to read or parse is logged
            // and left out.
            return worlds.OrderByDescending(m => m.lastPlayed).ToList();
        }

        public static WorldMeta Create(string name, int seed, bool creative, int difficulty = 2)
        {
            Directory.CreateDirectory(Root);
            // Keeps only letters, digits, spaces, '-' and '_', so "My/World" becomes "MyWorld"; if
            // that folder exists, the next tries are "MyWorld 2", "MyWorld 3" and so on.
            string safe = new string((name ?? "World")
                .Where(c => char.IsLetterOrDigit(c) || c == ' ' || c == '-' || c == '_').ToArray()).Trim();
            if (safe.Length == 0) safe = "World";
            string folder = Path.Combine(Root, safe);
            int n = 2;
            while (Directory.Exists(folder)) folder = Path.Combine(Root, $"{safe} {n++}");
            Directory.CreateDirectory(folder);

            // The display name keeps the typed text, trimmed, and only the folder name is
            // sanitized; both timestamps are UTC ticks.
            var m = new WorldMeta
            {
                name = string.IsNullOrWhiteSpace(name) ? "New World" : name.Trim(),
                seed = seed, creative = creative, difficulty = difficulty,
                created = DateTime.UtcNow.Ticks, lastPlayed = DateTime.UtcNow.Ticks,
                Folder = folder
            };
            Save(m);
            return m;
        }

        public static void Save(WorldMeta m)
        {
            // write the temp file, then move it over the real one
            string json = Path.Combine(m.Folder, "world.json");
            string tmp = json + ".tmp";
            File.WriteAllText(tmp, JsonUtility.ToJson(m, prettyPrint: true));
            if (File.Exists(json)) File.Delete(json);
            File.Move(tmp, json);
        }

        public static void Delete(WorldMeta m)
        {
            // Deletes only when Folder starts with Root, so a null or outside path is ignored.
            if (m == null || m.Folder == null || !m.Folder.StartsWith(Root)) return;
            Directory.Delete(m.Folder, recursive: true);
        }

        /// <summary>Seed from a string: a number is used as is, text is hashed.</summary>
        public static int SeedFrom(string text)
        {
            // Blank input yields a random seed within half the int range; " 42 " parses to 42
            // directly.
            if (string.IsNullOrWhiteSpace(text)) return UnityEngine.Random.Range(int.MinValue / 2, int.MaxValue / 2);
            if (int.TryParse(text.Trim(), out int n)) return n;
            int hash = 23;
            // Text hash starts at 23 and multiplies by 31 per character, so "a" gives 23 × 31 + 97
            // = 810.
            foreach (char c in text.Trim()) hash = hash * 31 + c;
            return hash;
        }
    }
}
