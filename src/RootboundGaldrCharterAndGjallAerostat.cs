/*
 * Registers two scroll items and the companion they summon: a Galdr Charter that lets its holder
 * craft mage-table recipes by hand, and a Gjall Aerostat scroll that summons a half-scale tamed
 * Gjall. Hand recipes reach the player through a Harmony postfix on Player.GetAvailableRecipes,
 * which calls AddAvailableHandRecipes. The Gjall scroll's own recipe goes into the charter-only
 * list rather than onto a crafting station. A summon first queues a pending spawn keyed by player
 * ID and position, then instantiates the clone; the clone's ownership component claims the nearest
 * pending request or takes an explicit Assign, and stores the owner in its ZDO.
 */
using System;
using System.Linq;
using Jotunn.Entities;
using UnityEngine;

namespace BELROLIA.RootboundWitch
{
    /// <summary>
    /// Static state holds the charter prefab, a lazily built trade entry, and hand-recipe clones
    /// keyed by the source recipe's instance ID, so each mage-table recipe is cloned at most once
    /// while its clone survives.
    /// </summary>
    internal static class RootboundGaldrCharter
    {
        /// <summary>
        /// Unique player keys. Once set, the recognition checks succeed even after the scroll
        /// leaves the inventory.
        /// </summary>
        internal const string KvasturPurchaseKey = "BELROLIA_RootboundKvasturPurchased";
        internal const string CharterPurchaseKey = "BELROLIA_RootboundGaldrCharterPurchased";
        private const string HandRecipePrefix = "Recipe_RootboundHandGaldr_";

        /// <summary>
        /// A missing or destroyed entry is rebuilt in AddAvailableHandRecipes, because a destroyed
        /// Unity object compares equal to null.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<int, Recipe> HandRecipes = new System.Collections.Generic.Dictionary<int, Recipe>();
        private static readonly System.Collections.Generic.List<Recipe> CharterOnlyRecipes = new System.Collections.Generic.List<Recipe>();
        private static ItemDrop _charter;
        private static Trader.TradeItem _tradeItem;
        private static bool _loggedRecipeSet;

        /// <summary>
        /// Uses StaffSkeleton as the attack donor when it exists and StaffFireball otherwise, and
        /// throws if the donor or StaffGreenRoots cannot be found. The primary attack is a cloned
        /// summon attack reconfigured with the green-roots data and the configured eitr cost. The
        /// secondary attack is the shared axe strike.
        /// </summary>
        internal static void Register()
        {
            var sourceName = RootboundContent.FindPrefab("StaffSkeleton") ? "StaffSkeleton" : "StaffFireball";
            var sourcePrefab = RootboundContent.FindPrefab(sourceName);
            var greenRootsPrefab = RootboundContent.FindPrefab("StaffGreenRoots");
            if (!sourcePrefab || !greenRootsPrefab) throw new InvalidOperationException("A summon-scroll attack source or StaffGreenRoots is missing for the Rootbound Galdr Charter.");
            var custom = new CustomItem("RootboundGaldrCharter", sourceName);
            var item = custom.ItemDrop.m_itemData.m_shared;
            var sourceShared = sourcePrefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            var greenRootsShared = greenRootsPrefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            var attack = sourceShared.m_attack.Clone();
            var axeAttack = RootboundSummonRecall.BuildAxeStrikeAttack();
            RootboundCharterAbomination.ConfigureSummonAttack(attack, greenRootsShared, RootboundWitchPlugin.CharterAbominationSummonEitr.Value);
            item.m_name = "$item_rootbound_galdr_charter";
            item.m_description = "$item_rootbound_galdr_charter_desc";
            item.m_maxQuality = 1;
            item.m_maxStackSize = 1;
            item.m_weight = .2f;
            // The value is clamped at zero, so a configured price of -50 gives 0.
            item.m_value = Math.Max(0, RootboundWitchPlugin.GaldrCharterPrice.Value);
            item.m_attack = attack;
            item.m_secondaryAttack = axeAttack;
            // Both damage structs and the attack force are cleared, so the scroll deals no weapon
            // damage of its own.
            item.m_damages = default;
            item.m_damagesPerLevel = default;
            item.m_attackForce = 0f;
            ScrollVisual.Apply(custom.ItemPrefab, custom.ItemDrop);
            Jotunn.Managers.ItemManager.Instance.AddItem(custom);
            // Stored for GetTradeItem. Until Register runs, GetTradeItem returns null.
            _charter = custom.ItemDrop;

            RootboundCharterAbomination.Register();
        }

