/*
 * Serves as the BepInEx entry point for the Rootbound Witch mod and holds every setting the rest
 * of the assembly reads through static fields. Awake runs the setup in a fixed order: it binds all
 * configuration entries, then rewrites one outdated stored default, then starts the backpack
 * integration. It then hooks content registration to two Jotunn events, applies the assembly's
 * Harmony patches and attaches the runtime component. Each static field stays null until Awake has
 * run, so code that reads a setting or the logger must run after this plugin has awoken. OnDestroy
 * undoes the event hooks and patches and clears four visual helpers.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace BELROLIA.RootboundWitch
{
    /// <summary>
    /// BepInEx loads this class as a plugin under the GUID, name and version constants below. The
    /// two hard dependencies stop it from loading unless Jotunn and the backpacks plugin are
    /// installed. The two soft dependencies only make those plugins load first when they are
    /// present.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("com.jotunn.jotunn", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("blacks7ar.MagicPlugin", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("blacks7ar.DvergerStaves", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("org.bepinex.plugins.backpacks", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class RootboundWitchPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// BepInEx names this plugin's configuration file after the GUID, and Awake reuses it as
        /// the Harmony instance ID. Changing it would leave existing settings behind in a file that
        /// is no longer read, and would change which patches UnpatchSelf removes.
        /// </summary>
        public const string PluginGuid = "belrolia.valheim.rootboundwitch";
        public const string PluginName = "Rootbound Witch";
        /// <summary>
        /// Only reported in the startup log line in Awake; the BepInPlugin attribute also carries
        /// it.
        /// </summary>
        public const string PluginVersion = "1.3.0";

        /// <summary>
        /// Assigned from the plugin's own Logger at the start of Awake, so other classes can log
        /// without holding a plugin reference. It is null before that point.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// Set first in Awake, so it points at the live plugin component from then on.
        /// </summary>
        internal static RootboundWitchPlugin Instance;

        /// <summary>
        /// Feature switches, nearly all in the "01 - Content" section. A few switches are declared
        /// in this block but bound under "02 - Transformation" in BindConfiguration. The section a
        /// switch belongs to is decided only by its Bind call, not by where it is declared here.
        /// </summary>
        internal static ConfigEntry<bool> EnableArmour;
        internal static ConfigEntry<bool> EnablePetrifiedTools;
        internal static ConfigEntry<bool> EnableStaff;
        internal static ConfigEntry<bool> EnableFoods;
        internal static ConfigEntry<bool> EnableKvasturScroll;
        internal static ConfigEntry<bool> EnableGaldrCharter;
        internal static ConfigEntry<bool> EnableCharm;
        internal static ConfigEntry<bool> EnableRootboundWisp;
        internal static ConfigEntry<bool> EnableModerCompanion;
        internal static ConfigEntry<bool> EnableGreydwarfWarbandScroll;
        internal static ConfigEntry<bool> EnableGjallAerostat;
        internal static ConfigEntry<bool> EnableMushroomStaff;
        internal static ConfigEntry<bool> EnableDraconicCrook;
        internal static ConfigEntry<bool> EnableRootboundFang;
        internal static ConfigEntry<bool> EnableMorgenCompanion;
        internal static ConfigEntry<bool> EnableSpiritCallerQol;
        internal static ConfigEntry<bool> EnableSoulCaller;
        internal static ConfigEntry<bool> EnableNorthernVengeanceShield;
        internal static ConfigEntry<bool> EnableOvergrowthCape;
        internal static ConfigEntry<bool> EnableBogWitchBackGrowth;
        internal static ConfigEntry<bool> EnableLivingYoke;
        /// <summary>
        /// Declared among the content switches but bound under "02 - Transformation", so it appears
        /// in that section of the configuration file.
        /// </summary>
        internal static ConfigEntry<bool> EnableAnimalKillPenalty;
        /// <summary>
        /// Declared next to the transformation switches but bound under "01 - Content".
        /// </summary>
        internal static ConfigEntry<bool> EnableSharedStaminaAura;
        internal static ConfigEntry<bool> EnableRestrictions;
        internal static ConfigEntry<bool> EnableRooting;
        internal static ConfigEntry<bool> EnableTreeBlessing;
        internal static ConfigEntry<bool> EnableStoneWither;
        internal static ConfigEntry<bool> EnablePermafrostTint;
        /// <summary>
        /// Tuning values bound under "03 - Balance". No Bind call in this file attaches an
        /// acceptable-value range. Whatever number a user writes into the file therefore reaches
        /// the code that reads these entries unchanged.
        /// </summary>
        internal static ConfigEntry<float> FireDamageMultiplier;
        internal static ConfigEntry<float> PermafrostFireDamageMultiplier;
        internal static ConfigEntry<float> TreeRadius;
        internal static ConfigEntry<float> TreeHealPerSecond;
        internal static ConfigEntry<float> RootDelay;
        internal static ConfigEntry<float> RootDuration;
        internal static ConfigEntry<float> RootCooldown;
        internal static ConfigEntry<float> RootHealPerSecond;
        internal static ConfigEntry<float> StoneWitherPerSecond;
        internal static ConfigEntry<float> BiomeStaminaMultiplier;
        internal static ConfigEntry<float> CrookSecondaryRadius;
        internal static ConfigEntry<float> CrookSecondaryEnsnareSeconds;
        internal static ConfigEntry<float> CrookSecondaryPoisonMultiplier;
        /// <summary>
        /// Prices are integers, so the configuration file only accepts whole numbers for these two
        /// keys.
        /// </summary>
        internal static ConfigEntry<int> KvasturScrollPrice;
        internal static ConfigEntry<int> GaldrCharterPrice;
        internal static ConfigEntry<float> CharterAbominationSummonEitr;
        internal static ConfigEntry<float> CharterAbominationBaseHealth;
        internal static ConfigEntry<int> CharterAbominationLevel;
        internal static ConfigEntry<float> CharterAbominationRegenPerSecond;
        internal static ConfigEntry<float> CharterAbominationFollowDistance;
        internal static ConfigEntry<float> LivingYokeHeightFraction;
        internal static ConfigEntry<float> LivingYokeBackOffset;
        internal static ConfigEntry<float> LivingYokeScale;
        internal static ConfigEntry<float> CharmElementalMagic;
        internal static ConfigEntry<float> CharmBloodMagic;
        internal static ConfigEntry<float> CharmStaticEitr;
        internal static ConfigEntry<float> CharmPowerCooldownSeconds;
        internal static ConfigEntry<float> RootboundWispCarryWeight;
        internal static ConfigEntry<float> ModerCompanionSummonEitr;
        internal static ConfigEntry<float> ModerCompanionHealth;
        internal static ConfigEntry<float> ModerCompanionDamageMultiplier;
        internal static ConfigEntry<float> GreydwarfWarbandSummonEitr;
        internal static ConfigEntry<float> GjallAerostatSummonEitr;
        internal static ConfigEntry<float> GjallAerostatFlightSpeed;
        internal static ConfigEntry<float> LuminousMushroomRange;
        internal static ConfigEntry<float> LuminousMushroomIntensity;
        internal static ConfigEntry<float> FrostedShardImpactRadius;
        internal static ConfigEntry<float> FrostedLightningChainRange;
        internal static ConfigEntry<float> FrostedLightningEitr;
        internal static ConfigEntry<float> FrostedLightningProjectileVelocity;

        /// <summary>
        /// Second block of balance values, also bound under "03 - Balance". Several descriptions
        /// here mention limits such as 64 or 1-48, but the Bind calls themselves do not clamp the
        /// values.
        /// </summary>
        internal static ConfigEntry<float> CrookboundFieldRadius;
        internal static ConfigEntry<int> CrookboundFieldRootCount;
        internal static ConfigEntry<float> CrookboundFieldDuration;
        internal static ConfigEntry<float> CrookboundFieldRetaliationCooldown;
        internal static ConfigEntry<float> CrookboundProjectileLifeReturn;
        internal static ConfigEntry<float> CrookboundFieldLifeStealFraction;
        internal static ConfigEntry<float> TearboundLightningRadius;
        internal static ConfigEntry<int> TearboundLightningCount;
        internal static ConfigEntry<float> TearboundLightningDamage;
        internal static ConfigEntry<float> TearboundFireDamage;
        internal static ConfigEntry<float> TearboundSpiritDamage;
        internal static ConfigEntry<float> TearboundBluntDamage;
        internal static ConfigEntry<float> TearboundPierceDamage;
        internal static ConfigEntry<float> TearboundLightningEitr;
        internal static ConfigEntry<float> TearboundTrollSummonEitr;
        internal static ConfigEntry<float> TearboundTrollCurrentHealthFraction;
        internal static ConfigEntry<float> TearboundTrollHealth;
        internal static ConfigEntry<int> TearboundTrollLevel;
        internal static ConfigEntry<int> CharredMeteorCount;
        internal static ConfigEntry<float> CharredMeteorRadius;
        internal static ConfigEntry<float> CharredMeteorCurrentHealthFraction;
        internal static ConfigEntry<float> CharredHexenFireDamage;
        internal static ConfigEntry<float> CharredHexenEitr;
        internal static ConfigEntry<float> CharredEmptyMeteorEitr;
        internal static ConfigEntry<float> DraconicFissureEitr;
        internal static ConfigEntry<float> DraconicMeteorEitr;
        internal static ConfigEntry<float> MorgenCompanionSummonEitr;
        internal static ConfigEntry<float> BogWitchGrowthWidth;
        internal static ConfigEntry<float> BogWitchGrowthHeight;
        internal static ConfigEntry<float> BogWitchGrowthVerticalOffset;
        internal static ConfigEntry<float> BogWitchGrowthBackOffset;
        internal static ConfigEntry<float> AnimalKillSkillPenalty;
        internal static ConfigEntry<float> SharedStaminaRadius;
        internal static ConfigEntry<float> SharedStaminaMultiplier;
        internal static ConfigEntry<float> SharedStaminaWearerSpeedMultiplier;
        /// <summary>
        /// Integer rather than float, so comfort is configured in whole steps.
        /// </summary>
        internal static ConfigEntry<int>   SharedComfortBonus;
        internal static ConfigEntry<float> PermafrostSneakBonus;
        internal static ConfigEntry<float> FullSetVisualScale;
        internal static ConfigEntry<int> PetrifiedToolTier;
        /// <summary>
        /// String settings under "04 - Compatibility". Their defaults are comma-separated prefab
        /// names or name fragments.
        /// </summary>
        internal static ConfigEntry<string> StaffVisualCandidates;
        internal static ConfigEntry<string> MetalIngredientPrefabs;
        internal static ConfigEntry<string> AnimalFoodTokens;

        /// <summary>
        /// Created in Awake. OnDestroy null-checks it so a teardown before Awake reached the
        /// patching step does not throw.
        /// </summary>
        private Harmony _harmony;

        /// <summary>
        /// The order matters. Configuration must be bound before the migration reads it. Both must
        /// happen before anything reads the static entries, such as event handlers, patches or the
        /// runtime component.
        /// </summary>
        private void Awake()
        {
            // Published before binding, so the instance is reachable as soon as any later step
            // runs.
            Instance = this;
            Log = Logger;
            // Fills every static ConfigEntry field. Before this call each field is null.
            BindConfiguration();
            // Must follow BindConfiguration, because it dereferences FrostedShardImpactRadius,
            // which would still be null before binding.
            MigrateLegacyDefaults();
            // Runs after configuration is bound and migrated, and before the Jotunn events are
            // hooked.
            RootboundBackpackIntegration.InstallAndReload();

            // Subscribes a static method group. The matching -= in OnDestroy removes it, because
            // delegates built from the same static method compare equal.
            PrefabManager.OnVanillaPrefabsAvailable += RootboundContent.Register;
            // A second registration pass hooked to Jotunn's item-registration event. Splitting it
            // out means RegisterDeferredItemContent runs on that event rather than on the
            // vanilla-prefab event.
            Jotunn.Managers.ItemManager.OnItemsRegistered +=
                RootboundContent.RegisterDeferredItemContent;
            // Using the plugin GUID as the Harmony ID ties every patch this instance applies to
            // the ID that UnpatchSelf later removes.
            _harmony = new Harmony(PluginGuid);
            // PatchAll finds every Harmony patch class in this assembly and applies it now. The
            // patches are therefore active before either Jotunn event has fired.
            _harmony.PatchAll(typeof(RootboundWitchPlugin).Assembly);
            // Added to the plugin's own GameObject, so the component is destroyed together with
            // the plugin object.
            gameObject.AddComponent<RootboundRuntime>();

            // Logged once Awake has finished every step above.
            Logger.LogInfo(PluginName + " " + PluginVersion + " awake; waiting for Jotunn's vanilla-prefab gate.");
        }

        /// <summary>
        /// Unity calls this when the plugin's GameObject is destroyed. It undoes the hooks made in
        /// Awake and clears the four visual helpers before removing patches.
        /// </summary>
        private void OnDestroy()
        {
            // Unhooks the same static method group hooked in Awake, so Jotunn no longer calls into
            // a destroyed plugin.
            PrefabManager.OnVanillaPrefabsAvailable -= RootboundContent.Register;
            // Mirrors the += in Awake for the deferred item pass.
            Jotunn.Managers.ItemManager.OnItemsRegistered -=
                RootboundContent.RegisterDeferredItemContent;
            // These four helpers are static classes, so their Clear calls do not depend on the
            // plugin instance.
            PermafrostVisuals.Clear();
            BogWitchBackGrowth.Clear();
            RootboundAshlandsVisuals.Clear();
            RootboundStature.Clear();
            // UnpatchSelf removes only patches registered under this instance's ID. Patches
            // applied by other Harmony IDs stay in place.
            if (_harmony != null) _harmony.UnpatchSelf();
        }

        /// <summary>
        /// Each Config.Bind call creates an entry from section, key, default and description. When
        /// the configuration file already holds that section and key, the stored value is used
        /// instead of the default. Section and key strings together identify an entry. Renaming
        /// either one makes the stored value unreachable and falls back to the default. The numeric
        /// prefixes on section names ("01" to "04") group and order the sections in the file.
        /// </summary>
        private void BindConfiguration()
        {
            // The first three content switches default to enabled, as do all the other Enable
            // entries bound below.
            EnableArmour = Config.Bind("01 - Content", "Enable Rootbound armour", true,
                "Register the separate Rootbound Mask, Harness and Leggings.");
            EnablePetrifiedTools = Config.Bind("01 - Content", "Enable petrified harvesting tools", true,
                "Register the non-metal Petrified Root Pick and Petrified Root Axe for solo biome progression.");
            EnableStaff = Config.Bind("01 - Content", "Enable Rootbound Crook", true,
                "Register the dead Surtling-staff Rootbound Crook and its Deep North sister weapon, Frosted Root.");
            EnableFoods = Config.Bind("01 - Content", "Enable forest eitr foods", true,
                "Register Mossbread, Bilberry Mash and Rootbound Shortcake.");
            EnableKvasturScroll = Config.Bind("01 - Content", "Enable Kvastur summon scroll", true,
                "Let the Bog Witch sell a one-companion Kvastur summon/recall scroll while the complete Rootbound set is worn.");
            // The description ties this unlock to an earlier Kvastur scroll purchase. Any such
            // check is not made in this method.
            EnableGaldrCharter = Config.Bind("01 - Content", "Enable Rootbound Galdr Charter", true,
                "After the Kvastur scroll is purchased, let the Bog Witch sell a persistent unlock for hand-crafting the highest-tier Galdr-table recipes.");
            EnableCharm = Config.Bind("01 - Content", "Enable Rootbound charm", true,
                "Register the Jormundling-derived Rootbound charm with magic skills, static eitr, feather fall and a shorter Forsaken-power recovery.");
            EnableRootboundWisp = Config.Bind("01 - Content", "Enable Rootbound Wisp", true,
                "Register a Wisplight that retains its ordinary mist-clearing effect and adds carry capacity beside the Trinket-slot Rootbound charm.");
            EnableModerCompanion = Config.Bind("01 - Content", "Enable Rootbound Moder companion", true,
                "Add the Galdr-Charter-only Rootbound Moder Sigil and its owner-bound weaker Moder companion.");
            EnableGreydwarfWarbandScroll = Config.Bind("01 - Content", "Enable Greydwarf warband scroll", true,
                "Add the Galdr-Charter-only stacking scroll that calls ten level-three vanilla Greydwarfs per cast.");
            EnableGjallAerostat = Config.Bind("01 - Content", "Enable miniature Gjall aerostat", true,
                "Add the Galdr-Charter-only scroll for one half-scale rideable Gjall and its commanded native fireball.");
            EnableMushroomStaff = Config.Bind("01 - Content", "Enable Mycelial Crook", true,
                "Register the yellow-mushroom-crowned staff that plants red and luminous yellow mushrooms.");
            EnableDraconicCrook = Config.Bind("01 - Content", "Enable Draconic Crook", true,
                "Register the isolated Staff-of-Frost conversion carrying Fader's grausten fissures and green meteor shower.");
            EnableRootboundFang = Config.Bind("01 - Content", "Enable Rootbound Fang", true,
                "Register the Root Fang-derived eitr bow that creates its own dark rot arrows without consuming ammunition.");
            EnableMorgenCompanion = Config.Bind("01 - Content", "Enable Rootbound Morgen companion", true,
                "Add the Galdr-Charter-only Rootbound Morgen Scroll and its owner-bound level-three Morgen companion.");
            // A later group of content switches, including this one, describe features that work
            // on existing vanilla creatures rather than adding new items.
            EnableSpiritCallerQol = Config.Bind("01 - Content", "Enable Spirit Caller companion QOL", true,
                "Give vanilla Spirit Caller animals the Rootbound follow-distance boundary and an owner-only secondary recall.");
            EnableSoulCaller = Config.Bind("01 - Content", "Enable Soul Caller", true,
                "Register the Spirit Caller conversion that binds one armed blue Fallen Warrior from the Deep North villages.");
            EnableNorthernVengeanceShield = Config.Bind("01 - Content", "Enable Northern Vengeance protection secondary", true,
                "Copy the live Staff of Protection cast onto Northern Vengeance's secondary attack without modifying either donor attack.");
            EnableOvergrowthCape = Config.Bind("01 - Content", "Enable Rootbound Overgrowth cape", true,
                "Move the Bog Witch branch crown into an optional shoulder-slot item with frost protection and a quality-four permafrost form.");
            EnableBogWitchBackGrowth = Config.Bind("01 - Content", "Enable Bog Witch back growth", true,
                "Transplant only the Bog Witch's branch geometry onto a complete Rootbound wearer; no NPC rig or behaviour is copied.");
            EnableLivingYoke = Config.Bind("01 - Content", "Enable Living Yoke", true,
                "Make the owner-bound Charter Abomination rideable through Valheim's native saddle controller.");
            // Bound under "02 - Transformation" with the restriction and rooting switches, even
            // though it is declared among the content fields.
            EnableAnimalKillPenalty = Config.Bind("02 - Transformation", "Animal kills cost mobility skill", true,
                "While the complete Rootbound kinship set is active, personally killing a creature whose live drop table contains meat reduces Running and Jumping.");
            // Bound under "01 - Content", although it is declared next to the transformation
            // fields.
            EnableSharedStaminaAura = Config.Bind("01 - Content", "Enable shared stamina aura", true,
                "A complete Rootbound set doubles nearby allies' stamina regeneration while surrendering some of the wearer's movement speed.");
            // Master switch for the metal, animal-food and fire restrictions.
            // MetalIngredientPrefabs and AnimalFoodTokens in section 04 supply the lists these
            // restrictions are described to use.
            EnableRestrictions = Config.Bind("02 - Transformation", "Enable restrictions", true,
                "When the full Rootbound set is worn: reject metal equipment, reject animal food and amplify fire.");
            EnableRooting = Config.Bind("02 - Transformation", "Root when motionless", true,
                "Standing still on solid ground eventually roots the wearer in place and regenerates health.");
            EnableTreeBlessing = Config.Bind("02 - Transformation", "Living tree blessing", true,
                "Regenerate near living trees; quality four instead regenerates in the Deep North.");
            EnableStoneWither = Config.Bind("02 - Transformation", "Worked stone withers", true,
                "Standing on worked stone or black marble damages a full-set wearer.");
            // Last of the on/off switches; every balance value below is numeric or a string.
            EnablePermafrostTint = Config.Bind("02 - Transformation", "Quality four permafrost tint", true,
                "Apply the pale, cold quality-four phenotype to equipped Rootbound visuals on every client.");

            // There are two fire multipliers. The description assigns 1.5 to wearers below quality
            // four and PermafrostFireDamageMultiplier (2) to a complete quality-four set.
            FireDamageMultiplier = Config.Bind("03 - Balance", "Fire multiplier", 1.5f,
                "Fire damage multiplier while Rootbound below quality four.");
            PermafrostFireDamageMultiplier = Config.Bind("03 - Balance", "Permafrost fire multiplier", 2f,
                "Fire damage multiplier while the complete set is quality four.");
            // Radius and healing rate for the tree blessing switched by EnableTreeBlessing.
            TreeRadius = Config.Bind("03 - Balance", "Living tree radius", 12f,
                "Metres searched for a living TreeBase.");
            TreeHealPerSecond = Config.Bind("03 - Balance", "Tree healing per second", 1.25f,
                "Passive health restored each second by the correct environment.");
            // Three timing values describe one rooting cycle. With defaults, 4 seconds motionless
            // starts a hold, movement cannot break it for 2.75 seconds, and a new hold cannot
            // start until 10 seconds after uprooting.
            RootDelay = Config.Bind("03 - Balance", "Root delay", 4f,
                "Seconds motionless before taking root.");
            RootDuration = Config.Bind("03 - Balance", "Root duration", 2.75f,
                "Minimum seconds before movement input can uproot the wearer. Remaining still preserves the hold without flickering or rearming it.");
            RootCooldown = Config.Bind("03 - Balance", "Root cooldown", 10f,
                "Seconds after uprooting before another hold can begin.");
            // Healing rate during a rooted hold, separate from TreeHealPerSecond.
            RootHealPerSecond = Config.Bind("03 - Balance", "Root healing per second", 7f,
                "Health restored per second during a rooted hold.");
            // Damage rate for the stone-wither effect switched by EnableStoneWither.
            StoneWitherPerSecond = Config.Bind("03 - Balance", "Stone wither per second", 2f,
                "Unarmoured health removed per second while standing on worked stone.");
            BiomeStaminaMultiplier = Config.Bind("03 - Balance", "Home biome stamina multiplier", 1.2f,
                "Stamina regeneration multiplier in Black Forest and Mistlands.");
            // Radius, hold time and poison scaling for the Crook's secondary root field.
            CrookSecondaryRadius = Config.Bind("03 - Balance", "Crook secondary radius", 7f,
                "Radius in metres of the right-bumper root field.");
            CrookSecondaryEnsnareSeconds = Config.Bind("03 - Balance", "Crook secondary ensnare seconds", 3.5f,
                "How long hostile creatures caught by the root field are held motionless.");
            CrookSecondaryPoisonMultiplier = Config.Bind("03 - Balance", "Crook secondary poison multiplier", 1f,
                "Multiplier applied to the Crook's normal poison value in its area attack. No blunt damage is copied.");
            // The two Bog Witch prices bound as integers; the Charter is described as costing over
            // twice the scroll by default.
            KvasturScrollPrice = Config.Bind("03 - Balance", "Kvastur scroll price", 350,
                "Coins charged by the Bog Witch for the Rootbound Kvastur scroll.");
            GaldrCharterPrice = Config.Bind("03 - Balance", "Galdr Charter price", 750,
                "Coins charged by the Bog Witch for the Rootbound Galdr Charter after Kvastur recognition.");
            // Every summon eitr setting in this method uses a float default. The descriptions of
            // several companions state that recall is free.
            CharterAbominationSummonEitr = Config.Bind("03 - Balance", "Charter Abomination summon eitr", 85f,
                "Eitr paid when the Galdr Charter calls its strengthened Abomination. Recall is free.");
            // Per the description, the stored value is the base before the creature-level
            // multiplier from CharterAbominationLevel. The default of 1600 at level 3 gives the
            // 4800 maximum the description cites.
            CharterAbominationBaseHealth = Config.Bind("03 - Balance", "Charter Abomination base health", 1600f,
                "Base health before the companion's configured creature level multiplier. 1600 at level three yields 4800 maximum health.");
            CharterAbominationLevel = Config.Bind("03 - Balance", "Charter Abomination level", 3,
                "Creature level of the summoned Abomination. Three is the vanilla two-star combat tier.");
            // Regeneration and follow distance for the same Abomination.
            CharterAbominationRegenPerSecond = Config.Bind("03 - Balance", "Charter Abomination regeneration per second", 20f,
                "Health restored each second to the owner-authoritative summoned Abomination.");
            CharterAbominationFollowDistance = Config.Bind("03 - Balance", "Charter Abomination follow distance", 15f,
                "Minimum distance in metres the Abomination keeps while following its owner outside combat.");
            // The three Living Yoke values position and scale the saddle. Height is a fraction of
            // the rendered body from bottom to top. The back offset is a fraction of rendered
            // depth, with its negative default moving it rearward. Scale multiplies the automatic
            // fit.
            LivingYokeHeightFraction = Config.Bind("03 - Balance", "Living Yoke height fraction", 0.7f,
                "Vertical placement of the Abomination's saddle measured from the bottom to the top of its rendered body.");
            LivingYokeBackOffset = Config.Bind("03 - Balance", "Living Yoke back offset", -0.08f,
                "Forward/back placement of the Living Yoke as a fraction of the Abomination's rendered depth.");
            LivingYokeScale = Config.Bind("03 - Balance", "Living Yoke scale", 1f,
                "Final multiplier applied after the donor saddle is automatically fitted to the Abomination.");
            // Three charm bonuses share the default of 40.
            CharmElementalMagic = Config.Bind("03 - Balance", "Charm elemental magic", 40f,
                "Elemental Magic skill levels supplied while the Rootbound charm is equipped.");
            CharmBloodMagic = Config.Bind("03 - Balance", "Charm blood magic", 40f,
                "Blood Magic skill levels supplied while the Rootbound charm is equipped.");
            CharmStaticEitr = Config.Bind("03 - Balance", "Charm static eitr", 40f,
                "Maximum eitr supplied while the Rootbound charm is equipped.");
            // Expressed in seconds; the default 420 is seven minutes, as the description states.
            CharmPowerCooldownSeconds = Config.Bind("03 - Balance", "Charm Forsaken power cooldown", 420f,
                "Forsaken-power cooldown applied on activation while the charm is equipped. 420 seconds is seven minutes; power duration is unchanged.");
            RootboundWispCarryWeight = Config.Bind("03 - Balance", "Rootbound Wisp carry weight", 150f,
                "Maximum carry weight added while the Rootbound Wisp is equipped.");
            // Eitr cost, health and damage fraction for the Moder companion.
            ModerCompanionSummonEitr = Config.Bind("03 - Balance", "Rootbound Moder summon eitr", 140f,
                "Eitr paid when the Galdr Charter's special sigil calls its weaker Moder companion. Recall is free.");
            ModerCompanionHealth = Config.Bind("03 - Balance", "Rootbound Moder health", 1800f,
                "Maximum health of the non-boss Rootbound Moder companion.");
            ModerCompanionDamageMultiplier = Config.Bind("03 - Balance", "Rootbound Moder damage multiplier", 0.45f,
                "Fraction of live Moder attack damage retained by the companion.");
            // Charged per cast, and each cast is described as calling ten Greydwarfs, so the cost
            // per Greydwarf at default is 6.5 eitr.
            GreydwarfWarbandSummonEitr = Config.Bind("03 - Balance", "Greydwarf warband summon eitr", 65f,
                "Eitr paid for each stacking cast that calls ten level-three vanilla Greydwarfs.");
            GjallAerostatSummonEitr = Config.Bind("03 - Balance", "Gjall aerostat summon eitr", 150f,
                "Eitr paid to call the owner-bound miniature Gjall. Recall is free.");
            // A single value serves as both the slow and the fast flight speed, per its
            // description.
            GjallAerostatFlightSpeed = Config.Bind("03 - Balance", "Gjall aerostat flight speed", 3.5f,
                "Slow and fast flight speed of the mounted miniature Gjall in metres per second.");
            // Range and brightness of the planted yellow mushrooms' light.
            LuminousMushroomRange = Config.Bind("03 - Balance", "Luminous mushroom campfire light range", 60f,
                "Metres illuminated by the warm campfire-profile light of each planted yellow mushroom.");
            LuminousMushroomIntensity = Config.Bind("03 - Balance", "Luminous mushroom campfire intensity multiplier", 1f,
                "Multiplier applied to the live campfire point-light intensity. One preserves the authored campfire brightness.");
            // Default is 6 metres; MigrateLegacyDefaults moves a stored 3.75 up to this value.
            FrostedShardImpactRadius = Config.Bind("03 - Balance", "Frosted Root shard impact radius", 6f,
                "Hostile-character splash radius in metres around each of the six falling Moder shards. Direct hits are excluded from the splash so they cannot take the same shard twice.");
            // Kept bound so the key stays a live, documented entry in existing configuration
            // files. It is not read anywhere in this file.
            FrostedLightningChainRange = Config.Bind("03 - Balance", "Frosted Root lightning chain range", 18f,
                "Retired Eikthyr-chain setting retained so existing configuration files remain readable.");
            // Keeps its older "lightning" key so existing files keep the user's value. The
            // description assigns it to the Frost Troll timber barrage.
            FrostedLightningEitr = Config.Bind("03 - Balance", "Frosted Root lightning eitr", 65f,
                "Eitr paid once for the Frosted Root's complete eight-log Frost Troll timber barrage. The historical key is retained for config compatibility.");
            // Retained for configuration compatibility alongside FrostedLightningChainRange.
            FrostedLightningProjectileVelocity = Config.Bind("03 - Balance", "Frosted Root lightning projectile velocity", 52f,
                "Retired Eikthyr-projectile setting retained so existing configuration files remain readable.");
            // Radius, root count, lifetime and cooldown of the overencumbered retaliation field.
            // The count is bound as an integer with no range attached here, so values above the
            // described limit of 64 are still accepted at this point.
            CrookboundFieldRadius = Config.Bind("03 - Balance", "Rootbound retaliation field radius", 25f,
                "Radius in metres of the overencumbered armour retaliation's Elder-root field.");
            CrookboundFieldRootCount = Config.Bind("03 - Balance", "Rootbound retaliation root count", 24,
                "Number of allied brown Elder roots raised by one overencumbered retaliation. Limited to 64.");
            CrookboundFieldDuration = Config.Bind("03 - Balance", "Crookbound field duration", 30f,
                "Seconds the armour's allied retaliatory Elder roots remain before returning beneath the ground.");
            CrookboundFieldRetaliationCooldown = Config.Bind("03 - Balance", "Overencumbered root retaliation cooldown", 30f,
                "Minimum seconds between brown-root field deployments when an enemy hits an overencumbered complete-set wearer.");
            // Two lifesteal settings. One returns a flat 4 health per connecting Crook vine. The
            // other returns a fraction of each retaliation root's outgoing damage: at 0.2, a root
            // dealing 50 damage is described as returning 10 health.
            CrookboundProjectileLifeReturn = Config.Bind("03 - Balance", "Crookbound projectile life return", 4f,
                "Health returned by each Rootbound Crook secondary Elder vine that connects.");
            CrookboundFieldLifeStealFraction = Config.Bind("03 - Balance", "Crookbound field lifesteal fraction", 0.2f,
                "Fraction of each allied retaliation root's outgoing damage returned to the Rootbound wearer.");
            // Tearbound entries are described as historical but are kept for existing
            // configuration files.
            TearboundLightningRadius = Config.Bind("03 - Balance", "Tearbound lightning radius", 25f,
                "Radius in metres of the historical Tearbound red-lightning storm's golden-angle spiral. At least 3. Retained so existing configuration files remain readable.");
            // The description gives strikes 0.12 seconds apart. At the default count of 24, the
            // last strike comes 23 × 0.12 = 2.76 seconds after the first.
            TearboundLightningCount = Config.Bind("03 - Balance", "Tearbound lightning strikes", 24,
                "Red Obliterator strikes in one historical Tearbound lightning storm, 0.12 seconds apart. Limited to 1-48.");
            // Per-strike damage by type at quality one. Each description adds 10 per quality
            // level, so lightning at the default 110 would be 140 at quality four.
            TearboundLightningDamage = Config.Bind("03 - Balance", "Tearbound lightning damage", 110f,
                "Lightning damage of each Tearbound red-lightning strike at quality one; each quality adds 10.");
            TearboundFireDamage = Config.Bind("03 - Balance", "Tearbound fire damage", 110f,
                "Fire damage of each Tearbound red-lightning strike at quality one; each quality adds 10.");
            TearboundSpiritDamage = Config.Bind("03 - Balance", "Tearbound spirit damage", 15f,
                "Spirit damage of each Tearbound red-lightning strike at quality one; each quality adds 10.");
            TearboundBluntDamage = Config.Bind("03 - Balance", "Tearbound blunt damage", 20f,
                "Blunt damage of each Tearbound red-lightning strike at quality one; each quality adds 10.");
            TearboundPierceDamage = Config.Bind("03 - Balance", "Tearbound pierce damage", 20f,
                "Pierce damage of each Tearbound red-lightning strike at quality one; each quality adds 10.");
            // Described as the fireblast cost, with the troll meteor costing twice as much: 130
            // eitr at the default of 65.
            TearboundLightningEitr = Config.Bind("03 - Balance", "Tearbound lightning eitr", 65f,
                "Eitr paid for the historical Tearbound fireblast; its troll meteor costs twice this. Retained so existing configuration files remain readable.");
            // Level and minimum base health of the historical friendly troll. They are paired the
            // same way as the Charter Abomination's health and level entries.
            TearboundTrollHealth = Config.Bind("03 - Balance", "Tearbound troll health", 1600f,
                "Minimum base health of the historical friendly Tearbound troll before its creature level multiplier.");
            TearboundTrollLevel = Config.Bind("03 - Balance", "Tearbound troll level", 3,
                "Creature level of the historical friendly Tearbound troll. Three is the vanilla two-star combat tier.");
            // Per the description, meteors fall 0.5 seconds apart. The default of 10 spans 9 × 0.5
            // = 4.5 seconds from first to last.
            CharredMeteorCount = Config.Bind("03 - Balance", "Charred meteor count", 10,
                "Yagluth meteors in one historical Charred meteor storm, 0.5 seconds apart at 30 m/s, each dealing twice the staff's damage. Limited to 1-24.");
            CharredMeteorRadius = Config.Bind("03 - Balance", "Charred meteor radius", 15f,
                "Radius in metres across which the historical Charred meteor storm spreads around the aimed point.");
            // The description lists this fire value beside fixed lightning, spirit and chop
            // values. Only the fire part is configurable here.
            CharredHexenFireDamage = Config.Bind("03 - Balance", "Charred Root Hexen fire damage", 110f,
                "Fire damage of the Charred Root's Hexen magic ball at quality one, beside its 110 lightning, 15 spirit and 20 chop; each quality adds 10.");
            CharredHexenEitr = Config.Bind("03 - Balance", "Charred Root Hexen eitr", 35f,
                "Eitr paid for each Charred Root Hexen magic ball.");
            // The description lists the meteor's native impact damage for reference; the only
            // value configured here is its eitr cost.
            CharredEmptyMeteorEitr = Config.Bind("03 - Balance", "Charred Root empty meteor eitr", 65f,
                "Eitr paid for the Charred Root's summon-free Trollstav delivery meteor, whose native impact deals 50 raw + 100 chop + 100 pickaxe + 300 fire.");
            // Eitr costs of the Draconic Crook's two attacks.
            DraconicFissureEitr = Config.Bind("03 - Balance", "Draconic Crook fissure eitr", 95f,
                "Eitr paid for one exact Fader grausten-fissure sequence.");
            DraconicMeteorEitr = Config.Bind("03 - Balance", "Draconic Crook meteor eitr", 140f,
                "Eitr paid for one exact ten-projectile Fader meteor shower.");
            // Eitr cost of summoning the Morgen companion.
            MorgenCompanionSummonEitr = Config.Bind("03 - Balance", "Rootbound Morgen summon eitr", 160f,
                "Eitr paid to call the one owner-bound level-three Rootbound Morgen.");
            // Four values size and place the Bog Witch branch crown in player-local metres. Per
            // its description, a negative back offset such as the default -0.24 puts the crown
            // behind the wearer.
            BogWitchGrowthWidth = Config.Bind("03 - Balance", "Bog Witch growth width", 2.65f,
                "Target width in metres of the extracted Bog Witch branch crown.");
            BogWitchGrowthHeight = Config.Bind("03 - Balance", "Bog Witch growth height", 2.35f,
                "Target height in metres of the extracted Bog Witch branch crown.");
            BogWitchGrowthVerticalOffset = Config.Bind("03 - Balance", "Bog Witch growth vertical offset", 1.35f,
                "Height in player-local metres of the extracted branch crown's centre.");
            BogWitchGrowthBackOffset = Config.Bind("03 - Balance", "Bog Witch growth back offset", -0.24f,
                "Forward/back player-local offset of the branch crown's centre; negative values move it behind the wearer.");
            // The default of 5 is removed from both Running and Jumping per qualifying kill, as
            // the description states.
            AnimalKillSkillPenalty = Config.Bind("03 - Balance", "Animal kill skill penalty", 5f,
                "Running and Jumping levels removed when the full-set wearer personally kills a meat-bearing creature.");
            // The aura's radius, the regeneration multiplier recipients get and the speed cost to
            // the wearer. With defaults, a 0.85 multiplier means the wearer moves 15% slower
            // whenever at least one other player is within 50 metres.
            SharedStaminaRadius = Config.Bind("03 - Balance", "Shared stamina radius", 50f,
                "Radius in metres in which other players receive the Rootbound wearer's stamina gift.");
            SharedStaminaMultiplier = Config.Bind("03 - Balance", "Shared stamina multiplier", 2f,
                "Stamina regeneration multiplier granted to other players inside the aura. The wearer is excluded.");
            SharedStaminaWearerSpeedMultiplier = Config.Bind("03 - Balance", "Aura wearer speed multiplier", 0.85f,
                "Movement-speed multiplier applied to the Rootbound wearer while one or more other players receive the aura. This never stacks per recipient.");
            // Its description uses the same radius as SharedStaminaRadius and requires quality two
            // or higher.
            SharedComfortBonus = Config.Bind("03 - Balance", "Shared comfort bonus", 20,
                "Comfort added once within the shared-stamina radius of any complete quality-two-or-higher Rootbound set. Multiple wearers do not stack it.");
            // Sneak levels granted by a complete quality-four armour set.
            PermafrostSneakBonus = Config.Bind("03 - Balance", "Permafrost Sneak bonus", 50f,
                "Sneak skill levels supplied while the complete Rootbound armour set is quality four.");
            // The description calls this visual only. At 0.72, the wearer is drawn at 72% of
            // normal size.
            FullSetVisualScale = Config.Bind("03 - Balance", "Rootbound full-set visual scale", 0.72f,
                "Visual-only stature applied while the complete Rootbound armour set is equipped. Collision, camera, reach, statistics and mount mechanics remain at vanilla scale.");
            // The description gives both petrified tools a clearance of 100 so they can harvest
            // later-biome and modded materials.
            PetrifiedToolTier = Config.Bind("03 - Balance", "Petrified tool harvesting tier", 100,
                "Harvesting clearance of both petrified tools. The deliberately high default remains compatible with later-biome and modded wood or stone while damage still scales normally by quality.");
            // Order inside the default string encodes preference. The description says the first
            // available prefab wins, so the Surtling Staff is tried before the vanilla fallback.
            StaffVisualCandidates = Config.Bind("04 - Compatibility", "Staff visual prefabs",
                "BMP_SurtlingStaff,StaffFireball",
                "First available prefab supplies the Crook's body. MagicPlugin's Surtling Staff is preferred; vanilla Staff of Embers is the fallback.");
            // Item names whose presence in a recipe marks the crafted item as metal equipment for
            // the restrictions.
            MetalIngredientPrefabs = Config.Bind("04 - Compatibility", "Metal ingredient prefabs",
                "Copper,Tin,Bronze,Iron,Silver,BlackMetal,FlametalNew",
                "Items whose crafting recipes consume any of these are considered metal equipment.");
            // Name fragments compared without regard to case, per the description. A fragment such
            // as "meat" would therefore also match any prefab name that merely contains it.
            AnimalFoodTokens = Config.Bind("04 - Compatibility", "Animal food name fragments",
                "meat,sausage,fish,serpent,wolfjerky,deerstew,loxpie,bloodpudding,misthare,chicken,harepie,seekeraspic",
                "Case-insensitive prefab-name fragments treated as animal food.");
        }

        /// <summary>
        /// Rewrites a stored value that still equals the old default, so users who never changed it
        /// get the new default. The changed flag collects results across checks so the file is
        /// written at most once. Any user who deliberately chose 3.75 is also moved to 6, because
        /// the stored number alone cannot tell the two cases apart.
        /// </summary>
        private void MigrateLegacyDefaults()
        {
            bool changed = false;
            // Compares within 0.001 rather than with ==, because the value is a float read back
            // from text. A stored 3.75 gives a difference of 0 and is migrated, as is 3.7505. A
            // stored 4 gives 0.25 and is kept.
            if (Mathf.Abs(FrostedShardImpactRadius.Value - 3.75f) <= 0.001f)
            {
                // Setting Value updates the live entry, so code reading it after Awake sees 6
                // immediately.
                FrostedShardImpactRadius.Value = 6f;
                changed = true;
            }

            // Saves only when a migration ran, so an untouched configuration file is not
            // rewritten.
            if (changed)
            {
                // Writes every bound entry, including the migrated value, back to the plugin's
                // configuration file.
                Config.Save();
            }
        }
    }
}
