// Stand-in of the game Valheim's own classes, which cannot be had from a registry: only the
// members that the plugin finds by name and what its host and tests need to drive them. The rules
// are the game's ones that the plugin changes, and they read m_shared.m_maxStackSize where the
// game reads it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public struct Vector2i
{
    public int x, y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }
}

/// <summary>The item database: the kinds of item by name.</summary>
public static class ObjectDB
{
    private static readonly Dictionary<string, ItemDrop.ItemData.SharedData> s_items =
        new[] { ("Wood", 50), ("Stone", 50), ("ArrowWood", 100), ("SwordIron", 1) }.ToDictionary(
            kind => kind.Item1, kind => new ItemDrop.ItemData.SharedData { m_name = kind.Item1, m_maxStackSize = kind.Item2 });

    /// <summary>A new item of the kind with this name, or null for an unknown name.</summary>
    public static ItemDrop.ItemData CreateItem(string name, int stack) =>
        s_items.TryGetValue(name, out var shared) ? new ItemDrop.ItemData { m_shared = shared, m_stack = stack } : null;
}

public class ItemDrop : MonoBehaviour
{
    /// <summary>The drops lying in the world.</summary>
    public static readonly List<ItemDrop> s_instances = new List<ItemDrop>();

    public ItemData m_itemData;

    private void Awake() => s_instances.Add(this);

    private void OnDestroy() => s_instances.Remove(this);

    /// <summary>One drop of the amount in the world; an amount of 0 or less drops the whole stack.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        var drop = new GameObject().AddComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        if (amount > 0)
            drop.m_itemData.m_stack = amount;
        return drop;
    }

    public class ItemData
    {
        public SharedData m_shared;
        public int m_stack = 1, m_quality = 1, m_variant;
        public float m_durability = 100f;
        public bool m_equipped;
        public long m_crafterID;
        public string m_crafterName = "";
        public Vector2i m_gridPos;

        public ItemData Clone() => (ItemData)MemberwiseClone();

        /// <summary>The two would stack: the same kind and quality.</summary>
        public bool Stacks(ItemData other) => other.m_shared.m_name == m_shared.m_name && other.m_quality == m_quality;

        public class SharedData
        {
            public string m_name;
            public int m_maxStackSize = 1;
        }
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly int m_width, m_height;

    public Inventory(int width, int height)
    {
        m_width = width;
        m_height = height;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    public ItemDrop.ItemData GetItemAt(int x, int y) =>
        m_inventory.Find(item => item.m_gridPos.x == x && item.m_gridPos.y == y);

    /// <summary>
    /// Fills the stacks of the same item up to the maximum, then puts the rest in a free slot.
    /// False when the inventory is full: what did not fit stays on the item.
    /// </summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        for (var stack = FindFreeStackItem(item); stack != null && item.m_stack > 0; stack = FindFreeStackItem(item))
        {
            int moved = Math.Min(item.m_stack, item.m_shared.m_maxStackSize - stack.m_stack);
            if (moved <= 0)
                break;
            stack.m_stack += moved;
            item.m_stack -= moved;
        }
        if (item.m_stack == 0)
            return true;
        var slot = FindEmptySlot();
        if (slot.x < 0)
            return false;
        item.m_gridPos = slot;
        m_inventory.Add(item);
        return true;
    }

    /// <summary>A saved stack at its slot, capped at the item's maximum.</summary>
    public bool AddItem(string name, int stack, float durability, Vector2i pos, bool equipped, int quality, int variant, long crafterID, string crafterName)
    {
        var item = ObjectDB.CreateItem(name, stack);
        if (item == null)
            return false;
        item.m_stack = Math.Min(stack, item.m_shared.m_maxStackSize);
        item.m_durability = durability;
        item.m_gridPos = pos;
        item.m_equipped = equipped;
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName;
        m_inventory.Add(item);
        return true;
    }

    private ItemDrop.ItemData FindFreeStackItem(ItemDrop.ItemData item) =>
        m_inventory.Find(stack => stack != item && stack.Stacks(item) && stack.m_stack < stack.m_shared.m_maxStackSize);

    private Vector2i FindEmptySlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null)
                    return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }

    public void RemoveItem(ItemDrop.ItemData item, int amount)
    {
        item.m_stack -= amount;
        if (item.m_stack <= 0)
            m_inventory.Remove(item);
    }

    /// <summary>Adds the item as AddItem does and takes from the source what was added.</summary>
    public void MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        var added = item.Clone();
        AddItem(added);
        fromInventory.RemoveItem(item, item.m_stack - (ContainsItem(added) ? 0 : added.m_stack));
    }

    /// <summary>
    /// Moves up to amount onto the slot at (x, y): all of it onto an empty slot, the room under the
    /// maximum onto the same item, nothing onto another item. True when the whole amount moved.
    /// </summary>
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        var target = GetItemAt(x, y);
        if (target == item)
            return true;
        int moved = Math.Min(amount, item.m_stack);
        if (target == null)
        {
            var piece = item.Clone();
            piece.m_stack = moved;
            piece.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(piece);
        }
        else if (target.Stacks(item))
        {
            moved = Math.Max(0, Math.Min(moved, target.m_shared.m_maxStackSize - target.m_stack));
            target.m_stack += moved;
        }
        else
            return false;
        fromInventory.RemoveItem(item, moved);
        return moved == amount;
    }

    /// <summary>Moves every item of the source that fits.</summary>
    public void MoveAll(Inventory fromInventory)
    {
        foreach (var item in fromInventory.GetAllItems().ToList())
            MoveItemToThis(fromInventory, item);
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(m_inventory.Count);
        foreach (var item in m_inventory)
        {
            pkg.Write(item.m_shared.m_name);
            pkg.Write(item.m_stack);
            pkg.Write(item.m_durability);
            pkg.Write(item.m_gridPos.x);
            pkg.Write(item.m_gridPos.y);
            pkg.Write(item.m_equipped);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_variant);
            pkg.Write(item.m_crafterID);
            pkg.Write(item.m_crafterName);
        }
    }

    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        for (int count = pkg.ReadInt(); count > 0; count--)
            AddItem(pkg.ReadString(), pkg.ReadInt(), pkg.ReadSingle(), new Vector2i(pkg.ReadInt(), pkg.ReadInt()),
                pkg.ReadBool(), pkg.ReadInt(), pkg.ReadInt(), pkg.ReadLong(), pkg.ReadString());
    }
}

