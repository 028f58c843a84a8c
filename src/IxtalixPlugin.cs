/*
 * Binds all configuration in Awake, installs every Harmony patch in the assembly, and then runs
 * independent features from Update and from patched game methods: automatic doors, sailing tweaks,
 * permanent boss powers, a boss map pin, mass picking and grid planting, crafting and building
 * from nearby containers, quick deposit, tree replanting, a /back command, container-fed animals,
 * scroll-wheel multi-crafting, a main-menu server button and visual or event tweaks. Settings are
 * read through static fields at each use, so a changed value takes effect on the next check.
 * Patches and Update share state through static fields and the static Instance reference. Periodic
 * work is throttled by per-feature timers built from Time.deltaTime.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Ixtalix
{
    /// <summary>
    /// The GUID given to BepInEx here is also the Harmony ID below, so all of this plugin's patches
    /// can be installed and removed as one group.
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    public class IxtalixPlugin : BaseUnityPlugin
    {
        public const string PluginGUID = "ixtalix.ixtalix";
        public const string PluginName = "Ixtalix";
        public const string PluginVersion = "1.0.7";

        /// <summary>
        /// UnpatchAll(PluginGUID) in OnDestroy removes only the patches made under this ID.
        /// </summary>
        private readonly Harmony harmony = new Harmony(PluginGUID);
        /// <summary>
        /// Assigned in Awake; the static patch classes use it to reach instance state such as
        /// trackedDoors, pendingReplants and Logger, and check it for null because a patch can fire
        /// when no plugin instance exists.
        /// </summary>
        public static IxtalixPlugin Instance;

        /// <summary>
        /// Gates only the automatic door logic in Update; the sailing, guardian power, boss finder,
        /// quick deposit and tree replant updates run before this check and have their own
        /// switches.
        /// </summary>
        public static ConfigEntry<bool> ModEnabled;
        public static ConfigEntry<float> RangeMultiplier;
        /// <summary>
        /// Shared by three separate timers: door range checks, ship polling and guardian power
        /// granting each accumulate their own elapsed time against this one value.
        /// </summary>
        public static ConfigEntry<float> UpdateInterval;
        public static ConfigEntry<bool> IgnoreLockedDoors;

        public static SyncedValue<bool> TailwindEnabled;
        public static SyncedValue<bool> ClaimShipOwnershipForTailwind;
        /// <summary>
        /// Read with IsDown, so one press toggles the sail once rather than on every frame the key
        /// is held.
        /// </summary>
        public static ConfigEntry<KeyboardShortcut> HideSailKey;
        public static ConfigEntry<float> SailHiddenAlpha;

        // Guardian/Forsaken power (boss head altar) settings.
        public static SyncedValue<bool> PermanentGuardianPower;
        /// <summary>
        /// Only changes what the two Hud patches draw; granting and keeping the powers does not
        /// depend on it.
        /// </summary>
        public static ConfigEntry<bool> HideGuardianPowerHUD;

        // Boss finder (map pin to the next undefeated boss).
        public static SyncedValue<bool> BossFinderEnabled;
        /// <summary>
        /// Drives its own timer in UpdateBossFinder, independent of UpdateInterval.
        /// </summary>
        public static ConfigEntry<float> BossFinderUpdateInterval;

        // Server button (main menu).
        public static ConfigEntry<bool> ServerButtonEnabled;
        /// <summary>
        /// The label is read once, when the main menu's Awake postfix builds the button; the
        /// address and password are read each time the button is clicked.
        /// </summary>
        public static ConfigEntry<string> ServerButtonLabel;
        public static ConfigEntry<string> ServerButtonAddress;
        public static ConfigEntry<string> ServerButtonPassword;

        // QoL / QP-style features.
        public static ConfigEntry<bool> SkipIntroVideo;
        public static SyncedValue<bool> DisableRandomEvents;
        public static SyncedValue<bool> DisableAshlandsFog;
        public static SyncedValue<bool> DisableMistlandsFog;
        public static SyncedValue<bool> InstantMonsterLootDrop;
        /// <summary>
        /// Read only when ObjectDB.Awake runs in the scene named "main"; the patch only ever writes
        /// particle values and never restores them.
        /// </summary>
        public static ConfigEntry<bool> DeluxeItemParticles;

        // Mass farming.
        public static SyncedValue<bool> MassFarmingEnabled;
        /// <summary>
        /// Read with IsPressed (held, not just pressed this frame) by both the mass pickup patch
        /// and the grid planting patches.
        /// </summary>
        public static ConfigEntry<KeyboardShortcut> MassFarmingKey;
        public static SyncedValue<float> MassFarmingRange;
        /// <summary>
        /// Grid width and length are clamped to at least 1 wherever they are read, so zero or
        /// negative values act as 1.
        /// </summary>
        public static SyncedValue<int> MassPlantGridWidth;
        public static SyncedValue<int> MassPlantGridLength;

        // Nearby crafting/building.
        public static SyncedValue<bool> NearbyCraftingEnabled;
        public static SyncedValue<bool> NearbyBuildingEnabled;
        /// <summary>
        /// Used by GetNearbyContainers for crafting, building and quick deposit; animal feeding
        /// passes the AI's own search range instead.
        /// </summary>
        public static SyncedValue<float> NearbyContainerRange;
        public static SyncedValue<bool> IgnoreMovingContainers;
        public static SyncedValue<bool> RequirePlayerBuiltContainers;

        // Mass quick deposit.
        public static SyncedValue<bool> QuickDepositEnabled;
        public static ConfigEntry<KeyboardShortcut> QuickDepositKey;

        // Auto replant trees.
        public static SyncedValue<bool> AutoReplantTrees;

        // /back command - return to last death position.
        public static ConfigEntry<bool> BackCommandEnabled;
        /// <summary>
        /// Both this and the cooldown below are compared against differences of Time.time, so they
        /// count seconds of game time.
        /// </summary>
        public static ConfigEntry<float> BackCommandExpirySeconds;
        public static ConfigEntry<float> BackCommandCooldownSeconds;

        // Animal feeding from nearby containers.
        public static SyncedValue<bool> AnimalFeedingEnabled;

        // Multi-crafting via inventory Craft button scroll wheel.
        public static ConfigEntry<bool> MultiCraftEnabled;
        /// <summary>
        /// Applied only when scrolling up; scrolling down stops at 1.
        /// </summary>
        public static ConfigEntry<int> MultiCraftMaxAmount;

        /// <summary>
        /// Per-door memory used by the range logic in Update to tell doors this plugin opened apart
        /// from doors a player opened by hand.
        /// </summary>
        private class DoorTracking
        {
            /// <summary>
            /// Whether the door was inside the range at the previous check; a false-to-true change
            /// marks the moment of entering range.
            /// </summary>
            public bool WasInRange;
            /// <summary>
            /// Set when this plugin opened the door, so that only such doors are closed again when
            /// the player walks away.
            /// </summary>
            public bool OpenedByMod;
            /// <summary>
            /// Set when the door was already open and not opened by this plugin when the player
            /// arrived; such a door is left alone until it is closed.
            /// </summary>
            public bool IsManual;
        }

        /// <summary>
        /// Filled only by the Door.UpdateState postfix; entries whose door has been destroyed are
        /// removed at the end of a door check.
        /// </summary>
        private readonly Dictionary<Door, DoorTracking> trackedDoors = new Dictionary<Door, DoorTracking>();
        /// <summary>
        /// Seconds accumulated since the last door check; reset to zero, not reduced by the
        /// interval, so leftover time is dropped.
        /// </summary>
        private float timeSinceLastCheck;

        /// <summary>
        /// Starts at negative infinity so that before any death Time.time minus this value is
        /// infinite and /back reports no recent death.
        /// </summary>
        private static float lastDeathTime = float.NegativeInfinity;
        /// <summary>
        /// Starts at negative infinity so the first /back is never on cooldown.
        /// </summary>
        private static float lastBackUseTime = float.NegativeInfinity;

        private void Awake()
        {
            // Set before any binding or patching, so Instance is already non-null once PatchAll
            // installs patches that read it.
            Instance = this;

            // Config.Bind returns the value already stored in the config file under this section
            // and key, or the given default when there is none.
            ModEnabled = Config.Bind("General", "Enabled", true,
                "Enable/disable automatic opening and closing of doors and gates.");

            RangeMultiplier = Config.Bind("General", "RangeMultiplier", 1f,
                "Multiplier applied to the player's normal interaction distance to decide how close you need to be for a door to open automatically.");

            UpdateInterval = Config.Bind("General", "UpdateInterval", 0.1f,
                "Minimum time in seconds between range checks. Lower = more responsive, higher = better performance.");

            IgnoreLockedDoors = Config.Bind("General", "IgnoreLockedDoors", true,
                "If true, doors that require a key are left alone (you still need to unlock them by hand).");

            // Entries for settings read through SyncedValue are still bound normally; the wrapper
            // is built around the bound entry and read through its Value.
            TailwindEnabled = new SyncedValue<bool>(Config.Bind("Sailing", "TailwindEnabled", true,
                "If true, your ship always sails as if the wind were directly behind it (maximum sail force regardless of heading)."));

            ClaimShipOwnershipForTailwind = new SyncedValue<bool>(Config.Bind("Sailing", "ClaimShipOwnership", true,
                "Automatically claim network ownership of any ship you board, so the tailwind effect reliably applies even if other players on board don't have this mod."));

            HideSailKey = Config.Bind("Sailing", "HideSailKey", new KeyboardShortcut(KeyCode.H),
                "Key to toggle the visibility of your current ship's sail (visual only, does not affect sailing speed).");

            SailHiddenAlpha = Config.Bind("Sailing", "SailHiddenAlpha", 0.01f,
                "How transparent the sail becomes when hidden (0 = fully invisible, 1 = fully opaque). A small value like 0.01 keeps a faint hint of the sail's up/down position.");

            PermanentGuardianPower = new SyncedValue<bool>(Config.Bind("GuardianPower", "PermanentGuardianPower", true,
                "If true, activating any boss head's Guardian/Forsaken Power once unlocks it server-wide and permanently for every player (including ones who join later or weren't nearby) - multiple different boss powers can be active at once."));

            HideGuardianPowerHUD = Config.Bind("GuardianPower", "HideGuardianPowerHUD", true,
                "If true, hides all Guardian Power HUD indicators - both the dedicated icon (which only shows the reactivation cooldown) and the buff icons in the regular active-effects row. The powers keep working, they're just not shown.");

            BossFinderEnabled = new SyncedValue<bool>(Config.Bind("BossFinder", "Enabled", false,
                "If true, automatically places a Boss compass/map pin pointing to the next boss in progression order (Eikthyr, Elder, Bonemass, Moder, Yagluth, Queen) - even if you've never found its altar yet."));

            BossFinderUpdateInterval = Config.Bind("BossFinder", "UpdateInterval", 5f,
                "Seconds between checks for whether the target boss has changed (e.g. after defeating one). Low urgency, so this can be much less frequent than the door/sailing checks.");

            ServerButtonEnabled = Config.Bind("ServerButton", "Enabled", true,
                "If true, adds a button to the main menu that connects straight to the configured server with the configured password, skipping the server browser.");

            ServerButtonLabel = Config.Bind("ServerButton", "Label", "Ixtalix Server",
                "Text shown on the main menu button.");

            ServerButtonAddress = Config.Bind("ServerButton", "Address", "203.0.113.10:2456",
                "Server address (ip:port) the button connects to.");

            ServerButtonPassword = Config.Bind("ServerButton", "Password", "YOUR_SERVER_PASSWORD",
                "Password submitted automatically when connecting via the button.");

            SkipIntroVideo = Config.Bind("General", "SkipIntroVideo", true,
                "If true, skips the Iron Gate/Coffee Stain intro cinematic every time the client starts.");

            DisableRandomEvents = new SyncedValue<bool>(Config.Bind("General", "DisableRandomEvents", true,
                "If true, random raids/events (troll attacks, skeleton surprises, etc.) never trigger, regardless of the world's Events modifier or manual /event console command."));

            DisableAshlandsFog = new SyncedValue<bool>(Config.Bind("General", "DisableAshlandsFog", true,
                "If true, removes the ash fog/haze that reduces visibility in the Ashlands biome."));

            DisableMistlandsFog = new SyncedValue<bool>(Config.Bind("General", "DisableMistlandsFog", true,
                "If true, removes the fog that reduces visibility in the Mistlands biome."));

            InstantMonsterLootDrop = new SyncedValue<bool>(Config.Bind("General", "InstantMonsterLootDrop", true,
                "If true, killed monsters drop their loot and disappear immediately instead of lingering as a ragdoll corpse first."));

            DeluxeItemParticles = Config.Bind("General", "DeluxeItemParticles", true,
                "If true, enlarges and slows down the sparkle particle effect on dropped items so they're easier to spot on the ground.");

            MassFarmingEnabled = new SyncedValue<bool>(Config.Bind("MassFarming", "Enabled", true,
                "If true, interacting with a pickable/beehive while the Mass Farming key is held also picks up/extracts every other one of the same type within range."));

            MassFarmingKey = Config.Bind("MassFarming", "Key", new KeyboardShortcut(KeyCode.E),
                "Key that must be held (in addition to the normal interact key) to trigger mass pickup. Default is E itself, so it's effectively always on since E is what triggers interacting in the first place - set this to something else (e.g. Left Shift) to require a separate modifier instead.");

            MassFarmingRange = new SyncedValue<float>(Config.Bind("MassFarming", "Range", 10f,
                "Radius (in meters) around the interacted item/beehive to also collect."));

            MassPlantGridWidth = new SyncedValue<int>(Config.Bind("MassFarming", "PlantGridWidth", 5,
                "While holding the Mass Farming key and placing a seed/plant piece (e.g. with the Cultivator), how many columns wide the planting grid is."));

            MassPlantGridLength = new SyncedValue<int>(Config.Bind("MassFarming", "PlantGridLength", 5,
                "While holding the Mass Farming key and placing a seed/plant piece (e.g. with the Cultivator), how many rows deep the planting grid is."));

            NearbyCraftingEnabled = new SyncedValue<bool>(Config.Bind("NearbyCrafting", "Enabled", true,
                "If true, crafting recipes can also draw materials from nearby eligible containers, not just your own inventory."));

            NearbyBuildingEnabled = new SyncedValue<bool>(Config.Bind("NearbyCrafting", "NearbyBuildingEnabled", true,
                "If true, placing build pieces can also draw materials from nearby eligible containers, not just your own inventory."));

            NearbyContainerRange = new SyncedValue<float>(Config.Bind("NearbyCrafting", "ContainerRange", 10f,
                "Radius (in meters) to search for eligible containers to craft/build from and to quick-deposit into."));

            IgnoreMovingContainers = new SyncedValue<bool>(Config.Bind("NearbyCrafting", "IgnoreMovingContainers", true,
                "If true, containers attached to a moving ship or cart are ignored."));

            RequirePlayerBuiltContainers = new SyncedValue<bool>(Config.Bind("NearbyCrafting", "RequirePlayerBuilt", true,
                "If true, only containers actually built by a player count (e.g. not dungeon loot chests)."));

            QuickDepositEnabled = new SyncedValue<bool>(Config.Bind("QuickDeposit", "Enabled", true,
                "If true, pressing the Quick Deposit key sends matching inventory items into nearby chests that already contain that item type (nearest chest first, overflow continues into the next matching chest)."));

            QuickDepositKey = Config.Bind("QuickDeposit", "Key", new KeyboardShortcut(KeyCode.Keypad0),
                "Key that triggers Mass Quick Deposit.");

            AutoReplantTrees = new SyncedValue<bool>(Config.Bind("TreeReplant", "Enabled", true,
                "If true, felling a tree plants the same sapling the Cultivator would (vanilla growth timing/animation, no seeds involved) at the stump a few seconds later."));

            BackCommandEnabled = Config.Bind("BackCommand", "Enabled", true,
                "If true, typing /back in chat within a short time after dying teleports you back to your death position.");

            BackCommandExpirySeconds = Config.Bind("BackCommand", "ExpirySeconds", 120f,
                "How many seconds after death /back remains usable.");

            BackCommandCooldownSeconds = Config.Bind("BackCommand", "CooldownSeconds", 120f,
                "How many seconds after using /back before it can be used again.");

            AnimalFeedingEnabled = new SyncedValue<bool>(Config.Bind("AnimalFeeding", "Enabled", true,
                "If true, tameable creatures can eat their normal food out of a nearby chest instead of needing it dropped on the ground, and will ignore the player in favor of nearby food."));

            MultiCraftEnabled = Config.Bind("MultiCraft", "Enabled", true,
                "If true, scrolling the mouse wheel over the Craft button picks how many to craft at once (uses vanilla's own hidden multi-craft system).");

            MultiCraftMaxAmount = Config.Bind("MultiCraft", "MaxAmount", 50,
                "Highest amount selectable via scroll wheel.");

            // Installs every class in this assembly marked with HarmonyPatch, including all the
            // private nested patch classes below, under this plugin's Harmony ID.
            harmony.PatchAll(Assembly.GetExecutingAssembly());
            Logger.LogInfo($"{PluginName} v{PluginVersion} loaded.");
        }

        private void OnDestroy()
        {
            // Removes only the patches registered under PluginGUID, leaving other plugins' patches
            // on the same methods in place.
            harmony?.UnpatchAll(PluginGUID);
        }

        /// <summary>
        /// Registering from UpdateState means a door is tracked once the game runs that method for
        /// it; no other code adds doors to the dictionary.
        /// </summary>
        [HarmonyPatch(typeof(Door), "UpdateState")]
        private static class Door_UpdateState_Patch
        {
            static void Postfix(Door __instance)
            {
                // Instance is null if the plugin was never woken, in which case doors are simply
                // not tracked.
                if (Instance != null)
                {
                    Instance.RegisterDoor(__instance);
                }
            }
        }

        /// <summary>
        /// Runs every time a door's UpdateState runs, so the ContainsKey test keeps an existing
        /// entry instead of wiping its tracking state.
        /// </summary>
        internal void RegisterDoor(Door door)
        {
            if (!trackedDoors.ContainsKey(door))
            {
                // A fresh entry has all flags false: treated as out of range, not opened by the
                // plugin and not manual.
                trackedDoors[door] = new DoorTracking();
            }
        }

        private void Update()
        {
            // These run every frame and in this order before the door logic; each one checks its
            // own switch, so turning off ModEnabled does not stop them.
            UpdateSailing();
            UpdateGuardianPowerGrants();
            UpdateBossFinder();
            UpdateQuickDeposit();
            UpdateTreeReplanting();

            if (!ModEnabled.Value)
            {
                return;
            }

            Player player = Player.m_localPlayer;
            // Doors are neither opened nor closed while there is no local player or the player is
            // dead.
            if (player == null || player.IsDead())
            {
                return;
            }

            // With the default 0.1 seconds at 60 frames per second, the checks below run about
            // every sixth frame.
            timeSinceLastCheck += Time.deltaTime;
            if (timeSinceLastCheck < UpdateInterval.Value)
            {
                return;
            }
            timeSinceLastCheck = 0f;

            // Squared distances are compared so no square root is needed; for example an interact
            // distance of 2 and a multiplier of 1.5 give a range of 3 and rangeSqr 9.
            float range = player.m_maxInteractDistance * RangeMultiplier.Value;
            float rangeSqr = range * range;
            Vector3 playerPos = player.transform.position;

            // Created only when a destroyed door is found; removal is deferred until after the
            // loop because a Dictionary cannot be changed while it is being enumerated.
            List<Door> removedDoors = null;
            foreach (KeyValuePair<Door, DoorTracking> kvp in trackedDoors)
            {
                Door door = kvp.Key;
                DoorTracking tracking = kvp.Value;

                // Unity's overloaded equality makes a destroyed door compare equal to null, which
                // is how stale entries are detected.
                if (door == null)
                {
                    (removedDoors ?? (removedDoors = new List<Door>())).Add(door);
                    continue;
                }

                // A door without a valid network view is skipped this check but stays tracked, so
                // it is handled once its view becomes valid.
                ZNetView nview = door.GetComponent<ZNetView>();
                if (nview == null || !nview.IsValid())
                {
                    continue;
                }

                ZDO zdo = nview.GetZDO();
                // The code treats a state of 0 as closed and any other value as open.
                int state = zdo.GetInt("state", 0);

                // Locked doors are skipped before any tracking flag is touched, so their tracking
                // state stays as it was.
                if (IgnoreLockedDoors.Value && door.m_keyItem != null)
                {
                    continue; // locked doors need a key; don't touch them
                }

                // Distance is measured from the door's transform position to the player's
                // position, ignoring colliders.
                bool inRange = (door.transform.position - playerPos).sqrMagnitude <= rangeSqr;

                if (inRange)
                {
                    if (!tracking.WasInRange)
                    {
                        // Just entered range: if it's currently open and we didn't open it, treat
                        // it as a normal manual door and stay out of the way.
                        if (state != 0 && !tracking.OpenedByMod)
                        {
                            tracking.IsManual = true;
                        }
                        else
                        {
                            tracking.IsManual = false;
                        }
                    }

                    // While in range, a closed non-manual door is opened on every check; if the
                    // player shuts a door the plugin opened while still standing near it, it is
                    // opened again on the next check.
                    if (!tracking.IsManual && state == 0)
                    {
                        door.Interact(player, false, false);
                        tracking.OpenedByMod = true;
                    }
                }
                else
                {
                    // Interact toggles the door, so it is only called when the door is open;
                    // manual doors and doors the plugin did not open are never closed here.
                    if (!tracking.IsManual && tracking.OpenedByMod && state != 0)
                    {
                        door.Interact(player, false, false);
                    }

                    // Once a door is closed by anyone, both flags are cleared so the next approach
                    // treats it as a normal automatic door again.
                    if (state == 0)
                    {
                        tracking.OpenedByMod = false;
                        tracking.IsManual = false;
                    }
                }

                // Updated last, so the entering-range branch above sees the previous check's
                // value.
                tracking.WasInRange = inRange;
            }

            if (removedDoors != null)
            {
                foreach (Door d in removedDoors)
                {
                    trackedDoors.Remove(d);
                }
            }
        }

        /// <summary>
        /// Example key: "ixtalix_gp_GP_Bonemass", the prefix plus the power's name.
        /// </summary>
        private const string GlobalKeyPrefix = "ixtalix_gp_";

        /// <summary>
        /// Seconds since the last grant poll, compared against UpdateInterval.
        /// </summary>
        private float guardianPowerGrantTimer;

        /// <summary>
        /// Polls the global keys set when a boss power is activated and grants every unlocked power
        /// to the local player if it is missing. The StatusEffect.Clone patch below gives these
        /// powers an unlimited duration (m_ttl = 0).
        /// </summary>
        private void UpdateGuardianPowerGrants()
        {
            if (!PermanentGuardianPower.Value)
            {
                return;
            }

            Player player = Player.m_localPlayer;
            // Global keys come from ZoneSystem and the status effect definitions from ObjectDB, so
            // nothing is granted until both exist.
            if (player == null || ZoneSystem.instance == null || ObjectDB.instance == null)
            {
                return;
            }

            guardianPowerGrantTimer += Time.deltaTime;
            if (guardianPowerGrantTimer < UpdateInterval.Value)
            {
                return;
            }
            guardianPowerGrantTimer = 0f;

            // Only the names in GuardianPowerNames are polled; a key stored for a power whose name
            // is not in that list is never turned into a grant.
            foreach (string guardianPowerName in GuardianPowerNames)
            {
                if (!ZoneSystem.instance.GetGlobalKey(GlobalKeyPrefix + guardianPowerName))
                {
                    continue;
                }
                // The stable hash of the power's name is the identifier used both to test the
                // player's current effects and to look the definition up in ObjectDB.
                int hash = guardianPowerName.GetStableHashCode();
                // Skipping powers the player already has keeps one copy per power, while several
                // different powers can be active together.
                if (player.GetSEMan().HaveStatusEffect(hash))
                {
                    continue;
                }
                // A name with no definition in ObjectDB is skipped silently and tried again on the
                // next poll.
                StatusEffect def = ObjectDB.instance.GetStatusEffect(hash);
                if (def != null)
                {
                    player.GetSEMan().AddStatusEffect(def, true);
                }
            }
        }

        /// <summary>
        /// Applies to every StatusEffect clone, not only the ones granted above, so a power
        /// activated normally at an altar also gets m_ttl set to 0 while the setting is on.
        /// </summary>
        [HarmonyPatch(typeof(StatusEffect), nameof(StatusEffect.Clone))]
        private static class StatusEffect_Clone_Patch
        {
            // Guardian power copies never expire.
            static void Postfix(StatusEffect __instance, ref StatusEffect __result)
            {
                if (!PermanentGuardianPower.Value)
                {
                    return;
                }
                // The "GP_" prefix test is the only way guardian powers are recognised, both here
                // and in the status effect HUD filter.
                if (__result != null && __result.name.StartsWith("GP_"))
                {
                    __result.m_ttl = 0f;
                }
            }
        }

        /// <summary>
        /// Runs after an item stand's delayed power activation; the stored key is what
        /// UpdateGuardianPowerGrants later polls for each player.
        /// </summary>
        [HarmonyPatch(typeof(ItemStand), "DelayedPowerActivation")]
        private static class ItemStand_DelayedPowerActivation_Patch
        {
            // Once a boss head's power is activated, store a global key for it so every player
            // gets the power from then on.
            static void Postfix(ItemStand __instance)
            {
                if (!PermanentGuardianPower.Value)
                {
                    return;
                }
                // Item stands without a guardian power, or a missing ZoneSystem, leave the global
                // keys untouched.
                if (__instance.m_guardianPower == null || ZoneSystem.instance == null)
                {
                    return;
                }
                // The key is the prefix plus the power asset's name, so it is found by the grant
                // loop only when that name matches an entry in GuardianPowerNames exactly.
                ZoneSystem.instance.SetGlobalKey(GlobalKeyPrefix + __instance.m_guardianPower.name);
            }
        }

        [HarmonyPatch(typeof(Hud), "UpdateGuardianPower")]
        private static class Hud_UpdateGuardianPower_Patch
        {
            /// <summary>
            /// Returning false skips the game's UpdateGuardianPower entirely, and the root is
            /// deactivated again on every call so nothing else can leave it visible.
            /// </summary>
            static bool Prefix(Hud __instance)
            {
                if (!HideGuardianPowerHUD.Value)
                {
                    return true;
                }
                __instance.m_gpRoot.gameObject.SetActive(false);
                return false;
            }
        }

        [HarmonyPatch(typeof(Hud), "UpdateStatusEffects")]
        private static class Hud_UpdateStatusEffects_Patch
        {
            // Hides Guardian Power buff icons in the regular active-effects row;
            // Hud_UpdateGuardianPower_Patch above handles the dedicated GP icon/cooldown display.
            static void Prefix(List<StatusEffect> statusEffects)
            {
                if (!HideGuardianPowerHUD.Value)
                {
                    return;
                }
                // Entries are removed from the list the method receives before the game's own code
                // uses it; null entries are kept.
                statusEffects.RemoveAll((StatusEffect se) => se != null && se.name.StartsWith("GP_"));
            }
        }

        /// <summary>
        /// As a prefix on Player.Interact, this runs before the game handles the clicked object, so
        /// the clicked object is excluded here and left to the normal interaction.
        /// </summary>
        [HarmonyPatch(typeof(Player), "Interact")]
        private static class Player_Interact_MassFarming_Patch
        {
            /// <summary>
            /// Both reflection handles are resolved once, when the patch class is first used; the
            /// interact mask is private on Player and Extract is private on Beehive.
            /// </summary>
            private static readonly FieldInfo InteractMaskField = AccessTools.Field(typeof(Player), "m_interactMask");
            private static readonly MethodInfo BeehiveExtractMethod = AccessTools.Method(typeof(Beehive), "Extract");

            static void Prefix(Player __instance, GameObject go, bool hold, bool alt)
            {
                if (!MassFarmingEnabled.Value)
                {
                    return;
                }

                // Hold interactions, attacks and dodges are excluded, so only a single press while
                // free to act triggers a mass pickup.
                if (hold || __instance.InAttack() || __instance.InDodge())
                {
                    return;
                }

                // With the default shortcut being the interact key itself, this test passes on
                // every normal interaction.
                if (!MassFarmingKey.Value.IsPressed())
                {
                    return;
                }

                // GetComponentInParent lets a click on any child collider resolve to the object's
                // interactable component.
                Interactable interactable = go.GetComponentInParent<Interactable>();
                // Reusing the player's own interact mask makes the sphere search hit the same
                // layers that normal interaction can hit.
                int interactMask = (int)InteractMaskField.GetValue(__instance);
                float radius = MassFarmingRange.Value;

                if (interactable is Pickable)
                {
                    Pickable clicked = (Pickable)interactable;
                    Collider[] colliders = Physics.OverlapSphere(go.transform.position, radius, interactMask);
                    foreach (Collider c in colliders)
                    {
                        Pickable other = c.gameObject.GetComponentInParent<Pickable>();
                        if (other is null || other == clicked) continue;
                        // Matching is by the name of the dropped item's prefab, so clicking one
                        // plant picks only others that yield the same item, whatever their own
                        // prefab is.
                        if (other.m_itemPrefab.name != clicked.m_itemPrefab.name) continue;
                        // Each extra pickable gets a plain press interaction with the player's alt
                        // flag passed through.
                        other.Interact(__instance, false, alt);
                    }
                }
                else if (interactable is Beehive)
                {
                    Beehive clicked = (Beehive)interactable;
                    Collider[] colliders = Physics.OverlapSphere(go.transform.position, radius, interactMask);
                    foreach (Collider c in colliders)
                    {
                        Beehive other = c.gameObject.GetComponentInParent<Beehive>();
                        if (other is null || other == clicked) continue;
                        // Each extra hive is checked for private area access at its own position;
                        // hives the player may not use are skipped, and any hive in range passes
                        // the type test.
                        if (!PrivateArea.CheckAccess(other.transform.position, 0f, true)) continue;
                        // Extract is private on Beehive, so it is called through the cached
                        // MethodInfo with no arguments.
                        BeehiveExtractMethod.Invoke(other, null);
                    }
                }
            }
        }

        /// <summary>
        /// The class carries an empty HarmonyPatch attribute while each method names its own
        /// target, so one class can patch several Player methods and share its static state.
        /// </summary>
        [HarmonyPatch]
        private static class Player_MassPlant_Patch
        {
            private static readonly FieldInfo NoPlacementCostField = AccessTools.Field(typeof(Player), "m_noPlacementCost");
            private static readonly FieldInfo PlacementGhostField = AccessTools.Field(typeof(Player), "m_placementGhost");
            private static readonly FieldInfo BuildPiecesField = AccessTools.Field(typeof(Player), "m_buildPieces");
            private static readonly MethodInfo GetRightItemMethod = AccessTools.Method(typeof(Humanoid), "GetRightItem");

            /// <summary>
            /// One preview object per grid cell, indexed in the same row-by-column order
            /// BuildGridPositions returns; it starts as a single null slot so EnsureGhostsBuilt
            /// rebuilds it on first use.
            /// </summary>
            private static GameObject[] ghosts = new GameObject[1];
            /// <summary>
            /// Set by the TryPlacePiece postfix and consumed by the UpdatePlacement postfix;
            /// placeSuccessful is cleared at the start of each UpdatePlacement, so the grid is
            /// planted only for a placement that succeeded since then.
            /// </summary>
            private static Vector3 placedPosition;
            private static Quaternion placedRotation;
            private static Piece placedPiece;
            private static bool placeSuccessful;
            /// <summary>
            /// Null until the hotkey is first held; after that it keeps the last rotation seen
            /// while the key was held.
            /// </summary>
            private static int? savedRotation;
            /// <summary>
            /// The Piece of the first ghost, given a single requirement that the preview loop
            /// rewrites every frame to test cumulative costs.
            /// </summary>
            private static Piece fakeResourcePiece;

            /// <summary>
            /// Anything on these layers within a plant's grow radius blocks a grid cell.
            /// </summary>
            private static readonly int PlantSpaceMask = LayerMask.GetMask(new string[] { "Default", "static_solid", "Default_small", "piece", "piece_nonsolid" });

            /// <summary>
            /// True only while mass farming is enabled and its key is held; every rotation save and
            /// restore and every grid action depends on it.
            /// </summary>
            private static bool HotkeyPressed { get => MassFarmingEnabled.Value && MassFarmingKey.Value.IsPressed(); }

            // While the key is held, the placement rotation is saved and restored around the
            // vanilla placement calls so it is kept across placements and ghost rebuilds.

            [HarmonyPrefix]
            [HarmonyPatch(typeof(Player), "TryPlacePiece")]
            static void TryPlacePiecePrefix(int ___m_placeRotation)
            {
                // Captures the rotation only when none is saved yet, so a rotation saved earlier
                // is not overwritten here.
                if (HotkeyPressed && !savedRotation.HasValue)
                {
                    savedRotation = ___m_placeRotation;
                }
            }

            /// <summary>
            /// Records where the game's own ghost stood and which piece was placed, then puts back
            /// the saved rotation through the ref field parameter.
            /// </summary>
            [HarmonyPostfix]
            [HarmonyPatch(typeof(Player), "TryPlacePiece")]
            static void TryPlacePiecePostfix(Player __instance, ref bool __result, Piece piece, ref int ___m_placeRotation)
            {
                placeSuccessful = __result;
                if (__result)
                {
                    // The ghost is read only after a successful placement; its transform gives the
                    // origin and rotation the rest of the grid is laid out from.
                    GameObject ghost = (GameObject)PlacementGhostField.GetValue(__instance);
                    placedPosition = ghost.transform.position;
                    placedRotation = ghost.transform.rotation;
                    placedPiece = piece;
                }
                if (HotkeyPressed && savedRotation.HasValue)
                {
                    ___m_placeRotation = savedRotation.Value;
                }
            }

            /// <summary>
            /// Clearing the flag first means placedPosition and placedPiece from an earlier frame
            /// can never trigger a second grid.
            /// </summary>
            [HarmonyPrefix]
            [HarmonyPatch(typeof(Player), "UpdatePlacement")]
            static void UpdatePlacementPrefix(ref int ___m_placeRotation)
            {
                placeSuccessful = false;
                if (HotkeyPressed && savedRotation.HasValue)
                {
                    ___m_placeRotation = savedRotation.Value;
                }
            }

            /// <summary>
            /// Saves the current rotation while the key is held, then plants every other grid cell
            /// when a plant piece was just placed successfully.
            /// </summary>
            [HarmonyPostfix]
            [HarmonyPatch(typeof(Player), "UpdatePlacement")]
            static void UpdatePlacementPostfix(Player __instance, int ___m_placeRotation)
            {
                if (HotkeyPressed)
                {
                    // Updating the saved rotation every frame lets rotation changes made while the
                    // key is held carry over to the next placement.
                    savedRotation = ___m_placeRotation;
                }

                if (!placeSuccessful || placedPiece == null || !HotkeyPressed)
                {
                    return;
                }

                // Only pieces with a Plant component are spread across the grid; other build
                // pieces are placed singly as usual.
                Plant placedPlant = placedPiece.GetComponent<Plant>();
                if (placedPlant == null)
                {
                    return;
                }

                // Without a heightmap under the origin the cultivated-ground test below cannot
                // run, so no extra plants are placed.
                Heightmap hmap = Heightmap.FindHeightmap(placedPosition);
                if (hmap == null)
                {
                    return;
                }

                List<Vector3> gridPositions = BuildGridPositions(placedPosition, placedPlant, placedRotation);
                foreach (Vector3 pos in gridPositions)
                {
                    if (placedPiece.m_cultivatedGroundOnly && !hmap.IsCultivated(pos))
                    {
                        continue;
                    }
                    // The origin is always one of the grid points (row length/2, column width/2),
                    // and it was already placed by the game.
                    if (pos == placedPosition)
                    {
                        continue; // already placed by the vanilla call above
                    }
                    // A cell is skipped when anything on PlantSpaceMask lies within the plant's
                    // grow radius, which includes plants placed earlier in this same loop.
                    if (!HasGrowSpace(pos, placedPiece.gameObject))
                    {
                        continue;
                    }

                    // The held tool is looked up for every cell because its stamina cost and
                    // durability are used per plant.
                    ItemDrop.ItemData rightItem = GetRightItemMethod.Invoke(__instance, null) as ItemDrop.ItemData;
                    if (rightItem == null)
                    {
                        continue;
                    }

                    // Running out of stamina ends the whole remaining grid at once and flashes the
                    // stamina bar.
                    if (!__instance.HaveStamina(rightItem.m_shared.m_attack.m_attackStamina))
                    {
                        Hud.instance.StaminaBarUppgradeFlash();
                        return;
                    }

                    bool noPlacementCost = (bool)NoPlacementCostField.GetValue(__instance);
                    // With NearbyBuildingEnabled on, this HaveRequirements call also counts items
                    // in nearby containers through the patches below; failing it ends the
                    // remaining grid.
                    if (!noPlacementCost && !__instance.HaveRequirements(placedPiece, Player.RequirementMode.CanBuild))
                    {
                        return;
                    }

                    // Each extra plant is a direct copy of the placed piece's prefab at the grid
                    // point, using the rotation of the game's ghost.
                    GameObject result = UnityEngine.Object.Instantiate(placedPiece.gameObject, pos, placedRotation);
                    Piece createdPiece = result.GetComponent<Piece>();
                    if (createdPiece != null)
                    {
                        // Records the local player's ID and platform user ID as the creator of the
                        // new piece.
                        createdPiece.SetCreator(__instance.GetPlayerID(), Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
                    }

                    placedPiece.m_placeEffect.Create(pos, placedRotation, result.transform);
                    Game.instance.IncrementPlayerStat(PlayerStatType.Builds, 1f);

                    // One plant's worth of resources per extra cell; the ConsumeResources patch
                    // below takes any shortfall from nearby containers when that feature is on.
                    __instance.ConsumeResources(placedPiece.m_resources, 0, -1);
                    __instance.UseStamina(rightItem.m_shared.m_attack.m_attackStamina);
                    // The skill raised is the one set on the player's current piece table, one
                    // point per extra plant.
                    if (BuildPiecesField.GetValue(__instance) is PieceTable pieceTable)
                    {
                        __instance.RaiseSkill(pieceTable.m_skill, 1f);
                    }

                    // Durability is drained once per extra plant, and the loop stops as soon as
                    // the tool reaches zero or below.
                    if (rightItem.m_shared.m_useDurability)
                    {
                        rightItem.m_durability -= rightItem.m_shared.m_useDurabilityDrain;
                        if (rightItem.m_durability <= 0f)
                        {
                            break;
                        }
                    }
                }
            }

            [HarmonyPrefix]
            [HarmonyPatch(typeof(Player), "SetupPlacementGhost")]
            static void SetupPlacementGhostPrefix(int ___m_placeRotation)
            {
                // Saves the rotation before the game rebuilds its ghost, so the postfix can
                // restore it afterwards.
                if (HotkeyPressed && !savedRotation.HasValue)
                {
                    savedRotation = ___m_placeRotation;
                }
            }

            [HarmonyPostfix]
            [HarmonyPatch(typeof(Player), "SetupPlacementGhost")]
            static void SetupPlacementGhostPostfix(ref int ___m_placeRotation)
            {
                if (HotkeyPressed && savedRotation.HasValue)
                {
                    ___m_placeRotation = savedRotation.Value;
                }
                // Whenever the game rebuilds its own ghost, for example for a newly selected
                // piece, the grid ghosts are destroyed so they are rebuilt from the new selection.
                DestroyGhosts();
            }

            /// <summary>
            /// Positions and colours the extra ghosts each frame: hidden unless the key is held
            /// over a plant ghost, then each cell is marked invalid for uncultivated ground,
            /// blocked space, insufficient stamina or cost.
            /// </summary>
            [HarmonyPostfix]
            [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
            static void UpdatePlacementGhostPostfix(Player __instance)
            {
                GameObject mainGhost = (GameObject)PlacementGhostField.GetValue(__instance);
                // An inactive or missing main ghost, or the key not held, hides all grid ghosts.
                if (mainGhost == null || !mainGhost.activeSelf || !HotkeyPressed)
                {
                    SetGhostsActive(false);
                    return;
                }

                Plant plant = mainGhost.GetComponent<Plant>();
                if (plant == null)
                {
                    SetGhostsActive(false);
                    return;
                }

                if (!EnsureGhostsBuilt(__instance))
                {
                    SetGhostsActive(false);
                    return;
                }

                Piece mainPiece = mainGhost.GetComponent<Piece>();
                // Only the first requirement with an item and a positive amount is checked in the
                // preview; other resources of the piece are ignored here.
                Piece.Requirement req = null;
                foreach (Piece.Requirement r in mainPiece.m_resources)
                {
                    if (r.m_resItem != null && r.m_amount > 0)
                    {
                        req = r;
                        break;
                    }
                }

                // A local copy of stamina is spent down cell by cell, so later cells show as
                // invalid once the running total could not be paid.
                float stamina = __instance.GetStamina();
                // The cost test starts each frame from the main piece's own cost, in req's item.
                if (req != null)
                {
                    fakeResourcePiece.m_resources[0].m_resItem = req.m_resItem;
                    fakeResourcePiece.m_resources[0].m_amount = req.m_amount;
                }
                // Without a held item the method returns before the loop, leaving the ghosts as
                // they were from the previous frame.
                ItemDrop.ItemData rightItem = GetRightItemMethod.Invoke(__instance, null) as ItemDrop.ItemData;
                if (rightItem == null)
                {
                    return;
                }
                // May be null; the cultivated-only test below then marks every cell invalid.
                Heightmap hmap = Heightmap.FindHeightmap(mainGhost.transform.position);
                List<Vector3> gridPositions = BuildGridPositions(mainGhost.transform.position, plant, mainGhost.transform.rotation);

                // ghosts.Length equals width times length, which EnsureGhostsBuilt just ensured,
                // so every index has a matching grid position.
                for (int i = 0; i < ghosts.Length; i++)
                {
                    Vector3 pos = gridPositions[i];
                    if (mainGhost.transform.position == pos)
                    {
                        ghosts[i].SetActive(false);
                        continue;
                    }

                    if (req != null)
                    {
                        // The tested amount grows by one plant's cost per shown ghost: with a cost
                        // of 1, the first extra ghost tests for 2 items, the second for 3, and so
                        // on.
                        fakeResourcePiece.m_resources[0].m_amount += req.m_amount;
                    }

                    ghosts[i].transform.position = pos;
                    ghosts[i].transform.rotation = mainGhost.transform.rotation;
                    ghosts[i].SetActive(true);

                    bool invalid = false;
                    if (mainPiece.m_cultivatedGroundOnly && (hmap == null || !hmap.IsCultivated(pos)))
                    {
                        invalid = true;
                    }
                    else if (!HasGrowSpace(pos, mainGhost.gameObject))
                    {
                        invalid = true;
                    }
                    else if (stamina < rightItem.m_shared.m_attack.m_attackStamina)
                    {
                        invalid = true;
                    }
                    else if (req != null && !(bool)NoPlacementCostField.GetValue(__instance) && !__instance.HaveRequirements(fakeResourcePiece, Player.RequirementMode.CanBuild))
                    {
                        invalid = true;
                    }

                    // Stamina is charged for every shown ghost, valid or not, matching the order
                    // cells would be planted in.
                    stamina -= rightItem.m_shared.m_attack.m_attackStamina;
                    ghosts[i].GetComponent<Piece>().SetInvalidPlacementHeightlight(invalid);
                }
            }

            /// <summary>
            /// Lays out width times length points, row by row, centred so that the origin falls on
            /// one of them, with each point dropped to ground height.
            /// </summary>
            private static List<Vector3> BuildGridPositions(Vector3 origin, Plant plant, Quaternion rotation)
            {
                // Spacing of twice the grow radius makes neighbouring plants' grow circles just
                // touch.
                float spacing = plant.m_growRadius * 2f;
                int width = Mathf.Max(1, MassPlantGridWidth.Value);
                int length = Mathf.Max(1, MassPlantGridLength.Value);
                List<Vector3> positions = new List<Vector3>(width * length);

                // Despite its name, this step points along the rotated left axis.
                Vector3 right = rotation * Vector3.left * spacing;
                Vector3 forward = rotation * Vector3.forward * spacing;
                // Integer halving offsets the start: a width of 5 gives 2 steps to one side, so
                // the origin is column 2 of 0 to 4; a width of 4 also gives 2, leaving two columns
                // on one side and one on the other.
                Vector3 start = origin - (forward * (length / 2)) - (right * (width / 2));

                for (int row = 0; row < length; row++)
                {
                    Vector3 p = start;
                    for (int col = 0; col < width; col++)
                    {
                        // Only the height is replaced; horizontal positions stay on the exact
                        // grid.
                        p.y = ZoneSystem.instance.GetGroundHeight(p);
                        positions.Add(p);
                        p += right;
                    }
                    start += forward;
                }
                return positions;
            }

            /// <summary>
            /// Returns false when any collider on PlantSpaceMask lies within the plant's grow
            /// radius of pos; objects without a Plant always pass.
            /// </summary>
            private static bool HasGrowSpace(Vector3 pos, GameObject go)
            {
                Plant plant = go.GetComponent<Plant>();
                if (plant != null)
                {
                    Collider[] overlaps = Physics.OverlapSphere(pos, plant.m_growRadius, PlantSpaceMask);
                    return overlaps.Length == 0;
                }
                return true;
            }

            /// <summary>
            /// Rebuilds the ghost set when it is empty, its first slot is null or its size no
            /// longer matches the grid; returns false for repair pieces or when no prefab is
            /// selected.
            /// </summary>
            private static bool EnsureGhostsBuilt(Player player)
            {
                int needed = Mathf.Max(1, MassPlantGridWidth.Value) * Mathf.Max(1, MassPlantGridLength.Value);
                // Changing the grid settings changes the needed count, which forces a rebuild on
                // the next frame.
                if (ghosts.Length == 0 || ghosts[0] == null || ghosts.Length != needed)
                {
                    DestroyGhosts();
                    // The new array is assigned before the checks below, so a failed build leaves
                    // null slots and the next call tries again.
                    ghosts = new GameObject[needed];
                    PieceTable pieceTable = BuildPiecesField.GetValue(player) as PieceTable;
                    if (pieceTable != null && pieceTable.GetSelectedPrefab() is GameObject selected)
                    {
                        if (selected.GetComponent<Piece>().m_repairPiece)
                        {
                            return false;
                        }

                        for (int i = 0; i < ghosts.Length; i++)
                        {
                            ghosts[i] = BuildGhost(selected);
                        }
                    }
                    else
                    {
                        return false;
                    }
                }

                // The cost carrier is the first ghost's own Piece, so it is cleared together with
                // the ghosts in DestroyGhosts and recreated after each rebuild.
                if (fakeResourcePiece == null)
                {
                    fakeResourcePiece = ghosts[0].GetComponent<Piece>();
                    // Its resource list is replaced by one empty requirement that the preview loop
                    // fills with an item and a running amount.
                    fakeResourcePiece.m_dlc = string.Empty;
                    fakeResourcePiece.m_resources = new Piece.Requirement[]
                    {
                        new Piece.Requirement()
                    };
                }
                return true;
            }

            /// <summary>
            /// Destroys every ghost and clears the slots but keeps the array's size, so
            /// EnsureGhostsBuilt detects the null first slot and rebuilds.
            /// </summary>
            private static void DestroyGhosts()
            {
                for (int i = 0; i < ghosts.Length; i++)
                {
                    if (ghosts[i] != null)
                    {
                        UnityEngine.Object.Destroy(ghosts[i]);
                        ghosts[i] = null;
                    }
                }
                fakeResourcePiece = null;
            }

            private static void SetGhostsActive(bool active)
            {
                foreach (GameObject g in ghosts)
                {
                    if (g == null)
                    {
                        continue;
                    }
                    g.SetActive(active);
                }
            }

            /// <summary>
            /// Instantiates a display-only copy of a prefab: physics, terrain modifiers, guide
            /// points and lights are stripped, it moves to the "ghost" layer, and its materials are
            /// copied with two shader values zeroed and shadows off.
            /// </summary>
            private static GameObject BuildGhost(GameObject prefab)
            {
                // The flag is set only for the Instantiate call and reset straight after, so later
                // instantiations elsewhere are unaffected.
                ZNetView.m_forceDisableInit = true;
                GameObject ghost = UnityEngine.Object.Instantiate(prefab);
                ZNetView.m_forceDisableInit = false;
                // Instantiate appends "(Clone)" to the name; copying the prefab's name back keeps
                // it unchanged.
                ghost.name = prefab.name;

                // Joints go before rigidbodies, since a joint depends on a rigidbody.
                Joint[] joints = ghost.GetComponentsInChildren<Joint>();
                for (int k = 0; k < joints.Length; k++)
                    UnityEngine.Object.Destroy(joints[k]);

                Rigidbody[] rigidBodies = ghost.GetComponentsInChildren<Rigidbody>();
                for (int k = 0; k < rigidBodies.Length; k++)
                    UnityEngine.Object.Destroy(rigidBodies[k]);

                int layer = LayerMask.NameToLayer("ghost");
                foreach (Transform t in ghost.GetComponentsInChildren<Transform>())
                {
                    t.gameObject.layer = layer;
                }
                foreach (TerrainModifier t in ghost.GetComponentsInChildren<TerrainModifier>())
                {
                    UnityEngine.Object.Destroy(t);
                }
                foreach (GuidePoint t in ghost.GetComponentsInChildren<GuidePoint>())
                {
                    UnityEngine.Object.Destroy(t);
                }
                foreach (Light t in ghost.GetComponentsInChildren<Light>())
                {
                    UnityEngine.Object.Destroy(t);
                }

                // A child named "_GhostOnly", if present, is switched on for the preview.
                Transform noCollider = ghost.transform.Find("_GhostOnly");
                if (noCollider != null)
                {
                    noCollider.gameObject.SetActive(true);
                }

                // Renderers without a shared material are skipped; the others get fresh Material
                // copies so the shader changes do not touch materials shared with the real prefab.
                foreach (MeshRenderer renderer in ghost.GetComponentsInChildren<MeshRenderer>())
                {
                    if (renderer.sharedMaterial == null)
                    {
                        continue;
                    }
                    Material[] materials = renderer.sharedMaterials;
                    for (int j = 0; j < materials.Length; j++)
                    {
                        Material material = new Material(materials[j]);
                        material.SetFloat("_RippleDistance", 0f);
                        material.SetFloat("_ValueNoise", 0f);
                        materials[j] = material;
                    }
                    renderer.sharedMaterials = materials;
                    renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                }
                return ghost;
            }
        }

        /// <summary>
        /// Before each recipe refresh, reads the scroll wheel over the Craft button and forces the
        /// game's multi-craft flag and amount to the chosen number.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "UpdateRecipe")]
        private static class InventoryGui_UpdateRecipe_MultiCraft_Patch
        {
            static void Prefix(InventoryGui __instance, ref bool ___m_touchMultiCrafting)
            {
                if (!MultiCraftEnabled.Value)
                {
                    return;
                }

                MultiCraft_HandleScroll(__instance);
                // At an amount of 1 the game's multi-craft flag is forced off, so the game crafts
                // a single item.
                ___m_touchMultiCrafting = multiCraftDesiredAmount > 1;
                if (multiCraftDesiredAmount > 1)
                {
                    __instance.m_multiCraftAmount = multiCraftDesiredAmount;
                }
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "OnCraftPressed")]
        private static class InventoryGui_OnCraftPressed_MultiCraft_Patch
        {
            // Keeps the desired amount applied when the Craft button is pressed.
            static void Prefix(InventoryGui __instance, ref bool ___m_touchMultiCrafting)
            {
                if (!MultiCraftEnabled.Value)
                {
                    return;
                }

                // Re-applies the same flag and amount right before the craft runs, in case they
                // changed since the last recipe refresh.
                ___m_touchMultiCrafting = multiCraftDesiredAmount > 1;
                if (multiCraftDesiredAmount > 1)
                {
                    __instance.m_multiCraftAmount = multiCraftDesiredAmount;
                }
            }
        }

        /// <summary>
        /// Static, so the chosen amount persists across recipe selections and across opening and
        /// closing the inventory; starts at 1.
        /// </summary>
        private static int multiCraftDesiredAmount = 1;

        /// <summary>
        /// Changes the amount by one per frame in which the wheel moved while the mouse is over an
        /// active Craft button, whatever the scroll magnitude.
        /// </summary>
        private static void MultiCraft_HandleScroll(InventoryGui gui)
        {
            Button craftButton = gui.m_craftButton;
            if (craftButton == null || !craftButton.gameObject.activeInHierarchy)
            {
                return;
            }
            RectTransform rect = craftButton.transform as RectTransform;
            // The rectangle test uses the raw mouse position in screen coordinates.
            if (rect == null || !RectTransformUtility.RectangleContainsScreenPoint(rect, Input.mousePosition))
            {
                return;
            }

            float scrollY = Input.mouseScrollDelta.y;
            if (scrollY > 0f)
            {
                // With a maximum of 50, scrolling up from 50 stays at 50, and scrolling down from
                // 1 stays at 1.
                multiCraftDesiredAmount = Mathf.Min(MultiCraftMaxAmount.Value, multiCraftDesiredAmount + 1);
            }
            else if (scrollY < 0f)
            {
                multiCraftDesiredAmount = Mathf.Max(1, multiCraftDesiredAmount - 1);
            }
        }

        /// <summary>
        /// Used only by animal feeding: searches the given range and filters by in-use and private
        /// area access only, without the player-built and moving checks of GetNearbyContainers.
        /// </summary>
        private static List<Container> FindNearbyContainers(Vector3 pos, float range)
        {
            // One container often has several colliders, so the set keeps each container once.
            HashSet<Container> seen = new HashSet<Container>();
            List<Container> result = new List<Container>();

            int mask = LayerMask.GetMask(new string[] { "piece", "piece_nonsolid" });
            Collider[] colliders = Physics.OverlapSphere(pos, range, mask);
            foreach (Collider c in colliders)
            {
                Container container = c.GetComponentInParent<Container>();
                if (container == null || !seen.Add(container))
                {
                    continue;
                }
                if (container.IsInUse())
                {
                    continue;
                }
                if (!PrivateArea.CheckAccess(container.transform.position, 0f, true))
                {
                    continue;
                }

                result.Add(container);
            }

            // Sorted by squared distance to pos, nearest first, so callers that take the first
            // match use the closest container.
            result.Sort(delegate (Container a, Container b) { return Vector3.SqrMagnitude(a.transform.position - pos).CompareTo(Vector3.SqrMagnitude(b.transform.position - pos)); });
            return result;
        }

        /// <summary>
        /// While a recipe's requirements are checked, this flag makes Inventory.CountItems add
        /// items from nearby containers.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), new[] { typeof(Recipe), typeof(bool), typeof(int), typeof(int) })]
        private static class Player_HaveRequirements_Recipe_NearbyCrafting_Patch
        {
            static void Prefix()
            {
                if (NearbyCraftingEnabled.Value)
                {
                    nearbyCraftingCheckActive = true;
                }
            }

            static void Postfix()
            {
                // Cleared after every call, even when the prefix left it unset.
                nearbyCraftingCheckActive = false;
            }
        }

        /// <summary>
        /// Same flag for piece requirements, which covers normal building and the cost checks in
        /// the mass planting code.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), new[] { typeof(Piece), typeof(Player.RequirementMode) })]
        private static class Player_HaveRequirements_Piece_NearbyCrafting_Patch
        {
            static void Prefix()
            {
                if (NearbyBuildingEnabled.Value)
                {
                    nearbyCraftingCheckActive = true;
                }
            }

            static void Postfix()
            {
                nearbyCraftingCheckActive = false;
            }
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.CountItems))]
        private static class Inventory_CountItems_NearbyCrafting_Patch
        {
            /// <summary>
            /// Adds container counts only while a HaveRequirements check has set the flag, and only
            /// when the counted inventory is the local player's.
            /// </summary>
            static void Postfix(Inventory __instance, string name, int quality, bool matchWorldLevel, ref int __result)
            {
                if (!nearbyCraftingCheckActive || name == null)
                {
                    return;
                }
                Player player = Player.m_localPlayer;
                // Container inventories counted below go through this same method, and this test
                // stops them from being inflated again.
                if (player == null || __instance != player.GetInventory())
                {
                    return;
                }
                // The container search runs again for every CountItems call made during a check.
                foreach (Container c in GetNearbyContainers(player.transform.position))
                {
                    __result += c.GetInventory().CountItems(name, quality, matchWorldLevel);
                }
            }
        }

        /// <summary>
        /// Takes from nearby containers whatever part of each requirement the player's own
        /// inventory could not cover, after the game has removed what it could.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.ConsumeResources))]
        private static class Player_ConsumeResources_NearbyCrafting_Patch
        {
            /// <summary>
            /// Player-only item counts taken in the prefix, before the game removes anything, keyed
            /// by item name; null means the postfix does nothing.
            /// </summary>
            private static Dictionary<string, int> preCounts;

            /// <summary>
            /// Filters requirements the same way for the count and for the removal: without an item
            /// none applies, at a station only those whose upgrader flag matches the station's, and
            /// away from a station no upgrader resources.
            /// </summary>
            static bool RequirementApplies(Player player, Piece.Requirement requirement)
            {
                if (requirement.m_resItem == null)
                {
                    return false;
                }
                CraftingStation station = player.GetCurrentCraftingStation();
                if (station != null && station.m_upgrader != requirement.m_upgraderResource)
                {
                    return false;
                }
                if (station == null && requirement.m_upgraderResource)
                {
                    return false;
                }
                return true;
            }

            static void Prefix(Player __instance, Piece.Requirement[] requirements, int itemQuality)
            {
                // Cleared first so a count left from an earlier call can never be reused.
                preCounts = null;
                if (!NearbyCraftingEnabled.Value && !NearbyBuildingEnabled.Value)
                {
                    return;
                }

                preCounts = new Dictionary<string, int>();
                foreach (var r in requirements)
                {
                    if (!RequirementApplies(__instance, r))
                    {
                        continue;
                    }
                    string name = r.m_resItem.m_itemData.m_shared.m_name;
                    if (!preCounts.ContainsKey(name))
                    {
                        // This count runs outside any HaveRequirements check, so the flag is off
                        // and it counts the player's inventory only; a name listed twice is
                        // counted once.
                        preCounts[name] = __instance.GetInventory().CountItems(name, itemQuality);
                    }
                }
            }

            static void Postfix(Player __instance, Piece.Requirement[] requirements, int qualityLevel, int itemQuality, int multiplier)
            {
                if (preCounts == null)
                {
                    return;
                }

                List<Container> containers = null;
                foreach (Piece.Requirement requirement in requirements)
                {
                    if (!RequirementApplies(__instance, requirement))
                    {
                        continue;
                    }

                    // Example: an amount of 2 at this quality with a multiplier of 5 gives 10
                    // items to supply.
                    int amount = requirement.GetAmount(qualityLevel) * multiplier;
                    if (amount <= 0)
                    {
                        continue;
                    }

                    string name = requirement.m_resItem.m_itemData.m_shared.m_name;
                    int playerStillHas = preCounts.TryGetValue(name, out int before) ? before : 0;
                    // Example: needing 10 while the player had 4 leaves 6 to take from containers;
                    // having 12 leaves 0 and the requirement is skipped.
                    int remaining = amount - Mathf.Min(amount, playerStillHas);
                    if (remaining <= 0)
                    {
                        continue;
                    }

                    if (containers == null)
                    {
                        // Searched once per call, and only when some requirement actually needs
                        // more than the player had.
                        containers = GetNearbyContainers(__instance.transform.position);
                    }

                    foreach (Container c in containers)
                    {
                        if (remaining <= 0)
                        {
                            break;
                        }
                        Inventory inv = c.GetInventory();
                        int available = inv.CountItems(name, itemQuality);
                        if (available <= 0)
                        {
                            continue;
                        }
                        // Containers are drained nearest first: with 6 needed, a chest holding 5
                        // gives 5 and the next chest holding 3 gives 1.
                        int take = Mathf.Min(available, remaining);
                        inv.RemoveItem(name, take, itemQuality);
                        remaining -= take;
                    }
                }
                // Cleared so the next call starts without stale counts.
                preCounts = null;
            }
        }

        /// <summary>
        /// Set only between the prefix and postfix of the two HaveRequirements patches and read by
        /// the CountItems postfix.
        /// </summary>
        private static bool nearbyCraftingCheckActive;

        /// <summary>
        /// Interfaces with other mods (currently ExtraSlots) to exempt items they treat as quick-access
        /// loadout from quick-deposit - reflection-based so there's no hard dependency on them being installed.
        /// </summary>
        private static class ExtraSlotsCompat
        {
            /// <summary>
            /// One entry per API method that was found; an empty list means nothing is ever
            /// protected.
            /// </summary>
            private static readonly List<Func<System.Collections.IEnumerable>> Getters = new List<Func<System.Collections.IEnumerable>>();
            private static bool resolved;

            /// <summary>
            /// Looks the API type up by name and keeps a call for each listed parameterless static
            /// method that exists; missing ones are skipped.
            /// </summary>
            private static void Resolve()
            {
                // Marked before the lookup, so resolution is attempted only once even when the
                // type is absent.
                resolved = true;
                Type apiType = AccessTools.TypeByName("ExtraSlots.API");
                if (apiType == null)
                {
                    return;
                }

                foreach (string methodName in new[] { "GetQuickSlotsItems", "GetMiscSlotsItems", "GetAmmoSlotsItems", "GetFoodSlotsItems", "GetEquipmentSlotsItems" })
                {
                    MethodInfo method = AccessTools.Method(apiType, methodName, Type.EmptyTypes);
                    if (method != null)
                    {
                        // Each lambda captures its own loop variable, so every getter calls its
                        // own method.
                        Getters.Add(() => method.Invoke(null, null) as System.Collections.IEnumerable);
                    }
                }
            }

            /// <summary>
            /// Resolves on first call, then gathers every ItemData object returned by the getters
            /// into a set that quick deposit uses to skip those items.
            /// </summary>
            internal static HashSet<ItemDrop.ItemData> GetProtectedItems()
            {
                if (!resolved)
                {
                    Resolve();
                }

                HashSet<ItemDrop.ItemData> set = new HashSet<ItemDrop.ItemData>();
                foreach (Func<System.Collections.IEnumerable> getter in Getters)
                {
                    System.Collections.IEnumerable enumerable;
                    try
                    {
                        // A getter that throws is skipped, so one failing API method does not stop
                        // the others.
                        enumerable = getter();
                    }
                    catch
                    {
                        continue;
                    }
                    if (enumerable == null)
                    {
                        continue;
                    }
                    foreach (object item in enumerable)
                    {
                        // Only ItemData entries are kept; anything else in the returned collection
                        // is ignored.
                        if (item is ItemDrop.ItemData data)
                        {
                            set.Add(data);
                        }
                    }
                }
                return set;
            }
        }

        /// <summary>
        /// Seconds since the last ship poll, compared against UpdateInterval.
        /// </summary>
        private float shipCheckTimer;
        /// <summary>
        /// Per-ship boolean on the ship's ZDO holding whether the sail is hidden; the local
        /// appearance follows this value.
        /// </summary>
        private const string SailHiddenZdoKey = "ixtalix_sailhidden";
        /// <summary>
        /// The ship the player was in at the last poll; it can lag behind by up to one interval.
        /// </summary>
        private Ship currentShip;
        /// <summary>
        /// The hidden state last actually applied to renderers, compared with the ZDO value to
        /// detect changes written elsewhere.
        /// </summary>
        private bool appliedSailHidden;

        /// <summary>
        /// Polls which ship the player is in, optionally claims its ownership, syncs sail
        /// visibility from the ship's ZDO, and toggles the stored state when the hide key is
        /// pressed.
        /// </summary>
        private void UpdateSailing()
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                currentShip = null;
                return;
            }

            // Remembered before the poll so a change of ship forces the sail state to be applied
            // even if the stored value equals the last applied one.
            Ship previousShip = currentShip;

            shipCheckTimer += Time.deltaTime;
            if (shipCheckTimer >= UpdateInterval.Value)
            {
                shipCheckTimer = 0f;
                // Scans all ships in the scene, so it is kept on the throttled path.
                currentShip = FindPlayerShip(player);

                if (currentShip != null && ClaimShipOwnershipForTailwind.Value)
                {
                    ZNetView nview = currentShip.GetComponent<ZNetView>();
                    if (nview != null && nview.IsValid() && !nview.IsOwner())
                    {
                        // Ownership is claimed at each poll while on a ship, so the tailwind
                        // postfix, which acts only on owned ships, applies to it.
                        nview.ClaimOwnership();
                    }
                }

                // Pick up whatever visibility state the replicated ZDO currently has once it arrives,
                // or if we just started sailing this ship (e.g. set earlier by another player).
                if (currentShip != null)
                {
                    ZNetView znv = currentShip.GetComponent<ZNetView>();
                    if (znv != null && znv.IsValid())
                    {
                        bool wantHidden = znv.GetZDO().GetBool(SailHiddenZdoKey, false);
                        // Applied when the ship changed or the stored value differs from what was
                        // applied, covering a state written on this ship before boarding.
                        if (currentShip != previousShip || wantHidden != appliedSailHidden)
                        {
                            ApplySailVisibility(currentShip, wantHidden);
                        }
                    }
                }
            }

            // Checked every frame, outside the throttle, so a key press is not missed between
            // polls.
            if (currentShip != null && HideSailKey.Value.IsDown())
            {
                ZNetView nview = currentShip.GetComponent<ZNetView>();
                if (nview != null && nview.IsValid())
                {
                    // Ownership is taken before writing so the new value is written by the ship's
                    // owner.
                    if (!nview.IsOwner())
                    {
                        nview.ClaimOwnership();
                    }
                    // Toggles from the stored value rather than from appliedSailHidden, so every
                    // client flips the same shared state.
                    bool newHidden = !nview.GetZDO().GetBool(SailHiddenZdoKey, false);
                    nview.GetZDO().Set(SailHiddenZdoKey, newHidden);
                    ApplySailVisibility(currentShip, newHidden);
                }
            }
        }

        /// <summary>
        /// Sets the alpha of every sail renderer's material colour to SailHiddenAlpha or 1 and
        /// records the state; when no renderers are found nothing is recorded, so the next poll
        /// tries again.
        /// </summary>
        private void ApplySailVisibility(Ship ship, bool hidden)
        {
            List<Renderer> renderers = GetSailRenderers(ship);
            if (renderers.Count == 0)
            {
                return;
            }

            float alpha = hidden ? SailHiddenAlpha.Value : 1f;
            foreach (Renderer r in renderers)
            {
                // Accessing Renderer.material gives that renderer its own material instance, so
                // only this ship's sail changes.
                Color c = r.material.color;
                r.material.color = new Color(c.r, c.g, c.b, alpha);
            }
            appliedSailHidden = hidden;
        }

        /// <summary>
        /// Collects renderers under the sail object and the sail cloth, including inactive
        /// children, without duplicates.
        /// </summary>
        private static List<Renderer> GetSailRenderers(Ship ship)
        {
            List<Renderer> result = new List<Renderer>();
            if (ship.m_sailObject != null)
            {
                result.AddRange(ship.m_sailObject.GetComponentsInChildren<Renderer>(true));
            }
            if (ship.m_sailCloth != null)
            {
                foreach (Renderer r in ship.m_sailCloth.GetComponentsInChildren<Renderer>(true))
                {
                    if (!result.Contains(r)) result.Add(r);
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the first ship in the scene that reports the player aboard, or null.
        /// </summary>
        private static Ship FindPlayerShip(Player player)
        {
            foreach (Ship ship in FindObjectsByType<Ship>(FindObjectsSortMode.None))
            {
                if (ship.IsPlayerInBoat(player))
                {
                    return ship;
                }
            }
            return null;
        }

        /// <summary>
        /// Forces the wind angle factor to 1 on ships this client owns; Priority.Last makes this
        /// postfix run after other postfixes on the method so its value is the final one.
        /// </summary>
        [HarmonyPatch(typeof(Ship), "GetWindAngleFactor")]
        [HarmonyPriority(Priority.Last)]
        private static class Ship_GetWindAngleFactor_Patch
        {
            static void Postfix(Ship __instance, ref float __result)
            {
                if (!TailwindEnabled.Value)
                {
                    return;
                }
                // Only apply to ships simulated locally (owner).
                if (!__instance.IsOwner())
                {
                    return;
                }
                __result = 1f;
            }
        }

        [HarmonyPatch(typeof(FejdStartup), "Awake")]
        private static class FejdStartup_Awake_Patch
        {
            /// <summary>
            /// After the main menu wakes, copies its first button, relabels it, points its click at
            /// ConnectToConfiguredServer and moves it to the top of the menu.
            /// </summary>
            static void Postfix(FejdStartup __instance)
            {
                if (!ServerButtonEnabled.Value)
                {
                    return;
                }

                Button[] existingButtons = __instance.m_menuList.GetComponentsInChildren<Button>(true);
                // With no buttons to copy, no server button is added.
                if (existingButtons.Length == 0)
                {
                    return;
                }

                // Clone the first button in the menu list so it inherits the vanilla style/layout
                // without us having to rebuild any of its components by hand.
                Button source = existingButtons[0];
                Button clone = UnityEngine.Object.Instantiate(source, source.transform.parent);
                clone.name = "IxtalixServerButton";

                TMPro.TMP_Text text = clone.GetComponentInChildren<TMPro.TMP_Text>(true);
                if (text != null)
                {
                    text.text = ServerButtonLabel.Value;
                }

                // The copy keeps the original's listeners until they are cleared here.
                clone.onClick.RemoveAllListeners();
                clone.onClick.AddListener(() => ConnectToConfiguredServer(__instance));

                // Sibling index 0 places the new button first in the menu's layout.
                clone.transform.SetSiblingIndex(0);
            }
        }

        /// <summary>
        /// Sets FejdStartup's static ServerPassword property and calls the private
        /// ProceedJoinRequest with join data built from the configured address; if either member
        /// cannot be found through reflection, that step is skipped without an error.
        /// </summary>
        private static void ConnectToConfiguredServer(FejdStartup instance)
        {
            // The password is handed over through FejdStartup's static ServerPassword property.
            typeof(FejdStartup).GetProperty("ServerPassword", BindingFlags.Public | BindingFlags.Static)?.SetValue(null, ServerButtonPassword.Value);

            // The address string is passed as is, so its host and port format is whatever
            // ServerJoinDataDedicated accepts.
            ServerJoinData joinData = new ServerJoinData(new ServerJoinDataDedicated(ServerButtonAddress.Value));
            MethodInfo proceedJoin = typeof(FejdStartup).GetMethod("ProceedJoinRequest", BindingFlags.Instance | BindingFlags.NonPublic);
            proceedJoin?.Invoke(instance, new object[] { joinData });
        }

        [HarmonyPatch(typeof(CinematicsManager), "Play", new[] { typeof(CinematicsManager.Settings), typeof(CinematicsManager.VideoCompleteAction) })]
        private static class CinematicsManager_Play_Patch
        {
            // Skips only cinematics requested with the ShowAtStart setting, reporting false as the
            // result; every other cinematic plays normally.
            static bool Prefix(CinematicsManager.Settings firstWithSetting, ref bool __result)
            {
                if (!SkipIntroVideo.Value)
                {
                    return true;
                }

                if (firstWithSetting != CinematicsManager.Settings.ShowAtStart)
                {
                    return true;
                }

                __result = false;
                return false;
            }
        }

        /// <summary>
        /// Before a tree takes damage, remembers the sapling the Cultivator would plant for it along
        /// with its position, rotation and stump prefab. If the tree was felled by the hit, a replant
        /// is queued: a few seconds later the stump is removed and the sapling is placed there.
        /// </summary>
        [HarmonyPatch(typeof(TreeBase), "RPC_Damage")]
        private static class TreeBase_RPC_Damage_Replant_Patch
        {
            /// <summary>
            /// Static snapshot handed from the prefix to the postfix of the same damage call;
            /// hasSnapshot is reset at the start of every prefix, so a postfix never reuses data
            /// from an earlier hit.
            /// </summary>
            static bool hasSnapshot;
            static GameObject sapling;
            static int stubHash;
            static Vector3 position;
            static Quaternion rotation;

            static void Prefix(TreeBase __instance)
            {
                hasSnapshot = false;
                if (!AutoReplantTrees.Value)
                {
                    return;
                }
                ZNetView nview = __instance.GetComponent<ZNetView>();
                if (nview == null || !nview.IsValid())
                {
                    return;
                }
                // The tree's prefab is looked up from its ZDO's prefab hash, so the sapling
                // mapping is keyed on the network prefab rather than on the scene object's name.
                GameObject origPrefab = ZNetScene.instance.GetPrefab(nview.GetZDO().GetPrefab());
                if (origPrefab == null)
                {
                    return;
                }
                sapling = FindSaplingFor(origPrefab);
                if (sapling == null)
                {
                    return;
                }
                // A tree without a stump prefab stores 0, which RemoveStumpAt treats as nothing to
                // remove.
                stubHash = __instance.m_stubPrefab != null ? __instance.m_stubPrefab.name.GetStableHashCode() : 0;
                position = __instance.transform.position;
                rotation = __instance.transform.rotation;
                hasSnapshot = true;
            }

            static void Postfix(TreeBase __instance)
            {
                if (!hasSnapshot || !AutoReplantTrees.Value)
                {
                    return;
                }
                // A tree whose object is still active after the hit was not felled, so no replant
                // is queued.
                if (__instance.gameObject.activeSelf)
                {
                    return;
                }
                // Queued with a due time of now plus ReplantDelaySeconds; the queue lives on the
                // plugin instance and is drained by UpdateTreeReplanting.
                Instance?.pendingReplants.Add((Time.time + ReplantDelaySeconds, sapling, position, rotation, stubHash));
            }
        }

        /// <summary>
        /// Seconds between a tree being felled and its sapling being planted.
        /// </summary>
        private const float ReplantDelaySeconds = 3f;

        /// <summary>
        /// Replants waiting for their due time, each with the sapling prefab, position, rotation
        /// and the stump's prefab hash.
        /// </summary>
        private readonly List<(float scheduledTime, GameObject sapling, Vector3 position, Quaternion rotation, int stubHash)> pendingReplants = new List<(float, GameObject, Vector3, Quaternion, int)>();
        /// <summary>
        /// Built once, on the first lookup, from every scene prefab with a Plant component.
        /// </summary>
        private static Dictionary<int, GameObject> treeToSaplingLookup;

        /// <summary>
        /// Maps a tree prefab to the sapling whose Plant lists it among its grown prefabs; when
        /// several saplings list the same tree, the first one found is kept.
        /// </summary>
        private static GameObject FindSaplingFor(GameObject treePrefab)
        {
            if (treeToSaplingLookup == null)
            {
                treeToSaplingLookup = new Dictionary<int, GameObject>();
                foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
                {
                    Plant plant = prefab.GetComponent<Plant>();
                    if (plant == null || plant.m_grownPrefabs == null)
                    {
                        continue;
                    }
                    foreach (GameObject grown in plant.m_grownPrefabs)
                    {
                        if (grown == null)
                        {
                            continue;
                        }
                        int key = grown.name.GetStableHashCode();
                        if (!treeToSaplingLookup.ContainsKey(key))
                        {
                            treeToSaplingLookup[key] = prefab;
                        }
                    }
                }
                Instance?.Logger.LogInfo($"[Ixtalix] Tree replant: discovered {treeToSaplingLookup.Count} tree->sapling mapping(s).");
            }
            // Looked up by the stable hash of the tree prefab's name; an unknown tree yields null
            // and no replant is queued.
            treeToSaplingLookup.TryGetValue(treePrefab.name.GetStableHashCode(), out GameObject sapling);
            return sapling;
        }

        private void UpdateTreeReplanting()
        {
            if (pendingReplants.Count == 0)
            {
                return;
            }
            // Iterating from the end lets RemoveAt remove due entries without skipping the next
            // one.
            for (int i = pendingReplants.Count - 1; i >= 0; i--)
            {
                var (scheduledTime, sapling, position, rotation, stubHash) = pendingReplants[i];
                if (Time.time < scheduledTime)
                {
                    continue;
                }
                // Removed before planting, so each entry is handled once; entries whose sapling
                // prefab has been destroyed are dropped.
                pendingReplants.RemoveAt(i);
                if (sapling == null)
                {
                    continue;
                }
                RemoveStumpAt(position, stubHash);
                // The sapling is placed with the felled tree's position and rotation.
                Instantiate(sapling, position, rotation);
            }
        }

        /// <summary>
        /// Destroys through its network view the first object within 1.5 units whose ZDO prefab
        /// hash equals the stump's; a hash of 0 means there is no stump to look for.
        /// </summary>
        private static void RemoveStumpAt(Vector3 position, int stubHash)
        {
            if (stubHash == 0)
            {
                return;
            }
            // No layer mask, so colliders on any layer are considered.
            foreach (Collider c in Physics.OverlapSphere(position, 1.5f))
            {
                ZNetView nview = c.GetComponentInParent<ZNetView>();
                if (nview != null && nview.IsValid() && nview.GetZDO().GetPrefab() == stubHash)
                {
                    nview.Destroy();
                    break;
                }
            }
        }

        /// <summary>
        /// Guardian/Forsaken powers granted by boss heads (altar).
        /// </summary>
        private static readonly string[] GuardianPowerNames =
        {
            "GP_Eikthyr", "GP_TheElder", "GP_Bonemass", "GP_Moder", "GP_Yagluth", "GP_Queen", "GP_Ashlands", "GP_DeepNorth"
        };

        /// <summary>
        /// Bosses in progression order: boss-defeat global key, location name and the name shown on
        /// the pin. The boss finder targets the first boss whose key is not yet set.
        /// </summary>
        private static readonly (string defeatKey, string locationName, string displayName)[] BossProgression =
        {
            ("defeated_eikthyr", "Eikthyrnir", "Eikthyr"),
            ("defeated_gdking", "GDKing", "Der Elite"),
            ("defeated_bonemass", "Bonemass", "Bonemass"),
            ("defeated_dragon", "Dragonqueen", "Moder"),
            ("defeated_goblinking", "GoblinKing", "Yagluth"),
            ("defeated_queen", "Mistlands_DvergrBossEntrance1", "Die Königin"),
            ("defeated_fader", "FaderLocation", "Fader"),
        };

        /// <summary>
        /// The pin currently placed for the target boss; null when none is placed.
        /// </summary>
        private Minimap.PinData bossFinderPin;
        /// <summary>
        /// The display name of the current target, compared each check to notice when a boss has
        /// been defeated.
        /// </summary>
        private string currentBossTarget;
        private float bossFinderTimer;
        /// <summary>
        /// Ensures the missing-location warning is logged at most once per session.
        /// </summary>
        private bool loggedMissingBossLocation;

        /// <summary>
        /// Picks the first boss in BossProgression whose defeat key is not set, replaces the pin
        /// when that target changes, and places a Boss pin at the closest matching location.
        /// </summary>
        private void UpdateBossFinder()
        {
            if (!BossFinderEnabled.Value)
            {
                return;
            }
            Player player = Player.m_localPlayer;
            if (player == null || ZoneSystem.instance == null || Minimap.instance == null)
            {
                return;
            }

            bossFinderTimer += Time.deltaTime;
            if (bossFinderTimer < BossFinderUpdateInterval.Value)
            {
                return;
            }
            bossFinderTimer = 0f;

            string targetName = null;
            string targetLocation = null;
            foreach (var (defeatKey, locationName, displayName) in BossProgression)
            {
                if (!ZoneSystem.instance.GetGlobalKey(defeatKey))
                {
                    targetName = displayName;
                    targetLocation = locationName;
                    break;
                }
            }

            // Example: once the first boss's defeat key is set, the target moves to the second
            // entry, the old pin is removed and a new one is placed on this or a later check.
            if (targetName != currentBossTarget)
            {
                currentBossTarget = targetName;
                if (bossFinderPin != null)
                {
                    Minimap.instance.RemovePin(bossFinderPin);
                    bossFinderPin = null;
                }
            }

            // Returns when every boss is defeated or a pin already exists, so the location search
            // runs only while a pin is still needed.
            if (targetName == null || bossFinderPin != null)
            {
                return;
            }

            // The closest location of that name to the player is chosen, so the pin can point to a
            // different instance than another player's.
            if (!ZoneSystem.instance.FindClosestLocation(targetLocation, player.transform.position, out ZoneSystem.LocationInstance loc))
            {
                if (!loggedMissingBossLocation)
                {
                    loggedMissingBossLocation = true;
                    Logger.LogWarning($"[Ixtalix BossFinder] Could not find location '{targetLocation}' for boss '{targetName}' - the prefab name is probably wrong for this game version. Check the location dump logged above.");
                }
                return;
            }
            bossFinderPin = Minimap.instance.AddPin(loc.m_position, Minimap.PinType.Boss, targetName, false, false);
        }

        /// <summary>
        /// When a creature with a food list finds no food item on the ground, one matching item is
        /// taken out of a nearby container and dropped at that container for it to eat.
        /// </summary>
        [HarmonyPatch(typeof(MonsterAI), "FindClosestConsumableItem")]
        private static class MonsterAI_FindClosestConsumableItem_AnimalFeeding_Patch
        {
            /// <summary>
            /// Runs only when the game's own search found no food item; it then takes the first
            /// matching food from the nearest qualifying container within the AI's range and
            /// returns a dropped copy as the result.
            /// </summary>
            static void Postfix(MonsterAI __instance, float maxRange, ref ItemDrop __result)
            {
                if (!AnimalFeedingEnabled.Value || __result != null)
                {
                    return;
                }
                // Creatures with no food list are left alone.
                if (__instance.m_consumeItems == null || __instance.m_consumeItems.Count == 0)
                {
                    return;
                }

                var (container, itemData) = FindFoodInNearbyContainers(__instance.transform.position, maxRange, __instance.m_consumeItems);
                if (container == null)
                {
                    return;
                }

                // One item is dropped at the container's position and one is removed from the
                // container, so a single piece of food is handed out per call.
                ItemDrop dropped = ItemDrop.DropItem(itemData, 1, container.transform.position, Quaternion.identity);
                container.GetInventory().RemoveItem(itemData, 1);
                __result = dropped;
            }
        }

        [HarmonyPatch(typeof(Player), "OnDeath")]
        private static class Player_OnDeath_BackCommand_Patch
        {
            /// <summary>
            /// Records the time of death only for the local player, which is what the /back command
            /// measures its expiry against.
            /// </summary>
            static void Postfix(Player __instance)
            {
                if (!BackCommandEnabled.Value || __instance != Player.m_localPlayer)
                {
                    return;
                }
                lastDeathTime = Time.time;

                // Local-only chat line, nobody else sees it.
                Chat.instance?.AddString($"[Ixtalix] Use /back to return to your death position. Expires in {BackCommandExpirySeconds.Value:0}s.");
            }
        }

        [HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
        private static class Terminal_InitTerminal_BackCommand_Patch
        {
            static void Postfix()
            {
                // Registers the /back command; checks run in order: enabled, local player present,
                // cooldown, then expiry.
                new Terminal.ConsoleCommand("back", "Return to your last death position.", (Terminal.ConsoleEventArgs args) =>
                {
                    if (!BackCommandEnabled.Value)
                    {
                        return;
                    }
                    Player player = Player.m_localPlayer;
                    if (player == null)
                    {
                        return;
                    }

                    // Example: after using /back at t=150 with a 120 second cooldown, it reports a
                    // cooldown until t=270.
                    float sinceLastUse = Time.time - lastBackUseTime;
                    if (sinceLastUse < BackCommandCooldownSeconds.Value)
                    {
                        Chat.instance?.AddString($"[Ixtalix] /back is on cooldown for {BackCommandCooldownSeconds.Value - sinceLastUse:0}s.");
                        return;
                    }

                    // Example: dying at t=100 with a 120 second expiry leaves /back usable until
                    // t=220.
                    float sinceDeath = Time.time - lastDeathTime;
                    if (sinceDeath > BackCommandExpirySeconds.Value)
                    {
                        Chat.instance?.AddString("[Ixtalix] No recent death to return to.");
                        return;
                    }

                    // The destination is the death point stored in the player profile, not a
                    // position recorded by this plugin.
                    Vector3 deathPoint = Game.instance.GetPlayerProfile().GetDeathPoint();
                    player.TeleportTo(deathPoint, player.transform.rotation, distantTeleport: true);
                    lastBackUseTime = Time.time;
                    // Clearing the death time makes each death usable once; another /back needs a
                    // new death.
                    lastDeathTime = float.NegativeInfinity;
                });
            }
        }

        /// <summary>
        /// Scans a radius around the local player for containers that are safe to pull materials from:
        /// not in use, player-built (not a dungeon loot chest), not attached to a moving ship/cart,
        /// and not somewhere the player couldn't access anyway (a private area that doesn't allow).
        /// </summary>
        private static List<Container> GetNearbyContainers(Vector3 pos)
        {
            // A container with several colliders would otherwise appear several times.
            HashSet<Container> seen = new HashSet<Container>();
            List<Container> result = new List<Container>();

            int mask = LayerMask.GetMask(new string[] { "piece", "piece_nonsolid" });
            Collider[] colliders = Physics.OverlapSphere(pos, NearbyContainerRange.Value, mask);
            foreach (Collider c in colliders)
            {
                Container container = c.GetComponentInParent<Container>();
                if (container == null || !seen.Add(container))
                {
                    continue;
                }
                if (container.IsInUse())
                {
                    continue;
                }
                if (RequirePlayerBuiltContainers.Value)
                {
                    Piece piece = container.GetComponent<Piece>();
                    // A creator ID of 0 is treated as not built by a player.
                    if (piece == null || piece.GetCreator() == 0L)
                    {
                        continue;
                    }
                }
                // A container counts as moving when any parent has a Ship or Vagon component.
                if (IgnoreMovingContainers.Value && (container.GetComponentInParent<Ship>() != null || container.GetComponentInParent<Vagon>() != null))
                {
                    continue;
                }
                if (!PrivateArea.CheckAccess(container.transform.position, 0f, true))
                {
                    continue;
                }

                result.Add(container);
            }

            // Nearest first, so crafting and building draw from the closest container and quick
            // deposit fills the closest chest first.
            result.Sort(delegate (Container a, Container b) { return Vector3.SqrMagnitude(a.transform.position - pos).CompareTo(Vector3.SqrMagnitude(b.transform.position - pos)); });
            return result;
        }

        /// <summary>
        /// Finds the first matching item (by wildlife/consume item list) in nearby containers.
        /// </summary>
        private static (Container container, ItemDrop.ItemData item) FindFoodInNearbyContainers(Vector3 pos, float range, List<ItemDrop> consumeItems)
        {
            // Scans containers nearest first, then each container's items in inventory order,
            // comparing shared item names with each food in the creature's list; the first match
            // wins.
            foreach (Container container in FindNearbyContainers(pos, range))
            {
                foreach (ItemDrop.ItemData item in container.GetInventory().GetAllItems())
                {
                    foreach (ItemDrop food in consumeItems)
                    {
                        if (food != null && food.m_itemData.m_shared.m_name == item.m_shared.m_name)
                        {
                            return (container, item);
                        }
                    }
                }
            }
            // No match returns a pair of nulls, which the caller checks through the container.
            return (null, null);
        }

        /// <summary>
        /// On the key press, moves each eligible player item into the nearest nearby chest that
        /// already holds an item of the same name, then reports how much was moved.
        /// </summary>
        private void UpdateQuickDeposit()
        {
            if (!QuickDepositEnabled.Value || !QuickDepositKey.Value.IsDown())
            {
                return;
            }

            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }
            Inventory playerInv = player.GetInventory();

            // Items equipped/assigned to extra quick-access slots (ExtraSlots's "quick slots" and
            // similar) should never be swept into a chest - they're reachable slots, not backpack
            // junk. Anything unrecognised here (not installed, or a different version's API) just
            // adds nothing to protect, so this silently no-ops without ExtraSlots present.
            HashSet<ItemDrop.ItemData> protectedItems = ExtraSlotsCompat.GetProtectedItems();

            List<Container> containers = GetNearbyContainers(player.transform.position);
            int totalMoved = 0;
            int chestsUsed = 0;

            foreach (Container container in containers)
            {
                Inventory chestInv = container.GetInventory();
                // The amount moved into each chest is the difference between this count and the
                // count after the loop.
                int countBefore = chestInv.CountItems(null);

                // A copy of the list is iterated because RemoveItem changes the player's inventory
                // during the loop.
                List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>(playerInv.GetAllItems());
                foreach (ItemDrop.ItemData item in items)
                {
                    if (protectedItems.Contains(item))
                    {
                        continue;
                    }
                    // Grid row 0 is the hotbar - leave it alone so any hotbar-bound items (tools,
                    // shield, equipped-by-hotbar gear like the bow/torch) stay put.
                    if (item.m_gridPos.y == 0)
                    {
                        continue;
                    }
                    // Consumables (food, meads) stay with the player.
                    if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
                    {
                        continue;
                    }
                    if (player.IsItemEquiped(item))
                    {
                        continue;
                    }
                    // Only chests already holding an item with the same name receive it, so
                    // deposits never start new item types in a chest.
                    if (!chestInv.ContainsItemByName(item.m_shared.m_name))
                    {
                        continue;
                    }

                    // An item is removed from the player only when the chest accepted it; a
                    // refused item stays and is tried again at the next chest in the list.
                    if (chestInv.AddItem(item))
                    {
                        playerInv.RemoveItem(item);
                    }
                }

                int countAfter = chestInv.CountItems(null);
                int moved = countAfter - countBefore;
                if (moved > 0)
                {
                    totalMoved += moved;
                    // Counts only chests whose contents increased.
                    chestsUsed++;
                }
            }

            if (totalMoved > 0)
            {
                player.Message(MessageHud.MessageType.Center, $"Deposited {totalMoved} item(s) into {chestsUsed} chest(s).");
            }
            else
            {
                player.Message(MessageHud.MessageType.Center, "No matching items to deposit.");
            }
        }

        [HarmonyPatch(typeof(RandEventSystem), "StartRandomEvent")]
        private static class RandEventSystem_StartRandomEvent_Patch
        {
            /// <summary>
            /// Returning false cancels every random event start while the setting is on, and each
            /// blocked start is logged.
            /// </summary>
            static bool Prefix()
            {
                if (!DisableRandomEvents.Value)
                {
                    return true;
                }
                Instance?.Logger.LogInfo("[Ixtalix] Blocked a random event/raid from starting (DisableRandomEvents is enabled).");
                return false;
            }
        }

        [HarmonyPatch(typeof(EnvMan), "SetEnv")]
        private static class EnvMan_SetEnv_Patch
        {
            /// <summary>
            /// After each environment change, zeroes the fog density when the player stands in
            /// Ashlands or Mistlands with the matching option on, and switches the named global
            /// mist objects on or off to match the options.
            /// </summary>
            static void Postfix()
            {
                Player player = Player.m_localPlayer;
                if (player == null)
                {
                    return;
                }

                Heightmap.Biome biome = player.GetCurrentBiome();
                if (biome == Heightmap.Biome.AshLands && DisableAshlandsFog.Value)
                {
                    // Fog density is only ever set to 0 here, never restored.
                    RenderSettings.fogDensity = 0f;
                }
                else if (biome == Heightmap.Biome.Mistlands && DisableMistlandsFog.Value)
                {
                    RenderSettings.fogDensity = 0f;
                }

                // The mist objects are found by full scene paths; two variants of the Mistlands
                // path are tried, with and without the "(Clone)" suffix.
                SetActiveIfFound("_LocationList_Mistlands(Clone)/environment_effects/FollowPlayer/Mistlands_Globalmist", !DisableMistlandsFog.Value);
                SetActiveIfFound("_LocationList_Mistlands/environment_effects/FollowPlayer/Mistlands_Globalmist", !DisableMistlandsFog.Value);
                SetActiveIfFound("_LocationList_Ashlands(Clone)/environment_effects/FollowPlayer/Ashlands_Misty", !DisableAshlandsFog.Value);
                SetActiveIfFound("_LocationList_Ashlands(Clone)/environment_effects/FollowPlayer/Ashlands_FaderFX", !DisableAshlandsFog.Value);
            }

            /// <summary>
            /// Does nothing when no object with that path is found.
            /// </summary>
            private static void SetActiveIfFound(string path, bool active)
            {
                GameObject found = GameObject.Find(path);
                if (found != null)
                {
                    found.SetActive(active);
                }
            }
        }

        [HarmonyPatch(typeof(Ragdoll), "Awake")]
        private static class Ragdoll_Awake_Patch
        {
            /// <summary>
            /// Setting m_ttl to 0 before the ragdoll's Awake runs makes the corpse's lifetime zero
            /// while the setting is on.
            /// </summary>
            static void Prefix(Ragdoll __instance)
            {
                if (InstantMonsterLootDrop.Value)
                {
                    __instance.m_ttl = 0f;
                }
            }
        }

        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        [HarmonyPriority(Priority.Last)]
        private static class ObjectDB_Awake_DeluxeParticles_Patch
        {
            /// <summary>
            /// After ObjectDB wakes in the main scene, changes the root particle system of every
            /// item prefab: a 3 second lifetime, a start size between 0.5 and 0.7, at most 3
            /// particles and 1 particle per second; Priority.Last makes it run after other
            /// postfixes.
            /// </summary>
            static void Postfix()
            {
                if (!DeluxeItemParticles.Value)
                {
                    return;
                }
                if (SceneManager.GetActiveScene().name != "main")
                {
                    return;
                }

                foreach (GameObject item in ObjectDB.instance.m_items)
                {
                    // Only a particle system on the item prefab's root is changed; systems on
                    // child objects are not touched.
                    ParticleSystem particles = item.GetComponent<ParticleSystem>();
                    if (particles == null)
                    {
                        continue;
                    }
                    // The main and emission modules are structs that write through to the particle
                    // system, so setting their properties changes it directly.
                    ParticleSystem.MainModule main = particles.main;
                    main.startLifetime = new ParticleSystem.MinMaxCurve(3f);
                    main.startSize = new ParticleSystem.MinMaxCurve(0.5f, 0.7f);
                    main.maxParticles = 3;
                    ParticleSystem.EmissionModule emission = particles.emission;
                    emission.rateOverTime = new ParticleSystem.MinMaxCurve(1f);
                }
                Instance?.Logger.LogInfo("[Ixtalix] Deluxified item particles.");
            }
        }
    }
}
