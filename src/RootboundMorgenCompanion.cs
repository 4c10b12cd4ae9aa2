/*
 * Adds a scroll whose primary cast summons a tamed Morgen clone 18 m ahead of the caster and whose
 * secondary action recalls that caster's summons. Register builds the companion prefab before the
 * scroll, and Use instantiates that stored prefab. Each spawned companion carries
 * RootboundMorgenOwnership, which stores the owner's player ID in its ZDO and joins a static set
 * used to tell whether a player already has a living summon. Once a second while its owner is
 * present, it reapplies tameness, follow target and faction. Level three and full health are set
 * only once, by the ZDO owner.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using SoftReferenceableAssets;
using UnityEngine;
namespace BELROLIA.RootboundWitch
{
    // The Rootbound Morgen scroll summons one owner-bound, level-three
    // companion whose creature prefab is marked tamed.
    internal static class RootboundMorgenCompanion
    {
        private const string CompanionPrefab = "RootboundMorgenCompanion";
        private static readonly AccessTools.FieldRef<Attack, Humanoid> AttackCharacter = AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");
        private static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> AttackWeapon = AccessTools.FieldRefAccess<Attack, ItemDrop.ItemData>("m_weapon");
        /// <summary>
        /// Set by RegisterCompanion; Use spawns copies of it.
        /// </summary>
        private static GameObject _companion;
        /// <summary>
        /// Kept in a field so the loaded Morgen asset stays held after LoadMorgen returns.
        /// </summary>
        private static SoftReference<GameObject> _morgenReference;
        internal static void Register() { RegisterCompanion(); RegisterScroll(); }
        internal static bool IsOurAttack(Attack attack) => attack != null && RootboundState.HasPrefab(AttackWeapon(attack), "RootboundMorgenScroll");
        internal static void Use(Attack attack)
        {
            var player = AttackCharacter(attack) as Player; var item = AttackWeapon(attack);
            if (!RootboundSummonRecall.HasLocalAttackAuthority(player) || item == null) return;
            RootboundGaldrCharter.HasHandGaldr(player);
            // The recall path returns before TryBegin and shows a message only when at least one
            // summon was removed.
            if (RootboundSummonRecall.IsSecondary(player))
            {
                if (RootboundMorgenOwnership.Recall(player.GetPlayerID())) RootboundState.Show("$msg_rootbound_morgen_recalled");
                return;
            }
            if (!RootboundAttackTransaction.TryBegin(attack)) return;
            // When this client already sees a living summon for the player, the cast's eitr cost
            // is added back, floored at zero, so the blocked summon costs nothing.
            if (RootboundMorgenOwnership.HasLiving(player.GetPlayerID()))
            {
                player.AddEitr(Mathf.Max(0f, attack.GetAttackEitr(player, item)));
                RootboundState.Show("$msg_rootbound_morgen_already_present"); return;
            }
            Vector3 point = FindSpawnPoint(player);
            // The companion takes the player's facing.
            var spawned = Object.Instantiate(_companion, point, player.transform.rotation); spawned.SetActive(true);
            // Assign stores the owner ID in the ZDO and applies the first configuration
            // immediately.
            var ownership = spawned.GetComponent<RootboundMorgenOwnership>(); if (ownership != null) ownership.Assign(player);
            RootboundState.Show("$msg_rootbound_morgen_summoned");
        }
        private static void RegisterScroll()
        {
            // Prefers StaffSkeleton as the source and falls back to StaffFireball.
            string source = RootboundContent.FindPrefab("StaffSkeleton") ? "StaffSkeleton" : "StaffFireball";
            GameObject prefab = RootboundContent.FindPrefab(source);
            if (!prefab || prefab.GetComponent<ItemDrop>() == null) throw new System.InvalidOperationException("Rootbound Morgen Scroll requires a live summon-item source.");
            var item = new CustomItem("RootboundMorgenScroll", source);
            ItemDrop.ItemData.SharedData shared = item.ItemDrop.m_itemData.m_shared;
            Attack cast = prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_attack.Clone();
            // The summon cost comes from config, floored at zero; health costs, damage and force
            // are removed.
            cast.m_attackEitr = Mathf.Max(0f, RootboundWitchPlugin.MorgenCompanionSummonEitr.Value); cast.m_attackEitrAdd = 0f; cast.m_attackHealth = 0f;
            cast.m_attackHealthPercentage = 0f; cast.m_projectiles = 1; cast.m_projectileBursts = 1;
            cast.m_damageMultiplier = 0f; cast.m_forceMultiplier = 0f;
            shared.m_name = "$item_rootbound_morgen_scroll"; shared.m_description = "$item_rootbound_morgen_scroll_desc";
            shared.m_maxQuality = 1; shared.m_maxStackSize = 1; shared.m_weight = 0.6f;
            // The secondary is an axe-strike attack, and Use routes secondary attacks to recall.
            shared.m_attack = cast; shared.m_secondaryAttack = RootboundSummonRecall.BuildAxeStrikeAttack();
            shared.m_damages = new HitData.DamageTypes(); shared.m_damagesPerLevel = new HitData.DamageTypes(); shared.m_attackForce = 0f;
            ScrollVisual.Apply(item.ItemPrefab, item.ItemDrop);
            ItemManager.Instance.AddItem(item);
            var recipe = ScriptableObject.CreateInstance<Recipe>(); recipe.name = "Recipe_RootboundMorgenScroll";
            recipe.m_item = item.ItemDrop; recipe.m_amount = 1; recipe.m_enabled = true;
            // The recipe is registered only through the Galdr Charter layer, with no crafting
            // station set here.
            recipe.m_resources = new[] { Requirement("MorgenSinew", 30), Requirement("RottenMeat", 50), Requirement("Eitr", 30), Requirement("SulfurStone", 100) };
            RootboundGaldrCharter.RegisterCharterOnlyRecipe(recipe);
            RootboundWitchPlugin.Log.LogInfo("Rootbound Morgen Scroll registered in the Galdr Charter layer for one owner-bound level-three Morgen.");
        }
        private static void RegisterCompanion()
        {
            // Falls back to loading Morgen through a soft reference when no prefab of that name is
            // found.
            GameObject source = RootboundContent.FindPrefab("Morgen") ?? LoadMorgen();
            if (!source || source.GetComponent<Character>() == null || source.GetComponent<MonsterAI>() == null || source.GetComponent<ZNetView>() == null) throw new System.InvalidOperationException("The live Morgen creature prefab is unavailable or incomplete.");
            _companion = PrefabManager.Instance.CreateClonedPrefab(CompanionPrefab, source);
            var character = _companion.GetComponent<Character>(); var ai = _companion.GetComponent<MonsterAI>();
            character.m_name = "$enemy_rootbound_morgen";
            character.m_faction = Character.Faction.PlayerSpawned;
            // Stops fleeing and raises the perception and chase ranges to at least the given
            // values, keeping any larger ones; a view range of 30 becomes 65, while 80 stays 80.
            ai.m_fleeIfLowHealth = 0f; ai.m_fleeIfHurtWhenTargetCantBeReached = false;
            ai.m_viewRange = Mathf.Max(ai.m_viewRange, 65f); ai.m_hearRange = Mathf.Max(ai.m_hearRange, 45f);
            ai.m_alertRange = Mathf.Max(ai.m_alertRange, 50f); ai.m_maxChaseDistance = Mathf.Max(ai.m_maxChaseDistance, 90f);
            // Clears loot so recalled or killed summons drop nothing.
            var drop = _companion.GetComponent<CharacterDrop>(); if (drop != null && drop.m_drops != null) drop.m_drops.Clear();
            var tameable = _companion.GetComponent<Tameable>() ?? _companion.AddComponent<Tameable>();
            // Starts tamed, cannot be commanded, and is unsummoned 10 s after the owner logs out.
            tameable.m_startsTamed = true; tameable.m_commandable = false; tameable.m_unsummonOnOwnerLogoutSeconds = 10f; tameable.m_dropSaddleOnDeath = false;
            _companion.AddComponent<RootboundMorgenOwnership>();
            PrefabManager.Instance.AddPrefab(new CustomPrefab(_companion, true));
        }
        /// <summary>
        /// Tries the name key, then the asset path. A load failure is logged and the next key is
        /// tried; the wait for each load blocks.
        /// </summary>
        private static GameObject LoadMorgen()
        {
            foreach (string key in new[] { "Morgen", "Assets/Characters/Morgen/Morgen.prefab" })
            {
                try
                {
                    _morgenReference = AssetManager.Instance.GetSoftReference<GameObject>(key);
                    if (!_morgenReference.IsValid) continue;
                    _morgenReference.Load();
                    _morgenReference.WaitForLoadToComplete();
                    GameObject asset = _morgenReference.Asset;
                    if (!asset) continue;
                    _morgenReference.HoldReference();
                    return asset;
                }
                catch (System.Exception ex) { RootboundWitchPlugin.Log.LogWarning("Morgen soft-reference candidate '" + key + "' failed: " + ex.Message); }
            }
            return null; // callers fail closed; no broad asset scan is performed
        }
        /// <summary>
        /// Aims 18 m ahead and casts down from 15 m above through 40 m, lifting a hit 0.25 m; with
        /// no hit the raw point is used.
        /// </summary>
        private static Vector3 FindSpawnPoint(Player player)
        {
            Vector3 point = player.transform.position + player.transform.forward * 18f;
            if (Physics.Raycast(point + Vector3.up * 15f, Vector3.down, out RaycastHit hit, 40f, ~0, QueryTriggerInteraction.Ignore)) point = hit.point + Vector3.up * 0.25f;
            return point;
        }
        private static Piece.Requirement Requirement(string prefabName, int amount) { GameObject prefab = RootboundContent.FindPrefab(prefabName); var resource = prefab ? prefab.GetComponent<ItemDrop>() : null; if (resource == null) throw new System.InvalidOperationException("Morgen scroll recipe ingredient is missing: " + prefabName); return new Piece.Requirement { m_resItem = resource, m_amount = amount, m_recover = true }; }
    }

    internal sealed class RootboundMorgenOwnership : MonoBehaviour
    {
        private const string OwnerKey = "BELROLIA_RootboundMorgenOwner";
        private const string ConfiguredKey = "BELROLIA_RootboundMorgenConfigured";
        /// <summary>
        /// Holds every instance awake on this client and removes it on destroy, so HasLiving and
        /// Recall see only companions loaded locally.
        /// </summary>
        private static readonly HashSet<RootboundMorgenOwnership> Active = new HashSet<RootboundMorgenOwnership>();
        private ZNetView _view; private MonsterAI _ai; private Character _character; private long _ownerId; private float _nextUpdate;
        private void Awake() { _view = GetComponent<ZNetView>(); _ai = GetComponent<MonsterAI>(); _character = GetComponent<Character>(); Active.Add(this); }
        private void OnDestroy() { Active.Remove(this); }
        private void Update()
        {
            // Throttles the owner lookup to once per second.
            if (Time.time < _nextUpdate) return; _nextUpdate = Time.time + 1f;
            // Configures only while the owner is among the loaded players.
            Player owner = Player.GetAllPlayers().FirstOrDefault(candidate => candidate != null && candidate.GetPlayerID() == OwnerId()); if (owner != null) Configure(owner);
        }
        internal void Assign(Player player) { _ownerId = player.GetPlayerID(); if (_view != null && _view.GetZDO() != null) _view.GetZDO().Set(OwnerKey, _ownerId); Configure(player); }
        internal static bool HasLiving(long playerId) => Active.Any(ownership => ownership != null && ownership._character != null && !ownership._character.IsDead() && ownership.OwnerId() == playerId);
        /// <summary>
        /// Iterates over a snapshot because Kill can destroy a companion and OnDestroy removes it
        /// from Active mid-loop; every match is killed.
        /// </summary>
        internal static bool Recall(long playerId) { bool recalled = false; foreach (var ownership in Active.ToArray()) { if (ownership == null || ownership.OwnerId() != playerId) continue; RootboundSummonRecall.Kill(ownership._character, ownership._view); recalled = true; } return recalled; }
        /// <summary>
        /// Returns true and halts movement while within max(3, configured follow distance) of the
        /// target; otherwise returns false and leaves movement alone.
        /// </summary>
        internal bool HoldAtFollowDistance(GameObject target)
        {
            if (!target || _character == null || Vector3.Distance(transform.position, target.transform.position) >= Mathf.Max(3f, RootboundWitchPlugin.CharterAbominationFollowDistance.Value)) return false;
            _character.SetMoveDir(Vector3.zero); _character.SetRun(false); _character.StopMovementXZ(); return true;
        }
        private void Configure(Player owner)
        {
            if (_ai != null) { _ai.MakeTame(); _ai.SetFollowTarget(owner.gameObject); _ai.SetDespawnInDay(false); }
            if (_character != null) _character.m_faction = Character.Faction.PlayerSpawned;
            // The ConfiguredKey flag in the ZDO keeps level and health from being reset on later
            // once-a-second passes or on other clients.
            if (_character != null && _view != null && _view.GetZDO() != null && _view.IsOwner() && !_view.GetZDO().GetBool(ConfiguredKey, false)) { _character.SetLevel(3); _character.SetHealth(_character.GetMaxHealth()); _view.GetZDO().Set(ConfiguredKey, true); }
        }
        /// <summary>
        /// A non-zero stored owner in the ZDO overrides the field; zero means unset, so the local
        /// field is returned.
        /// </summary>
        private long OwnerId() { if (_view != null && _view.GetZDO() != null) { long stored = _view.GetZDO().GetLong(OwnerKey, 0L); if (stored != 0L) _ownerId = stored; } return _ownerId; }
    }
}
