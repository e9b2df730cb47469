/*
 * Shared test fixture: its static constructor builds the world once into a fresh temporary config
 * folder before any Host member is used. Its helpers empty the local player's inventory, add items
 * by prefab name, capture console output and pump frames, all on the one global player and
 * ObjectDB.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using UnityEngine;
using Xunit;

// The plug-in is loaded once per process, as the loader does; its patches and settings are global.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RepairCost.Tests
{
    internal static class Host
    {
        /// <summary>
        /// A new GUID per run keeps each run's config files apart; PluginTests reads the written
        /// settings file from here.
        /// </summary>
        internal static readonly string ConfigPath = Path.Combine(Path.GetTempPath(), "RepairCostTests-" + Guid.NewGuid().ToString("N"));

        static Host() => World.Build(ConfigPath);

        /// <summary>The example host's world, its player's inventory emptied.</summary>
        internal static Inventory EmptyInventory()
        {
            var inventory = Player.m_localPlayer.GetInventory();
            inventory.GetAllItems().Clear();
            return inventory;
        }

        internal static ItemDrop.ItemData Give(string prefabName, int amount) =>
            Player.m_localPlayer.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(prefabName), amount);

        /// <summary>
        /// Restoring Console.Out in finally keeps a throwing action from leaving later tests
        /// writing into this capture.
        /// </summary>
        internal static string ConsoleOutput(Action action)
        {
            var original = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(original);
            }

            return output.ToString();
        }

        internal static void RunFrames(double seconds, Func<bool> until = null)
        {
            var clock = Stopwatch.StartNew();
            // With no until, the null-conditional gives null, which is not true, so the loop runs
            // for the full time.
            while (clock.Elapsed.TotalSeconds < seconds && until?.Invoke() != true)
            {
                Frame.Run();
                // The sleep lets real time pass between frames, so waits measured in seconds mean
                // something.
                Thread.Sleep(10);
            }
        }
    }
}