public class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        m_writer.Write(data);
        m_stream.Position = 0;
    }

    public byte[] GetArray() => m_stream.ToArray();

    public void Write(int value) => m_writer.Write(value);
    public void Write(long value) => m_writer.Write(value);
    public void Write(float value) => m_writer.Write(value);
    public void Write(bool value) => m_writer.Write(value);
    public void Write(string value) => m_writer.Write(value);

    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
}

/// <summary>A storage chest: 5 by 2 slots.</summary>
public class Container : MonoBehaviour
{
    public List<ItemDrop.ItemData> m_defaultItems = new List<ItemDrop.ItemData>();
    /// <summary>What Save wrote for Load to read; in the game, the chest's network object keeps it.</summary>
    public byte[] m_savedItems;
    private Inventory m_inventory;

    private void Awake() => m_inventory = new Inventory(5, 2);

    public Inventory GetInventory() => m_inventory;

    public void AddDefaultItems()
    {
        foreach (var item in m_defaultItems)
            m_inventory.AddItem(item.Clone());
    }

    public void Save()
    {
        var pkg = new ZPackage();
        m_inventory.Save(pkg);
        m_savedItems = pkg.GetArray();
    }

    public void Load()
    {
        if (m_savedItems != null)
            m_inventory.Load(new ZPackage(m_savedItems));
    }
}

/// <summary>The grave that a player leaves at death, beside its Container.</summary>
public class TombStone : MonoBehaviour { }

/// <summary>An inventory's slots on the inventory screen.</summary>
public class InventoryGrid : MonoBehaviour
{
    public Inventory m_inventory;
    public readonly List<Element> m_elements = new List<Element>();

    public class Element
    {
        public Vector2i m_pos;
        public Text m_amount = new Text();
    }

    /// <summary>An element an item, whose label shows a stackable item's amount against its maximum.</summary>
    public void UpdateGui()
    {
        m_elements.Clear();
        foreach (var item in m_inventory.GetAllItems())
            m_elements.Add(new Element
            {
                m_pos = item.m_gridPos,
                m_amount = { text = item.m_shared.m_maxStackSize > 1 ? $"{item.m_stack}/{item.m_shared.m_maxStackSize}" : "" }
            });
    }

    /// <summary>Drops the item onto the slot at pos: a different item there swaps with it whole, else it moves onto the slot.</summary>
    public bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos)
    {
        var target = m_inventory.GetItemAt(pos.x, pos.y);
        if (target == null || target == item || target.Stacks(item))
            return m_inventory.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y);
        fromInventory.GetAllItems().Remove(item);
        m_inventory.GetAllItems().Remove(target);
        target.m_gridPos = item.m_gridPos;
        item.m_gridPos = pos;
        fromInventory.GetAllItems().Add(target);
        m_inventory.GetAllItems().Add(item);
        return true;
    }
}

/// <summary>The inventory screen, with the open chest and the item being dragged.</summary>
public class InventoryGui : MonoBehaviour
{
    public Container m_currentContainer;
    public ItemDrop.ItemData m_dragItem;

    /// <summary>Whether the slot's item can take the dragged item: the same item with room under its maximum.</summary>
    public bool CanStackDragItem(ItemDrop.ItemData item) =>
        m_dragItem != null && item != m_dragItem && item.Stacks(m_dragItem) && item.m_stack < item.m_shared.m_maxStackSize;
}

public class Localization
{
    public static Localization instance { get; } = new Localization();

    public string m_language = "English";

    public string GetSelectedLanguage() => m_language;
}

/// <summary>The game's network host. The host starts a session as server (or single player) or as a client, and ends it.</summary>
public class ZNet
{
    private readonly bool m_isServer;

    private ZNet(bool isServer) => m_isServer = isServer;

    public static ZNet instance { get; private set; }

    public bool IsServer() => m_isServer;

    public static void StartSession(bool isServer)
    {
        instance = new ZNet(isServer);
        ZRoutedRpc.instance = new ZRoutedRpc();
    }

    public static void EndSession()
    {
        instance = null;
        ZRoutedRpc.instance = null;
    }
}

/// <summary>The game's routed calls, delivered to the handlers registered in this process.</summary>
public class ZRoutedRpc
{
    public static readonly long Everybody = 0L;
    private readonly List<(string name, Action<long, object[]> handler)> m_handlers = new List<(string, Action<long, object[]>)>();

    public static ZRoutedRpc instance { get; internal set; }

    public void Register<T>(string name, Action<long, T> f) =>
        m_handlers.Add((name, (sender, parameters) => f(sender, (T)parameters[0])));

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        foreach (var (name, handler) in m_handlers.ToList())
            if (name == methodName)
                handler(0L, parameters);
    }
}
