// The host's part, as BepInEx and the game play it: starts the plugin, sets the stack limit
// through the plugin's settings drawer, puts the stacks into a player's inventory, stores them
// all in a chest and prints the chest's slots.
// Usage: dotnet run --project example -- LIMIT NAME:STACK...   (such as 100 Wood:250)
using System;
using System.Linq;
using BepInEx.Configuration;
using CyvaNia.ChestStacks;
using UnityEngine;

if (args.Length == 0 || !int.TryParse(args[0], out _))
{
    Console.WriteLine("usage: example LIMIT NAME:STACK...   (such as 100 Wood:250; kinds: Wood, Stone, ArrowWood, SwordIron)");
    return 1;
}
var host = new GameObject();
var plugin = host.AddComponent<ChestStacksPlugin>();
ConfigEntryBase entry = plugin.Config["Stacks", "Stack limit"];
object settings = entry.Description.Tags.Single(tag => tag.GetType().Name == "ConfigurationManagerAttributes");
GUILayout.Typed = args[0];
((Action<ConfigEntryBase>)settings.GetType().GetField("CustomDrawer").GetValue(settings))(entry);

var player = new Inventory(8, 4);
foreach (string stack in args.Skip(1))
{
    string[] parts = stack.Split(':');
    var item = ObjectDB.CreateItem(parts[0], parts.Length == 2 && int.TryParse(parts[1], out int amount) ? amount : 0);
    if (item == null || item.m_stack <= 0 || !player.AddItem(item))
        Console.WriteLine($"skipped {stack}: not NAME:STACK of a known kind, or the player's inventory is full");
}
var chest = new GameObject().AddComponent<Container>().GetInventory();
chest.MoveAll(player);
Console.WriteLine($"Chest slots (stack limit {((ConfigEntry<int>)entry).Value}):");
foreach (var item in chest.GetAllItems().OrderBy(item => item.m_gridPos.y).ThenBy(item => item.m_gridPos.x))
    Console.WriteLine($"  ({item.m_gridPos.x},{item.m_gridPos.y}) {item.m_shared.m_name} {item.m_stack}");
foreach (var item in player.GetAllItems())
    Console.WriteLine($"  left in the player's inventory: {item.m_shared.m_name} {item.m_stack}");
host.SendMessage("OnDestroy");
return 0;
