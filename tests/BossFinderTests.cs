/*
 * Tests that the boss finder pins the nearest location of the first undefeated boss on the
 * minimap, moves the pin once that boss's defeat key is set, and pins nothing when disabled or
 * when no location matches. NewWorld builds the zone system, minimap and player. It sets every
 * defeat key so that the plug-in clears any pin left from another test. It then swaps in a fresh
 * zone system that holds the given locations.
 */
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

public class BossFinderTests : HostTest
{
    private static readonly string[] DefeatKeys = { "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon", "defeated_goblinking", "defeated_queen", "defeated_fader" };

    private ZoneSystem zone;
    private Minimap map;

    /// <summary>
    /// Starts from a world with every boss defeated, so the plug-in holds no pin from an earlier
    /// test, then undoes the defeats.
    /// </summary>
    private void NewWorld(params (string name, Vector3 position)[] locations)
    {
        zone = Add("_ZoneCtrl", Vector3.zero, typeof(ZoneSystem)).GetComponent<ZoneSystem>();
        map = Add("_Minimap", Vector3.zero, typeof(Minimap)).GetComponent<Minimap>();
        AddPlayer(Vector3.zero);
        foreach (string key in DefeatKeys)
        {
            zone.SetGlobalKey(key);
        }
        // With all seven keys set, no boss is left to pin, so the check that runs during this time
        // must leave the minimap empty.
        Run(0.6f);
        Assert.Empty(map.m_pins);
        // The replacement zone system does not carry the keys set on the old one, so every boss
        // counts as undefeated again.
        UnityEngine.Object.Destroy(zone.gameObject);
        zone = Add("_ZoneCtrl", Vector3.zero, typeof(ZoneSystem)).GetComponent<ZoneSystem>();
        zone.m_locationInstances.AddRange(locations.Select(l => new ZoneSystem.LocationInstance { m_name = l.name, m_position = l.position }));
    }

    [Fact]
    public void PinsTheNextUndefeatedBoss()
    {
        // The player stands at the origin, so the Eikthyrnir at -300 is nearer than the one at 900
        // and is the one expected in the pin.
        NewWorld(("Eikthyrnir", new Vector3(900f, 0f, 0f)), ("Eikthyrnir", new Vector3(-300f, 0f, 0f)), ("GDKing", new Vector3(0f, 0f, 2000f)));
        Run(0.6f);
        Minimap.PinData pin = Assert.Single(map.m_pins);
        Assert.Equal(("Eikthyr", Minimap.PinType.Boss, new Vector3(-300f, 0f, 0f)), (pin.m_name, pin.m_type, pin.m_pos));

        zone.SetGlobalKey("defeated_eikthyr");
        Run(0.6f);
        pin = Assert.Single(map.m_pins);
        // With the first key set, the pin moves to the GDKing location under the name Der Elite.
        Assert.Equal(("Der Elite", new Vector3(0f, 0f, 2000f)), (pin.m_name, pin.m_pos));
    }

    [Fact]
    public void NoPinWithoutATargetOrItsLocation()
    {
        NewWorld();
        Run(2f);
        Assert.Empty(map.m_pins);
        // Two seconds span several checks, yet the missing location is logged only once.
        Assert.Single(Regex.Matches(Log.ToString(), "Could not find location 'Eikthyrnir'"));

        // Once the feature is disabled, even a matching location added later produces no pin.
        Set("BossFinder", "Enabled", false);
        zone.m_locationInstances.Add(new ZoneSystem.LocationInstance { m_name = "Eikthyrnir", m_position = Vector3.zero });
        Run(1f);
        Assert.Empty(map.m_pins);
    }
}
