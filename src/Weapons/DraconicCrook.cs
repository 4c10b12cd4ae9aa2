/*
 * Registers a craftable staff whose primary and secondary attacks spawn copies of two existing
 * combat prefabs instead of firing the source staff's projectile. Register must run once before
 * any attack. It fills the static prefab fields, clones the meteor's on-hit prefab, builds the
 * item and its recipe, and throws if any required prefab or component is missing. At attack time
 * IsOurAttack identifies the staff. HandleAttack then starts a coroutine on the plugin instance
 * that spawns fissure AOEs or meteor projectiles one at a time, re-aiming each one through
 * FindTargetPoint. Each quality level above the first adds ten damage to every channel already in
 * use.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using SoftReferenceableAssets;
using UnityEngine;

namespace BELROLIA.RootboundWitch;

internal static class DraconicCrook
{
    private const string FissureAoeName = "Fader_Fissure_AOE";
    private const string FissureAoePath = "Assets/Characters/Fader/attacks/Fader_Fissure_AOE.prefab";
    private const string MeteorName = "projectile_meteor_fader";
    private const string MeteorPath = "Assets/Characters/Fader/attacks/projectile_meteor_fader.prefab";
    private const string MeteorAftermathPrefab = "DraconicCrook_MeteorAftermath";
    /// <summary>
    /// Flat amount added per growth step to each damage channel that the authored packet already
    /// uses; see GrowthPacket.
    /// </summary>
    private const float DamagePerGrowth = 10f;
    /// <summary>
    /// These Harmony field accessors read the attacker, the weapon and the secondary-attack flag
    /// straight from non-public fields of Attack and Humanoid.
    /// </summary>
    private static readonly AccessTools.FieldRef<Attack, Humanoid> AttackCharacter = AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");
    private static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> AttackWeapon = AccessTools.FieldRefAccess<Attack, ItemDrop.ItemData>("m_weapon");
    private static readonly AccessTools.FieldRef<Humanoid, bool> IsSecondary = AccessTools.FieldRefAccess<Humanoid, bool>("m_currentAttackIsSecondary");
    /// <summary>
    /// Kept in static fields so that the reference HoldReference was called on outlives
    /// ResolveCombatPrefab. These stay unset when RootboundContent finds the prefab directly.
    /// </summary>
    private static SoftReference<GameObject> _fissureReference;
    private static SoftReference<GameObject> _meteorReference;
    /// <summary>
    /// Filled by Register and read by the cast coroutines, which stop early if the prefab has gone
    /// missing.
    /// </summary>
    private static GameObject _fissureAoe;
    private static GameObject _meteor;
    private static GameObject _meteorAftermath;

    internal static void Register()
    {
        // StaffIceShards supplies both the item body and the attack template. Without its ItemDrop
        // attack, Register throws before registering anything.
        GameObject source = Require("StaffIceShards");
        ItemDrop sourceItem = source.GetComponent<ItemDrop>();
        Attack sourceAttack = sourceItem != null ? sourceItem.m_itemData.m_shared.m_attack : null;
        if (sourceAttack == null)
        {
            throw new InvalidOperationException("Draconic Crook requires the live StaffIceShards item and its player-cast attack architecture.");
        }

        // Both prefabs must resolve and carry their Aoe or Projectile component, because the
        // coroutines call GetComponent on every spawned instance and use the result without a null
        // check.
        _fissureAoe = ResolveCombatPrefab(FissureAoeName, FissureAoePath, ref _fissureReference);
        _meteor = ResolveCombatPrefab(MeteorName, MeteorPath, ref _meteorReference);
        if (_fissureAoe == null || _fissureAoe.GetComponent<Aoe>() == null)
        {
            throw new InvalidOperationException($"{FissureAoeName} did not resolve to the live grausten-spike AOE.");
        }
        if (_meteor == null || _meteor.GetComponent<Projectile>() == null)
        {
            throw new InvalidOperationException($"{MeteorName} did not resolve to the live Fader meteor projectile.");
        }
        // Runs after the meteor check because it reads the meteor's Projectile component.
        _meteorAftermath = RegisterMeteorAftermath(_meteor);

        // The snapshot is taken before the isolated clone is created, and it is passed to Restore
        // only after the clone has been recoloured and given its icon.
        ReclaimedStaffVisual.SourceVisualSnapshot sourceVisual = ReclaimedStaffVisual.CaptureSource(source);
        Jotunn.Entities.CustomItem custom = new(ReclaimedStaffVisual.CreateIsolatedItemPrefab(source, "DraconicCrook"), true);
        ItemDrop.ItemData.SharedData item = custom.ItemDrop.m_itemData.m_shared;
        item.m_name = "$item_draconic_crook";
        item.m_description = "$item_draconic_crook_desc";
        item.m_maxQuality = 4;
        item.m_skillType = Skills.SkillType.ElementalMagic;
        // Both attacks clone the same source attack and differ only in their eitr cost, which is
        // read from configuration at registration.
        item.m_attack = BuildAttack(sourceAttack, RootboundWitchPlugin.DraconicFissureEitr.Value);
        item.m_secondaryAttack = BuildAttack(sourceAttack, RootboundWitchPlugin.DraconicMeteorEitr.Value);
        // Item damage, force and status effect are cleared, and BuildAttack zeroes the damage
        // multiplier, so the damage comes from the spawned fissure and meteor prefabs.
        item.m_damages = default;
        item.m_damagesPerLevel = default;
        item.m_attackForce = 0f;
        item.m_attackStatusEffect = null;
        item.m_attackStatusEffectChance = 0f;
        DraconicCrookVisual.Apply(custom.ItemPrefab);
        RootboundStaffIcons.Apply(item, RootboundStaffIcon.DraconicCrook);
        sourceVisual.Restore("Draconic Crook");

        Jotunn.Managers.ItemManager.Instance.AddItem(custom);
        AddRecipe(custom.ItemDrop);
        RootboundWitchPlugin.Log.LogInfo("Draconic Crook registered from an isolated StaffIceShards body. Primary deploys Fader's exact 12-15 grausten fissures; secondary deploys the exact ten-projectile Fader meteor shower. Four growths add ten damage to every authored damage channel per upgrade. Vanilla StaffIceShards visuals were source-audited and retained.");
    }

    /// <summary>
    /// Matches on the prefab name of the weapon held in the attack's non-public weapon field. A
    /// null attack is simply not ours.
    /// </summary>
    internal static bool IsOurAttack(Attack attack)
    {
        return attack != null && RootboundState.HasPrefab(AttackWeapon(attack), "DraconicCrook");
    }

    /// <summary>
    /// Starts a cast only for a player with local attack authority, a weapon and a successful
    /// RootboundAttackTransaction.TryBegin. Every path returns false, whether or not a cast
    /// started. The pattern is chosen from the player's secondary-attack flag. If the plugin
    /// instance is gone, the enumerator is created but never run.
    /// </summary>
    internal static bool HandleAttack(Attack attack)
    {
        Player player = AttackCharacter(attack) as Player;
        ItemDrop.ItemData weapon = AttackWeapon(attack);
        if (!RootboundSummonRecall.HasLocalAttackAuthority(player) || weapon == null)
        {
            return false;
        }
        if (!RootboundAttackTransaction.TryBegin(attack))
        {
            return false;
        }
        IEnumerator pattern = IsSecondary(player) ? CastMeteorShower(player, weapon) : CastFissureField(player, weapon);
        if (RootboundWitchPlugin.Instance)
        {
            RootboundWitchPlugin.Instance.StartCoroutine(pattern);
        }
        return false;
    }

    /// <summary>
    /// Copies the source attack and collapses it to a single shot. It removes spread,
    /// character-facing aim, and stamina and health costs, and zeroes the damage and force
    /// multipliers, so only the eitr cost remains. A negative configured cost is raised to 0, so -5
    /// becomes 0.
    /// </summary>
    private static Attack BuildAttack(Attack source, float eitr)
    {
        Attack attack = source.Clone();
        attack.m_projectiles = 1;
        attack.m_projectileBursts = 1;
        attack.m_burstInterval = 0f;
        attack.m_perBurstResourceUsage = false;
        attack.m_projectileAccuracy = 0f;
        attack.m_projectileAccuracyMin = 0f;
        attack.m_randomVelocity = false;
        attack.m_useCharacterFacing = false;
        attack.m_useCharacterFacingYAim = false;
        attack.m_attackEitr = Mathf.Max(0f, eitr);
        attack.m_attackEitrAdd = 0f;
        attack.m_attackStamina = 0f;
        attack.m_attackHealth = 0f;
        attack.m_attackHealthPercentage = 0f;
        attack.m_attackHealthLowBlockUse = false;
        attack.m_attackHealthReturnHit = 0f;
        attack.m_damageMultiplier = 0f;
        attack.m_forceMultiplier = 0f;
        return attack;
    }

    /// <summary>
    /// Spawns 12 to 15 fissures 0.45 seconds apart, since the integer Random.Range excludes its
    /// upper bound; 15 fissures span 14 × 0.45 = 6.3 seconds. Each fissure is re-aimed from the
    /// player's current look direction. The loop stops early if the player dies or is destroyed, or
    /// if the prefab is lost.
    /// </summary>
    private static IEnumerator CastFissureField(Player player, ItemDrop.ItemData weapon)
    {
        int count = UnityEngine.Random.Range(12, 16);
        for (int index = 0; index < count; index++)
        {
            if (!player || player.IsDead() || !_fissureAoe)
            {
                yield break;
            }
            Vector3 target = FindTargetPoint(player);
            GameObject instance = UnityEngine.Object.Instantiate(
                _fissureAoe,
                target + Vector3.up * 0.2f,
                Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            Aoe aoe = instance.GetComponent<Aoe>();
            // Fissures carry their growth as a per-level packet, which Aoe receives together with
            // the weapon in Setup. Meteor damage, by contrast, is precomputed.
            aoe.m_damagePerLevel = GrowthPacket(aoe.m_damage);
            aoe.Setup(player, Vector3.zero, -1f, null, weapon, null);
            // Activation comes after Setup, so the instance is fully configured before it becomes
            // active.
            instance.SetActive(true);
            yield return new WaitForSeconds(0.45f);
        }
    }

    /// <summary>
    /// Drops ten meteors half a second apart, the last one 4.5 seconds after the first, each
    /// re-aimed at the player's current target point.
    /// </summary>
    private static IEnumerator CastMeteorShower(Player player, ItemDrop.ItemData weapon)
    {
        for (int index = 0; index < 10; index++)
        {
            if (!player || player.IsDead() || !_meteor)
            {
                yield break;
            }
            Vector3 target = FindTargetPoint(player);
            // The spawn point is up to 15 units sideways and 90 units above the target, and the
            // meteor flies straight at the target at 30 units per second. For example, an offset
            // of (9, 12) gives a path of √(81 + 144 + 8100) ≈ 91.2 units, about three seconds of
            // flight.
            Vector2 horizontal = UnityEngine.Random.insideUnitCircle * 15f;
            Vector3 spawn = target + new Vector3(horizontal.x, 90f, horizontal.y);
            Vector3 velocity = (target - spawn).normalized * 30f;
            GameObject instance = UnityEngine.Object.Instantiate(_meteor, spawn, Quaternion.LookRotation(velocity));
            Projectile projectile = instance.GetComponent<Projectile>();
            // Each instance is pointed at the cloned aftermath, whose Aoe children carry the
            // per-level packet, instead of the prefab's own on-hit object.
            if (_meteorAftermath)
            {
                projectile.m_spawnOnHit = _meteorAftermath;
            }
            projectile.Setup(player, velocity, -1f, null, weapon, null);
            // Assigned after Setup, so the field holds the quality-scaled packet when the instance
            // becomes active.
            projectile.m_damage = DamageAtQuality(projectile.m_damage, weapon.m_quality);
            instance.SetActive(true);
            yield return new WaitForSeconds(0.5f);
        }
    }

    /// <summary>
    /// Clones the meteor's on-hit prefab, sets the growth packet as m_damagePerLevel on every Aoe
    /// in it (inactive children included), and registers the clone. The meteor prefab itself is
    /// left unchanged. Throws when the meteor has no on-hit object or that object has no Aoe.
    /// </summary>
    private static GameObject RegisterMeteorAftermath(GameObject meteor)
    {
        Projectile projectile = meteor.GetComponent<Projectile>();
        GameObject authored = projectile != null ? projectile.m_spawnOnHit : null;
        Aoe[] effects = authored ? authored.GetComponentsInChildren<Aoe>(true) : new Aoe[0];
        if (!authored || effects.Length == 0)
        {
            throw new InvalidOperationException("Fader meteor has no live AOE aftermath to make quality-aware.");
        }
        GameObject clone = Jotunn.Managers.PrefabManager.Instance.CreateClonedPrefab(MeteorAftermathPrefab, authored);
        foreach (Aoe effect in clone.GetComponentsInChildren<Aoe>(true))
        {
            effect.m_damagePerLevel = GrowthPacket(effect.m_damage);
        }
        Jotunn.Managers.PrefabManager.Instance.AddPrefab(new Jotunn.Entities.CustomPrefab(clone, true));
        return clone;
    }

    /// <summary>
    /// Builds a packet with 10 in each channel whose authored value is positive and 0 everywhere
    /// else. For example, authored blunt 40 and fire 25 with nothing else give blunt 10 and fire
    /// 10, so growth never opens a channel the attack did not already use.
    /// </summary>
    private static HitData.DamageTypes GrowthPacket(HitData.DamageTypes authored)
    {
        return new HitData.DamageTypes
        {
            m_blunt = authored.m_blunt > 0f ? DamagePerGrowth : 0f,
            m_slash = authored.m_slash > 0f ? DamagePerGrowth : 0f,
            m_pierce = authored.m_pierce > 0f ? DamagePerGrowth : 0f,
            m_chop = authored.m_chop > 0f ? DamagePerGrowth : 0f,
            m_pickaxe = authored.m_pickaxe > 0f ? DamagePerGrowth : 0f,
            m_fire = authored.m_fire > 0f ? DamagePerGrowth : 0f,
            m_frost = authored.m_frost > 0f ? DamagePerGrowth : 0f,
            m_lightning = authored.m_lightning > 0f ? DamagePerGrowth : 0f,
            m_poison = authored.m_poison > 0f ? DamagePerGrowth : 0f,
            m_spirit = authored.m_spirit > 0f ? DamagePerGrowth : 0f
        };
    }

    /// <summary>
    /// Clamps quality to the range 1 to 4, and the first level adds nothing. Quality 1 returns the
    /// authored packet unchanged, quality 3 gives two growth steps, and quality 7 is treated as 4,
    /// giving three.
    /// </summary>
    private static HitData.DamageTypes DamageAtQuality(HitData.DamageTypes authored, int quality)
    {
        int growthSteps = Mathf.Clamp(quality, 1, 4) - 1;
        if (growthSteps <= 0)
        {
            return authored;
        }
        // Add receives the growth packet and the step count, and authored, as changed by Add, is
        // what gets returned.
        HitData.DamageTypes packet = GrowthPacket(authored);
        authored.Add(packet, growthSteps);
        return authored;
    }

    /// <summary>
    /// Casts from the eye along the look direction against every layer, ignoring triggers. If
    /// nothing is hit within 4096 units, it falls back to a point 80 units ahead.
    /// </summary>
    private static Vector3 FindTargetPoint(Player player)
    {
        Vector3 eye = player.GetEyePoint();
        Vector3 look = player.GetLookDir().normalized;
        Vector3 aim = Physics.Raycast(eye, look, out RaycastHit hit, 4096f, ~0, QueryTriggerInteraction.Ignore)
            ? hit.point : eye + look * 80f;

        // Drops a second ray from 60 units above the aim point, travelling 180 units, so it finds
        // ground anywhere from 60 above to 120 below. The hit is lifted 0.05 to sit on the
        // surface; without a hit, the raw aim point is used.
        int mask = LayerMask.GetMask("terrain", "Default", "static_solid", "piece", "piece_nonsolid");
        if (Physics.Raycast(aim + Vector3.up * 60f, Vector3.down, out RaycastHit ground, 180f, mask, QueryTriggerInteraction.Ignore))
        {
            return ground.point + Vector3.up * 0.05f;
        }
        return aim;
    }

    /// <summary>
    /// Prefers a prefab already found by RootboundContent; otherwise it tries the short name and
    /// then the full asset path as soft-reference keys. Each candidate overwrites heldReference and
    /// loads synchronously, and only a loaded asset gets HoldReference. Exceptions are logged and
    /// the next key is tried. If both keys fail it returns null, which Register turns into an
    /// exception.
    /// </summary>
    private static GameObject ResolveCombatPrefab(string shortName, string fullPath, ref SoftReference<GameObject> heldReference)
    {
        GameObject local = RootboundContent.FindPrefab(shortName);
        if (local)
        {
            return local;
        }
        foreach (string key in new[] { shortName, fullPath })
        {
            try
            {
                heldReference = Jotunn.Managers.AssetManager.Instance.GetSoftReference<GameObject>(key);
                if (!heldReference.IsValid)
                {
                    continue;
                }
                heldReference.Load();
                heldReference.WaitForLoadToComplete();
                local = heldReference.Asset;
                if (local)
                {
                    heldReference.HoldReference();
                    RootboundWitchPlugin.Log.LogInfo($"Draconic Crook resolved live Fader asset '{key}'.");
                    return local;
                }
            }
            catch (Exception ex)
            {
                RootboundWitchPlugin.Log.LogWarning($"Draconic Crook Fader asset candidate '{key}' failed: {ex.Message}");
            }
        }
        return null;
    }

    /// <summary>
    /// Builds a single recipe crafted and repaired at the mage table, requiring station level 4,
    /// with its costs split across four quality tiers.
    /// </summary>
    private static void AddRecipe(ItemDrop result)
    {
        Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.name = "Recipe_DraconicCrook";
        recipe.m_item = result;
        recipe.m_amount = 1;
        recipe.m_enabled = true;
        // Require throws if the table prefab is missing, and Requirement does the same for any
        // listed item.
        recipe.m_craftingStation = Require("piece_magetable").GetComponent<CraftingStation>();
        recipe.m_repairStation = recipe.m_craftingStation;
        recipe.m_minStationLevel = 4;
        List<Piece.Requirement> resources = new();
        AddTier(resources, 1, "StaffIceShards", 1);
        AddTier(resources, 1, "TrophyFader", 2);
        AddTier(resources, 1, "FaderEmber", 15);
        AddTier(resources, 1, "GemstoneGreen", 3);
        AddTier(resources, 1, "Eitr", 65);
        // Items repeat across tiers as separate requirement entries, one for each quality level at
        // which they are charged.
        AddTier(resources, 2, "TrophyFader", 1);
        AddTier(resources, 2, "FaderEmber", 10);
        AddTier(resources, 2, "Eitr", 20);
        AddTier(resources, 3, "TrophyFader", 1);
        AddTier(resources, 3, "FaderEmber", 15);
        AddTier(resources, 3, "GemstoneGreen", 1);
        AddTier(resources, 3, "Eitr", 30);
        AddTier(resources, 4, "TrophyFader", 1);
        AddTier(resources, 4, "FaderEmber", 20);
        AddTier(resources, 4, "GemstoneGreen", 2);
        AddTier(resources, 4, "Eitr", 40);
        recipe.m_resources = resources.ToArray();
        // Both reference-fixing flags are off, so the recipe keeps the live prefab references set
        // above. A rejected recipe throws.
        if (!Jotunn.Managers.ItemManager.Instance.AddRecipe(new Jotunn.Entities.CustomRecipe(recipe, fixReference: false, fixRequirementReferences: false)))
        {
            throw new InvalidOperationException($"Jotunn rejected {recipe.name}");
        }
    }

    /// <summary>
    /// The requirement itself asks for 1 of the item at quality 1 and 0 at higher tiers, with no
    /// per-level amount. The tier amount goes only to TieredRecipeCosts.Register; for example, the
    /// quality-2 FaderEmber entry holds 0, with 10 registered for tier 2.
    /// </summary>
    private static void AddTier(List<Piece.Requirement> requirements, int quality, string prefabName, int amount)
    {
        Piece.Requirement requirement = Requirement(prefabName, quality == 1 ? 1 : 0);
        requirement.m_amountPerLevel = 0;
        requirement.m_upgraderResource = false;
        requirements.Add(requirement);
        TieredRecipeCosts.Register(requirement, quality, amount);
    }

    /// <summary>
    /// Throws when the prefab has no ItemDrop. Every requirement built here has m_recover set.
    /// </summary>
    private static Piece.Requirement Requirement(string prefabName, int amount)
    {
        ItemDrop item = Require(prefabName).GetComponent<ItemDrop>();
        if (item == null)
        {
            throw new InvalidOperationException("Draconic Crook recipe item is missing: " + prefabName);
        }
        return new Piece.Requirement
        {
            m_resItem = item,
            m_amount = amount,
            m_amountPerLevel = 0,
            m_upgraderResource = false,
            m_recover = true
        };
    }

    /// <summary>
    /// Shared lookup for every prefab this class depends on. It throws with the missing name
    /// instead of returning null.
    /// </summary>
    private static GameObject Require(string prefabName)
    {
        GameObject found = RootboundContent.FindPrefab(prefabName);
        if (!found)
        {
            throw new InvalidOperationException("Draconic Crook requires live prefab: " + prefabName);
        }
        return found;
    }
}

/// <summary>
/// Recolours the staff prefab in place, replacing each material with a tinted clone, so the source
/// materials are not altered, and removing emission. Particle, trail and line renderers get the
/// faint tint and a transparent blend, while other renderers get the opaque green. Lights are
/// dimmed and shortened, and empty material slots stay null.
/// </summary>
internal static class DraconicCrookVisual
{
    /// <summary>
    /// Alphas of 0.07 and 0.17 keep particle, trail and line colours faint, while SolidRot is fully
    /// opaque for meshes and lights.
    /// </summary>
    private static readonly Color RotDark = new(0.006f, 0.022f, 0.010f, 0.07f);
    private static readonly Color RotLight = new(0.035f, 0.120f, 0.040f, 0.17f);
    private static readonly Color SolidRot = new(0.035f, 0.180f, 0.055f, 1f);
    private static readonly string[] ColourProperties = { "_Color", "_BaseColor", "_TintColor" };

    internal static void Apply(GameObject staff)
    {
        if (!staff)
        {
            return;
        }
        ReclaimedStaffVisual.DisableUpgradeGlow(staff);

        foreach (Renderer renderer in staff.GetComponentsInChildren<Renderer>(true))
        {
            bool transparentVisual = renderer is ParticleSystemRenderer || renderer is TrailRenderer || renderer is LineRenderer;
            Material[] source = renderer.sharedMaterials;
            Material[] replacement = new Material[source.Length];
            for (int index = 0; index < source.Length; index++)
            {
                if (!source[index])
                {
                    continue;
                }
                Material clone = new(source[index]) { name = source[index].name + "_DraconicCrookIsolated" };
                foreach (string property in ColourProperties)
                {
                    if (clone.HasProperty(property))
                    {
                        clone.SetColor(property, transparentVisual ? RotLight : SolidRot);
                    }
                }
                if (clone.HasProperty("_EmissionColor"))
                {
                    clone.SetColor("_EmissionColor", Color.black);
                }
                clone.DisableKeyword("_EMISSION");
                if (transparentVisual)
                {
                    MakeTransparent(clone);
                }
                replacement[index] = clone;
            }
            renderer.sharedMaterials = replacement;
            if (renderer is TrailRenderer trail)
            {
                trail.startColor = RotLight;
                trail.endColor = RotDark;
            }
            if (renderer is LineRenderer line)
            {
                line.startColor = RotLight;
                line.endColor = RotDark;
            }
        }

        foreach (ParticleSystem particle in staff.GetComponentsInChildren<ParticleSystem>(true))
        {
            ParticleSystem.MainModule main = particle.main;
            main.startColor = new ParticleSystem.MinMaxGradient(RotDark, RotLight);
        }

        foreach (Light light in staff.GetComponentsInChildren<Light>(true))
        {
            light.color = SolidRot;
            // Only caps higher values: an intensity of 1.5 becomes 0.12 while 0.05 stays as it is,
            // and range is capped at 3 the same way.
            light.intensity = Mathf.Min(light.intensity, 0.12f);
            light.range = Mathf.Min(light.range, 3f);
        }
    }

    /// <summary>
    /// Sets whichever blend properties the shader exposes, covering shaders that use either
    /// _Surface or _Mode. It then switches the keywords to alpha blending with depth writes off;
    /// queue 3000 is Unity's transparent queue.
    /// </summary>
    private static void MakeTransparent(Material material)
    {
        if (material.HasProperty("_Surface")) material.SetFloat("_Surface", 1f);
        if (material.HasProperty("_Mode")) material.SetFloat("_Mode", 3f);
        if (material.HasProperty("_SrcBlend")) material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
        if (material.HasProperty("_DstBlend")) material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
        if (material.HasProperty("_ZWrite")) material.SetInt("_ZWrite", 0);
        material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        material.EnableKeyword("_ALPHABLEND_ON");
        material.DisableKeyword("_ALPHATEST_ON");
        material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
        material.renderQueue = 3000;
    }
}
