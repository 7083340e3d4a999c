using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using IndustrialGoldSafe.Runtime;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// The mod loader's part: the gold-scrap mod first, as the plug-in depends on it, then every
    /// plug-in class of IndustrialGoldSafe.dll, all on one object that lives for the whole game.
    /// </summary>
    public static class Loader
    {
        public static GameObject Load(string configFolder)
        {
            Paths.ConfigPath = configFolder;
            Directory.CreateDirectory(configFolder);
            GameObject manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            manager.AddComponent<GoldScrapPlugin>();
            Assembly plugins = typeof(SafePlugin).Assembly;
            foreach (Type type in plugins.GetTypes().Where(t => t.GetCustomAttribute<BepInPlugin>() != null)) manager.AddComponent(type);
            return manager;
        }
    }
}
