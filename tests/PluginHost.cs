/*
 * Base class for the test classes. It captures console output so that log lines can be asserted,
 * starts the plugin on a GameObject with a chosen limit, and builds inventories with helpers.
 * Dispose unloads the plugin and resets the network session, the language and the console, so that
 * the next test starts clean.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using CyvaNia.ChestStacks;
using UnityEngine;
using Xunit;

// Harmony's patches are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ChestStacks.Tests
{
    /// <summary>Plays BepInEx and the game: starts the plugin on a GameObject and unloads it after each test.</summary>
    public abstract class PluginHost : IDisposable
    {
        /// <summary>
        /// The real console writer, which Dispose puts back.
        /// </summary>
        private readonly TextWriter _console = Console.Out;
        private GameObject _host;
        protected readonly StringWriter Output = new StringWriter();
        protected ChestStacksPlugin Plugin;

        /// <summary>
        /// The redirect happens before Start, so the plugin's load message is captured too.
        /// </summary>
        protected PluginHost() => Console.SetOut(Output);

        /// <summary>
        /// Valid only after Start, because Plugin is null until then. The cast assumes the entry
        /// was bound as an int.
        /// </summary>
        protected ConfigEntry<int> Setting => (ConfigEntry<int>)Plugin.Config["Stacks", "Stack limit"];

        protected void Start(int limit = 0)
        {
            // Touching the game's type loads the game's assembly before the plugin looks types up
            // by name.
            _ = typeof(Inventory); // the game is loaded before its plugins
            _host = new GameObject();
            Plugin = _host.AddComponent<ChestStacksPlugin>();
            Setting.Value = limit;
        }

        /// <summary>
        /// SendMessage reaches the plugin's Update and OnDestroy by name, as the engine calls them.
        /// </summary>
        protected void Update() => _host.SendMessage("Update");

        protected void Unload() => _host.SendMessage("OnDestroy");

        /// <summary>Draws the setting as the settings screen does, with the text that the user types.</summary>
        protected string Draw(string typed = null)
        {
            // The first tag carries the settings-screen data. Its CustomDrawer field is read by
            // reflection and called with the entry.
            object tag = Setting.Description.Tags[0];
            // The buffer is cleared so that the result holds only what this one draw writes.
            Output.GetStringBuilder().Clear();
            GUILayout.Typed = typed;
            ((Action<ConfigEntryBase>)tag.GetType().GetField("CustomDrawer").GetValue(tag))(Setting);
            return Output.ToString();
        }

        protected static Inventory Chest() => new GameObject().AddComponent<Container>().GetInventory();

        protected static Inventory Holding(Inventory inventory, params ItemDrop.ItemData[] items)
        {
            foreach (var item in items)
                Assert.True(inventory.AddItem(item));
            return inventory;
        }

        protected static ItemDrop.ItemData Wood(int stack) => ObjectDB.CreateItem("Wood", stack);

        protected static ItemDrop.ItemData[] Swords(int count) =>
            Enumerable.Range(0, count).Select(_ => ObjectDB.CreateItem("SwordIron", 1)).ToArray();

        protected static int[] Stacks(Inventory inventory) => inventory.GetAllItems().Select(item => item.m_stack).ToArray();

        public void Dispose()
        {
            // Unload runs only if Start ran, since _host is null otherwise.
            if (_host != null)
                Unload();
            ZNet.EndSession();
            Localization.instance.m_language = "English";
            Console.SetOut(_console);
        }
    }
}
