// Stand-in for the game's own assembly, part 2: the world, its network objects, menus and HUD.
// The game's server is not rebuilt: ZRpc ends are joined in memory by the host, and a join request
// from the main menu is only recorded.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public static class ZDOMan
{
    /// <summary>
    /// This client's id, which owns the objects it creates.
    /// </summary>
    public static long GetSessionID() => 1L;
}

public class ZDO
{
    private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();
    private readonly int m_prefab;
    private long m_owner = ZDOMan.GetSessionID();

    public ZDO(int prefab)
    {
        m_prefab = prefab;
    }

    public int GetPrefab() => m_prefab;
    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();

    public int GetInt(string name, int defaultValue = 0) => m_values.TryGetValue(name, out object v) ? (int)v : defaultValue;
    public bool GetBool(string name, bool defaultValue = false) => m_values.TryGetValue(name, out object v) ? (bool)v : defaultValue;
    public void Set(string name, int value) => m_values[name] = value;
    public void Set(string name, bool value) => m_values[name] = value;
}

public class ZNetView : MonoBehaviour
{
    /// <summary>
    /// Set around the Instantiate of a preview, so the copy gets no ZDO.
    /// </summary>
    public static bool m_forceDisableInit;
    private ZDO m_zdo;

    private void Awake()
    {
        if (!m_forceDisableInit)
        {
            m_zdo = new ZDO(GetPrefabName().GetStableHashCode());
        }
    }

    public string GetPrefabName() => gameObject.name.Replace("(Clone)", "");
    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    public void ClaimOwnership() => m_zdo.SetOwner(ZDOMan.GetSessionID());

    public void Destroy()
    {
        Destroy(gameObject);
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake()
    {
        instance = this;
    }

    public GameObject GetPrefab(int hash) => m_prefabs.FirstOrDefault(p => p.name.GetStableHashCode() == hash);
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
    public void Write(int data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data);
    public int ReadInt() => m_reader.ReadInt32();
    public string ReadString() => m_reader.ReadString();
}

/// <summary>
/// One end of a connection. Invoke runs the handler registered under that name at the other end;
/// a package arrives as a copy of its bytes.
/// </summary>
public class ZRpc
{
    private readonly Dictionary<string, Action<ZRpc, object>> m_functions = new Dictionary<string, Action<ZRpc, object>>();
    private ZRpc m_remote;

    /// <summary>
    /// Host part: joins two ends in memory.
    /// </summary>
    public static void Connect(ZRpc a, ZRpc b)
    {
        a.m_remote = b;
        b.m_remote = a;
    }

    public void Register<T>(string name, Action<ZRpc, T> f)
    {
        m_functions[name] = (rpc, parameter) => f(rpc, (T)parameter);
    }

    public void Invoke(string method, params object[] parameters)
    {
        if (m_remote != null && m_remote.m_functions.TryGetValue(method, out Action<ZRpc, object> f))
        {
            object parameter = parameters[0] is ZPackage package ? new ZPackage(package.GetArray()) : parameters[0];
            f(m_remote, parameter);
        }
    }
}

public class ZNetPeer
{
    public ZRpc m_rpc = new ZRpc();
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public bool m_isServer;

    private void Awake()
    {
        instance = this;
    }

    public bool IsServer() => m_isServer;

    /// <summary>
    /// The game's handling of a new connection: the peer's handlers are registered here.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewConnection(ZNetPeer peer)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }
}

/// <summary>
/// A door opens and closes through its ZDO's "state": 0 closed, 1 open.
/// </summary>
public class Door : MonoBehaviour
{
    public ItemDrop m_keyItem;

    private void Update()
    {
        UpdateState();
    }

    /// <summary>
    /// The game animates the door to its ZDO's state here; the stand-in draws nothing.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateState()
    {
    }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        ZNetView nview = GetComponent<ZNetView>();
        nview.ClaimOwnership();
        nview.GetZDO().Set("state", nview.GetZDO().GetInt("state") == 0 ? 1 : 0);
        return true;
    }
}

