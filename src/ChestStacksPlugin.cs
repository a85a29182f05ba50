/*
 * A BepInEx plugin that changes the per-slot stack limit, but only for inventories that container
 * hooks have tagged as chests. Awake binds a configurable limit and a server sync object, then
 * ChestPatches.Install uses Harmony to rewrite every inventory method that reads the native
 * maximum-stack field so the value passes through Limit. Thread-static scopes tell Limit which
 * inventory a nested routine is reading, and which saved count applies while an inventory loads.
 * Prefixes on the add, move, slot and drop paths split stacks above the limit into pieces. Update
 * ticks the sync, and OnDestroy unpatches and clears the static state.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace CyvaNia.ChestStacks
{
    [BepInPlugin("cyvania.cheststacks", "Chest Stacks by CyvaNia", "2.0.0")]
    public sealed class ChestStacksPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set to null after a failed start; Update then stops ticking the sync, and OnDestroy's
        /// null-conditional skips unpatching.
        /// </summary>
        private Harmony _harmony;
        private ConfigEntry<int> _stackLimit;
        private ServerStackSync _sync;
        /// <summary>
        /// Chosen once in Awake, so the description, category and labels keep that language for the
        /// whole session.
        /// </summary>
        private bool _french;
        /// <summary>
        /// Earliest realtime at which another sync warning may be logged; it starts at 0, so the
        /// first failure logs at once.
        /// </summary>
        private float _nextError;

        private void Awake()
        {
            // The language has to be known before Config.Bind, because the description and display
            // names are fixed at bind time.
            _french = UsesFrench();
            // The range keeps negative values out; 0 means unlimited, which ChestCapacity turns
            // into int.MaxValue.
            _stackLimit = Config.Bind(
                "Stacks", "Stack limit", 0,
                new ConfigDescription(
                    _french
                        ? "Nombre maximal d’objets empilables par case de coffre. 0 = illimité. Les piles existantes sont conservées si tu réduis la limite. En multijoueur, le serveur impose sa valeur aux joueurs."
                        : "Maximum stackable items per chest slot. 0 = unlimited. Existing stacks are preserved when lowering the limit. In multiplayer, the server enforces its value on player clients.",
                    new AcceptableValueRange<int>(0, int.MaxValue),
                    new ConfigurationManagerAttributes
                    {
                        Category = _french ? "Piles" : "Stacks",
                        DispName = _french ? "Limite par pile (0 = illimité)" : "Stack limit (0 = unlimited)",
                        CustomDrawer = entry => DrawLimit((ConfigEntry<int>)entry)
                    }));

            _harmony = new Harmony("cyvania.cheststacks");
            try
            {
                // The delegate reads the config entry on every call, so later edits reach the sync
                // without binding again.
                _sync = new ServerStackSync(new StackNetwork(), () => _stackLimit.Value);
                var game = new GameInventory(!Application.isBatchMode);
                if (!Application.isBatchMode && !game.CanFormatAmounts)
                    Logger.LogWarning("Chest amount labels could not be resolved. Chest storage remains active.");
                // The patches read _sync.EffectiveLimit, not the local entry. A negative value is
                // shown as connecting by DrawLimit and makes Limit fall back to the game's normal
                // maximum.
                var patched = ChestPatches.Install(_harmony, game, () => _sync.EffectiveLimit);
                // The count covers direct limit readers plus nested routines; the container and
                // transfer hooks are not counted.
                Logger.LogInfo($"Chest Stacks loaded. {patched} native stack limit reads patched.");
            }
            catch (Exception exception)
            {
                // Unpatching here removes any patches applied before the throw. Reset clears the
                // statics so later hook calls find no half-installed state.
                _harmony.UnpatchSelf();
                _harmony = null;
                ChestPatches.Reset();
                Logger.LogError("Chest Stacks could not start with this Valheim API. " + exception);
            }
        }

        /// <summary>
        /// While the sync is locked, the enforced value is shown read-only. Otherwise a text field
        /// edits the entry; text that does not parse leaves the value as it is, and a negative
        /// number is stored as 0 (unlimited). For example, "-5" stores 0.
        /// </summary>
        private void DrawLimit(ConfigEntry<int> entry)
        {
            if (_sync != null && _sync.Locked)
            {
                int enforced = _sync.EffectiveLimit;
                string label = enforced < 0 ? (_french ? "Connexion…" : "Connecting…")
                    : enforced == 0 ? (_french ? "Illimité" : "Unlimited")
                    : enforced.ToString(CultureInfo.InvariantCulture);
                GUILayout.Label((_french ? "Imposé par le serveur : " : "Enforced by server: ") + label);
                return;
            }

            // The field is rebuilt from entry.Value every frame, so unparsable partial input such
            // as "-" or an empty box snaps back on the next frame.
            string text = GUILayout.TextField(entry.Value.ToString(CultureInfo.InvariantCulture));
            if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value))
                entry.Value = Math.Max(0, value);
        }

        /// <summary>
        /// Starts from the stored "language" preference (default "English"). It then tries
        /// GetSelectedLanguage through reflection: a static getter is called with no instance, and
        /// an instance getter goes through the "instance" property. Any exception or null result
        /// keeps the preference value. A match is "French", "Français", "fr" or any "fr-" prefix,
        /// ignoring case.
        /// </summary>
        private static bool UsesFrench()
        {
            string language = PlayerPrefs.GetString("language", "English");
            Type localization = AccessTools.TypeByName("Localization");
            if (localization != null) try
            {
                var getter = AccessTools.Method(localization, "GetSelectedLanguage", Type.EmptyTypes);
                object instance = getter?.IsStatic == false
                    ? AccessTools.PropertyGetter(localization, "instance")?.Invoke(null, null)
                    : null;
                if (getter != null && (getter.IsStatic || instance != null))
                    language = getter.Invoke(instance, null) as string ?? language;
            } catch (Exception) { }

            return string.Equals(language, "French", StringComparison.OrdinalIgnoreCase)
                || string.Equals(language, "Français", StringComparison.OrdinalIgnoreCase)
                || string.Equals(language, "fr", StringComparison.OrdinalIgnoreCase)
                || language.StartsWith("fr-", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Does nothing if startup failed. Tick failures are logged at most once per 30 seconds of
        /// real time; for example, a failure at 12 s logs, and further failures before 42 s are
        /// silent.
        /// </summary>
        private void Update()
        {
            if (_sync == null || _harmony == null)
                return;
            try { _sync.Tick(Time.realtimeSinceStartup); }
            catch (Exception exception)
            {
                if (Time.realtimeSinceStartup >= _nextError)
                {
                    _nextError = Time.realtimeSinceStartup + 30f;
                    Logger.LogWarning("Chest Stacks setting synchronization failed. " + exception);
                }
            }
        }

        private void OnDestroy()
        {
            _harmony?.UnpatchSelf();
            ChestPatches.Reset();
        }
    }

    /// <summary>
    /// Passed as a tag in ConfigDescription; Awake sets only these three fields.
    /// </summary>
    internal sealed class ConfigurationManagerAttributes
    {
        public string DispName;
        public string Category;
        public Action<ConfigEntryBase> CustomDrawer;
    }

    internal static class ChestPatches
    {
        /// <summary>
        /// Only the presence of a key in the table matters, so every chest maps to this one shared
        /// value.
        /// </summary>
        private static readonly object ChestTag = new object();
        // Weak keys let deleted containers be collected. The value is a tag, never the Inventory itself.
        private static ConditionalWeakTable<object, object> _chests = new ConditionalWeakTable<object, object>();
        /// <summary>
        /// Null before Install and after Reset; ChestCapacity then treats the limit as 0, meaning
        /// unlimited.
        /// </summary>
        private static Func<int> _stackLimit;
        private static GameInventory _game;
        /// <summary>
        /// The inventory whose patched callback is running on this thread, for nested routines that
        /// get no inventory argument. It is thread-static so threads cannot see each other's scope.
        /// </summary>
        [ThreadStatic] private static object _readingInventory;
        /// <summary>
        /// Set by LoadScope for the inventory being loaded, and compared against in Limit and
        /// SavedStackScope.
        /// </summary>
        [ThreadStatic] private static object _loadingInventory;
        /// <summary>
        /// The count passed to the saved-stack loader currently running for _loadingInventory, or 0
        /// outside one.
        /// </summary>
        [ThreadStatic] private static int _savedCount;

        /// <summary>
        /// A limit of 0, or no delegate at all, becomes int.MaxValue. A negative (unsynchronized)
        /// value passes through unchanged for Limit to handle.
        /// </summary>
        private static int ChestCapacity
        {
            get
            {
                int limit = _stackLimit?.Invoke() ?? 0;
                return limit != 0 ? limit : int.MaxValue;
            }
        }

        /// <summary>
        /// Scans the declared non-generic instance methods of the inventory type and transpiles
        /// each one that loads the maximum field. If no AddItem overload is among them it throws,
        /// and Awake then rolls everything back. Nested-type methods whose names begin with "&lt;"
        /// are matched to an inventory method by the text before "&gt;"; those inventory methods
        /// get a ReadingScope, and the nested methods get ClosureLimits.
        /// </summary>
        internal static int Install(Harmony harmony, GameInventory game, Func<int> stackLimit = null)
        {
            _game = game;
            _stackLimit = stackLimit;
            var methods = game.InventoryType.GetMethods(
                BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                .Where(method => !method.IsStatic && !method.ContainsGenericParameters).ToArray();
            var limitReaders = methods.Where(ReadsMaximum).ToArray();
            if (!limitReaders.Any(method => method.Name == "AddItem"))
                throw new MissingMemberException("Inventory.AddItem no longer reads the native stack limit.");

            foreach (var method in limitReaders)
                harmony.Patch(method, transpiler: Hook(nameof(InventoryLimits)));

            int closurePatches = 0;
            var patchedCallbacks = new HashSet<MethodInfo>();
            foreach (var nested in game.InventoryType.GetNestedTypes(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            {
                foreach (var method in nested.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!method.Name.StartsWith("<", StringComparison.Ordinal) || !ReadsMaximum(method))
                        continue;
                    // An end below 2 means an empty name between "<" and ">". For example,
                    // "<AddItem>b__0" yields "AddItem".
                    int end = method.Name.IndexOf('>');
                    if (end < 2)
                        continue;
                    string callbackName = method.Name.Substring(1, end - 1);
                    // Every overload with that name gets the scope, since the name alone cannot
                    // pick one.
                    var callbacks = methods.Where(candidate => candidate.Name == callbackName).ToArray();
                    if (callbacks.Length == 0)
                        continue;
                    // Query routines are shared by capacity counters and move-eligibility
                    // tests. Keep reads inside the table row being processed so a capacity
                    // counter touching every table cannot bleed into the next row.
                    foreach (var callback in callbacks)
                        if (patchedCallbacks.Add(callback))
                            harmony.Patch(callback,
                                prefix: Hook(typeof(ReadingScope), nameof(ReadingScope.Enter)),
                                finalizer: Hook(typeof(ReadingScope), nameof(ReadingScope.Exit)));
                    // Nested routines have no inventory as argument 0, so they use CurrentLimit,
                    // which reads the scope's inventory.
                    harmony.Patch(method, transpiler: Hook(nameof(ClosureLimits)));
                    closurePatches++;
                }
            }

            // Tagging is attempted at up to three container entry points; the table's GetValue
            // makes a repeated tag harmless.
            harmony.Patch(game.ContainerLoad, prefix: Hook(nameof(RegisterChest)));
            harmony.Patch(game.ContainerAwake, postfix: Hook(nameof(RegisterChest)));
            if (game.AddDefaultItems != null)
                harmony.Patch(game.AddDefaultItems, prefix: Hook(nameof(RegisterChest)));
            // A finalizer rather than a postfix, so the previous scope is restored even when
            // loading throws.
            harmony.Patch(game.LoadInventory,
                prefix: Hook(typeof(LoadScope), nameof(LoadScope.Enter)),
                finalizer: Hook(typeof(LoadScope), nameof(LoadScope.Exit)));
            foreach (var method in methods.Where(IsSavedStackLoader))
                harmony.Patch(method,
                    prefix: Hook(typeof(SavedStackScope), nameof(SavedStackScope.Enter)),
                    finalizer: Hook(typeof(SavedStackScope), nameof(SavedStackScope.Exit)));
            harmony.Patch(game.AddItem, prefix: Hook(nameof(AddOversized)));
            harmony.Patch(game.MoveItem, prefix: Hook(nameof(MoveOversized)));
            harmony.Patch(game.MoveAll, prefix: Hook(nameof(MoveAllOversized)));
            harmony.Patch(game.MoveAt,
                prefix: Hook(typeof(SlotTransfer), nameof(SlotTransfer.Before)),
                postfix: Hook(typeof(SlotTransfer), nameof(SlotTransfer.After)));
            harmony.Patch(game.DropItem, prefix: Hook(nameof(DropOversized)));
            if (game.GridDrop != null)
                harmony.Patch(game.GridDrop, prefix: Hook(nameof(PreventOversizedSwap)));
            if (game.GridUpdate != null)
                harmony.Patch(game.GridUpdate, postfix: Hook(nameof(ChestAmountLabels)));
            if (game.CanCheckDrag)
                harmony.Patch(game.CanDropDrag, prefix: Hook(nameof(ChestTargetHighlight)));
            return limitReaders.Length + closurePatches;
        }

        /// <summary>
        /// Matches bool AddItem overloads with at least nine parameters whose first is int or
        /// string, second int and third float. SavedStackScope reads the second one as the saved
        /// count.
        /// </summary>
        private static bool IsSavedStackLoader(MethodInfo method)
        {
            if (method.Name != "AddItem" || method.ReturnType != typeof(bool))
                return false;
            var parameters = method.GetParameters();
            return parameters.Length >= 9
                && (parameters[0].ParameterType == typeof(int) || parameters[0].ParameterType == typeof(string))
                && parameters[1].ParameterType == typeof(int)
                && parameters[2].ParameterType == typeof(float);
        }

        private static HarmonyMethod Hook(string method) =>
            Hook(typeof(ChestPatches), method);

        private static HarmonyMethod Hook(Type type, string method) =>
            new HarmonyMethod(type.GetMethod(method, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic));

        /// <summary>
        /// Methods with no IL body cannot be inspected or transpiled, so they are skipped.
        /// </summary>
        private static bool ReadsMaximum(MethodInfo method) =>
            !method.ContainsGenericParameters && method.GetMethodBody() != null
            && PatchProcessor.GetOriginalInstructions(method).Any(IsMaximumRead);

        /// <summary>
        /// Only a plain ldfld of the game's maximum field counts; other ways of reading it are not
        /// matched.
        /// </summary>
        private static bool IsMaximumRead(CodeInstruction instruction) =>
            instruction.opcode == OpCodes.Ldfld && Equals(instruction.operand, _game.MaximumField);

        /// <summary>
        /// After the native value is pushed, this pushes argument 0 and calls Limit(normal,
        /// inventory), leaving the adjusted value on the stack. This relies on argument 0 being the
        /// inventory, which holds because Install kept only instance methods.
        /// </summary>
        private static IEnumerable<CodeInstruction> InventoryLimits(IEnumerable<CodeInstruction> instructions)
        {
            var limit = typeof(ChestPatches).GetMethod(nameof(Limit), BindingFlags.Static | BindingFlags.NonPublic);
            foreach (var instruction in instructions)
            {
                yield return instruction;
                if (IsMaximumRead(instruction))
                {
                    yield return new CodeInstruction(OpCodes.Ldarg_0);
                    yield return new CodeInstruction(OpCodes.Call, limit);
                }
            }
        }

        private static IEnumerable<CodeInstruction> ClosureLimits(IEnumerable<CodeInstruction> instructions)
        {
            var limit = typeof(ChestPatches).GetMethod(
                nameof(CurrentLimit), BindingFlags.Static | BindingFlags.NonPublic);
            foreach (var instruction in instructions)
            {
                yield return instruction;
                if (IsMaximumRead(instruction))
                    yield return new CodeInstruction(OpCodes.Call, limit);
            }
        }

        /// <summary>
        /// Labels are drawn only for grids whose inventory is tagged; they get the raw configured
        /// limit, not the synced one.
        /// </summary>
        private static void ChestAmountLabels(object __instance)
        {
            if (IsChest(_game.GridInventory.GetValue(__instance)))
                _game.ShowChestAmounts(__instance, _stackLimit?.Invoke() ?? 0);
        }

        /// <summary>
        /// Replacing the table drops every chest tag at once.
        /// </summary>
        internal static void Reset()
        {
            _game = null;
            _stackLimit = null;
            _chests = new ConditionalWeakTable<object, object>();
            _readingInventory = null;
            _loadingInventory = null;
            _savedCount = 0;
        }

        /// <summary>
        /// Only containers the game adapter reports as chests, and that already have an inventory,
        /// get tagged.
        /// </summary>
        private static void RegisterChest(object __instance)
        {
            if (!_game.IsChest(__instance))
                return;
            object inventory = _game.ContainerInventory(__instance);
            if (inventory == null)
                return;
            _chests.GetValue(inventory, _ => ChestTag);
        }

        private static bool IsChest(object inventory) =>
            inventory != null && _chests.TryGetValue(inventory, out _);

        /// <summary>
        /// A normal limit of 1 or less (unstackable items) and any untagged inventory keep the
        /// game's value. For example, with normal 50 and a limit of 500 a chest allows 500; with a
        /// limit of 0 it allows int.MaxValue. While a chest loads a saved stack of 800 under a
        /// limit of 500, the result is 800.
        /// </summary>
        private static int Limit(int normal, object inventory)
        {
            if (normal <= 1 || !IsChest(inventory))
                return normal;
            int capacity = ChestCapacity;
            if (capacity < 0) // The current mode still awaits its synchronized value.
                capacity = normal;
            // A capacity decrease cannot revise itemData saved earlier, but the chest's
            // authoritative save count must still be readable while Valheim loads its items.
            return inventory == _loadingInventory ? Math.Max(capacity, _savedCount) : capacity;
        }

        /// <summary>
        /// Outside any ReadingScope the inventory is null, so IsChest fails and the native value is
        /// returned.
        /// </summary>
        private static int CurrentLimit(int normal) => Limit(normal, _readingInventory);

        /// <summary>
        /// The floor of 1 keeps piece sizes positive, so TransferPieces always makes progress.
        /// </summary>
        private static int ItemLimit(object item, object inventory) =>
            Math.Max(1, Limit(_game.NormalLimit(item), inventory));

        /// <summary>
        /// Returning true lets the original AddItem run. The chest path replaces it only when the
        /// item's stack exceeds the limit and the item is not already in this inventory. It then
        /// adds the item in pieces, with no source inventory, and reports the outcome through
        /// __result.
        /// </summary>
        private static bool AddOversized(object __instance, object __0, ref bool __result)
        {
            if (__0 == null)
                return true;
            int maximum = ItemLimit(__0, __instance);
            int amount = _game.Stack(__0);
            // Vanilla owns legal whole-stack merges (including deliberately unstackable
            // items). Only second-phase fill or placement needs this chest-specific pass.
            if (amount <= maximum || _game.Contains(__instance, __0))
                return true;
            __result = TransferPieces(__instance, null, __0, amount, maximum);
            return false;
        }

        /// <summary>
        /// Here __0 is the source inventory and __1 the item. Same-inventory moves and items the
        /// source does not hold go to the original method; oversized stacks are moved piece by
        /// piece out of the source.
        /// </summary>
        private static bool MoveOversized(object __instance, object __0, object __1)
        {
            if (__0 == null || __1 == null || __0 == __instance || !_game.Contains(__0, __1))
                return true;
            int maximum = ItemLimit(__1, __instance);
            int amount = _game.Stack(__1);
            if (amount <= maximum)
                return true;
            TransferPieces(__instance, __0, __1, amount, maximum);
            return false;
        }

        /// <summary>
        /// At least one side must be a chest. If no item exceeds the destination limit, the
        /// original runs unchanged. Otherwise each item still held by the source is moved through
        /// _game.Move, whose patched path splits the oversized ones.
        /// </summary>
        private static bool MoveAllOversized(object __instance, object __0)
        {
            if (__0 == null || __instance == __0 || (!IsChest(__0) && !IsChest(__instance)))
                return true;
            var items = _game.Items(__0);
            // Preserve Valheim's existing merging behaviour for ordinarily unstackable items.
            if (!items.Any(item => _game.Stack(item) > ItemLimit(item, __instance)))
                return true;
            foreach (var item in items)
                if (_game.Contains(__0, item))
                    _game.Move(__instance, __0, item);
            return false;
        }

        /// <summary>
        /// Moves pieces of at most maximum until remaining reaches 0; for 250 with a maximum of 100
        /// the pieces are 100, 100 and 50. The moved amount is settled in finally, so the source is
        /// reduced even if Add throws. With no source inventory the item's own stack shrinks;
        /// otherwise the moved amount is removed from the source.
        /// </summary>
        private static bool TransferPieces(object to, object from, object item, int remaining, int maximum)
        {
            while (remaining > 0)
            {
                int amount = Math.Min(maximum, remaining);
                object piece = _game.Piece(item, amount);
                bool added = false;
                int moved = 0;
                try { added = _game.Add(to, piece); }
                finally
                {
                    // Full credit is given if Add succeeded or the piece ended up in the target.
                    // Otherwise credit is the part the piece lost, clamped to 0..amount. For
                    // example, a piece of 100 left at 30 counts 70 as moved.
                    moved = added || _game.Contains(to, piece) ? amount : Math.Max(0, Math.Min(amount, amount - _game.Stack(piece)));
                    if (moved > 0)
                    {
                        if (from == null)
                            _game.SetStack(item, remaining - moved);
                        else
                            _game.Remove(from, item, moved);
                    }
                }
                remaining -= moved;
                // A partial piece stops the loop with false, leaving the rest in the source.
                if (moved < amount)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// An empty slot takes the full limit; the same item or a different type takes nothing.
        /// Otherwise the room is the headroom capped at limit; for example, a stack of 80 with an
        /// item limit of 100 gives 20.
        /// </summary>
        private static int SlotRoom(object inventory, object item, object target, int limit)
        {
            if (target == null)
                return limit;
            if (target == item || !_game.SameType(item, target))
                return 0;
            return Math.Max(0, Math.Min(limit, ItemLimit(target, inventory) - _game.Stack(target)));
        }

        /// <summary>
        /// Here __0 is the source inventory, __1 the item, __2 the requested amount and __3 the
        /// grid position. For example, dropping 300 into an empty chest slot with a limit of 100
        /// moves 100, leaves 200 behind, and returns false because 100 is less than 300.
        /// </summary>
        private static bool PreventOversizedSwap(object __instance, object __0, object __1, int __2, object __3, ref bool __result)
        {
            object targetInventory = _game.GridInventory.GetValue(__instance);
            if (targetInventory == null || __0 == null || __1 == null || __2 <= 0
                || ((!IsChest(targetInventory) && !IsChest(__0)) || !_game.Contains(__0, __1)))
                return true;
            int x = _game.X(__3), y = _game.Y(__3);
            object current = _game.Slot(targetInventory, x, y);
            if (current == __1)
                return true;
            int amount = _game.Stack(__1);
            int requested = Math.Min(amount, __2);
            int sourceLimit = ItemLimit(__1, targetInventory);
            // The displaced stack would go to the source inventory, so it is checked against the
            // source's limit.
            bool targetNeedsRepair = current != null && _game.Stack(current) > ItemLimit(current, __0);
            // Complete vanilla slot routines remain valid only after both the incoming
            // source stack and the displaced legacy target stack fit the destination rule.
            if (requested <= sourceLimit && !targetNeedsRepair)
                return true;
            int room = Math.Min(requested, SlotRoom(targetInventory, __1, current, sourceLimit));
            if (room > 0)
                _game.MoveSlot(targetInventory, __0, __1, room, x, y);
            // If the item has left the source entirely, nothing remains there.
            int remaining = _game.Contains(__0, __1) ? _game.Stack(__1) : 0;
            __result = amount - remaining >= requested;
            return false;
        }

        /// <summary>
        /// For a same-type dragged item over another stack in the open chest, the slot is
        /// highlighted only if it holds fewer than the chest limit; a full slot of 100 under a
        /// limit of 100 yields false.
        /// </summary>
        private static bool ChestTargetHighlight(object __instance, object __0, ref bool __result)
        {
            if (__0 == null)
                return true;
            object chest = _game.CurrentChest(__instance);
            if (!IsChest(chest) || !_game.Contains(chest, __0))
                return true;
            object dragged = _game.DragItem.GetValue(__instance);
            if (dragged == null || dragged == __0 || !_game.SameType(__0, dragged))
                return true;
            __result = _game.Stack(__0) < ItemLimit(__0, chest);
            return false;
        }

        /// <summary>
        /// World drops use the game's normal limit, not the chest limit. A positive __1 is the
        /// amount to drop; otherwise the whole stack drops. For example, 250 with a normal limit of
        /// 100 spawns 100, 100 and 50, and the first drop is returned.
        /// </summary>
        private static bool DropOversized(object __0, int __1, Vector3 __2, Quaternion __3, ref object __result)
        {
            if (__0 == null)
                return true;
            int maximum = _game.NormalLimit(__0);
            int total = __1 > 0 ? __1 : _game.Stack(__0);
            if (maximum <= 1 || total <= maximum)
                return true;
            var drops = new List<object>();
            try
            {
                int remaining = total;
                while (remaining > 0)
                {
                    int amount = Math.Min(remaining, maximum);
                    object piece = _game.Piece(__0, amount);
                    object drop = _game.Spawn(piece, amount, __2, __3);
                    if (drop == null)
                        throw new InvalidOperationException("Valheim did not create the item drop.");
                    drops.Add(drop);
                    remaining -= amount;
                }
            }
            catch
            {
                // On any failure every drop already spawned is undone before the exception is
                // rethrown, so no partial drops are left behind.
                foreach (object drop in drops)
                    _game.UndoDrop(drop);
                throw;
            }
            __result = drops[0];
            return false;
        }

        /// <summary>
        /// Enter saves the outer inventory in __state and the finalizer restores it, so nested or
        /// throwing calls leave the outer scope intact.
        /// </summary>
        private static class ReadingScope
        {
            internal static void Enter(object __instance, out object __state)
            {
                __state = _readingInventory;
                _readingInventory = __instance;
            }

            internal static void Exit(object __state) => _readingInventory = __state;
        }

        private static class LoadScope
        {
            internal struct State
            {
                internal readonly object Inventory;
                internal readonly int Count;
                internal State(object inventory, int count) { Inventory = inventory; Count = count; }
            }

            internal static void Enter(object __instance, out State __state)
            {
                // The outer load's inventory and count are saved, and the count is cleared so it
                // cannot leak into this load.
                __state = new State(_loadingInventory, _savedCount);
                _loadingInventory = __instance;
                _savedCount = 0;
            }

            internal static void Exit(State __state)
            {
                _loadingInventory = __state.Inventory;
                _savedCount = __state.Count;
            }
        }

        private static class SavedStackScope
        {
            internal static void Enter(object __instance, int __1, out int __state)
            {
                __state = _savedCount;
                // The count is recorded only when this loader runs on the inventory being loaded;
                // any other call sees 0.
                _savedCount = __instance == _loadingInventory ? __1 : 0;
            }

            internal static void Exit(int __state) => _savedCount = __state;
        }

        /// <summary>
        /// __1 is the item, __2 the amount (clamped by reference), and __3 and __4 the target slot.
        /// For example, moving 300 into an empty slot under a limit of 100 sets __2 to 100 and
        /// marks __state, so After reports false. With no room, the move is skipped and returns
        /// false.
        /// </summary>
        private static class SlotTransfer
        {
            // Legacy stacks already larger than the new setting are repaired by Valheim's complete
            // swap path. Limit outgoing pieces instead, subject to the destination slot's room.
            internal static bool Before(object __instance, object __1, ref int __2, int __3, int __4, ref bool __result, out bool __state)
            {
                __state = false;
                if (__1 == null)
                    return true;
                int maximum = ItemLimit(__1, __instance);
                if (Math.Min(_game.Stack(__1), __2) <= maximum)
                    return true;
                int room = SlotRoom(__instance, __1, _game.Slot(__instance, __3, __4), maximum);
                if (room == 0)
                {
                    __result = false;
                    return false;
                }
                __2 = room;
                __state = true;
                return true;
            }

            internal static void After(ref bool __result, bool __state)
            {
                if (__state) // Valheim cannot report the additional split in one MoveAt call.
                    __result = false;
            }
        }
    }
}
