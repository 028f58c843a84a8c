/*
 * Every test class derives from this base. The first instance in a process loads the plug-in and
 * snapshots the console output. Later instances reuse that static plug-in. Tests build their world
 * with the static helpers, change settings only through Set so the change can be undone, and
 * advance time with Press and Run, which step the player loop. After each test, Dispose destroys
 * the scene roots, undoes settings newest first, releases keys, drops the local player and empties
 * the log. Parallel runs are turned off because the plug-in, log, input and local player are
 * shared static state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Bootstrap;
using Ixtalix;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Loads the plug-in once per process through the stand-in's loader, with the settings file
/// beside the tests, and clears the world and the settings a test changed after each test.
/// </summary>
public abstract class HostTest : IDisposable
{
    /// <summary>
    /// Console output is redirected here once, so load messages and the lines a test later checks
    /// share one buffer.
    /// </summary>
    protected static readonly StringWriter Log = new StringWriter();
    protected static IxtalixPlugin Plugin;
    /// <summary>
    /// Kept apart from Log because Dispose empties Log after every test.
    /// </summary>
    protected static string LoadOutput;
    /// <summary>
    /// Undo actions recorded by Set, one per call.
    /// </summary>
    private readonly List<Action> restore = new List<Action>();
    /// <summary>
    /// Inactive root for this instance's prefabs, created on first use and destroyed with the other
    /// roots in Dispose.
    /// </summary>
    private GameObject prefabs;

    protected HostTest()
    {
        // xUnit creates a new instance per test, but Plugin is static, so only the first instance
        // loads it.
        if (Plugin == null)
        {
            Console.SetOut(Log);
            Plugin = (IxtalixPlugin)Chainloader.LoadPlugin(typeof(IxtalixPlugin).Assembly, AppContext.BaseDirectory);
            LoadOutput = Log.ToString();
        }
    }

    public void Dispose()
    {
        foreach (GameObject root in SceneManager.GetActiveScene().GetRootGameObjects())
        {
            // Only the plug-in's own object survives; the prefab root and anything a test spawned
            // go with the rest.
            if (root != Plugin.gameObject)
            {
                UnityEngine.Object.Destroy(root);
            }
        }
        // Newest first matters when a key is set twice. Suppose Enabled starts true and a test
        // calls Set(false) and then Set(true). The recorded undos are restore true, then restore
        // false. Run in reverse, they leave true.
        restore.Reverse();
        restore.ForEach(undo => undo());
        // Tests hold keys with Input.SetKey, and a key left down would leak into the next test.
        foreach (KeyCode key in Enum.GetValues<KeyCode>())
        {
            Input.SetKey(key, false);
        }
        // The local player is static, so it is cleared so that it can't point at a destroyed
        // object.
        Player.m_localPlayer = null;
        Log.GetStringBuilder().Clear();
    }

    protected void Set<T>(string section, string key, T value)
    {
        // If the plug-in already bound this key, Bind returns that entry and old is the live
        // setting. Otherwise a new entry defaults to value, and old equals value.
        BepInEx.Configuration.ConfigEntry<T> entry = Plugin.Config.Bind(section, key, value, "");
        T old = entry.Value;
        restore.Add(() => entry.Value = old);
        entry.Value = value;
    }

    protected static Player AddPlayer(Vector3 position)
    {
        Player player = new GameObject("Player").AddComponent<Player>();
        player.transform.position = position;
        Player.m_localPlayer = player;
        return player;
    }

    protected static GameObject Add(string name, Vector3 position, params Type[] components)
    {
        GameObject go = new GameObject(name, components);
        go.transform.position = position;
        return go;
    }

    /// <summary>
    /// A prefab: an object under an inactive root, so it stays asleep until instantiated.
    /// </summary>
    protected GameObject Prefab(string name, params Type[] components)
    {
        // The root is made inactive before any child is added, so children never run Awake or
        // Start; only instantiated copies wake.
        if (prefabs == null)
        {
            prefabs = new GameObject("Prefabs");
            prefabs.SetActive(false);
        }
        GameObject go = new GameObject(name);
        go.transform.SetParent(prefabs.transform);
        foreach (Type type in components)
        {
            go.AddComponent(type);
        }
        return go;
    }

    /// <summary>
    /// A component on an inactive object: it wakes when the test activates the object, after the
    /// test has set its fields.
    /// </summary>
    protected static T Asleep<T>(Vector3 position = default) where T : Component
    {
        GameObject go = Add(typeof(T).Name, position);
        // Deactivating before AddComponent delays the component's Awake until the test calls
        // SetActive(true).
        go.SetActive(false);
        return go.AddComponent<T>();
    }

    /// <summary>
    /// An item prefab whose drops are copies of it.
    /// </summary>
    protected ItemDrop ItemPrefab(string name, int maxStack = 50, ItemDrop.ItemData.ItemType type = ItemDrop.ItemData.ItemType.Material)
    {
        ItemDrop drop = Prefab(name, typeof(ItemDrop)).GetComponent<ItemDrop>();
        drop.m_itemData.m_shared.m_name = name;
        drop.m_itemData.m_shared.m_maxStackSize = maxStack;
        drop.m_itemData.m_shared.m_itemType = type;
        // The item's drop prefab points back at its own object.
        drop.m_itemData.m_dropPrefab = drop.gameObject;
        return drop;
    }

    protected static ItemDrop.ItemData Stack(ItemDrop prefab, int amount)
    {
        ItemDrop.ItemData item = prefab.m_itemData.Clone();
        item.m_stack = amount;
        return item;
    }

    protected static Container Chest(Vector3 position, ItemDrop.ItemData contents = null, long creator = 1)
    {
        GameObject go = Add("piece_chest_wood", position, typeof(Collider), typeof(Container), typeof(Piece));
        go.layer = LayerMask.NameToLayer("piece");
        go.GetComponent<Piece>().SetCreator(creator, "");
        if (contents != null)
        {
            go.GetComponent<Container>().GetInventory().AddItem(contents);
        }
        return go.GetComponent<Container>();
    }

    protected static object Call(object target, string method, params object[] args)
    {
        // Looks up only non-public instance methods by name, so a public method with that name is
        // not found. The args must fit its parameters.
        return target.GetType().GetMethod(method, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(target, args);
    }

    protected static void Press(KeyCode key)
    {
        // The key is down for exactly one frame and is released afterwards.
        Input.SetKey(key, true);
        PlayerLoop.RunFrame();
        Input.SetKey(key, false);
    }

    /// <summary>
    /// Steps the player loop by a fixed delta, so timers advance without real time passing.
    /// </summary>
    protected static void Run(float seconds, float deltaTime = 1f / 60f) => PlayerLoop.RunSeconds(seconds, deltaTime);
}
