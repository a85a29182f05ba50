/*
 * Tests the chest limit on the game's inventory classes. Each test starts the plugin with a limit,
 * changes it through Setting where needed, fills chests, plain inventories, a grave, world drops
 * or the inventory screen with wood, swords or stone, and compares the stacks or labels that
 * result. Chests are built by Chest or as Container components, and other inventories as new
 * Inventory objects, so the two sets of rules can be told apart.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace ChestStacks.Tests
{
    public class ChestTests : PluginHost
    {
        [Fact]
        public void ChestSlotsHoldTheLimitWhileOtherInventoriesKeepTheGameRules()
        {
            Start(100);
            // At limit 100, 30+40+50 = 120 becomes 100 and 20 in a chest. The plain inventory and
            // the grave keep wood's own maximum and give 50, 50, 20, and swords stay at 1 each.
            Assert.Equal(new[] { 100, 20 }, Stacks(Holding(Chest(), Wood(30), Wood(40), Wood(50))));
            Assert.Equal(new[] { 50, 50, 20 }, Stacks(Holding(new Inventory(8, 4), Wood(30), Wood(40), Wood(50))));
            // A Container that shares its GameObject with a TombStone is a grave, so IsChest is
            // false for it.
            var grave = new GameObject();
            grave.AddComponent<TombStone>();
            Assert.Equal(new[] { 50, 50, 20 }, Stacks(Holding(grave.AddComponent<Container>().GetInventory(), Wood(30), Wood(40), Wood(50))));
            Assert.Equal(new[] { 1, 1 }, Stacks(Holding(Chest(), Swords(2))));

            Setting.Value = 0;
            // A limit of 0 means no limit, so all 120 pieces share one stack.
            Assert.Equal(new[] { 120 }, Stacks(Holding(Chest(), Wood(30), Wood(40), Wood(50))));
        }

        [Fact]
        public void StacksOverTheLimitSplitIntoAChestAndWhatDoesNotFitStays()
        {
            Start(50);
            Assert.Equal(new[] { 50, 50, 20 }, Stacks(Holding(Chest(), Wood(120))));

            Setting.Value = 20;
            var player = Holding(new Inventory(8, 4), Wood(50));
            var chest = Chest();
            // Moving a 50 stack into a chest at limit 20 fills 20, 20 and 10, and nothing is left
            // behind in the player's inventory.
            chest.MoveItemToThis(player, player.GetAllItems()[0]);
            Assert.Equal(new[] { 20, 20, 10 }, Stacks(chest));
            Assert.Empty(player.GetAllItems());

            chest = Holding(Chest(), Swords(9));
            var wood = Wood(50);
            // Nine swords leave one free slot, so 20 pieces go to (4,1), 30 stay on the item, and
            // AddItem reports false.
            Assert.False(chest.AddItem(wood));
            Assert.Equal(new[] { 20, 30 }, new[] { chest.GetItemAt(4, 1).m_stack, wood.m_stack });
        }

        [Fact]
        public void StoreAllAndTakeAllSplitToEachSidesLimit()
        {
            Start(20);
            var player = Holding(new Inventory(8, 4), Wood(100));
            var chest = Chest();
            chest.MoveAll(player);
            Assert.Equal(new[] { 20, 20, 20, 20, 20 }, Stacks(chest));
            Assert.Empty(player.GetAllItems());

            Setting.Value = 100;
            chest = Holding(Chest(), Wood(250));
            // Taking all out of the chest follows the player's side, which keeps wood's own
            // maximum: 250 becomes 5 × 50.
            player.MoveAll(chest);
            Assert.Equal(new[] { 50, 50, 50, 50, 50 }, Stacks(player));
            Assert.Empty(chest.GetAllItems());
        }

        [Fact]
        public void SlotMovesTakeOnlyTheRoomAndSwapNoStackOverTheLimit()
        {
            Start(40);
            var player = Holding(new Inventory(8, 4), Wood(100));
            var chest = Chest();
            // Only 40 of the 50 pieces fit at the limit, so the move reports false and 10 stay
            // with the player. The grid drop below does the same in slot (1,0).
            Assert.False(chest.MoveItemToThis(player, player.GetItemAt(0, 0), 50, 0, 0));
            var grid = new GameObject().AddComponent<InventoryGrid>();
            grid.m_inventory = chest;
            Assert.False(grid.DropItem(player, player.GetItemAt(1, 0), 50, new Vector2i(1, 0)));
            Assert.Equal(new[] { 40, 40 }, Stacks(chest));
            Assert.Equal(new[] { 10, 10 }, Stacks(player));

            var stone = ObjectDB.CreateItem("Stone", 1);
            Holding(chest, stone).GetItemAt(2, 0).m_stack = 100; // stored under a higher limit
            // The slot holds 100 stones, over the 40 limit, so the drop is refused and neither
            // side changes.
            Assert.False(grid.DropItem(player, player.GetItemAt(0, 0), 10, stone.m_gridPos));
            Assert.Equal(new[] { 40, 40, 100 }, Stacks(chest));
            Assert.Equal(new[] { 10, 10 }, Stacks(player));
        }

        [Fact]
        public void WorldDropsKeepTheItemsOwnMaximum()
        {
            Start(500);
            ItemDrop.s_instances.Clear();
            // Drops in the world split by the item's own maximum, whatever the chest limit is: 250
            // arrows become 100, 100 and 50, and the drop returned is the first one.
            var first = ItemDrop.DropItem(ObjectDB.CreateItem("ArrowWood", 250), 0, default, default);
            Assert.Equal(new[] { 100, 100, 50 }, ItemDrop.s_instances.Select(drop => drop.m_itemData.m_stack));
            Assert.Same(ItemDrop.s_instances[0], first);
        }

        [Fact]
        public void SavedStacksOverALoweredLimitLoadWhole()
        {
            Start(0);
            var saved = new GameObject().AddComponent<Container>();
            Holding(saved.GetInventory(), Wood(250));
            saved.Save();

            Setting.Value = 40;
            var chest = new GameObject().AddComponent<Container>();
            chest.m_savedItems = saved.m_savedItems;
            chest.Load();
            // The 250 stack saved without a limit loads whole, while new wood added at limit 40
            // splits into 40 and 10.
            Assert.Equal(new[] { 250, 40, 10 }, Stacks(Holding(chest.GetInventory(), Wood(50))));
        }

        [Fact]
        public void ScreenShowsTheChestLimitAndOffersSlotsWithRoom()
        {
            Start(100);
            var container = new GameObject().AddComponent<Container>();
            var chest = Holding(container.GetInventory(), Wood(80), Wood(100), Swords(1)[0]);
            var grid = new GameObject().AddComponent<InventoryGrid>();
            grid.m_inventory = chest;
            grid.UpdateGui();
            // Adding 80 and then 100 at limit 100 gives 100 and 80. The sword does not stack, so
            // its label stays empty.
            Assert.Equal(new[] { "100/100", "80/100", "" }, grid.m_elements.Select(element => element.m_amount.text));
            Setting.Value = 0;
            grid.UpdateGui();
            Assert.Equal("100", grid.m_elements[0].m_amount.text);
            grid.m_inventory = Holding(new Inventory(8, 4), Wood(30));
            grid.UpdateGui();
            // A grid over a plain inventory keeps the game's label, which shows the item's own
            // maximum.
            Assert.Equal("30/50", grid.m_elements[0].m_amount.text);

            Setting.Value = 100;
            var screen = new GameObject().AddComponent<InventoryGui>();
            screen.m_currentContainer = container;
            screen.m_dragItem = grid.m_inventory.GetItemAt(0, 0);
            // The dragged stack is offered to the 80 stack, which has room, and refused by the
            // full 100 stack.
            Assert.True(screen.CanStackDragItem(chest.GetItemAt(1, 0)));
            Assert.False(screen.CanStackDragItem(chest.GetItemAt(0, 0)));
        }
    }
}