        /// <summary>
        /// Builds the trade entry once, then rewrites price, name, tooltip, icon and buy key on
        /// every call, so config price changes apply without rebuilding the entry.
        /// </summary>
        internal static Trader.TradeItem GetTradeItem()
        {
            if (_tradeItem is null && _charter != null)
            {
                // The buy key is the charter key that HasHandGaldr checks.
                _tradeItem = new Trader.TradeItem
                {
                    m_prefab = _charter,
                    m_stack = 1,
                    m_price = Math.Max(0, RootboundWitchPlugin.GaldrCharterPrice.Value),
                    m_requiredGlobalKey = string.Empty,
                    m_buyKey = CharterPurchaseKey,
                    m_incrementKey = string.Empty,
                    m_incrementAmount = 0,
                    m_name = _charter.m_itemData.m_shared.m_name,
                    m_tooltip = _charter.m_itemData.m_shared.m_description,
                    m_icon = _charter.m_itemData.GetIcon(),
                    m_buyPlayerEffects = EmptyTradeEffects()
                };
            }

            if (_tradeItem != null)
            {
                _tradeItem.m_prefab = _charter;
                _tradeItem.m_price = Math.Max(0, RootboundWitchPlugin.GaldrCharterPrice.Value);
                _tradeItem.m_buyKey = CharterPurchaseKey;
                _tradeItem.m_name = _charter.m_itemData.m_shared.m_name;
                _tradeItem.m_tooltip = _charter.m_itemData.m_shared.m_description;
                _tradeItem.m_icon = _charter.m_itemData.GetIcon();
            }

            return _tradeItem;
        }

        /// <summary>
        /// Gives the trader an empty effect array instead of a null list.
        /// </summary>
        private static EffectList EmptyTradeEffects()
        {
            return new EffectList { m_effectPrefabs = Array.Empty<EffectList.EffectData>() };
        }

        /// <summary>
        /// Returns true if the key is already set. Otherwise, when the scroll is in the inventory,
        /// it records the key as a side effect, so the recognition stays after the scroll is
        /// dropped or sold.
        /// </summary>
        internal static bool HasKvasturRecognition(Player player)
        {
            if (player == null) return false;
            if (player.HaveUniqueKey(KvasturPurchaseKey)) return true;
            if (!HasItem(player, "RootboundKvasturScroll")) return false;
            player.AddUniqueKey(KvasturPurchaseKey);
            return true;
        }

        /// <summary>
        /// Follows the same pattern as HasKvasturRecognition, for the charter key and item.
        /// </summary>
        internal static bool HasHandGaldr(Player player)
        {
            if (player == null) return false;
            if (player.HaveUniqueKey(CharterPurchaseKey)) return true;
            if (!HasItem(player, "RootboundGaldrCharter")) return false;
            player.AddUniqueKey(CharterPurchaseKey);
            return true;
        }

        /// <summary>
        /// Throws on a null recipe or a recipe with no item. The recipe is stripped of its stations
        /// and set to level 1. The reference check keeps repeated registration from adding
        /// duplicates.
        /// </summary>
        internal static void RegisterCharterOnlyRecipe(Recipe recipe)
        {
            if (recipe == null || recipe.m_item == null) throw new ArgumentNullException(nameof(recipe));
            recipe.m_craftingStation = null;
            recipe.m_repairStation = null;
            recipe.m_minStationLevel = 1;
            if (!CharterOnlyRecipes.Contains(recipe)) CharterOnlyRecipes.Add(recipe);
        }

        /// <summary>
        /// Runs only while the config is enabled, no crafting station is in use and the player
        /// holds the charter. It first adds the charter-only recipes. It then takes the enabled
        /// mage-table recipes from ObjectDB, keeps only those at the highest station level, and
        /// adds station-free clones of them.
        /// </summary>
        internal static void AddAvailableHandRecipes(Player player, System.Collections.Generic.List<Recipe> available)
        {
            if (!RootboundWitchPlugin.EnableGaldrCharter.Value || player == null || available == null) return;
            if (player.GetCurrentCraftingStation() != null || !HasHandGaldr(player) || ObjectDB.instance == null) return;
            foreach (var recipe in CharterOnlyRecipes)
            {
                if (recipe != null && recipe.m_enabled && recipe.m_item != null && !available.Contains(recipe)) available.Add(recipe);
            }

            var galdrRecipes = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(ObjectDB.instance.m_recipes, IsGaldrRecipe));
            if (galdrRecipes.Count == 0) return;

