/*
 * Resolves Valheim's item, inventory, container and inventory-screen members by name through
 * Harmony's AccessTools, all in the constructor, and keeps them as reflection handles. The
 * internal properties hand the handles that other code needs directly to that code. The instance
 * methods wrap the rest, so callers can read and set stacks, compare items, move, add, remove and
 * drop items, and relabel grid amounts without referring to the game's types. Required lookups go
 * through Required, which turns a null into a MissingMemberException that names the member. The
 * inventory-screen handles may stay null, and callers check CanFormatAmounts or CanCheckDrag
 * before using them.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace CyvaNia.ChestStacks
{
    /// <summary>
    /// The plugin's adapter to Valheim's inventory classes, which are found by name at run time. A
    /// missing member throws, so a changed game API ends in the plugin's "could not start" path.
    /// The inventory screen's members are optional, and not looked up without a GUI.
    /// </summary>
    internal sealed class GameInventory
    {
        /// <summary>
        /// IsChest uses this type to tell a grave from any other container on the same GameObject.
        /// </summary>
        private readonly Type _tombStone;
        private readonly FieldInfo _shared, _stack, _quality, _name, _x, _y;
        private readonly MethodInfo _clone, _contains, _remove, _itemAt, _allItems, _containerInventory;
        private readonly FieldInfo _elements, _elementPosition, _amount, _currentContainer;
        private readonly PropertyInfo _text;

        /// <summary>
        /// With gui false the constructor returns before the screen lookups, so every screen handle
        /// and both Can… checks stay null or false.
        /// </summary>
        internal GameInventory(bool gui)
        {
            InventoryType = GameType("Inventory");
            Type itemDrop = GameType("ItemDrop"), container = GameType("Container"), position = GameType("Vector2i");
            // AccessTools.Inner gives null for an absent nested type, so Required reports it in
            // the same way as a missing top-level type.
            Type item = Required(AccessTools.Inner(itemDrop, "ItemData"), "ItemDrop.ItemData");
            Type shared = Required(AccessTools.Inner(item, "SharedData"), "ItemDrop.ItemData.SharedData");
            _tombStone = GameType("TombStone");
            _shared = Field(item, "m_shared");
            _stack = Field(item, "m_stack");
            _quality = Field(item, "m_quality");
            _name = Field(shared, "m_name");
            MaximumField = Field(shared, "m_maxStackSize");
            _x = Field(position, "x");
            _y = Field(position, "y");
            _clone = Method(item, "Clone");
            // The parameter types pick one overload each, so the two MoveItemToThis lookups get
            // distinct methods: one moves a whole item, the other an amount to slot x, y.
            AddItem = Method(InventoryType, "AddItem", item);
            MoveItem = Method(InventoryType, "MoveItemToThis", InventoryType, item);
            MoveAt = Method(InventoryType, "MoveItemToThis", InventoryType, item, typeof(int), typeof(int), typeof(int));
            MoveAll = Method(InventoryType, "MoveAll", InventoryType);
            LoadInventory = Method(InventoryType, "Load", GameType("ZPackage"));
            _contains = Method(InventoryType, "ContainsItem", item);
            _remove = Method(InventoryType, "RemoveItem", item, typeof(int));
            _itemAt = Method(InventoryType, "GetItemAt", typeof(int), typeof(int));
            _allItems = Method(InventoryType, "GetAllItems");
            DropItem = Method(itemDrop, "DropItem", item, typeof(int), typeof(Vector3), typeof(Quaternion));
            ContainerAwake = Method(container, "Awake");
            ContainerLoad = Method(container, "Load");
            // This lookup has no Required, so it may be null. Type.EmptyTypes asks for the
            // parameterless overload only.
            AddDefaultItems = AccessTools.Method(container, "AddDefaultItems", Type.EmptyTypes);
            _containerInventory = Method(container, "GetInventory");
            if (!gui)
                return;

            // None of these lookups throws: AccessTools gives null for an absent type or member,
            // and also when it is handed a null type. A missing grid therefore nulls every handle
            // that is derived from it.
            Type grid = AccessTools.TypeByName("InventoryGrid"), screen = AccessTools.TypeByName("InventoryGui");
            GridInventory = AccessTools.Field(grid, "m_inventory");
            // GridDrop and GridUpdate are sought only when GridInventory exists, so a non-null
            // GridUpdate also means ShowChestAmounts can read the grid's inventory.
            if (GridInventory != null)
            {
                GridDrop = AccessTools.Method(grid, "DropItem", new[] { InventoryType, item, typeof(int), position });
                GridUpdate = AccessTools.Method(grid, "UpdateGui");
            }
            _elements = AccessTools.Field(grid, "m_elements");
            Type element = AccessTools.Inner(grid, "Element");
            _elementPosition = AccessTools.Field(element, "m_pos");
            _amount = AccessTools.Field(element, "m_amount");
            // The null-conditional keeps a missing m_amount from throwing. _text is then null,
            // which already fails CanFormatAmounts.
            _text = AccessTools.Property(_amount?.FieldType, "text");
            _currentContainer = AccessTools.Field(screen, "m_currentContainer");
            DragItem = AccessTools.Field(screen, "m_dragItem");
            CanDropDrag = AccessTools.Method(screen, "CanStackDragItem", new[] { item });
        }

        internal Type InventoryType { get; }
        internal FieldInfo MaximumField { get; }
        internal MethodInfo AddItem { get; }
        internal MethodInfo MoveItem { get; }
        internal MethodInfo MoveAt { get; }
        internal MethodInfo MoveAll { get; }
        internal MethodInfo LoadInventory { get; }
        internal MethodInfo DropItem { get; }
        internal MethodInfo ContainerAwake { get; }
        internal MethodInfo ContainerLoad { get; }
        internal MethodInfo AddDefaultItems { get; }
        internal FieldInfo GridInventory { get; }
        internal MethodInfo GridDrop { get; }
        internal MethodInfo GridUpdate { get; }
        internal FieldInfo DragItem { get; }
        internal MethodInfo CanDropDrag { get; }

        /// <summary>
        /// _amount and GridInventory are not tested here because a non-null _text implies _amount,
        /// and a non-null GridUpdate implies GridInventory.
        /// </summary>
        internal bool CanFormatAmounts => GridUpdate != null && _elements != null && _elementPosition != null && _text != null;

        /// <summary>
        /// These are the handles that CurrentChest and the drag check read, so callers must test
        /// this before calling CurrentChest.
        /// </summary>
        internal bool CanCheckDrag => CanDropDrag != null && DragItem != null && _currentContainer != null;

        /// <summary>Every storage container but the grave that a player leaves at death.</summary>
        internal bool IsChest(object container) => ((Component)container).GetComponent(_tombStone) == null;

        /// <summary>
        /// Invoked with no arguments. The result is the game's own inventory object.
        /// </summary>
        internal object ContainerInventory(object container) => _containerInventory.Invoke(container, null);

        /// <summary>The open chest's inventory on the inventory screen, or null.</summary>
        internal object CurrentChest(object screen)
        {
            // A null field means no container is open on the screen, so no inventory is looked up.
            object container = _currentContainer.GetValue(screen);
            return container == null ? null : ContainerInventory(container);
        }

        /// <summary>
        /// Reads m_maxStackSize by reflection, and no method patch applies to that read, so this is
        /// the item's own maximum. A value of 1 or less marks an item that does not stack, which
        /// ShowChestAmounts skips.
        /// </summary>
        internal int NormalLimit(object item) => (int)MaximumField.GetValue(_shared.GetValue(item));

        internal int Stack(object item) => (int)_stack.GetValue(item);

        internal void SetStack(object item, int stack) => _stack.SetValue(item, stack);

        /// <summary>The two items would stack in the game: the same name and quality.</summary>
        internal bool SameType(object item, object other) =>
            Equals(_name.GetValue(_shared.GetValue(item)), _name.GetValue(_shared.GetValue(other)))
            && Equals(_quality.GetValue(item), _quality.GetValue(other));

        /// <summary>A copy of the item holding amount.</summary>
        internal object Piece(object item, int amount)
        {
            // The clone is a separate item, so only the piece gets the new stack. For example,
            // Piece(item of 120, 50) returns a 50 copy while the original still says 120, and the
            // caller must lower or remove the original.
            object piece = _clone.Invoke(item, null);
            SetStack(piece, amount);
            return piece;
        }

        /// <summary>
        /// Position is a boxed Vector2i. X and Y unbox its fields for Slot.
        /// </summary>
        internal int X(object position) => (int)_x.GetValue(position);

        internal int Y(object position) => (int)_y.GetValue(position);

        internal bool Contains(object inventory, object item) => (bool)_contains.Invoke(inventory, new[] { item });

        /// <summary>A copy of the list, so that items can be moved while it is walked.</summary>
        internal List<object> Items(object inventory) => ((IEnumerable)_allItems.Invoke(inventory, null)).Cast<object>().ToList();

        /// <summary>
        /// Both coordinates are boxed into the argument array. ShowChestAmounts treats a null
        /// result as an empty slot.
        /// </summary>
        internal object Slot(object inventory, int x, int y) => _itemAt.Invoke(inventory, new object[] { x, y });

        /// <summary>
        /// The result is the game's own answer on whether the whole item was added. The item's
        /// stack keeps whatever did not fit.
        /// </summary>
        internal bool Add(object inventory, object item) => (bool)AddItem.Invoke(inventory, new[] { item });

        internal void Remove(object inventory, object item, int amount) => _remove.Invoke(inventory, new[] { item, amount });

        internal void Move(object to, object from, object item) => MoveItem.Invoke(to, new[] { from, item });

        internal void MoveSlot(object to, object from, object item, int amount, int x, int y) =>
            MoveAt.Invoke(to, new[] { from, item, amount, x, y });

        /// <summary>
        /// DropItem is static, hence the null target. The result is the spawned drop, which
        /// UndoDrop can take back.
        /// </summary>
        internal object Spawn(object item, int amount, Vector3 position, Quaternion rotation) =>
            DropItem.Invoke(null, new[] { item, amount, position, rotation });

        /// <summary>
        /// Destroys the drop's whole GameObject, not only the component. Unity carries out Destroy
        /// at the end of the current frame.
        /// </summary>
        internal void UndoDrop(object drop) => UnityEngine.Object.Destroy(((Component)drop).gameObject);

        /// <summary>
        /// A stackable item's amount label shows its stack against the chest limit, such as
        /// "80/100", or the stack alone when the limit is 0. A negative limit (the server's value
        /// has not arrived) leaves the game's labels.
        /// </summary>
        internal void ShowChestAmounts(object grid, int limit)
        {
            if (!CanFormatAmounts || limit < 0)
                return;
            // Each element knows only its grid position, so the item is looked up in the grid's
            // inventory at that position.
            object inventory = GridInventory.GetValue(grid);
            foreach (object element in (IEnumerable)_elements.GetValue(grid))
            {
                object position = _elementPosition.GetValue(element);
                object item = Slot(inventory, X(position), Y(position));
                // Empty slots and items that do not stack keep the label the game gave them.
                if (item == null || NormalLimit(item) <= 1)
                    continue;
                // The invariant culture keeps the digits and sign free of the player's locale.
                string stack = Stack(item).ToString(CultureInfo.InvariantCulture);
                _text.SetValue(_amount.GetValue(element), limit == 0 ? stack : stack + "/" + limit.ToString(CultureInfo.InvariantCulture));
            }
        }

        internal static Type GameType(string name) => Required(AccessTools.TypeByName(name), name);

        /// <summary>
        /// Serves Type, FieldInfo and MethodInfo alike. The message names the member as
        /// Type.member, or the bare type name.
        /// </summary>
        internal static T Required<T>(T member, string name) where T : class =>
            member ?? throw new MissingMemberException("Valheim has no " + name + ".");

        private static FieldInfo Field(Type type, string name) => Required(AccessTools.Field(type, name), type.Name + "." + name);

        /// <summary>
        /// A call with no parameter types passes an empty array, which makes AccessTools look for
        /// the parameterless overload, as for Clone and GetInventory.
        /// </summary>
        private static MethodInfo Method(Type type, string name, params Type[] parameters) =>
            Required(AccessTools.Method(type, name, parameters), type.Name + "." + name);
    }
}
