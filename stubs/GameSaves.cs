// Stand-in for the game's saves: the run's data, the save file reader and writer, the run's data manager and the
// tavern checkpoint. Files go to the folder that the start sets in SaveManager.Folder; the JSON is Newtonsoft's.
using System;
using System.IO;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using UnityEngine;

namespace SuperFantasyKingdom
{
    public sealed class GameData
    {
        public string runID;
        public string hash;
    }

    public static class SaveManager
    {
        public static string Folder;

        // The file's text, or null when there is no file.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string Load(string path) => File.Exists(path) ? File.ReadAllText(path) : null;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static GameData LoadGameData(string path)
        {
            string json = Load(path);
            return json == null ? null : JsonConvert.DeserializeObject<GameData>(json);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Save(string path, string json, bool backup)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, json);
        }
    }

    public sealed class GameDataManager : MonoBehaviour
    {
        public static GameDataManager Instance { get; private set; }
        private GameData m_GameData;

        private void Awake() => Instance = this;

        private string GetPath() => Path.Combine(SaveManager.Folder, "run.json");

        // Reads the run's save, or starts new data when there is none.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PositionWorldBuildings()
        {
            m_GameData = SaveManager.LoadGameData(GetPath())
                ?? new GameData { runID = Guid.NewGuid().ToString("N"), hash = Guid.NewGuid().ToString("N") };
        }

        // Starts the run from m_GameData; the tavern checkpoint keeps the run's data.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Load()
        {
            Tavern.TavernSaveManager.Instance.m_GameData = m_GameData;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Save()
        {
            SaveManager.Save(GetPath(), JsonConvert.SerializeObject(m_GameData), true);
        }

        // Starts a run from a checkpoint's data, as the tavern does.
        public void StartFrom(GameData data)
        {
            m_GameData = data;
            Load();
        }
    }
}

namespace SuperFantasyKingdom.Tavern
{
    public sealed class TavernSaveManager : MonoBehaviour
    {
        public static TavernSaveManager Instance { get; private set; }
        internal GameData m_GameData;

        private void Awake() => Instance = this;

        private string GetPath() => Path.Combine(SaveManager.Folder, "tavern.json");

        public GameData GetGameData() => m_GameData;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Save()
        {
            SaveManager.Save(GetPath(), JsonConvert.SerializeObject(m_GameData), true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Load()
        {
            m_GameData = SaveManager.LoadGameData(GetPath());
        }
    }
}
