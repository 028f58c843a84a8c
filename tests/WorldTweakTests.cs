/*
 * Checks four tweaks to the world: random events blocked, biome fog cleared, ragdoll loot dropped
 * at once, and stronger item particles. Each test first shows the tweak under the default
 * settings. It then turns the setting off with Set and repeats the trigger to show the game's own
 * behaviour. The fog test builds the effect objects by path with Effect. The particle test changes
 * the static active scene name and puts it back at the end.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

public class WorldTweakTests : HostTest
{
    [Fact]
    public void RandomEventsAreBlocked()
    {
        RandEventSystem events = Add("_RandEventSystem", Vector3.zero, typeof(RandEventSystem)).GetComponent<RandEventSystem>();
        events.m_events.Add(new RandomEvent { m_name = "army_eikthyr" });
        events.StartRandomEvent();
        Assert.Null(events.GetActiveEvent());
        // Under the default settings the event never becomes active, and the block message reaches
        // the captured log.
        Assert.Contains("Blocked a random event/raid from starting", Log.ToString());

        Set("General", "DisableRandomEvents", false);
        events.StartRandomEvent();
        Assert.Equal("army_eikthyr", events.GetActiveEvent().m_name);
    }

    /// <summary>
    /// Makes the objects along a '/' path that don't exist yet.
    /// </summary>
    private static GameObject Effect(string path)
    {
        // The first part is found by GameObject.Find and each later part among the previous one's
        // children. Any missing part is created there. For "A/B/C" where only A exists, B is made
        // under A and C under B.
        Transform parent = null;
        foreach (string part in path.Split('/'))
        {
            Transform next = parent == null ? GameObject.Find(part)?.transform : parent.Find(part);
            if (next == null)
            {
                next = new GameObject(part).transform;
                next.SetParent(parent);
            }
            parent = next;
        }
        return parent.gameObject;
    }

    [Fact]
    public void MistlandsAndAshlandsFogIsCleared()
    {
        EnvMan env = Add("_GameMain", Vector3.zero, typeof(EnvMan)).GetComponent<EnvMan>();
        // The environment supplies fog 0.05, which the test expects to see outside the two biomes.
        env.m_currentEnv.m_fogDensity = 0.05f;
        Heightmap ground = Add("Heightmap", Vector3.zero, typeof(Heightmap)).GetComponent<Heightmap>();
        AddPlayer(Vector3.zero);
        GameObject mist = Effect("_LocationList_Mistlands(Clone)/environment_effects/FollowPlayer/Mistlands_Globalmist");
        GameObject ash = Effect("_LocationList_Ashlands(Clone)/environment_effects/FollowPlayer/Ashlands_Misty");
        GameObject fader = Effect("_LocationList_Ashlands(Clone)/environment_effects/FollowPlayer/Ashlands_FaderFX");

        ground.m_biome = Heightmap.Biome.Meadows;
        PlayerLoop.RunFrame();
        Assert.Equal(0.05f, RenderSettings.fogDensity);
        // In Meadows the fog stays at 0.05, but all three effect objects are already switched off.
        Assert.False(mist.activeSelf || ash.activeSelf || fader.activeSelf);

        foreach (Heightmap.Biome biome in new[] { Heightmap.Biome.Mistlands, Heightmap.Biome.AshLands })
        {
            ground.m_biome = biome;
            PlayerLoop.RunFrame();
            Assert.Equal(0f, RenderSettings.fogDensity);
        }

        Set("General", "DisableAshlandsFog", false);
        Set("General", "DisableMistlandsFog", false);
        // This path lacks "(Clone)", so new objects are made. With both settings off, the test
        // expects them to stay active and the fog to return to 0.05.
        mist = Effect("_LocationList_Mistlands/environment_effects/FollowPlayer/Mistlands_Globalmist");
        PlayerLoop.RunFrame();
        Assert.Equal(0.05f, RenderSettings.fogDensity);
        Assert.True(mist.activeSelf);
    }

    [Fact]
    public void RagdollsDropTheirLootAtOnce()
    {
        ItemDrop trophy = ItemPrefab("TrophyBoar");
        Ragdoll prefab = Prefab("boar_ragdoll", typeof(Ragdoll)).GetComponent<Ragdoll>();
        prefab.m_loot.Add(trophy);
        Ragdoll body = Object.Instantiate(prefab.gameObject, Vector3.zero, Quaternion.identity).GetComponent<Ragdoll>();
        PlayerLoop.RunFrame();
        // One frame after spawning, the ragdoll is gone and a single trophy drop exists.
        Assert.True(body == null);
        Assert.Equal("TrophyBoar", Assert.Single(Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)).m_itemData.m_shared.m_name);

        Set("General", "InstantMonsterLootDrop", false);
        body = Object.Instantiate(prefab.gameObject, Vector3.zero, Quaternion.identity).GetComponent<Ragdoll>();
        // With the setting off, the body is expected to survive 7.9 seconds and be gone by 8.1.
        Run(7.9f);
        Assert.False(body == null);
        Run(0.2f);
        Assert.True(body == null);
    }

    [Fact]
    public void ItemParticlesAreDeluxeInTheMainScene()
    {
        ItemDrop coins = ItemPrefab("Coins");
        ParticleSystem sparkle = coins.gameObject.AddComponent<ParticleSystem>();
        ObjectDB db = Asleep<ObjectDB>();
        db.m_items.Add(coins.gameObject);
        SceneManager.activeSceneName = "start";
        db.gameObject.SetActive(true);
        // In the start scene the prefab's particles keep their maximum of 1000.
        Assert.Equal(1000, sparkle.main.maxParticles);

        SceneManager.activeSceneName = "main";
        Object.Instantiate(db.gameObject);
        ParticleSystem dropped = ItemDrop.DropItem(coins.m_itemData, 1, Vector3.zero, Quaternion.identity).GetComponent<ParticleSystem>();
        // An ObjectDB woken in the main scene is expected to give a dropped coin lifetime 3, size
        // 0.5 to 0.7, at most 3 particles and rate 1.
        Assert.Equal((3f, 0.5f, 0.7f, 3, 1f), (dropped.main.startLifetime.constantMax, dropped.main.startSize.constantMin, dropped.main.startSize.constantMax, dropped.main.maxParticles, dropped.emission.rateOverTime.constantMax));

        Set("General", "DeluxeItemParticles", false);
        ParticleSystem.MainModule main = sparkle.main;
        // Resetting to 1000 first lets the next assert show that this ObjectDB left the value
        // alone.
        main.maxParticles = 1000;
        Object.Instantiate(db.gameObject);
        Assert.Equal(1000, sparkle.main.maxParticles);
        // The scene name is static, so it is restored for later tests.
        SceneManager.activeSceneName = "start";
    }
}
