using System;
using System.IO;
using System.Linq;
using Example;
using SuperFantasyKingdom;
using SuperFantasyKingdom.Buildings;
using UnityEngine;
using Xunit;

// Plugin.Book, the stand-in singletons and the Harmony patches are static, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WorkerPresets.Tests
{
    // The program as the start joins it: the stand-in game, the plug-in loaded, a run started; commands as a player types them.
    public abstract class Session : IDisposable
    {
        protected readonly string Saves = Path.Combine(Path.GetTempPath(), "worker-presets-tests-" + Guid.NewGuid().ToString("N"));

        protected Session()
        {
            Restart("0.8.071");
        }

        protected void Restart(string version)
        {
            Engine.Clear();
            Program.Start(version, Saves);
        }

        public void Dispose()
        {
            Engine.Clear();
            if (Directory.Exists(Saves))
            {
                Directory.Delete(Saves, true);
            }
        }

        // Runs each command with its frame and returns the screen after the last one.
        protected static string Do(params string[] commands)
        {
            return commands.Aggregate("", (screen, command) => Program.Command(command));
        }

        protected static BuildingCity Building(string title)
        {
            return CityManager.Instance.GetBuildings().Concat(CityManager.Instance.GetOutposts()).First(b => b.GetTitle() == title);
        }

        // A farm, then the preset panel opened from its worker panel.
        protected static string OpenPanel()
        {
            return Do("build worker Farm 0 0 max=4 amount=2 Farm", "workers 10 10", "open Farm", "click Worker Presets");
        }
    }
}
