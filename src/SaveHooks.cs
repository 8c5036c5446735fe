/*
 * Stores worker layout books inside the game's JSON saves and recovers them on load. Harmony
 * prefixes around the game's load and save entry points open a read or write scope and record that
 * file's path in static fields. Patches on the lower-level SaveManager string calls act only when
 * their path argument matches the recorded path. On write, the book is spliced into the JSON text
 * under a fixed key. On read, the JSON is parsed into an envelope whose book is tied to the
 * matching GameData in a weak table, which GameDataManager.Load and tavern saves later consult.
 */
using System;
using System.Runtime.CompilerServices;
using System.Reflection;
using HarmonyLib;
using Newtonsoft.Json;
using SuperFantasyKingdom;

namespace WorkerPresets;

internal static class SaveHooks
{
    private const string Key = "workerPresetsV1";
    /// <summary>
    /// Maps each GameData to the book it was loaded or started with; weak keys let entries vanish
    /// once the game drops the data.
    /// </summary>
    private static readonly ConditionalWeakTable<GameData, LayoutBook> Checkpoints = new();
    /// <summary>
    /// Current read scope, or null outside any load; each prefix keeps the outer value in __state
    /// and its finalizer puts it back, so nested scopes unwind in order.
    /// </summary>
    private static ReadContext reading;
    private static LayoutBook writing;
    private static string writePath;

    /// <summary>
    /// Shape of a save as far as this code reads it: the run identity plus the book, whose field
    /// name must equal Key.
    /// </summary>
    [Serializable]
    private sealed class Envelope
    {
        public string runID;
        public string hash;
        public LayoutBook workerPresetsV1;
    }

    private sealed class ReadContext
    {
        internal string Path;
        internal Envelope Selected;
    }

    [HarmonyPatch]
    private static class ReadScope
    {
        private static MethodBase[] TargetMethods()
        {
            return new MethodBase[]
            {
                AccessTools.Method(typeof(GameDataManager), "PositionWorldBuildings"),
                AccessTools.Method(typeof(SuperFantasyKingdom.Tavern.TavernSaveManager), "Load"),
            };
        }

        private static void Prefix(object __instance, out ReadContext __state)
        {
            __state = reading;
            reading = new ReadContext
            {
                Path = (string)AccessTools.Method(__instance.GetType(), "GetPath").Invoke(__instance, null),
            };
        }

        private static void Postfix(GameData ___m_GameData)
        {
            Attach(___m_GameData);
        }

        private static void Finalizer(ReadContext __state)
        {
            reading = __state;
        }
    }

    [HarmonyPatch(typeof(SaveManager), "LoadGameData")]
    private static class TavernCheckpoint
    {
        private static void Postfix(GameData __result)
        {
            Attach(__result);
        }
    }

    private static void Attach(GameData data)
    {
        var selected = reading?.Selected;
        // The book is attached only when it passes Valid and its runID and hash equal those of the
        // loaded data, so a book parsed from another run is dropped.
        if (selected?.workerPresetsV1?.Valid() != true || data == null
            || data.runID != selected.runID || data.hash != selected.hash)
        {
            return;
        }

        // ConditionalWeakTable.Add throws on an existing key, so any earlier entry is removed
        // first.
        Checkpoints.Remove(data);
        Checkpoints.Add(data, selected.workerPresetsV1);
    }

    [HarmonyPatch]
    private static class ReadJson
    {
        private static MethodBase TargetMethod()
        {
            return AccessTools.FirstMethod(typeof(SaveManager), m =>
                m.Name == "Load" && !m.IsGenericMethod && m.ReturnType == typeof(string));
        }

        private static void Postfix(string __0, string __result)
        {
            // SaveManager.Load may read other files inside the scope; only the file at the scope's
            // path is used.
            if (reading == null || __0 != reading.Path) return;
            // Cleared first so an envelope from an earlier read cannot be attached; a parse
            // failure also leaves it null.
            reading.Selected = null;
            // The text check skips deserializing saves that carry no book.
            if (string.IsNullOrEmpty(__result) || !__result.Contains("\"" + Key + "\"")) return;
            try { reading.Selected = JsonConvert.DeserializeObject<Envelope>(__result); }
            catch (JsonException) {}
        }
    }

    [HarmonyPatch(typeof(GameDataManager), "Load")]
    private static class Restore
    {
        private static void Prefix(GameData ___m_GameData)
        {
            // Without a checkpoint Plugin.Reset receives null.
            Plugin.Reset(___m_GameData != null && Checkpoints.TryGetValue(___m_GameData, out var book) ? book : null);
            // The fresh book of a new run becomes its data's checkpoint too, so tavern saves carry its layouts.
            if (___m_GameData != null) Checkpoints.AddOrUpdate(___m_GameData, Plugin.Book);
        }
    }

    [HarmonyPatch]
    private static class WriteScope
    {
        private static MethodBase[] TargetMethods()
        {
            return new MethodBase[]
            {
                AccessTools.Method(typeof(GameDataManager), "Save"),
                AccessTools.Method(typeof(SuperFantasyKingdom.Tavern.TavernSaveManager), "Save"),
            };
        }

        private static void Prefix(object __instance, out (LayoutBook Book, string Path) __state)
        {
            __state = (writing, writePath);
            writePath = (string)AccessTools.Method(__instance.GetType(), "GetPath").Invoke(__instance, null);
            if (__instance is SuperFantasyKingdom.Tavern.TavernSaveManager tavern)
            {
                var data = tavern.GetGameData();
                // A tavern save writes the book checkpointed for its GameData rather than the live
                // book, or nothing when none is recorded.
                writing = data != null && Checkpoints.TryGetValue(data, out var book) ? book : null;
                return;
            }

            writing = Plugin.Book;
        }

        /// <summary>
        /// Harmony runs finalizers even when the patched method throws, so the outer scope is
        /// restored either way.
        /// </summary>
        private static void Finalizer((LayoutBook Book, string Path) __state)
        {
            writing = __state.Book;
            writePath = __state.Path;
        }
    }

    [HarmonyPatch]
    private static class WriteJson
    {
        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(SaveManager), "Save", new[] { typeof(string), typeof(string), typeof(bool) })
                ?? AccessTools.Method(typeof(SaveManager), "Save", new[] { typeof(string), typeof(string) });
        }

        private static void Prefix(string __0, ref string __1)
        {
            // Skips writes outside a scope, writes to other paths, and books without saved
            // layouts.
            if (writing == null || __0 != writePath || !Plugin.HasSavedLayouts(writing)) return;
            // The book becomes one more property of the top-level object: for {"a":1} the last
            // brace is at index 6 and the text becomes {"a":1,"workerPresetsV1":{...}}.
            int close = __1.LastIndexOf('}');
            if (close >= 0) __1 = __1.Insert(close,
                ",\"" + Key + "\":" + JsonConvert.SerializeObject(writing));
        }
    }
}
