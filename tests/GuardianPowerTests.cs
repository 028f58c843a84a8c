/*
 * Tests guardian powers. One altar activation grants the power to every player, including one
 * added afterwards, and it outlasts its 300-second ttl. Each new activation adds to the powers
 * already held. With permanent powers off, no global key is stored and the power runs out. The HUD
 * hides the guardian power panel and its status icons unless the setting is switched off.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class GuardianPowerTests : HostTest
{
    private static StatusEffect Effect(string name, float ttl)
    {
        return new StatusEffect { name = name, m_ttl = ttl };
    }

    private static ItemStand Altar(StatusEffect power)
    {
        ItemStand stand = Add("BossStone", Vector3.zero, typeof(ItemStand)).GetComponent<ItemStand>();
        stand.m_guardianPower = power;
        return stand;
    }

    private static bool Has(Player player, string name) => player.GetSEMan().HaveStatusEffect(name.GetStableHashCode());

    [Fact]
    public void OneActivationUnlocksThePowerForEveryPlayerForGood()
    {
        Add("_ZoneCtrl", Vector3.zero, typeof(ZoneSystem));
        ObjectDB db = Add("_ObjectDB", Vector3.zero, typeof(ObjectDB)).GetComponent<ObjectDB>();
        StatusEffect bonemass = Effect("GP_Bonemass", 300f);
        StatusEffect moder = Effect("GP_Moder", 300f);
        db.m_StatusEffects.AddRange(new[] { bonemass, moder });

        AddPlayer(Vector3.zero);
        Altar(bonemass).DelayedPowerActivation();
        // The second player is added after the activation and 500 away, so the power must come
        // from stored state rather than from the players present.
        Player second = AddPlayer(new Vector3(500f, 0f, 0f));
        Run(0.2f);
        Assert.True(Has(second, "GP_Bonemass"));
        // 400 seconds exceeds the 300-second ttl.
        Run(400f, 1f);
        Assert.True(Has(second, "GP_Bonemass"));

        Altar(moder).DelayedPowerActivation();
        Run(0.2f);
        Assert.True(Has(second, "GP_Bonemass") && Has(second, "GP_Moder"));
    }

    [Fact]
    public void WithoutPermanentPowersNothingIsStoredAndPowersRunOut()
    {
        Set("GuardianPower", "PermanentGuardianPower", false);
        ZoneSystem zone = Add("_ZoneCtrl", Vector3.zero, typeof(ZoneSystem)).GetComponent<ZoneSystem>();
        ObjectDB db = Add("_ObjectDB", Vector3.zero, typeof(ObjectDB)).GetComponent<ObjectDB>();
        StatusEffect bonemass = Effect("GP_Bonemass", 300f);
        db.m_StatusEffects.Add(bonemass);

        Player first = AddPlayer(Vector3.zero);
        Altar(bonemass).DelayedPowerActivation();
        // With permanent powers off, no global key is set for the power.
        Assert.False(zone.GetGlobalKey("ixtalix_gp_GP_Bonemass"));
        Player second = AddPlayer(new Vector3(500f, 0f, 0f));
        Run(1f);
        Assert.False(Has(second, "GP_Bonemass"));
        // After the 300-second ttl, the first player's power is gone.
        Run(300f, 1f);
        Assert.False(Has(first, "GP_Bonemass"));
    }

    [Fact]
    public void TheHudHidesGuardianPowers()
    {
        Hud hud = Asleep<Hud>();
        hud.m_gpRoot = (RectTransform)new GameObject("GuardianPower", typeof(RectTransform)).transform;
        hud.gameObject.SetActive(true);
        Player player = AddPlayer(Vector3.zero);
        player.GetSEMan().AddStatusEffect(Effect("GP_Bonemass", 0f));
        player.GetSEMan().AddStatusEffect(Effect("Rested", 0f));

        PlayerLoop.RunFrame();
        Assert.False(hud.m_gpRoot.gameObject.activeSelf);
        // The guardian power is dropped from the icons while other effects stay.
        Assert.Equal(new[] { "Rested" }, hud.m_statusEffectIcons.Select(se => se.name));

        // With hiding off, the panel shows and both effects get icons.
        Set("GuardianPower", "HideGuardianPowerHUD", false);
        PlayerLoop.RunFrame();
        Assert.True(hud.m_gpRoot.gameObject.activeSelf);
        Assert.Equal(2, hud.m_statusEffectIcons.Count);
    }
}
