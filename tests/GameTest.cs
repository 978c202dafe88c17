using System;
using System.IO;
using RoR2;
using UnityEngine;
using Xunit;
using ZalsaTro.Host;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalsaTro.Tests
{
    /// <summary>
    /// Starts the plug-in the way the host does, in a fresh config folder, and captures its log.
    /// </summary>
    public abstract class GameTest : IDisposable
    {
        protected readonly string Root = Path.Combine(Path.GetTempPath(), "zalsatro-test-" + Guid.NewGuid().ToString("N"));
        readonly StringWriter log = new StringWriter();
        readonly TextWriter console = Console.Out;

        protected string Log => log.ToString();
        protected Plugin Plugin => GameHost.Plugin;
        protected string ConfigPath => Path.Combine(Root, "config", Plugin.Guid + ".cfg");

        /// <summary>
        /// Lines written to the config file before the start, e.g. "[G05 Kjaros Band]" then "Enabled = false".
        /// </summary>
        protected void Start(bool lookingGlass = false, params string[] config)
        {
            Directory.CreateDirectory(Path.Combine(Root, "config"));
            if (config.Length > 0) File.WriteAllLines(ConfigPath, config);
            Console.SetOut(log);
            GameHost.Start(Root, lookingGlass);
        }

        /// <summary>
        /// A body of the given team with the items given, its stats calculated.
        /// </summary>
        protected static CharacterBody Body(TeamIndex team, params (ItemDef item, int count)[] items)
        {
            CharacterBody body = CharacterMaster.Spawn("CommandoBody", Vector3.zero, team);
            foreach (var (item, count) in items) body.inventory.GiveItem(item, count);
            body.MarkAllStatsDirty();
            return body;
        }

        public void Dispose()
        {
            GameHost.Stop();
            // Tests that force procs replace the game's generator; the next test starts from a fresh one.
            Util.rng = new Random();
            Console.SetOut(console);
            if (Directory.Exists(Root)) Directory.Delete(Root, true);
        }
    }
}
