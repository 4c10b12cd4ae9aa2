/*
 * Provides a scroll that summons one tamed, non-commandable copy of the living Kvastur character
 * for its caster, plus the trade entry that sells it. Register builds the scroll from a staff
 * template with StaffGreenRoots effects and tries to clone the companion prefab; if the source
 * cannot be found yet, Use retries before spawning. Use treats a near-zero eitr cost as the recall
 * branch and refunds eitr when a companion already lives. Otherwise it queues the spawn with
 * RootboundKvasturOwnership, instantiates the clone in front of the player and assigns ownership.
 * GetTradeItem and IsBogWitch serve the trader side.
 */
using System;
using System.Linq;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using SoftReferenceableAssets;
using UnityEngine;

namespace BELROLIA.RootboundWitch;

internal static class RootboundKvasturScroll
{
    private static readonly AccessTools.FieldRef<Attack, Humanoid> AttackCharacter = AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");
    private static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> AttackWeapon = AccessTools.FieldRefAccess<Attack, ItemDrop.ItemData>("m_weapon");
    private const string SummonPrefabName = "RootboundKvasturCompanion";
    /// <summary>
    /// _scroll and _summonPrefab are set once registration succeeds, and _tradeItem is created
    /// lazily. _sourceReference keeps the soft-loaded source in a static field, so its held
    /// reference stays reachable.
    /// </summary>
    private static ItemDrop _scroll;
    private static GameObject _summonPrefab;
    private static Trader.TradeItem _tradeItem;
    private static SoftReference<GameObject> _sourceReference;

    internal static void Register()
    {
        RegisterScrollItem();
        // A failure here is only logged, so the scroll exists even while no companion prefab does.
        if (!TryRegisterCompanionPrefab())
            RootboundWitchPlugin.Log.LogWarning("Rootbound Kvastur Scroll registered, but its living character source is not loaded yet; the mod will retry when the scroll is used.");
        RootboundWitchPlugin.Log.LogInfo("Rootbound Kvastur Scroll item registered as RootboundKvasturScroll.");
    }

    internal static bool IsOurAttack(Attack attack)
        => attack is not null && RootboundState.HasPrefab(AttackWeapon(attack), "RootboundKvasturScroll");

    internal static void Use(Attack attack)
    {
        Player player = AttackCharacter(attack) as Player;
        if (!RootboundSummonRecall.HasLocalAttackAuthority(player)) return;

        // Resolves the source on first use when Register could not. Without a source nothing is
        // spawned and no eitr is refunded.
        if (!_summonPrefab && !TryRegisterCompanionPrefab())
        {
            RootboundWitchPlugin.Log.LogError("Rootbound Kvastur summon requested, but BogWitchKvastur could not be loaded.");
            return;
        }

        // The primary attack is configured with 22 eitr, so a cost at or below 0.001 marks the
        // other attack and becomes a recall keyed by player ID. The message shows only when Recall
        // reports success.
        if (attack.m_attackEitr <= .001f)
        {
            if (RootboundKvasturOwnership.Recall(player.GetPlayerID()))
                RootboundState.Show("$msg_rootbound_kvastur_recalled");
            return;
        }

        // While a companion is still alive, the attack's eitr cost is handed back, clamped at
        // zero, so the cast costs nothing.
        if (RootboundKvasturOwnership.HasLiving(player.GetPlayerID()))
        {
            player.AddEitr(Mathf.Max(0f, attack.GetAttackEitr(player, AttackWeapon(attack))));
            RootboundState.Show("$msg_rootbound_kvastur_already_present");
            return;
        }

        Vector3 spawnPoint = FindSpawnPoint(player);
        // The spawn is queued with the player and position before the object exists; the clone is
        // then instantiated with the player's rotation.
        RootboundKvasturOwnership.QueueSpawn(player, spawnPoint);
        GameObject instance = UnityEngine.Object.Instantiate(_summonPrefab, spawnPoint, player.transform.rotation);
        // The instance is activated before Assign, and Assign runs only when the ownership
        // component is found.
        instance.SetActive(true);
        RootboundKvasturOwnership ownership = instance.GetComponent<RootboundKvasturOwnership>();
        if (ownership is not null) ownership.Assign(player);
        RootboundState.Show("$msg_rootbound_kvastur_summoned");
    }

