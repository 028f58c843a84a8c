// Stand-in for the game's own assembly, part 1: characters, items, inventories, building and
// crafting. Each method does plainly the part of the game's work that the plug-in's jobs rely on.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>
    /// A hash that is the same in every run (FNV-1a), unlike string.GetHashCode.
    /// </summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char ch in str)
            {
                hash = (hash ^ ch) * 16777619;
            }
            return (int)hash;
        }
    }
}

[Serializable]
public struct Vector2i
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }
}

public class Character : MonoBehaviour
{
    protected readonly SEMan m_seman;

    /// <summary>
    /// The game's character health: at zero or below the character is dead.
    /// </summary>
    public float m_health = 100f;

    public Character()
    {
        m_seman = new SEMan(this);
    }

    public SEMan GetSEMan() => m_seman;
    public bool IsDead() => m_health <= 0f;
}

public class Humanoid : Character
{
    protected ItemDrop.ItemData m_rightItem;

    public void EquipItem(ItemDrop.ItemData item) => m_rightItem = item;
    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && item == m_rightItem;

    protected ItemDrop.ItemData GetRightItem() => m_rightItem;

    /// <summary>
    /// The stand-in has no attacks and no dodges.
    /// </summary>
    public bool InAttack() => false;
    public bool InDodge() => false;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static long s_lastPlayerID;

    public float m_maxInteractDistance = 5f;
    public float m_stamina = 100f;
    /// <summary>
    /// Where the player aims a build piece (the game takes it from the camera's ray; the host sets it).
    /// </summary>
    public Vector3 m_placementPoint;
    /// <summary>
    /// The last message shown to the player.
    /// </summary>
    public string m_lastMessage;

    private readonly long m_playerID = ++s_lastPlayerID;
    private readonly Inventory m_inventory = new Inventory("Inventory", 8, 4);
    private readonly int m_interactMask = LayerMask.GetMask("item", "piece", "piece_nonsolid", "Default", "static_solid", "Default_small", "vehicle");
    private bool m_noPlacementCost;
    private GameObject m_placementGhost;
    private PieceTable m_buildPieces;
    private int m_placeRotation;
    private CraftingStation m_currentStation;

    public enum RequirementMode { CanBuild }

    public long GetPlayerID() => m_playerID;
    public Inventory GetInventory() => m_inventory;
    public CraftingStation GetCurrentCraftingStation() => m_currentStation;
    public float GetStamina() => m_stamina;
    public bool HaveStamina(float amount) => m_stamina >= amount;
    public void UseStamina(float amount) => m_stamina -= amount;
    public void Message(MessageHud.MessageType type, string msg) => m_lastMessage = msg;

    /// <summary>
    /// Skills are not modelled.
    /// </summary>
    public void RaiseSkill(Skills.SkillType skill, float value = 1f)
    {
    }

