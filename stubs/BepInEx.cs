// Stand-in for BepInEx, the plug-in loader, which can't be had here: the attribute that names a
// plug-in, its base class, and a log source that writes to the console.
using System;
using System.Reflection;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) => this.Name = Name;

        public string Name { get; }
    }

    public class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        // The log source is named after the plug-in's BepInPlugin name.
        protected BaseUnityPlugin() => Logger = new Logging.ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>().Name);

        protected Logging.ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName) => this.sourceName = sourceName;

        public void LogWarning(object data) => Console.WriteLine("[Warning:" + sourceName + "] " + data);

        public void LogError(object data) => Console.WriteLine("[Error  :" + sourceName + "] " + data);
    }
}