    internal static Trader.TradeItem GetTradeItem()
    {
        // The entry is built once, and only after the scroll exists; before that the method
        // returns null.
        if (_tradeItem is null && _scroll)
            _tradeItem = new Trader.TradeItem
            {
                m_prefab = _scroll, m_stack = 1, m_price = Math.Max(0, RootboundWitchPlugin.KvasturScrollPrice.Value),
                m_requiredGlobalKey = string.Empty, m_buyKey = RootboundGaldrCharter.KvasturPurchaseKey,
                m_incrementKey = string.Empty, m_incrementAmount = 0,
                m_name = _scroll.m_itemData.m_shared.m_name, m_tooltip = _scroll.m_itemData.m_shared.m_description,
                m_icon = _scroll.m_itemData.GetIcon(), m_buyPlayerEffects = EmptyTradeEffects()
            };
        // Every call rewrites the prefab, price, buy key, name, tooltip and icon, so a changed
        // KvasturScrollPrice reaches the cached entry. For example, a configured price of -5
        // becomes 0.
        if (_tradeItem is not null)
        {
            _tradeItem.m_prefab = _scroll;
            _tradeItem.m_price = Math.Max(0, RootboundWitchPlugin.KvasturScrollPrice.Value);
            _tradeItem.m_buyKey = RootboundGaldrCharter.KvasturPurchaseKey;
            _tradeItem.m_name = _scroll.m_itemData.m_shared.m_name;
            _tradeItem.m_tooltip = _scroll.m_itemData.m_shared.m_description;
            _tradeItem.m_icon = _scroll.m_itemData.GetIcon();
        }
        return _tradeItem;
    }

    /// <summary>
    /// Purchases get an effect list with no prefabs.
    /// </summary>
    private static EffectList EmptyTradeEffects() => new() { m_effectPrefabs = Array.Empty<EffectList.EffectData>() };

    internal static bool IsBogWitch(Trader trader)
    {
        if (!trader) return false;
        // Joins the object name and the display name and lowercases them. Either one containing
        // "bogwitch", "bog witch" or "$npc_bogwitch" identifies the trader, and a null trader is
        // rejected.
        string identity = (trader.gameObject.name + " " + trader.m_name).ToLowerInvariant();
        return identity.Contains("bogwitch") || identity.Contains("bog witch") || identity.Contains("$npc_bogwitch");
    }

    private static void RegisterCompanionPrefab(GameObject kvastur)
    {
        // Repeat calls leave the first clone in place.
        if (_summonPrefab) return;
        _summonPrefab = PrefabManager.Instance.CreateClonedPrefab(SummonPrefabName, kvastur);
        _summonPrefab.AddComponent<RootboundKvasturOwnership>();
        Tameable tameable = _summonPrefab.GetComponent<Tameable>();
        // The clone starts tamed, cannot be commanded and unsummons ten seconds after its owner
        // logs out. Its drop list is emptied, so killing it yields nothing.
        if (tameable is not null) { tameable.m_startsTamed = true; tameable.m_commandable = false; tameable.m_unsummonOnOwnerLogoutSeconds = 10f; }
        CharacterDrop drop = _summonPrefab.GetComponent<CharacterDrop>(); if (drop is not null) drop.m_drops.Clear();
        PrefabManager.Instance.AddPrefab(new CustomPrefab(_summonPrefab, true));
        RootboundWitchPlugin.Log.LogInfo($"Rootbound Kvastur source={kvastur.name}; character={_summonPrefab.GetComponent<Character>() != null}; " +
                                         $"monsterAI={_summonPrefab.GetComponent<MonsterAI>() != null}; znet={_summonPrefab.GetComponent<ZNetView>() != null}.");
    }

    private static void RegisterScrollItem()
    {
        string source = RootboundContent.FindPrefab("StaffSkeleton")
            ? "StaffSkeleton"
            : "StaffFireball";
        GameObject sourcePrefab = RootboundContent.FindPrefab(source);
        GameObject rootsSource = RootboundContent.FindPrefab("StaffGreenRoots");
        // Throws when the template or StaffGreenRoots is missing, whereas a missing companion
        // source is only logged.
        if (!sourcePrefab || !rootsSource) throw new InvalidOperationException("A summon-scroll attack source or StaffGreenRoots is missing.");

        CustomItem scroll = new("RootboundKvasturScroll", source);
        ItemDrop.ItemData.SharedData shared = scroll.ItemDrop.m_itemData.m_shared;
        ItemDrop.ItemData.SharedData roots = rootsSource.GetComponent<ItemDrop>().m_itemData.m_shared;
        // The template's primary attack is cloned before being edited; StaffGreenRoots supplies
        // only effects.
        Attack summon = sourcePrefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_attack.Clone();
        Attack axe = RootboundSummonRecall.BuildAxeStrikeAttack();
        ConfigureSummonAttack(summon, roots, 22f);
        shared.m_name = "$item_rootbound_kvastur_scroll";
        shared.m_description = "$item_rootbound_kvastur_scroll_desc";
        shared.m_maxQuality = 1;
        shared.m_maxStackSize = 1;
        shared.m_weight = .5f;
        // Item value uses the same clamped price as the trade entry.
        shared.m_value = Math.Max(0, RootboundWitchPlugin.KvasturScrollPrice.Value);
        shared.m_attack = summon;
        shared.m_secondaryAttack = axe;
        shared.m_damages = default;
        shared.m_damagesPerLevel = default;
        shared.m_attackForce = 0f;
        ScrollVisual.Apply(scroll.ItemPrefab, scroll.ItemDrop);
        ItemManager.Instance.AddItem(scroll);
        // Stored for GetTradeItem. Register runs this before the companion step, so the item
        // exists even if that step fails.
        _scroll = scroll.ItemDrop;
    }

