/*
 * Tests that crafting and building draw materials from nearby chests and which chests count as
 * nearby. Also covers scrolling over the craft button to set a multi-craft amount, and
 * quick-depositing inventory items into chests that already hold the same item. Club sets up the
 * wood prefab, the player and a club recipe. Gui wires an inventory screen to a 50-by-20 craft
 * button centred at (100, 100). Wood reports how much wood the player and two chests hold.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace ExtraSlots
{
    /// <summary>
    /// Another plug-in's API, as the quick deposit looks it up.
    /// </summary>
    public static class API
    {
        /// <summary>
        /// The list is static, so it outlives a single test; the quick deposit test clears it at
        /// its end.
        /// </summary>
        public static readonly List<ItemDrop.ItemData> QuickSlots = new List<ItemDrop.ItemData>();

        public static List<ItemDrop.ItemData> GetQuickSlotsItems() => QuickSlots;
    }
}

public class ContainerTests : HostTest
{
    private ItemDrop wood;
    private Player player;

    /// <summary>
    /// The parameter shadows the field, so the field is reached through this.wood.
    /// </summary>
    private Recipe Club(int wood)
    {
        this.wood = ItemPrefab("Wood");
        player = AddPlayer(Vector3.zero);
        return new Recipe { m_item = ItemPrefab("Club"), m_resources = new[] { new Piece.Requirement { m_resItem = this.wood, m_amount = wood } } };
    }

    private static InventoryGui Gui(Recipe recipe)
    {
        // The screen's fields are filled in while it is inactive and the object is only activated
        // at the end.
        InventoryGui gui = Asleep<InventoryGui>();
        gui.m_craftButton = Add("Craft", new Vector3(100f, 100f, 0f), typeof(RectTransform), typeof(Button)).GetComponent<Button>();
        ((RectTransform)gui.m_craftButton.transform).sizeDelta = new Vector2(50f, 20f);
        gui.m_selectedRecipe = recipe;
        gui.gameObject.SetActive(true);
        return gui;
    }

    private (int, int, int) Wood(Container near, Container far)
    {
        return (player.GetInventory().CountItems("Wood"), near.GetInventory().CountItems("Wood"), far.GetInventory().CountItems("Wood"));
    }

    [Fact]
    public void CraftingTakesMaterialsFromNearbyChests()
    {
        Set("MultiCraft", "Enabled", false);
        Recipe recipe = Club(10);
        player.GetInventory().AddItem(Stack(wood, 4));
        Container near = Chest(new Vector3(2f, 0f, 0f), Stack(wood, 3));
        Container far = Chest(new Vector3(5f, 0f, 0f), Stack(wood, 5));
        // The club needs 10 wood and 4 + 3 + 5 = 12 are at hand. The player and the near chest are
        // emptied and the farther chest keeps the last 2.
        Gui(recipe).m_craftButton.onClick.Invoke();
        Assert.Equal((0, 0, 2), Wood(near, far));
        Assert.Equal(1, player.GetInventory().CountItems("Club"));
    }

    [Fact]
    public void OnlyFreePlayerBuiltChestsInRangeAndReachCount()
    {
        Recipe recipe = Club(10);
        player.GetInventory().AddItem(Stack(wood, 4));
        // Each chest here holds enough wood on its own. The recipe stays out of reach, so none of
        // them may count: one has creator 0, one sits on a ship, one is 20 away, one is in use,
        // and one lies inside a PrivateArea.
        Chest(new Vector3(1f, 0f, 0f), Stack(wood, 10), creator: 0);
        Chest(new Vector3(0f, 0f, 2f), Stack(wood, 10)).transform.SetParent(Add("Karve", new Vector3(0f, 0f, 2f), typeof(Ship)).transform);
        Chest(new Vector3(20f, 0f, 0f), Stack(wood, 10));
        Chest(new Vector3(-1f, 0f, 0f), Stack(wood, 10)).m_inUse = true;
        Chest(new Vector3(-2f, 0f, 0f), Stack(wood, 10));
        Add("guard_stone", new Vector3(-2f, 0f, 0f), typeof(PrivateArea)).GetComponent<PrivateArea>().m_radius = 1f;
        Assert.False(player.HaveRequirements(recipe, false, 1, 1));

        // With the feature off, even an ordinary chest 2 away does not count.
        Set("NearbyCrafting", "Enabled", false);
        Chest(new Vector3(0f, 0f, -2f), Stack(wood, 10));
        Assert.False(player.HaveRequirements(recipe, false, 1, 1));
    }

    [Fact]
    public void BuildingTakesMaterialsFromNearbyChests()
    {
        Club(10);
        Add("_ZoneCtrl", Vector3.zero, typeof(ZoneSystem));
        GameObject wall = Prefab("woodwall", typeof(ZNetView), typeof(Piece));
        wall.GetComponent<Piece>().m_resources = new[] { new Piece.Requirement { m_resItem = wood, m_amount = 10 } };
        ItemDrop.ItemData hammer = new ItemDrop.ItemData();
        hammer.m_shared.m_buildPieces = new PieceTable();
        hammer.m_shared.m_buildPieces.m_pieces.Add(wall);
        player.EquipItem(hammer);
        player.m_placementPoint = new Vector3(0f, 0f, 3f);
        player.GetInventory().AddItem(Stack(wood, 4));
        Container near = Chest(new Vector3(2f, 0f, 0f), Stack(wood, 3));
        Container far = Chest(new Vector3(5f, 0f, 0f), Stack(wood, 5));
        PlayerLoop.RunFrame();
        Press(KeyCode.Mouse0);
        Assert.Equal((0, 0, 2), Wood(near, far));
        Assert.NotNull(GameObject.Find("woodwall(Clone)"));
    }

    [Fact]
    public void ScrollingOverTheCraftButtonCraftsMany()
    {
        Set("MultiCraft", "MaxAmount", 5);
        Recipe recipe = Club(2);
        player.GetInventory().AddItem(Stack(wood, 4));
        Container chest = Chest(new Vector3(2f, 0f, 0f), Stack(wood, 10));
        InventoryGui gui = Gui(recipe);
        void Scroll(int times, float y, float mouseX)
        {
            for (int i = 0; i < times; i++)
            {
                Input.mousePosition = new Vector3(mouseX, 100f, 0f);
                Input.mouseScrollDelta = new Vector2(0f, y);
                PlayerLoop.RunFrame();
            }
        }

        // x 400 lies outside the button's 75 to 125 span, so this scroll leaves the amount at 1.
        Scroll(1, 1f, 400f);
        gui.m_craftButton.onClick.Invoke();
        Assert.Equal(1, player.GetInventory().CountItems("Club"));
        // Three scrolls over the button raise the amount from 1 to 4. Four clubs need 8 wood,
        // leaving 4 of the chest's 10 after the first club's 2.
        Scroll(3, 1f, 100f);
        gui.m_craftButton.onClick.Invoke();
        Assert.Equal(5, player.GetInventory().CountItems("Club"));
        Assert.Equal(4, chest.GetInventory().CountItems("Wood"));
        // The amount is capped at MaxAmount 5 and scrolling down stops at 1, so the last craft
        // adds one club.
        Scroll(10, 1f, 100f);
        Assert.Equal(5, gui.m_multiCraftAmount);
        Scroll(10, -1f, 100f);
        gui.m_craftButton.onClick.Invoke();
        Assert.Equal(6, player.GetInventory().CountItems("Club"));
    }

    [Fact]
    public void QuickDepositFillsChestsThatHoldTheSameItems()
    {
        Club(1);
        // A stack limit of 10 caps how much wood the near chest can take.
        wood.m_itemData.m_shared.m_maxStackSize = 10;
        ItemDrop stone = ItemPrefab("Stone"), berries = ItemPrefab("Raspberry", 50, ItemDrop.ItemData.ItemType.Consumable);
        ItemDrop axe = ItemPrefab("AxeBronze", 1), flint = ItemPrefab("Flint"), resin = ItemPrefab("Resin"), coal = ItemPrefab("Coal");
        ItemDrop.ItemData Put(Inventory inventory, ItemDrop prefab, int amount, int x, int y)
        {
            ItemDrop.ItemData item = Stack(prefab, amount);
            item.m_gridPos = new Vector2i(x, y);
            inventory.GetAllItems().Add(item);
            return item;
        }
        Inventory own = player.GetInventory();
        Put(own, wood, 3, 0, 0);
        Put(own, wood, 5, 0, 1);
        Put(own, stone, 4, 1, 1);
        Put(own, berries, 2, 2, 1);
        player.EquipItem(Put(own, axe, 1, 3, 1));
        Put(own, flint, 1, 4, 1);
        ExtraSlots.API.QuickSlots.Add(Put(own, resin, 1, 5, 1));
        Inventory near = Chest(new Vector3(1f, 0f, 0f)).GetInventory();
        Put(near, wood, 8, 0, 0);
        Put(near, stone, 1, 1, 0);
        for (int i = 2; i < 6; i++)
        {
            // Coal takes the cells (2,0), (0,1), (1,1) and (2,1).
            Put(near, coal, 1, i % 3, i / 3);
        }
        Inventory far = Chest(new Vector3(3f, 0f, 0f)).GetInventory();
        foreach (ItemDrop item in new[] { wood, berries, axe, resin })
        {
            far.AddItem(Stack(item, 1));
        }

        Press(KeyCode.Keypad0);
        // Traced: the wood stack of 5 in row 1 tops the near chest up from 8 to 10 and puts 3 in
        // the far chest. All 4 stone join the near chest's stone, making 9. The berries
        // (consumable), the equipped axe, the flint (held by no chest) and the quick-slot resin
        // stay.
        Assert.Equal("Deposited 9 item(s) into 2 chest(s).", player.m_lastMessage);
        Assert.Equal((10, 5, 4), (near.CountItems("Wood"), near.CountItems("Stone"), far.CountItems("Wood")));
        Assert.Equal((3, 0, 2, 1, 1, 1), (own.CountItems("Wood"), own.CountItems("Stone"), own.CountItems("Raspberry"), own.CountItems("AxeBronze"), own.CountItems("Flint"), own.CountItems("Resin")));
        // The wood stack of 3 in row 0 still stays, though both chests hold wood.
        Press(KeyCode.Keypad0);
        Assert.Equal("No matching items to deposit.", player.m_lastMessage);
        ExtraSlots.API.QuickSlots.Clear();
    }
}