    public Heightmap.Biome GetCurrentBiome()
    {
        Heightmap heightmap = Heightmap.FindHeightmap(transform.position);
        return heightmap != null ? heightmap.m_biome : Heightmap.Biome.None;
    }

    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        transform.position = pos;
        transform.rotation = rot;
        return true;
    }

    /// <summary>
    /// The game's death: the death point goes into the player profile.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath()
    {
        m_health = 0f;
        Game.instance.GetPlayerProfile().SetDeathPoint(transform.position);
    }

    private void Update()
    {
        m_seman.Update(Time.deltaTime);
        UpdatePlacement();
    }

    /// <summary>
    /// Runs the Interactable on the object, or on its parents.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool Interact(GameObject go, bool hold, bool alt)
    {
        Interactable interactable = go.GetComponentInParent<Interactable>();
        return interactable != null && interactable.Interact(this, hold, alt);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount = 1)
    {
        return recipe.m_resources.All(r => r.m_resItem == null || m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= r.GetAmount(qualityLevel) * amount);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        return piece.m_resources.All(r => r.m_resItem == null || m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= r.m_amount);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (Piece.Requirement r in requirements.Where(r => r.m_resItem != null))
        {
            m_inventory.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.GetAmount(qualityLevel) * multiplier, itemQuality);
        }
    }

    /// <summary>
    /// While a build tool is out: keeps the ghost of the selected piece at the aimed point and
    /// places the piece on the attack input.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePlacement()
    {
        m_buildPieces = GetRightItem()?.m_shared.m_buildPieces;
        if (m_buildPieces == null)
        {
            Destroy(m_placementGhost);
            return;
        }
        GameObject selected = m_buildPieces.GetSelectedPrefab();
        if (m_placementGhost == null || m_placementGhost.name != selected.name)
        {
            SetupPlacementGhost();
        }
        UpdatePlacementGhost();
        if (Input.GetKeyDown(KeyCode.Mouse0))
        {
            TryPlacePiece(selected.GetComponent<Piece>());
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetupPlacementGhost()
    {
        Destroy(m_placementGhost);
        GameObject prefab = m_buildPieces.GetSelectedPrefab();
        ZNetView.m_forceDisableInit = true;
        m_placementGhost = Instantiate(prefab);
        ZNetView.m_forceDisableInit = false;
        m_placementGhost.name = prefab.name;
        m_placementGhost.layer = LayerMask.NameToLayer("ghost");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePlacementGhost()
    {
        Vector3 point = m_placementPoint;
        point.y = ZoneSystem.instance.GetGroundHeight(point);
        m_placementGhost.transform.position = point;
        m_placementGhost.transform.rotation = Quaternion.Euler(0f, 22.5f * m_placeRotation, 0f);
        m_placementGhost.SetActive(true);
    }

    /// <summary>
    /// Places the piece at the ghost when it can be paid, and pays for it in materials, stamina
    /// and the tool's durability.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TryPlacePiece(Piece piece)
    {
        ItemDrop.ItemData tool = GetRightItem();
        if ((!m_noPlacementCost && !HaveRequirements(piece, RequirementMode.CanBuild)) || !HaveStamina(tool.m_shared.m_attack.m_attackStamina))
        {
            return false;
        }
        GameObject placed = Instantiate(piece.gameObject, m_placementGhost.transform.position, m_placementGhost.transform.rotation);
        placed.GetComponent<Piece>().SetCreator(GetPlayerID(), Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
        if (!m_noPlacementCost)
        {
            ConsumeResources(piece.m_resources, 0, -1);
        }
        UseStamina(tool.m_shared.m_attack.m_attackStamina);
        if (tool.m_shared.m_useDurability)
        {
            tool.m_durability -= tool.m_shared.m_useDurabilityDrain;
        }
        return true;
    }
}

public class SEMan
{
    private readonly Character m_character;
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character)
    {
        m_character = character;
    }

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;
    public bool HaveStatusEffect(int nameHash) => m_statusEffects.Any(se => se.name.GetStableHashCode() == nameHash);

    /// <summary>
    /// Adds a copy of the effect, or restarts the one already active when resetTime is set.
    /// </summary>
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false)
    {
        StatusEffect active = m_statusEffects.FirstOrDefault(se => se.name == statusEffect.name);
        if (active != null)
        {
            if (resetTime)
            {
                active.m_time = 0f;
            }
            return active;
        }
        StatusEffect copy = statusEffect.Clone();
        m_statusEffects.Add(copy);
        return copy;
    }

    /// <summary>
    /// Advances each effect's time and removes one whose m_ttl has run out (m_ttl 0 never does).
    /// </summary>
    public void Update(float dt)
    {
        foreach (StatusEffect se in m_statusEffects)
        {
            se.m_time += dt;
        }
        m_statusEffects.RemoveAll(se => se.m_ttl > 0f && se.m_time >= se.m_ttl);
    }
}

public class StatusEffect : ScriptableObject
{
    public float m_ttl;
    public float m_time;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public StatusEffect Clone() => (StatusEffect)MemberwiseClone();
}

public class Skills
{
    public enum SkillType { Farming }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    /// <summary>
    /// Puts a copy of the item, amount of it, into the world as its drop prefab.
    /// </summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        ItemDrop drop = Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        return drop;
    }

    [Serializable]
    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public float m_durability = 100f;
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;

        public ItemData Clone() => (ItemData)MemberwiseClone();

        public enum ItemType { Material, Consumable }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Material;
            public int m_maxStackSize = 1;
            public bool m_useDurability;
            public float m_useDurabilityDrain = 1f;
            public Attack m_attack = new Attack();
            public PieceTable m_buildPieces;
        }
    }
}

[Serializable]
public class Attack
{
    public float m_attackStamina;
}

/// <summary>
/// A grid of slots holding item stacks.
/// </summary>
public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly int m_width;
    private readonly int m_height;

    public Inventory(string name, int w, int h)
    {
        m_width = w;
        m_height = h;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public bool ContainsItemByName(string name) => m_inventory.Any(i => i.m_shared.m_name == name);

    /// <summary>
    /// Counts the stacks of that name (every item when name is null), of that quality unless it is
    /// negative.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        return m_inventory.Where(i => (name == null || i.m_shared.m_name == name) && (quality < 0 || i.m_quality == quality)).Sum(i => i.m_stack);
    }

    /// <summary>
    /// Tops up stacks of the same item first, then fills free slots with at most a full stack each.
    /// What doesn't fit stays in the item's stack; true only when all of it went in.
    /// </summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        foreach (ItemDrop.ItemData stack in m_inventory.Where(i => i.m_shared.m_name == item.m_shared.m_name && i.m_quality == item.m_quality))
        {
            int moved = Math.Min(item.m_stack, stack.m_shared.m_maxStackSize - stack.m_stack);
            stack.m_stack += moved;
            item.m_stack -= moved;
        }
        while (item.m_stack > 0 && FindEmptySlot() is Vector2i slot)
        {
            ItemDrop.ItemData part = item.m_stack > item.m_shared.m_maxStackSize ? item.Clone() : item;
            part.m_stack = Math.Min(item.m_stack, item.m_shared.m_maxStackSize);
            part.m_gridPos = slot;
            m_inventory.Add(part);
            if (part == item)
            {
                return true;
            }
            item.m_stack -= part.m_stack;
        }
        return item.m_stack == 0;
    }

    private Vector2i? FindEmptySlot()
    {
        for (int y = 0; y < m_height; y++)
        {
            for (int x = 0; x < m_width; x++)
            {
                if (!m_inventory.Any(i => i.m_gridPos.x == x && i.m_gridPos.y == y))
                {
                    return new Vector2i(x, y);
                }
            }
        }
        return null;
    }

    public bool RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        item.m_stack -= amount;
        if (item.m_stack <= 0)
        {
            m_inventory.Remove(item);
        }
        return true;
    }

    public void RemoveItem(string name, int amount, int itemQuality = -1)
    {
        foreach (ItemDrop.ItemData item in m_inventory.Where(i => i.m_shared.m_name == name && (itemQuality < 0 || i.m_quality == itemQuality)).ToList())
        {
            int taken = Math.Min(amount, item.m_stack);
            RemoveItem(item, taken);
            amount -= taken;
            if (amount <= 0)
            {
                return;
            }
        }
    }
}

