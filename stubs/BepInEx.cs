// Stand-in for the BepInEx plugin loader: the plugin attribute and the plugin base class with its logger.
// The example start and the tests do the loader's part by adding the plugin component to a GameObject.
using System;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }

        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = version;
        }
    }

    public sealed class ManualLogSource
    {
        private readonly string source;

        public ManualLogSource(string source)
        {
            this.source = source;
        }

        public void LogWarning(object data)
        {
            Console.WriteLine("[Warning:" + source + "] " + data);
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        private ManualLogSource logger;

        // Named after the plugin, as the loader names each plugin's log source.
        protected ManualLogSource Logger => logger ??= new ManualLogSource(
            ((BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin)))?.Name ?? GetType().Name);
    }
}