public class Ship : MonoBehaviour
{
    public GameObject m_sailObject;
    public GameObject m_sailCloth;
    /// <summary>
    /// The deck: a player within this distance of the ship stands on it.
    /// </summary>
    public float m_deckRadius = 4f;
    public float m_sailForceFactor = 10f;
    /// <summary>
    /// The push the sail gave on the last frame.
    /// </summary>
    public Vector3 m_sailForce;

    public bool IsOwner() => GetComponent<ZNetView>().IsOwner();
    public bool IsPlayerInBoat(Player player) => Vector3.Distance(player.transform.position, transform.position) <= m_deckRadius;

    private void Update()
    {
        m_sailForce = transform.forward * (GetWindAngleFactor() * m_sailForceFactor);
        transform.position += m_sailForce * Time.deltaTime;
    }

    /// <summary>
    /// 1 with the wind straight behind, falling to 0 as the heading turns into the wind.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private float GetWindAngleFactor()
    {
        return (1f + Vector3.Dot(transform.forward, EnvMan.instance.m_windDir)) / 2f;
    }
}

[Serializable]
public class EnvSetup
{
    public float m_fogDensity = 0.01f;
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    /// <summary>
    /// The direction the wind blows towards.
    /// </summary>
    public Vector3 m_windDir = Vector3.forward;
    public EnvSetup m_currentEnv = new EnvSetup();

    private void Awake()
    {
        instance = this;
    }

    private void Update()
    {
        SetEnv(m_currentEnv);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetEnv(EnvSetup env)
    {
        RenderSettings.fogDensity = env.m_fogDensity;
    }
}

/// <summary>
/// A square of ground of m_width metres around its position, flat at its height, of one biome.
/// </summary>
public class Heightmap : MonoBehaviour
{
    public float m_width = 32f;
    public Biome m_biome = Biome.Meadows;
    private readonly List<(Vector3 centre, float halfWidth)> m_cultivated = new List<(Vector3, float)>();

    public enum Biome { None = 0, Meadows = 1, AshLands = 32, Mistlands = 512 }

    public static Heightmap FindHeightmap(Vector3 point)
    {
        return FindObjectsByType<Heightmap>(FindObjectsSortMode.None).FirstOrDefault(h => Within(point, h.transform.position, h.m_width / 2f));
    }

    private static bool Within(Vector3 point, Vector3 centre, float halfWidth)
    {
        return Math.Abs(point.x - centre.x) <= halfWidth && Math.Abs(point.z - centre.z) <= halfWidth;
    }

    /// <summary>
    /// Host part: cultivates a square of ground.
    /// </summary>
    public void CultivateArea(Vector3 centre, float halfWidth) => m_cultivated.Add((centre, halfWidth));

    public bool IsCultivated(Vector3 worldPos) => m_cultivated.Any(a => Within(worldPos, a.centre, a.halfWidth));
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public List<LocationInstance> m_locationInstances = new List<LocationInstance>();
    private readonly HashSet<string> m_globalKeys = new HashSet<string>();

    public struct LocationInstance
    {
        public string m_name;
        public Vector3 m_position;
    }

    private void Awake()
    {
        instance = this;
    }

    public void SetGlobalKey(string name) => m_globalKeys.Add(name);
    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name);

    public float GetGroundHeight(Vector3 p)
    {
        Heightmap heightmap = Heightmap.FindHeightmap(p);
        return heightmap != null ? heightmap.transform.position.y : 0f;
    }

    public bool FindClosestLocation(string name, Vector3 point, out LocationInstance closest)
    {
        closest = m_locationInstances.Where(l => l.m_name == name).OrderBy(l => Vector3.Distance(l.m_position, point)).FirstOrDefault();
        return closest.m_name == name;
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
    }

    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.FirstOrDefault(se => se.name.GetStableHashCode() == nameHash);
}

public class ItemStand : MonoBehaviour
{
    public StatusEffect m_guardianPower;