            // A level below 1 counts as 1. With recipe levels 0, 2 and 3, fullLevel is 3 and only
            // the level-3 recipes are cloned.
            var fullLevel = System.Linq.Enumerable.Max(galdrRecipes, recipe => Math.Max(1, recipe.m_minStationLevel));
            var fullRecipes = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(galdrRecipes, recipe => Math.Max(1, recipe.m_minStationLevel) == fullLevel));
            foreach (var source in fullRecipes)
            {
                var instanceId = source.GetInstanceID();
                if (!HandRecipes.TryGetValue(instanceId, out var hand) || hand == null)
                {
                    // Cloning leaves the ObjectDB recipe untouched while the hand copy drops its
                    // station requirement.
                    hand = UnityEngine.Object.Instantiate(source);
                    // The instance ID in the name keeps clones of same-named sources apart.
                    hand.name = HandRecipePrefix + source.name + "_" + instanceId;
                    hand.m_craftingStation = null;
                    hand.m_repairStation = null;
                    hand.m_minStationLevel = 1;
                    // The requirement array is shared by reference with the source, so the hand
                    // recipe costs exactly what the table recipe costs.
                    hand.m_resources = source.m_resources;
                    HandRecipes[instanceId] = hand;
                }

                if (hand.m_enabled && hand.m_item != null && !available.Contains(hand)) available.Add(hand);
            }