public class Container : MonoBehaviour
{
    public int m_width = 3;
    public int m_height = 2;
    public bool m_inUse;
    private Inventory m_inventory;

    private void Awake()
    {
        m_inventory = new Inventory(name, m_width, m_height);
    }

    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_inUse;
}

public class Piece : MonoBehaviour
{
    public bool m_cultivatedGroundOnly;
    public bool m_repairPiece;
    public string m_dlc = "";
    public Requirement[] m_resources = new Requirement[0];
    public EffectList m_placeEffect = new EffectList();
    /// <summary>
    /// Whether the piece is shown red as an invalid placement.
    /// </summary>
    public bool m_invalidPlacementHeightlight;
    private long m_creator;

    public void SetCreator(long uid, string platformUserID) => m_creator = uid;
    public long GetCreator() => m_creator;
    public void SetInvalidPlacementHeightlight(bool enabled) => m_invalidPlacementHeightlight = enabled;

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_upgraderResource;

        public int GetAmount(int qualityLevel) => m_amount;
    }
}

public class PieceTable
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public int m_selectedPiece;
    public Skills.SkillType m_skill = Skills.SkillType.Farming;

    public GameObject GetSelectedPrefab() => m_pieces[m_selectedPiece];
}

/// <summary>
/// Placement effects (sounds, particles) are not played by the stand-in.
/// </summary>
[Serializable]
public class EffectList
{
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent) => new GameObject[0];
}

public class Plant : MonoBehaviour
{
    public float m_growRadius = 0.5f;
    public GameObject[] m_grownPrefabs = new GameObject[0];
}

public class CraftingStation : MonoBehaviour
{
    public bool m_upgrader;
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
}

public class Pickable : MonoBehaviour, Interactable
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    private bool m_picked;

    /// <summary>
    /// Picks once: the item goes to the user's inventory.
    /// </summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (m_picked || !(user is Player player))
        {
            return false;
        }
        m_picked = true;
        ItemDrop.ItemData item = m_itemPrefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_stack = m_amount;
        player.GetInventory().AddItem(item);
        return true;
    }
}

public class Beehive : MonoBehaviour, Interactable
{
    public ItemDrop m_honeyItem;
    /// <summary>
    /// The honey stored in the hive.
    /// </summary>
    public int m_honeyLevel;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || m_honeyLevel <= 0)
        {
            return false;
        }
        Extract();
        return true;
    }

    private void Extract()
    {
        for (int i = 0; i < m_honeyLevel; i++)
        {
            ItemDrop.DropItem(m_honeyItem.m_itemData, 1, transform.position, Quaternion.identity);
        }
        m_honeyLevel = 0;
    }
}

public class PrivateArea : MonoBehaviour
{
    public float m_radius = 10f;
    public List<long> m_permittedPlayers = new List<long>();

    /// <summary>
    /// False inside a ward that doesn't permit the local player.
    /// </summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true)
    {
        long playerID = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
        return !FindObjectsByType<PrivateArea>(FindObjectsSortMode.None).Any(area =>
            Vector3.Distance(area.transform.position, point) <= area.m_radius + radius && !area.m_permittedPlayers.Contains(playerID));
    }
}

public class Vagon : MonoBehaviour
{
}

public class TerrainModifier : MonoBehaviour
{
}

public class GuidePoint : MonoBehaviour
{
}

public class MessageHud
{
    public enum MessageType { Center }
}

public enum PlayerStatType { Builds }

namespace Splatform
{
    public static class PlatformManager
    {
        public static DistributionPlatform DistributionPlatform { get; } = new DistributionPlatform();
    }

    public class DistributionPlatform
    {
        public PlatformUser LocalUser { get; } = new PlatformUser();
    }

    public class PlatformUser
    {
        public string PlatformUserID { get; } = "Steam_0";
    }
}
