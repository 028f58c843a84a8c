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
    protected static readonly StringWriter Log = new StringWriter();
    protected static IxtalixPlugin Plugin;
    protected static string LoadOutput;
    private readonly List<Action> restore = new List<Action>();
    private GameObject prefabs;

    protected HostTest()
    {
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
            if (root != Plugin.gameObject)
            {
                UnityEngine.Object.Destroy(root);
            }
        }
        restore.ForEach(undo => undo());
        Player.m_localPlayer = null;
        Log.GetStringBuilder().Clear();
    }

    protected void Set<T>(string section, string key, T value)
    {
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

    protected static void Run(float seconds) => PlayerLoop.RunSeconds(seconds);
}