    /// <summary>
    /// Gives the stand's power to the player at the altar.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DelayedPowerActivation()
    {
        Player.m_localPlayer.GetSEMan().AddStatusEffect(m_guardianPower, true);
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public RectTransform m_gpRoot;
    /// <summary>
    /// The effects that have an icon in the active-effects row.
    /// </summary>
    public List<StatusEffect> m_statusEffectIcons = new List<StatusEffect>();

    private void Awake()
    {
        instance = this;
    }

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (player != null)
        {
            UpdateGuardianPower(player);
            UpdateStatusEffects(new List<StatusEffect>(player.GetSEMan().GetStatusEffects()));
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateGuardianPower(Player player)
    {
        m_gpRoot.gameObject.SetActive(player.GetSEMan().GetStatusEffects().Any(se => se.name.StartsWith("GP_")));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateStatusEffects(List<StatusEffect> statusEffects)
    {
        m_statusEffectIcons = new List<StatusEffect>(statusEffects);
    }

    /// <summary>
    /// The stamina bar's flash is not drawn.
    /// </summary>
    public void StaminaBarUppgradeFlash()
    {
    }
}

public class Minimap : MonoBehaviour
{
    public static Minimap instance;
    public List<PinData> m_pins = new List<PinData>();

    public enum PinType { Boss }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
    }

    private void Awake()
    {
        instance = this;
    }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked)
    {
        PinData pin = new PinData { m_name = name, m_type = type, m_pos = pos };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin) => m_pins.Remove(pin);
}

public class ServerJoinDataDedicated
{
    public ServerJoinDataDedicated(string address)
    {
        m_address = address;
    }

    public string m_address;
}

public class ServerJoinData
{
    public ServerJoinData(ServerJoinDataDedicated serverJoinData)
    {
        m_address = serverJoinData.m_address;
    }

    public string m_address;
}

public class FejdStartup : MonoBehaviour
{
    public GameObject m_menuList;
    /// <summary>
    /// The join requests made, with the password in force: no connection is made.
    /// </summary>
    public List<(string address, string password)> m_joinRequests = new List<(string, string)>();

    public static string ServerPassword { get; set; } = "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
    }

    private void ProceedJoinRequest(ServerJoinData joinData)
    {
        m_joinRequests.Add((joinData.m_address, ServerPassword));
    }
}

public static class CinematicsManager
{
    /// <summary>
    /// The videos played, by setting.
    /// </summary>
    public static readonly List<Settings> m_played = new List<Settings>();

    public enum Settings { ShowAtStart, ShowOnce }

    public delegate void VideoCompleteAction();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool Play(Settings firstWithSetting, VideoCompleteAction onComplete = null)
    {
        m_played.Add(firstWithSetting);
        onComplete?.Invoke();
        return true;
    }
}

public class RandomEvent
{
    public string m_name = "";
}

public class RandEventSystem : MonoBehaviour
{
    public List<RandomEvent> m_events = new List<RandomEvent>();
    private RandomEvent m_activeEvent;

    public RandomEvent GetActiveEvent() => m_activeEvent;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartRandomEvent()
    {
        m_activeEvent = m_events.FirstOrDefault();
    }
}

/// <summary>
/// A dead creature's body: m_ttl seconds after it wakes it drops its loot and is destroyed.
/// </summary>
public class Ragdoll : MonoBehaviour
{
    public float m_ttl = 8f;
    public List<ItemDrop> m_loot = new List<ItemDrop>();
    private float m_endTime;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_endTime = Time.time + m_ttl;
    }

    private void Update()
    {
        if (Time.time >= m_endTime)
        {
            foreach (ItemDrop loot in m_loot)
            {
                ItemDrop.DropItem(loot.m_itemData, loot.m_itemData.m_stack, transform.position, Quaternion.identity);
            }
            Destroy(gameObject);
        }
    }
}

public class HitData
{
    public float m_damage;
}

public class TreeBase : MonoBehaviour
{
    public float m_health = 100f;
    public GameObject m_stubPrefab;

    /// <summary>
    /// Takes the damage off the tree's health; at zero the tree falls, leaving its stump.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        m_health -= hit.m_damage;
        if (m_health > 0f)
        {
            return;
        }
        if (m_stubPrefab != null)
        {
            Instantiate(m_stubPrefab, transform.position, transform.rotation);
        }
        gameObject.SetActive(false);
        GetComponent<ZNetView>().Destroy();
    }
}

