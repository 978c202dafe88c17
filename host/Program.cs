// The start: plays BepInEx's chainloader and the game starting the plug-in on the stand-ins.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using LookingGlass.ItemStatsNameSpace;
using MonoMod.RuntimeDetour;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace ZalsaTro.Host
{
    public static class GameHost
    {
        public static GameObject Plugins { get; private set; }
        public static Plugin Plugin { get; private set; }

        /// <summary>
        /// Loads LookingGlass when its assembly lies beside the host, then the plug-in, then lets
        /// the game load, which raises RoR2Application.onLoad. The config lives under root.
        /// </summary>
        public static void Start(string root, bool lookingGlass = true)
        {
            string config = Path.Combine(root, "config");
            Directory.CreateDirectory(config);
            // The game's own RoR2.dll stands beside the host, where Paths.ManagedPath points.
            Paths.SetPaths(Path.GetDirectoryName(typeof(Run).Assembly.Location), config);
            NetworkServer.active = true;
            Plugins = new GameObject("BepInEx_Manager");
            string glass = Path.Combine(AppContext.BaseDirectory, "LookingGlass.dll");
            if (lookingGlass && File.Exists(glass))
            {
                Type type = Assembly.LoadFrom(glass).GetTypes().Single(t => typeof(BaseUnityPlugin).IsAssignableFrom(t));
                Chainloader.AddPlugin(Plugins, type);
            }
            Plugin = (Plugin)Chainloader.AddPlugin(Plugins, typeof(Plugin));
            RoR2Application.Load();
        }

        /// <summary>
        /// Destroys the plug-ins (OnDestroy runs) and every live object, ready for another start.
        /// </summary>
        public static void Stop()
        {
            if (Plugins) UnityEngine.Object.Destroy(Plugins);
            Chainloader.PluginInfos.Clear();
            StandIn.Reset();
            RoR2Application.Reset();
        }
    }

    public static class Program
    {
        public static int Main()
        {
            string root = Path.Combine(Path.GetTempPath(), "zalsatro-host-" + Environment.ProcessId);
            GameHost.Start(root);
            for (int i = 0; i < 3; i++) StandIn.Tick();
            bool lookingGlass = Chainloader.PluginInfos.ContainsKey("droppod.lookingglass");
            foreach (ItemDef item in ItemCatalog.allItemDefs)
            {
                Console.WriteLine(item.name + ": " + Language.GetString(item.descriptionToken));
                // LookingGlass's tooltip reaches its method through the call table, where the plug-in's hooks apply.
                if (lookingGlass) Console.WriteLine(CallTable.Call(typeof(ItemStats), "GetItemDescription", null, item, 1, null));
            }
            GameHost.Stop();
            Directory.Delete(root, true);
            return 0;
        }
    }
}