            // The log line is written once per session, not on every recipe refresh.
            if (!_loggedRecipeSet)
            {
            _loggedRecipeSet = true;
            RootboundWitchPlugin.Log.LogInfo($"Rootbound Galdr Charter exposed {fullRecipes.Count} hand recipe(s) from live Galdr-table level {fullLevel}.");
            }
        }

        /// <summary>
        /// Matches on the lowercased station object name plus display name, so a station called
        /// "MageTable" with name "$piece_magetable" matches. Disabled, itemless or station-free
        /// recipes never match.
        /// </summary>
        private static bool IsGaldrRecipe(Recipe recipe)
        {
            if (recipe == null || !recipe.m_enabled || recipe.m_item == null || recipe.m_craftingStation == null) return false;
            var station = (recipe.m_craftingStation.gameObject.name + " " + recipe.m_craftingStation.m_name).ToLowerInvariant();
            return station.Contains("magetable") || station.Contains("galdr") || station.Contains("$piece_magetable");
        }

        /// <summary>
        /// Compares each inventory item by prefab name through RootboundState.HasPrefab. A null
        /// inventory gives false.
        /// </summary>
        private static bool HasItem(Player player, string prefabName)
        {
            var inventory = player.GetInventory();
            return inventory != null && System.Linq.Enumerable.Any(inventory.GetAllItems(), item => RootboundState.HasPrefab(item, prefabName));
        }
    }

    /// <summary>
    /// The postfix runs after the game builds its recipe list and adds the hand recipes to that
    /// same list instance.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(Player), nameof(Player.GetAvailableRecipes))]
    internal static class RootboundHandGaldrRecipesPatch
    {
        private static void Postfix(Player __instance, ref System.Collections.Generic.List<Recipe> available)
        {
            RootboundGaldrCharter.AddAvailableHandRecipes(__instance, available);
        }
    }

    /// <summary>
    /// The FieldRefs read Attack's private m_character and m_weapon fields. _companion and
    /// _registered record a successful clone. _gjallReference keeps the soft-loaded Gjall asset
    /// held.
    /// </summary>
    internal static class RootboundGjallAerostat
    {
        private const string CompanionPrefab = "RootboundGjallAerostatCompanion";
        private static readonly HarmonyLib.AccessTools.FieldRef<Attack, Humanoid> AttackCharacter = HarmonyLib.AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");
        private static readonly HarmonyLib.AccessTools.FieldRef<Attack, ItemDrop.ItemData> AttackWeapon = HarmonyLib.AccessTools.FieldRefAccess<Attack, ItemDrop.ItemData>("m_weapon");
        private static GameObject _companion;
        private static SoftReferenceableAssets.SoftReference<GameObject> _gjallReference;
        private static bool _registered;

        /// <summary>
        /// The scroll is always registered. If the companion clone fails here, Use retries it on
        /// the first summon.
        /// </summary>
        internal static void Register()
        {
            RegisterScroll();
            if (!TryRegisterCompanion()) RootboundWitchPlugin.Log.LogWarning("Gjall Aerostat Scroll registered; the live Gjall source will be loaded again when first used.");
        }

        internal static bool IsOurAttack(Attack attack)
        {
            return attack != null && RootboundState.HasPrefab(AttackWeapon(attack), "RootboundGjallAerostatScroll");
        }

        /// <summary>
        /// Acts only when the local player has attack authority. HasHandGaldr is called for its
        /// key-recording side effect. The secondary attack recalls; the primary attack summons. The
        /// summon is refused if the companion cannot be built or the player already has a living or
        /// pending Gjall.
        /// </summary>
        internal static void Use(Attack attack)
        {
            var player = AttackCharacter(attack) as Player;
            if (!RootboundSummonRecall.HasLocalAttackAuthority(player)) return;
            RootboundGaldrCharter.HasHandGaldr(player);
            if (RootboundSummonRecall.IsSecondary(player))
            {
                if (RootboundGjallOwnership.Recall(player.GetPlayerID())) RootboundState.Show("$msg_rootbound_gjall_recalled");
                return;
            }
            if (!_companion && !TryRegisterCompanion())
            {
                RootboundWitchPlugin.Log.LogError("Gjall Aerostat summon requested, but the live Gjall prefab could not be loaded.");
                return;
            }
            if (RootboundGjallOwnership.HasLiving(player.GetPlayerID()))
            {
                // When a summon is refused, the attack's eitr cost (clamped at zero) is added back
                // to the player.
                player.AddEitr(Mathf.Max(0f, attack.GetAttackEitr(player, AttackWeapon(attack))));
                RootboundState.Show("$msg_rootbound_gjall_already_present");
                return;
            }

            // Spawns 10 m ahead of and 6 m above the player. A player at (0,0,0) facing +Z gives
            // (0,6,10).
            var position = player.transform.position + player.transform.forward * 10f + Vector3.up * 6f;
            // The spawn is queued before Instantiate because Instantiate runs Awake, whose
            // TryClaim looks for this pending request. Assign then sets the owner directly as
            // well.
            RootboundGjallOwnership.QueueSpawn(player, position);
            var gjall = UnityEngine.Object.Instantiate(_companion, position, player.transform.rotation);
            gjall.SetActive(true);
            var ownership = gjall.GetComponent<RootboundGjallOwnership>();
            if (ownership != null) ownership.Assign(player);
            RootboundState.Show("$msg_rootbound_gjall_summoned");
        }

        /// <summary>
        /// Builds the scroll like the charter, with its own eitr config clamped at zero. Its recipe
        /// (10 TrophyGjall, 40 Eitr, 1 RootboundWisp) is handed to the charter-only list.
        /// </summary>
        private static void RegisterScroll()
        {
            var sourceName = RootboundContent.FindPrefab("StaffSkeleton") ? "StaffSkeleton" : "StaffFireball";
            var sourcePrefab = RootboundContent.FindPrefab(sourceName);
            var greenRootsPrefab = RootboundContent.FindPrefab("StaffGreenRoots");
            if (!sourcePrefab || !greenRootsPrefab) throw new InvalidOperationException("Gjall Aerostat Scroll requires a summon-item source and StaffGreenRoots.");
            var custom = new CustomItem("RootboundGjallAerostatScroll", sourceName);
            var shared = custom.ItemDrop.m_itemData.m_shared;
            var attack = sourcePrefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_attack.Clone();
            RootboundCharterAbomination.ConfigureSummonAttack(attack, greenRootsPrefab.GetComponent<ItemDrop>().m_itemData.m_shared, Mathf.Max(0f, RootboundWitchPlugin.GjallAerostatSummonEitr.Value));
            shared.m_name = "$item_rootbound_gjall_aerostat_scroll"; shared.m_description = "$item_rootbound_gjall_aerostat_scroll_desc"; shared.m_maxQuality = 1; shared.m_maxStackSize = 1; shared.m_weight = 1f; shared.m_attack = attack; shared.m_secondaryAttack = RootboundSummonRecall.BuildAxeStrikeAttack(); shared.m_damages = default; shared.m_damagesPerLevel = default; shared.m_attackForce = 0f;
            ScrollVisual.Apply(custom.ItemPrefab, custom.ItemDrop);
            Jotunn.Managers.ItemManager.Instance.AddItem(custom);
            var recipe = ScriptableObject.CreateInstance<Recipe>(); recipe.name = "Recipe_RootboundGjallAerostatScroll"; recipe.m_item = custom.ItemDrop; recipe.m_amount = 1; recipe.m_enabled = true; recipe.m_resources = new[] { Requirement("TrophyGjall", 10), Requirement("Eitr", 40), Requirement("RootboundWisp", 1) }; RootboundGaldrCharter.RegisterCharterOnlyRecipe(recipe);
        }

        /// <summary>
        /// Throws when the prefab or its ItemDrop is missing, so a bad ingredient stops
        /// registration. Materials are refunded on deconstruction.
        /// </summary>
        private static Piece.Requirement Requirement(string prefabName, int amount)
        {
            var prefab = RootboundContent.FindPrefab(prefabName);
            var drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) throw new InvalidOperationException("Gjall Aerostat recipe ingredient is missing: " + prefabName);
            return new Piece.Requirement { m_resItem = drop, m_amount = amount, m_recover = true };
        }

        /// <summary>
        /// Returns early once a clone exists. The step string names the stage reported if an
        /// exception occurs. A Gjall without Character, MonsterAI or ZNetView gives false without
        /// throwing.
        /// </summary>
        private static bool TryRegisterCompanion()
        {
            if (_companion && _registered) return true;
            string step = "resolve Gjall";
            try
            {
                // If the prefab lookup finds nothing, it falls back to loading Gjall through soft
                // asset references.
                var gjall = RootboundContent.FindPrefab("Gjall") ?? LoadGjall();
                if (!gjall || gjall.GetComponent<Character>() == null || gjall.GetComponent<MonsterAI>() == null || gjall.GetComponent<ZNetView>() == null) return false;
                step = "clone Gjall prefab";
                var companion = Jotunn.Managers.PrefabManager.Instance.CreateClonedPrefab(CompanionPrefab, gjall);
                var character = companion.GetComponent<Character>();
                var ai = companion.GetComponent<MonsterAI>();
                if (!companion || character == null || ai == null) return false;
                step = "configure half-scale living aerostat";
                // Uses half of the source Gjall's scale.
                companion.transform.localScale = gjall.transform.localScale * 0.5f;
                character.m_name = "$enemy_rootbound_gjall_aerostat";
                // Uses the player-spawned faction and clears the boss settings and the global key,
                // so killing the clone sets no world progress.
                character.m_faction = Character.Faction.PlayerSpawned;
                character.m_boss = false;
                character.m_dontHideBossHud = false;
                character.m_bossEvent = string.Empty;
                character.m_defeatSetGlobalKey = string.Empty;
                // The same configured speed is used for all four movement speeds, clamped to at
                // least 1, so a setting of 0.5 gives 1.
                var flightSpeed = Mathf.Max(1f, RootboundWitchPlugin.GjallAerostatFlightSpeed.Value);
                character.m_flySlowSpeed = flightSpeed;
                character.m_flyFastSpeed = flightSpeed;
                character.m_speed = flightSpeed;
                character.m_runSpeed = flightSpeed;
                // The clone never flees, and its chase distance is at least 80 m.
                ai.m_fleeIfLowHealth = 0f;
                ai.m_fleeIfHurtWhenTargetCantBeReached = false;
                ai.m_maxChaseDistance = Mathf.Max(ai.m_maxChaseDistance, 80f);
                var drop = companion.GetComponent<CharacterDrop>();
                // The loot list is emptied, so a slain companion drops nothing.
                if (drop != null && drop.m_drops != null) drop.m_drops.Clear();
                // The clone starts tamed, cannot be commanded, and is unsummoned 10 seconds after
                // its owner logs out.
                var tameable = companion.GetComponent<Tameable>() ?? companion.AddComponent<Tameable>();
                tameable.m_startsTamed = true;
                tameable.m_commandable = false;
                tameable.m_unsummonOnOwnerLogoutSeconds = 10f;
                tameable.m_dropSaddleOnDeath = false;
                // The saddle is optional; a missing donor only logs a warning.
                if (!RootboundGjallYoke.ConfigurePrefab(companion)) RootboundWitchPlugin.Log.LogWarning("Miniature Gjall was registered without a saddle because no live mount donor was available.");
                companion.AddComponent<RootboundGjallOwnership>();
                step = "register network prefab";
                // Adding it as a network prefab lets the game create and sync instances by name.
                Jotunn.Managers.PrefabManager.Instance.AddPrefab(new Jotunn.Entities.CustomPrefab(companion, true));
                _companion = companion; _registered = true;
                RootboundWitchPlugin.Log.LogInfo($"Rootbound Gjall Aerostat cloned at half scale with {flightSpeed:0.##} m/s flight and a commanded native fireball.");
                return true;
            }
            catch (Exception exception)
            {
                // Clearing both fields makes the next Use retry the whole clone.
                _companion = null; _registered = false;
                RootboundWitchPlugin.Log.LogWarning("Rootbound Gjall registration deferred during '" + step + "':" + "\n" + exception);
                return false;
            }
        }

        /// <summary>
        /// Tries three asset paths in order and loads synchronously, waiting for completion. A
        /// loaded asset is held by its reference so it stays resident. A failing path is logged and
        /// the next is tried; returns null if none yields an asset.
        /// </summary>
        private static GameObject LoadGjall()
        {
            foreach (var path in new[] { "Gjall", "Assets/Characters/Gjall/Gjall.prefab", "Assets/Prefabs/Character/Enemies/Gjall.prefab" })
            {
                try
                {
                    _gjallReference = Jotunn.Managers.AssetManager.Instance.GetSoftReference<GameObject>(path);
                    if (!_gjallReference.IsValid) continue;
                    _gjallReference.Load();
                    _gjallReference.WaitForLoadToComplete();
                    var asset = _gjallReference.Asset;
                    if (asset) { _gjallReference.HoldReference(); return asset; }
                }
                catch (Exception exception)
                {
                    RootboundWitchPlugin.Log.LogWarning("Soft-reference load for Gjall candidate '" + path + "' failed: " + exception.Message);
                }
            }
            return null;
        }
    }

    /// <summary>
    /// Attached to each companion. Active tracks live instances. Pending holds spawn requests that
    /// expire after 20 seconds. The owner ID is stored in the ZDO under OwnerKey, and 0 means
    /// unowned.
    /// </summary>
    internal sealed class RootboundGjallOwnership : MonoBehaviour
    {
        private const string OwnerKey = "BELROLIA_RootboundGjallOwner";
        private sealed class PendingSpawn
        {
            internal readonly long OwnerId;
            internal readonly Vector3 Position;
            internal readonly float ExpiresAt;
            internal PendingSpawn(long ownerId, Vector3 position, float expiresAt) { OwnerId=ownerId; Position=position; ExpiresAt=expiresAt; }
        }
        private static readonly System.Collections.Generic.HashSet<RootboundGjallOwnership> Active = new System.Collections.Generic.HashSet<RootboundGjallOwnership>();
        private static readonly System.Collections.Generic.List<PendingSpawn> Pending = new System.Collections.Generic.List<PendingSpawn>();
        private ZNetView _view; private MonsterAI _ai; private Character _character; private Tameable _tameable; private long _ownerId; private float _nextUpdate;

        /// <summary>
        /// Each instance joins Active on Awake and immediately tries to claim a pending request.
        /// </summary>
        private void Awake() { _view=GetComponent<ZNetView>(); _ai=GetComponent<MonsterAI>(); _character=GetComponent<Character>(); _tameable=GetComponent<Tameable>(); Active.Add(this); TryClaim(); }
        private void OnDestroy() { Active.Remove(this); }
        /// <summary>
        /// Throttled to once every 2 seconds. It retries the claim and reapplies the follow
        /// settings while the owner is in the player list.
        /// </summary>
        private void Update()
        {
            if (Time.time < _nextUpdate) return; _nextUpdate=Time.time+2f; TryClaim();
            var owner = Player.GetAllPlayers().FirstOrDefault(player => player != null && player.GetPlayerID()==OwnerId());
            if (owner != null) Configure(owner);
        }

        /// <summary>
        /// Keeps at most one request per owner and drops expired ones. Each new request lives 20
        /// seconds.
        /// </summary>
        internal static void QueueSpawn(Player player, Vector3 position)
        {
            var owner = player.GetPlayerID();
            Pending.RemoveAll(request => request.OwnerId==owner || request.ExpiresAt<=Time.time);
            Pending.Add(new PendingSpawn(owner, position, Time.time+20f));
        }
        internal void Assign(Player player) { _ownerId=player.GetPlayerID(); if (_view != null && _view.GetZDO() != null) _view.GetZDO().Set(OwnerKey,_ownerId); Configure(player); }
        /// <summary>
        /// A pending request counts as living, so a second cast within 20 seconds is refused even
        /// before the first clone claims. Dead characters are not counted.
        /// </summary>
        internal static bool HasLiving(long ownerId)
        {
            Pending.RemoveAll(request => request.ExpiresAt<=Time.time);
            return Pending.Any(request => request.OwnerId==ownerId) || Active.Any(ownership => ownership != null && ownership._character != null && !ownership._character.IsDead() && ownership.OwnerId()==ownerId);
        }
        /// <summary>
        /// Kills every instance with this owner and clears that owner's pending requests. Returns
        /// whether anything was killed.
        /// </summary>
        internal static bool Recall(long ownerId)
        {
            var killed=false;
            foreach (var ownership in Active.ToArray()) if (ownership != null && ownership.OwnerId()==ownerId) { RootboundSummonRecall.Kill(ownership._character, ownership._view); killed=true; }
            Pending.RemoveAll(request => request.OwnerId==ownerId);
            return killed;
        }
        /// <summary>
        /// A non-zero value in the ZDO overrides the local field and is cached in it. Otherwise the
        /// local field is returned.
        /// </summary>
        internal long OwnerId()
        {
            if (_view != null && _view.GetZDO() != null)
            {
                var persisted = _view.GetZDO().GetLong(OwnerKey, 0L);
                if (persisted != 0L) _ownerId = persisted;
            }
            return _ownerId;
        }
        /// <summary>
        /// Returns true and stops horizontal motion when there is no rider and the target is under
        /// 15 m away. Returns false if ridden, if the target is missing, or at 15 m or more.
        /// </summary>
        internal bool HoldAtFollowDistance(GameObject target)
        {
            if ((_tameable != null && _tameable.HaveRider()) || (!target || _character == null || Vector3.Distance(transform.position,target.transform.position) >= 15f)) return false;
            _character.SetMoveDir(Vector3.zero); _character.SetRun(false); _character.StopMovementXZ();
            return true;
        }

        /// <summary>
        /// Follows the owner only when not ridden. SetDespawnInDay(false) sits outside that
        /// condition and runs whenever a MonsterAI is present.
        /// </summary>
        private void Configure(Player owner)
        {
            if (_ai != null)
            {
                _ai.MakeTame();
                if (_tameable == null || !_tameable.HaveRider()) _ai.SetFollowTarget(owner.gameObject); _ai.SetDespawnInDay(false);
            }
        }
        /// <summary>
        /// Only the network owner of an unowned instance claims. It takes the nearest unexpired
        /// request within 45 m: with requests at 10 m, 30 m and 50 m it picks 10 m. The request is
        /// removed even if its player is not found.
        /// </summary>
        private void TryClaim()
        {
            if (OwnerId() != 0L || _view == null || _view.GetZDO() == null || !_view.IsOwner()) return;
            Pending.RemoveAll(pending=>pending.ExpiresAt<=Time.time);
            var request = Pending.Where(item=>Vector3.Distance(item.Position,transform.position)<=45f).OrderBy(item=>Vector3.Distance(item.Position,transform.position)).FirstOrDefault();
            if (request == null) return; Pending.Remove(request);
            var owner = Player.GetAllPlayers().FirstOrDefault(player=>player!=null&&player.GetPlayerID()==request.OwnerId); if (owner!=null) Assign(owner);
        }
    }
}