public class MonsterAI : MonoBehaviour
{
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();

    /// <summary>
    /// The nearest item on the ground within maxRange that the creature eats.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private ItemDrop FindClosestConsumableItem(float maxRange)
    {
        return FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
            .Where(i => Vector3.Distance(i.transform.position, transform.position) <= maxRange && m_consumeItems.Any(f => f.m_itemData.m_shared.m_name == i.m_itemData.m_shared.m_name))
            .OrderBy(i => Vector3.Distance(i.transform.position, transform.position))
            .FirstOrDefault();
    }
}

public class PlayerProfile
{
    private Vector3 m_deathPoint;
    public Dictionary<PlayerStatType, float> m_playerStats = new Dictionary<PlayerStatType, float>();

    public Vector3 GetDeathPoint() => m_deathPoint;
    public void SetDeathPoint(Vector3 point) => m_deathPoint = point;
}

public class Game : MonoBehaviour
{
    public static Game instance;
    private readonly PlayerProfile m_playerProfile = new PlayerProfile();

    private void Awake()
    {
        instance = this;
    }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    public void IncrementPlayerStat(PlayerStatType stat, float amount = 1f)
    {
        m_playerProfile.m_playerStats.TryGetValue(stat, out float value);
        m_playerProfile.m_playerStats[stat] = value + amount;
    }
}

public class Terminal : MonoBehaviour
{
    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    public List<string> m_chatBuffer = new List<string>();

    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleEventArgs
    {
    }

    /// <summary>
    /// Registers itself under its name.
    /// </summary>
    public class ConsoleCommand
    {
        private readonly ConsoleEvent action;

        public ConsoleCommand(string command, string description, ConsoleEvent action)
        {
            this.action = action;
            commands[command.ToLower()] = this;
        }

        public void RunAction(ConsoleEventArgs args) => action(args);
    }

    /// <summary>
    /// The game's registration of its console commands (the stand-in has none of its own).
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void InitTerminal()
    {
    }

    public void AddString(string text) => m_chatBuffer.Add(text);

    /// <summary>
    /// Runs a typed line "/name args" as the command of that name.
    /// </summary>
    public void TryRunCommand(string text)
    {
        string[] words = text.TrimStart('/').Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (text.StartsWith("/") && words.Length > 0 && commands.TryGetValue(words[0].ToLower(), out ConsoleCommand command))
        {
            command.RunAction(new ConsoleEventArgs());
        }
    }
}

public class Chat : Terminal
{
    public static Chat instance;

    private void Awake()
    {
        instance = this;
        InitTerminal();
    }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public Button m_craftButton;
    public int m_multiCraftAmount = 1;
    public Recipe m_selectedRecipe;
    private bool m_touchMultiCrafting;

    private void Awake()
    {
        instance = this;
        m_craftButton.onClick.AddListener(OnCraftPressed);
    }

    private void Update()
    {
        if (Player.m_localPlayer != null)
        {
            UpdateRecipe(Player.m_localPlayer, Time.deltaTime);
        }
    }

    /// <summary>
    /// The game shows the selected recipe and its cost here; the stand-in draws nothing.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateRecipe(Player player, float dt)
    {
    }

    /// <summary>
    /// Crafts the selected recipe, m_multiCraftAmount of it while multi-crafting, else one.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnCraftPressed()
    {
        Player player = Player.m_localPlayer;
        int amount = m_touchMultiCrafting ? m_multiCraftAmount : 1;
        if (m_selectedRecipe == null || !player.HaveRequirements(m_selectedRecipe, false, 1, amount))
        {
            return;
        }
        player.ConsumeResources(m_selectedRecipe.m_resources, 1, -1, amount);
        for (int i = 0; i < amount; i++)
        {
            ItemDrop.ItemData product = m_selectedRecipe.m_item.m_itemData.Clone();
            product.m_stack = m_selectedRecipe.m_amount;
            player.GetInventory().AddItem(product);
        }
    }
}
