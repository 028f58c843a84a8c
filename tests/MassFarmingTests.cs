/*
 * Checks mass picking, hive emptying and grid planting through the player's own Interact call and
 * frame-by-frame input handling. Holding E turns the mass action on. Each scenario then runs one
 * interaction or frame and counts what reached the inventory or the scene. Repeated scenarios sit
 * 100 units apart, so earlier objects stay outside the range of later ones. Field adds the seed
 * prefab, the zone system and the game object only on its first call in a test. Later calls add
 * just a heightmap, a sapling prefab and a new local player.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class MassFarmingTests : HostTest
{
    /// <summary>
    /// Returns the same object so the layer can be set inline around Add or Prefab.
    /// </summary>
    private static GameObject OnLayer(GameObject go, string layer)
    {
        go.layer = LayerMask.NameToLayer(layer);
        return go;
    }

    private static Pickable Bush(ItemDrop item, Vector3 position)
    {
        Pickable bush = OnLayer(Add("Pickable_" + item.name, position, typeof(Collider), typeof(Pickable)), "piece_nonsolid").GetComponent<Pickable>();
        bush.m_itemPrefab = item.gameObject;
        return bush;
    }

    [Fact]
    public void PickingOnePicksEveryMatchingOneInRange()
    {
        ItemDrop raspberry = ItemPrefab("Raspberry");
        ItemDrop blueberry = ItemPrefab("Blueberries");
        Player player = AddPlayer(Vector3.zero);
        Input.SetKey(KeyCode.E, true);

        // Each call builds a cluster at x. It holds the clicked raspberry bush, raspberries 3, 5
        // and 9 units from it, a blueberry bush about 2.8 units away and a raspberry 12 units
        // away. It returns how many raspberries one Interact added.
        int Pick(float x, bool hold)
        {
            Pickable clicked = Bush(raspberry, new Vector3(x, 0f, 0f));
            foreach (Vector3 offset in new[] { new Vector3(3f, 0f, 0f), new Vector3(0f, 0f, 5f), new Vector3(-9f, 0f, 0f) })
            {
                Bush(raspberry, clicked.transform.position + offset);
            }
            Bush(blueberry, new Vector3(x + 2f, 0f, 2f));
            Bush(raspberry, new Vector3(x + 12f, 0f, 0f));
            int before = player.GetInventory().CountItems("Raspberry");
            Call(player, "Interact", clicked.gameObject, hold, false);
            Assert.Equal(0, player.GetInventory().CountItems("Blueberries"));
            return player.GetInventory().CountItems("Raspberry") - before;
        }

        // Expecting 4 means the clicked bush plus the three within 9 units are picked, while the
        // bush at 12 is out of range and blueberries never match.
        Assert.Equal(4, Pick(0f, false));
        // A hold interaction, E released, and the setting turned off each leave only the clicked
        // bush picked.
        Assert.Equal(1, Pick(100f, true));
        Input.SetKey(KeyCode.E, false);
        Assert.Equal(1, Pick(200f, false));
        Input.SetKey(KeyCode.E, true);
        Set("MassFarming", "Enabled", false);
        Assert.Equal(1, Pick(300f, false));
    }

    [Fact]
    public void ExtractingOneBeehiveEmptiesTheOthersOutsideForeignWards()
    {
        ItemDrop honey = ItemPrefab("Honey");
        Player player = AddPlayer(Vector3.zero);
        // Three hives at x = 0, 3 and -3, each at honey level 3.
        Beehive[] hives = new[] { 0f, 3f, -3f }.Select(x =>
        {
            Beehive hive = OnLayer(Add("Beehive", new Vector3(x, 0f, 0f), typeof(Collider), typeof(Beehive)), "piece").GetComponent<Beehive>();
            hive.m_honeyItem = honey;
            hive.m_honeyLevel = 3;
            return hive;
        }).ToArray();
        // The ward at -3 has radius 1, so it covers only the third hive.
        Add("guard_stone", new Vector3(-3f, 0f, 0f), typeof(PrivateArea)).GetComponent<PrivateArea>().m_radius = 1f;
        Input.SetKey(KeyCode.E, true);

        Call(player, "Interact", hives[0].gameObject, false, false);
        // The clicked hive and its unwarded neighbour are emptied. Six drops are two hives times
        // three honey each.
        Assert.Equal(new[] { 0, 0, 3 }, hives.Select(h => h.m_honeyLevel));
        Assert.Equal(6, Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Length);
    }

    private ItemDrop seeds;

    /// <summary>
    /// A player with the cultivator and seeds, aiming at origin; the ground around origin is
    /// cultivated within halfWidth.
    /// </summary>
    private Player Field(Vector3 origin, Vector3 cultivatedCentre, float halfWidth, int seedCount)
    {
        // Only the first call in a test adds these shared objects; later calls reuse them.
        if (seeds == null)
        {
            seeds = ItemPrefab("CarrotSeeds");
            Add("_ZoneCtrl", Vector3.zero, typeof(ZoneSystem));
            Add("_Game", Vector3.zero, typeof(Game));
        }
        // Cultivates a square of halfWidth around cultivatedCentre on this call's own heightmap.
        Add("Heightmap", origin, typeof(Heightmap)).GetComponent<Heightmap>().CultivateArea(cultivatedCentre, halfWidth);
        GameObject sapling = OnLayer(Prefab("sapling_carrot", typeof(Collider), typeof(ZNetView), typeof(Piece), typeof(Plant)), "piece");
        sapling.GetComponent<Piece>().m_cultivatedGroundOnly = true;
        // Each sapling costs one seed, so the seed count caps how many cells get planted.
        sapling.GetComponent<Piece>().m_resources = new[] { new Piece.Requirement { m_resItem = seeds, m_amount = 1 } };
        ItemDrop.ItemData cultivator = new ItemDrop.ItemData();
        cultivator.m_shared.m_buildPieces = new PieceTable();
        cultivator.m_shared.m_buildPieces.m_pieces.Add(sapling);

        // The player stands 4 units behind origin on z, with the placement point set to origin
        // itself.
        Player player = AddPlayer(origin - new Vector3(0f, 0f, 4f));
        player.EquipItem(cultivator);
        player.GetInventory().AddItem(Stack(seeds, seedCount));
        player.m_placementPoint = origin;
        return player;
    }

    private static Plant[] Planted(Vector3 origin)
    {
        // FindObjectsByType skips inactive objects, so prefabs under the inactive root are left
        // out. The layer check keeps only piece-layer objects, and the 10-unit radius keeps fields
        // 100 units apart separate.
        return Object.FindObjectsByType<Plant>(FindObjectsSortMode.None)
            .Where(p => p.gameObject.layer == LayerMask.NameToLayer("piece") && Vector3.Distance(p.transform.position, origin) < 10f)
            .ToArray();
    }

    [Fact]
    public void PlantingFillsTheWholeGrid()
    {
        // Half width 2.2 around origin covers the cells from -2 to 2 on both axes, which makes 25
        // cells. With 30 seeds, 25 are spent and 5 remain.
        Player player = Field(Vector3.zero, Vector3.zero, 2.2f, 30);
        Input.SetKey(KeyCode.E, true);
        // One frame with E held updates the placement preview before Mouse0 is pressed.
        PlayerLoop.RunFrame();
        Press(KeyCode.Mouse0);

        Plant[] plants = Planted(Vector3.zero);
        // Rounding snaps positions to whole cells, so the test counts distinct cells inside the 5
        // x 5 square.
        Assert.Equal(25, plants.Select(p => (System.Math.Round(p.transform.position.x), System.Math.Round(p.transform.position.z))).Where(c => System.Math.Abs(c.Item1) <= 2 && System.Math.Abs(c.Item2) <= 2).Distinct().Count());
        Assert.Equal(5, player.GetInventory().CountItems("CarrotSeeds"));
        Assert.All(plants, p => Assert.Equal(player.GetPlayerID(), p.GetComponent<Piece>().GetCreator()));
    }

    [Fact]
    public void PlantingStopsAtWhatCanBePaidAndSkipsCellsThatCantGrow()
    {
        Field(Vector3.zero, Vector3.zero, 2.2f, 10);
        Input.SetKey(KeyCode.E, true);
        PlayerLoop.RunFrame();
        // With 10 seeds for 25 cells, 15 preview pieces are expected to be marked invalid. The
        // click then places 10 plants.
        int invalid = Object.FindObjectsByType<Piece>(FindObjectsSortMode.None).Count(p => p.m_invalidPlacementHeightlight);
        Assert.Equal(15, invalid);
        Press(KeyCode.Mouse0);
        Assert.Equal(10, Planted(Vector3.zero).Length);

        // Only 3 x 3 cells are cultivated, and one of them already has a plant.
        Vector3 origin = new Vector3(100f, 0f, 0f);
        // Centre (101, 0, 1) with half width 1.6 spans relative x and z from -0.6 to 2.6, which
        // cultivates cells 0 to 2 on both axes.
        Field(origin, origin + new Vector3(1f, 0f, 1f), 1.6f, 30);
        OnLayer(Add("sapling_carrot", origin + new Vector3(1f, 0f, 1f), typeof(Collider), typeof(Plant)), "piece");
        PlayerLoop.RunFrame();
        Press(KeyCode.Mouse0);
        // Planted also counts the existing plant, so 9 means eight new plants filled the remaining
        // cultivated cells.
        Assert.Equal(9, Planted(origin).Length);

        origin = new Vector3(200f, 0f, 0f);
        Field(origin, origin, 2.2f, 30);
        // With E released, only the single aimed sapling is placed.
        Input.SetKey(KeyCode.E, false);
        PlayerLoop.RunFrame();
        Press(KeyCode.Mouse0);
        Assert.Single(Planted(origin));
    }
}
