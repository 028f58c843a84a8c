/*
 * Checks three unrelated features: felled trees replanted with their sapling, the /back chat
 * command, and tame animals taking food from chests. Local functions repeat one scenario at a new
 * x, or after a wait, so earlier objects do not interfere. Each test then turns the matching
 * setting off and checks that the default behaviour returns.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class TreeBackFeedingTests : HostTest
{
    [Fact]
    public void FelledTreesAreReplantedWithTheirSapling()
    {
        ZNetScene scene = Add("_NetScene", Vector3.zero, typeof(ZNetScene)).GetComponent<ZNetScene>();
        GameObject stump = Prefab("BirchStump", typeof(Collider), typeof(ZNetView));
        GameObject birch = Prefab("Birch1", typeof(Collider), typeof(ZNetView), typeof(TreeBase));
        GameObject oak = Prefab("Oak1", typeof(Collider), typeof(ZNetView), typeof(TreeBase));
        GameObject sapling = Prefab("Birch_Sapling", typeof(ZNetView), typeof(Plant));
        // Both trees leave the same stump, but only the birch has a sapling that grows into it, so
        // the oak has nothing to replant.
        birch.GetComponent<TreeBase>().m_stubPrefab = oak.GetComponent<TreeBase>().m_stubPrefab = stump;
        sapling.GetComponent<Plant>().m_grownPrefabs = new[] { birch };
        scene.m_prefabs.AddRange(new[] { birch, oak, sapling, stump });
        int Count(string prefab) => Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None).Count(n => n.GetPrefabName() == prefab);
        void Fell(GameObject prefab, float x, float damage = 100f)
        {
            TreeBase tree = Object.Instantiate(prefab, new Vector3(x, 0f, 0f), Quaternion.Euler(0f, 90f, 0f)).GetComponent<TreeBase>();
            tree.RPC_Damage(0L, new HitData { m_damage = damage });
            Run(3.1f);
        }

        Fell(birch, 0f);
        Plant planted = Assert.Single(Object.FindObjectsByType<Plant>(FindObjectsSortMode.None));
        // The sapling takes the tree's spot and 90-degree yaw, so its forward is +x, and no stump
        // remains.
        Assert.True(planted.transform.position == Vector3.zero && planted.transform.forward == new Vector3(1f, 0f, 0f));
        Assert.Equal(0, Count("BirchStump"));

        Fell(birch, 20f, 50f);
        Fell(oak, 40f);
        Set("TreeReplant", "Enabled", false);
        Fell(birch, 60f);
        // One sapling from the first birch, and two stumps: from the oak and from the birch felled
        // with replanting off. The 50-damage birch adds neither.
        Assert.Equal((1, 2), (Count("Birch_Sapling"), Count("BirchStump")));
    }

    [Fact]
    public void BackReturnsToTheLastDeathOnce()
    {
        Add("_Game", Vector3.zero, typeof(Game));
        Chat chat = Add("Chat", Vector3.zero, typeof(Chat)).GetComponent<Chat>();
        Vector3 deathPoint = new Vector3(100f, 0f, 0f);
        Player player = AddPlayer(deathPoint);
        void DieAndRespawn()
        {
            // Dying at the current spot records it as the death point; the teleport to origin then
            // stands in for the respawn.
            player.OnDeath();
            player.TeleportTo(Vector3.zero, Quaternion.identity, true);
        }

        DieAndRespawn();
        chat.TryRunCommand("/back");
        Assert.True(player.transform.position == deathPoint);
        chat.TryRunCommand("/back");
        // The first /back returns to the death point, and an immediate second use is refused.
        Assert.StartsWith("[Ixtalix] /back is on cooldown", chat.m_chatBuffer.Last());

        // 121 one-second frames outlast the cooldown. Dying again and waiting another 121 seconds
        // lets that death expire, so /back reports none and the player stays at origin.
        Run(121f, 1f);
        DieAndRespawn();
        Run(121f, 1f);
        chat.TryRunCommand("/back");
        Assert.Equal("[Ixtalix] No recent death to return to.", chat.m_chatBuffer.Last());
        Assert.True(player.transform.position == Vector3.zero);

        Set("BackCommand", "Enabled", false);
        int lines = chat.m_chatBuffer.Count;
        DieAndRespawn();
        chat.TryRunCommand("/back");
        // With the command off, the player is not moved and no chat line is added.
        Assert.True(player.transform.position == Vector3.zero && chat.m_chatBuffer.Count == lines);
    }

    [Fact]
    public void TameAnimalsEatFromNearbyChests()
    {
        ItemDrop berries = ItemPrefab("Raspberry");
        ItemDrop stone = ItemPrefab("Stone");
        (ItemDrop food, Inventory chest) Search(float x, ItemDrop contents)
        {
            // Each search puts a boar at x and a chest 3 units away holding five of the given
            // item. It then runs the AI's closest-food search with range 10.
            MonsterAI boar = Add("Boar", new Vector3(x, 0f, 0f), typeof(MonsterAI)).GetComponent<MonsterAI>();
            boar.m_consumeItems.Add(berries);
            Inventory chest = Chest(new Vector3(x + 3f, 0f, 0f), Stack(contents, 5), creator: 0).GetInventory();
            return ((ItemDrop)Call(boar, "FindClosestConsumableItem", 10f), chest);
        }

        (ItemDrop food, Inventory chest) = Search(0f, berries);
        // Food taken from the chest appears at the chest's position and leaves four inside.
        Assert.Equal((new Vector3(3f, 0f, 0f), "Raspberry", 4), (food.transform.position, food.m_itemData.m_shared.m_name, chest.CountItems("Raspberry")));

        // A berry already on the ground, one unit from the boar, is chosen over the chest, which
        // keeps all five.
        ItemDrop onGround = ItemDrop.DropItem(berries.m_itemData, 1, new Vector3(101f, 0f, 0f), Quaternion.identity);
        (food, chest) = Search(100f, berries);
        Assert.Equal((onGround, 5), (food, chest.CountItems("Raspberry")));

        // Stone is not in the boar's consume list, so nothing is found.
        Assert.Null(Search(200f, stone).food);
        Set("AnimalFeeding", "Enabled", false);
        (food, chest) = Search(300f, berries);
        Assert.Equal((null, 5), (food, chest.CountItems("Raspberry")));
    }
}