    private static void ConfigureSummonAttack(Attack attack, ItemDrop.ItemData.SharedData roots, float eitr)
    {
        // Effects are copied only when StaffGreenRoots has an attack. In every case the eitr cost
        // is set, and the single projectile in one burst deals neither damage nor force.
        if (roots.m_attack is not null)
        {
            attack.m_startEffect = roots.m_attack.m_startEffect;
            attack.m_triggerEffect = roots.m_attack.m_triggerEffect;
            attack.m_burstEffect = roots.m_attack.m_burstEffect;
            attack.m_trailStartEffect = roots.m_attack.m_trailStartEffect;
        }
        attack.m_attackEitr = eitr;
        attack.m_projectiles = 1;
        attack.m_projectileBursts = 1;
        attack.m_damageMultiplier = 0f;
        attack.m_forceMultiplier = 0f;
    }

    /// <summary>
    /// Search order is the named prefabs BogWitchKvastur and then Kvastur; with no ZNetScene, the
    /// soft reference. Otherwise it tries a prefab whose Character name is $enemy_kvastur, then any
    /// prefab whose name contains "kvastur", and last the soft reference.
    /// </summary>
    private static GameObject ResolveKvastur()
    {
        foreach (string candidate in new[] { "BogWitchKvastur", "Kvastur" })
        {
            GameObject found = RootboundContent.FindPrefab(candidate);
            if (IsLivingKvastur(found)) return found;
        }
        if (!ZNetScene.instance)
            return LoadSoftReferencedKvastur();
        GameObject exact = ZNetScene.instance.m_prefabs.Concat(ZNetScene.instance.m_nonNetViewPrefabs)
            .FirstOrDefault(prefab =>
            {
                Character character = prefab ? prefab.GetComponent<Character>() : null;
                return IsLivingKvastur(prefab) && character != null &&
                       string.Equals(character.m_name, "$enemy_kvastur", StringComparison.OrdinalIgnoreCase);
            });
        if (exact) return exact;

        GameObject fallback = ZNetScene.instance.m_prefabs.Concat(ZNetScene.instance.m_nonNetViewPrefabs).FirstOrDefault(
            prefab => IsLivingKvastur(prefab) &&
                      prefab.name.IndexOf("kvastur", StringComparison.OrdinalIgnoreCase) >= 0);
        return fallback ? fallback : LoadSoftReferencedKvastur();
    }

    private static bool TryRegisterCompanionPrefab()
    {
        if (_summonPrefab) return true;
        GameObject kvastur = ResolveKvastur();
        // ResolveKvastur may return null, so the result is checked again before cloning.
        if (!IsLivingKvastur(kvastur)) return false;
        RegisterCompanionPrefab(kvastur);
        return true;
    }

    /// <summary>
    /// Loads synchronously: WaitForLoadToComplete blocks the caller until the asset is ready. An
    /// invalid reference returns null, and any exception is logged as a warning and also returns
    /// null.
    /// </summary>
    private static GameObject LoadSoftReferencedKvastur()
    {
        try
        {
            _sourceReference = AssetManager.Instance.GetSoftReference<GameObject>("BogWitchKvastur");
            if (!_sourceReference.IsValid) return null;
            _sourceReference.Load();
            _sourceReference.WaitForLoadToComplete();
            GameObject loaded = _sourceReference.Asset;
            if (loaded)
            {
                // HoldReference keeps the asset loaded after this method returns, while the
                // companion clone is made from it.
                _sourceReference.HoldReference();
                RootboundWitchPlugin.Log.LogInfo("Loaded living Kvastur from Jotunn's extended soft-reference table.");
            }
            return loaded;
        }
        catch (Exception error)
        {
            RootboundWitchPlugin.Log.LogWarning("Soft-reference load for BogWitchKvastur failed: " + error.Message);
            return null;
        }
    }

    /// <summary>
    /// A usable source needs Character, MonsterAI and ZNetView; a prefab missing any of them is
    /// rejected.
    /// </summary>
    private static bool IsLivingKvastur(GameObject prefab)
        => prefab
           && prefab.GetComponent<Character>() != null
           && prefab.GetComponent<MonsterAI>() != null
           && prefab.GetComponent<ZNetView>() != null;

    private static Vector3 FindSpawnPoint(Player player)
    {
        // Aims 2.5 m ahead and casts down from 3 m above over 8 m, ignoring triggers. For example,
        // a player at y=10 with ground at y=8 ahead spawns the companion at y=8.15. With no hit,
        // the point stays at the player's height.
        Vector3 requested = player.transform.position + player.transform.forward * 2.5f;
        if (Physics.Raycast(requested + Vector3.up * 3f, Vector3.down, out RaycastHit hit, 8f, ~0, QueryTriggerInteraction.Ignore))
            requested = hit.point + Vector3.up * .15f;
        return requested;
    }
}
