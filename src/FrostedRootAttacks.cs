/*
 * Turns the staff's existing Attack into two configured copies, and lazily builds, registers and
 * caches the projectile prefabs that those attacks and their helpers fire. Each projectile getter
 * first looks for a loaded prefab by name, and may fall back to a synchronously loaded soft
 * reference. It then clones the source through Jotunn's PrefabManager, edits the clone's
 * Projectile fields or adds behaviour components, and stores the clone in a static field for
 * reuse. The burst-seed components call BeginModerContinuation or BeginElderContinuation, whose
 * coroutines on the plugin instance spawn follow-up projectiles from the owner's eye point using
 * the seed's hit data, weapon and ammo. PlayEnemyImpactWave and the strip helper reuse the
 * shockwave visual as an effect with no gameplay components.
 */
using System.Linq;
using Jotunn.Entities;
using Jotunn.Managers;
using SoftReferenceableAssets;
using UnityEngine;

namespace BELROLIA.RootboundWitch
{
    /// <summary>
    /// Builds the Deep North staff's primary and secondary attacks from its
    /// live attack architecture.
    /// </summary>
    internal static class FrostedRootAttacks
    {
        /// <summary>
        /// These are the cached registered clones, filled by the matching getter on first request.
        /// Unity's overloaded bool test treats a destroyed object as absent, so a getter rebuilds
        /// after destruction.
        /// </summary>
        private static GameObject _moderProjectile;
        private static GameObject _elderProjectile;
        private static GameObject _eikthyrLightningProjectile;
        private static GameObject _gameltrollTimberProjectile;
        /// <summary>
        /// Soft references are kept in static fields after HoldReference, so the held reference
        /// stays reachable after the loader returns.
        /// </summary>
        private static SoftReference<GameObject> _eikthyrAntlerReference;
        private static SoftReference<GameObject> _eikthyrWaveReference;
        private static SoftReference<GameObject> _gameltrollTimberReference;

        /// <summary>
        /// Returns a modified copy and only reads the passed architecture. A null architecture
        /// throws from CloneArchitecture.
        /// </summary>
        internal static Attack BuildPrimary(Attack architecture)
        {
            // The live clone already carries the authored ranged origin and
            // animation fields. Fire a single sky shard per cast.
            var attack = CloneArchitecture(architecture);
            // The first build creates the sky-shard clone here, so this call can throw if neither
            // source prefab is loaded.
            attack.m_attackProjectile = GetModerProjectile();
            // One projectile in one burst with no interval. The rest of the shard volley comes
            // from FrostedRootModerBurstSeed, not from these counts.
            attack.m_projectiles = 1;
            attack.m_projectileBursts = 1;
            attack.m_burstInterval = 0f;
            // The zero accuracy values and fixed velocity leave each shard at the inherited
            // m_projectileVel with no random speed.
            attack.m_projectileAccuracy = 0f;
            attack.m_projectileAccuracyMin = 0f;
            attack.m_randomVelocity = false;
            attack.m_damageMultiplier = 1f;
            return attack;
        }

        internal static Attack BuildSecondary(Attack architecture)
        {
            // Throw TrollFrost's snow-timber projectile in two bursts of four.
            var attack = CloneArchitecture(architecture);
            // Resolving the timber clone here means the first secondary build may block on a
            // soft-reference load, or throw if no source is found.
            attack.m_attackProjectile = GetGameltrollTimberProjectile();
            // Four projectiles in each of two bursts, 0.2 s apart. With per-burst resource usage
            // off, the costs set below are charged once per attack rather than once per burst.
            attack.m_projectiles = 4;
            attack.m_projectileBursts = 2;
            attack.m_burstInterval = .2f;
            attack.m_perBurstResourceUsage = false;
            attack.m_projectileAccuracy = 15f;
            attack.m_projectileAccuracyMin = 5f;
            // With random velocity on, a projectile's speed can vary between the 50 minimum and
            // the 80 maximum, and the accuracy pair bounds its spread.
            attack.m_randomVelocity = true;
            attack.m_projectileVel = 80f;
            attack.m_projectileVelMin = 50f;
            attack.m_launchAngle = 0f;
            // Clearing the origin joint leaves the attack height and range values below to place
            // the spawn point relative to the character.
            attack.m_attackOriginJoint = string.Empty;
            attack.m_attackHeight = 1.85f;
            attack.m_attackRange = .65f;
            attack.m_useCharacterFacing = false;
            attack.m_useCharacterFacingYAim = false;
            attack.m_damageMultiplier = 1f;
            // Raises a weaker force multiplier to 1.5 and keeps a larger one, so 1.0 becomes 1.5
            // while 2.0 stays 2.0.
            attack.m_forceMultiplier = Mathf.Max(attack.m_forceMultiplier, 1.5f);
            // The eitr cost is read from the lightning config entry at build time and clamped, so
            // a negative setting costs 0. A later config change only applies to attacks built
            // after it.
            attack.m_attackEitr = Mathf.Max(0f, RootboundWitchPlugin.FrostedLightningEitr.Value);
            attack.m_attackEitrAdd = 0f;
            // Health costs are zeroed so the inherited architecture cannot drain health on cast.
            attack.m_attackHealth = 0f;
            attack.m_attackHealthPercentage = 0f;
            return attack;
        }

        /// <summary>
        /// Returns the cached timber clone or builds it once. A loaded prefab named
        /// trollsnow_throw_projectile is preferred and the soft-reference loader is the fallback. A
        /// missing source, or a source with no Projectile component, throws.
        /// </summary>
        private static GameObject GetGameltrollTimberProjectile()
        {
            if (_gameltrollTimberProjectile) return _gameltrollTimberProjectile;
            var source = RootboundContent.FindPrefab("trollsnow_throw_projectile") ?? LoadGameltrollTimberProjectile();
            var sourceProjectile = source ? source.GetComponent<Projectile>() : null;
            if (!source || sourceProjectile == null)
            {
                throw new System.InvalidOperationException(
                    "Frosted Root could not resolve TrollFrost's live snow-timber projectile.");
            }

            // The clone gets its own prefab name, so the edits below leave the source projectile
            // untouched.
            var clone = PrefabManager.Instance.CreateClonedPrefab("FrostedRoot_GameltrollTimberProjectile", source);
            var projectile = clone.GetComponent<Projectile>();
            // Clear the log's own damage, widen its area and keep it from
            // hitting its owner or friendly targets.
            projectile.m_damage = default;
            // Area is raised to at least 5 and ray radius capped at 0.06, so an aoe of 2 becomes 5
            // and a ray radius of 0.3 becomes 0.06.
            projectile.m_aoe = Mathf.Max(5f, projectile.m_aoe);
            projectile.m_rayRadius = Mathf.Min(projectile.m_rayRadius, .06f);
            projectile.m_doOwnerRaytest = false;
            projectile.m_hitOwner = false;
            projectile.m_hitFriendly = false;
            projectile.m_noDamageFriendly = true;
            // The impact leaves no item behind, and the clone carries no inherited health return
            // or status effect.
            projectile.m_respawnItemOnHit = false;
            projectile.m_spawnItem = null;
            projectile.m_healthReturn = 0f;
            projectile.m_statusEffect = string.Empty;
            projectile.m_onlySpawnedProjectilesDealDamage = false;
            projectile.m_divideDamageBetweenProjectiles = false;
            // Registration happens before caching, so if registering throws, the field stays empty
            // and the next call tries again.
            PrefabManager.Instance.AddPrefab(new CustomPrefab(clone, true));
            _gameltrollTimberProjectile = clone;
            RootboundWitchPlugin.Log.LogInfo(
                "Frosted Root secondary registered from TrollFrost's exact snow-timber projectile: four logs across two bursts.");
            return clone;
        }

        /// <summary>
        /// Tries the short asset name, then the full asset path, and returns the first soft
        /// reference that loads to a non-null asset. Invalid references are skipped, and exceptions
        /// are logged before the next candidate is tried. A null return means no candidate produced
        /// an asset.
        /// </summary>
        private static GameObject LoadGameltrollTimberProjectile()
        {
            foreach (var assetPath in new[]
            {
                "trollsnow_throw_projectile",
                "Assets/Characters/Troll/misc/trollsnow_throw_projectile.prefab"
            })
            {
                try
                {
                    _gameltrollTimberReference = AssetManager.Instance.GetSoftReference<GameObject>(assetPath);
                    if (!_gameltrollTimberReference.IsValid) continue;
                    _gameltrollTimberReference.Load();
                    // Waits for the load to finish so that Asset can be read on the next line.
                    _gameltrollTimberReference.WaitForLoadToComplete();
                    var loadedAsset = _gameltrollTimberReference.Asset;
                    if (loadedAsset)
                    {
                        // The hold is only taken after a successful load, and the held reference
                        // stays stored in the static field.
                        _gameltrollTimberReference.HoldReference();
                        return loadedAsset;
                    }
                }
                catch (System.Exception error)
                {
                    RootboundWitchPlugin.Log.LogWarning(
                        $"TrollFrost timber soft-reference candidate '{assetPath}' failed: {error.Message}");
                }
            }

            return null;
        }

        /// <summary>
        /// Throws when the staff supplies no attack, so both builders stop instead of returning a
        /// half-configured attack.
        /// </summary>
        private static Attack CloneArchitecture(Attack architecture)
        {
            if (architecture == null)
            {
                throw new System.InvalidOperationException("The live Deep North staff has no projectile attack architecture.");
            }

            // Works on the returned copy, so the builders' assignments do not change the
            // architecture passed in.
            return architecture.Clone();
        }

        /// <summary>
        /// Builds the shard clone on first use. The name passed here must match the string checked
        /// in CloneSkyProjectile, or the shard gets no burst-seed and splash components.
        /// </summary>
        private static GameObject GetModerProjectile()
        {
            if (!_moderProjectile)
            {
                // Prefers the boss ice projectile and falls back to the staff ice shard. It passes
                // 20, 3.4 and 102 as the height, spread and speed for
                // FrostedRootSkyRedirect.Configure.
                _moderProjectile = CloneSkyProjectile(
                    "FrostedRoot_ModerSkyShard",
                    "dragon_ice_projectile",
                    "staff_iceshard_projectile",
                    20f,
                    3.4f,
                    102f);
            }
            return _moderProjectile;
        }

        private static GameObject GetElderProjectile()
        {
            if (!_elderProjectile)
            {
                // Follows the shard's path with the two root projectiles and a spread of 0.35. The
                // name selects the thin white dagger branch in CloneSkyProjectile.
                _elderProjectile = CloneSkyProjectile(
                    "FrostedRoot_ElderSkyRoot",
                    "gdking_root_projectile",
                    "staff_greenroots_projectile",
                    20f,
                    .35f,
                    102f);
            }
            return _elderProjectile;
        }

        /// <summary>
        /// Builds the lightning clone once. The antler lookup walks item, shared data, attack and
        /// projectile, stopping at the first null. usesNativeProjectile is true only when that
        /// projectile carries a Projectile component.
        /// </summary>
        private static GameObject GetEikthyrLightningProjectile()
        {
            if (_eikthyrLightningProjectile) return _eikthyrLightningProjectile;
            var antler = ResolveEikthyrAntler();
            var itemDrop = antler ? antler.GetComponent<ItemDrop>() : null;
            var antlerAttack = itemDrop != null ? itemDrop.m_itemData.m_shared.m_attack : null;
            var antlerProjectile = antlerAttack != null ? antlerAttack.m_attackProjectile : null;
            var usesNativeProjectile = antlerProjectile && antlerProjectile.GetComponent<Projectile>() != null;

            // Prefer Eikthyr's native projectile; otherwise use the root
            // projectile as a LOS shell.
            var source = usesNativeProjectile ? antlerProjectile : RootboundContent.FindPrefab("gdking_root_projectile");
            // Throws when the chosen source is absent or has no Projectile, since the ttl and ray
            // radius edits below need one.
            if (!source || source.GetComponent<Projectile>() == null)
            {
                throw new System.InvalidOperationException(
                    "Frosted Root lightning requires either Eikthyr's native ranged projectile or gdking_root_projectile for LOS kinematics.");
            }

            var clone = PrefabManager.Instance.CreateClonedPrefab("FrostedRoot_EikthyrLightningProjectile", source);
            if (!usesNativeProjectile)
            {
                // Hide the LOS shell's own visuals and attach Eikthyr's
                // forward shockwave in their place.
                DisableInheritedProjectileVisual(clone);
                // An antler projectile that exists but has no Projectile component is still used
                // as the wave visual, ahead of the named shockwave asset.
                var waveSource = antlerProjectile ? antlerProjectile : ResolveEikthyrWave();
                if (waveSource)
                {
                    AttachEikthyrWave(clone, waveSource);
                }
                else
                {
                    RootboundWitchPlugin.Log.LogWarning(
                        "Eikthyr's forward shockwave visual could not be resolved; lightning kinematics and damage remain active.");
                }
            }
            // Both components ride on each spawned instance. The damage component rewrites hit
            // data on Start, and the chain component resolves extra hits at most once.
            clone.AddComponent<FrostedRootLightningDamage>();
            clone.AddComponent<FrostedRootLightningChain>();
            var projectile = clone.GetComponent<Projectile>();
            // Lifetime is at least 8 s and ray radius at least 0.35, so a ttl of 4 becomes 8 and a
            // radius of 0.1 becomes 0.35.
            projectile.m_ttl = Mathf.Max(projectile.m_ttl, 8f);
            projectile.m_rayRadius = Mathf.Max(projectile.m_rayRadius, .35f);
            PrefabManager.Instance.AddPrefab(new CustomPrefab(clone, true));
            _eikthyrLightningProjectile = clone;
            RootboundWitchPlugin.Log.LogInfo(
                $"Frosted Root Eikthyr secondary registered from {(usesNativeProjectile ? antlerProjectile.name : source.name + " LOS shell + Eikthyr forward shockwave")}.");
            return clone;
        }

        /// <summary>
        /// Checks two capitalisations among loaded prefabs and accepts only ones with an ItemDrop,
        /// then tries soft references. The soft-reference path does not check for ItemDrop, so the
        /// caller's null checks handle a loaded asset without one.
        /// </summary>
        private static GameObject ResolveEikthyrAntler()
        {
            foreach (var name in new[] { "Eikthyr_antler", "Eikthyr_Antler" })
            {
                var prefab = RootboundContent.FindPrefab(name);
                if (prefab && prefab.GetComponent<ItemDrop>() != null) return prefab;
            }

            foreach (var assetPath in new[]
            {
                "Eikthyr_antler",
                "Assets/Characters/Eikthyr/attacks/Eikthyr_antler.prefab"
            })
            {
                try
                {
                    _eikthyrAntlerReference = AssetManager.Instance.GetSoftReference<GameObject>(assetPath);
                    if (!_eikthyrAntlerReference.IsValid) continue;
                    _eikthyrAntlerReference.Load();
                    _eikthyrAntlerReference.WaitForLoadToComplete();
                    var loadedAsset = _eikthyrAntlerReference.Asset;
                    if (loadedAsset)
                    {
                        _eikthyrAntlerReference.HoldReference();
                        return loadedAsset;
                    }
                }
                catch (System.Exception error)
                {
                    RootboundWitchPlugin.Log.LogWarning(
                        $"Eikthyr antler soft-reference candidate '{assetPath}' failed: {error.Message}");
                }
            }

            return null;
        }

        private static GameObject ResolveEikthyrWave()
        {
            // Uses a loaded prefab when one is found, and otherwise runs the same two-candidate
            // soft-reference load as the other loaders. Callers treat a null return as a warning
            // or as a skipped effect.
            var hierarchyWave = RootboundContent.FindPrefab("fx_eikthyr_forwardshockwave");
            if (hierarchyWave) return hierarchyWave;
            foreach (var assetPath in new[]
            {
                "fx_eikthyr_forwardshockwave",
                "Assets/Characters/Eikthyr/fx/fx_eikthyr_forwardshockwave.prefab"
            })
            {
                try
                {
                    _eikthyrWaveReference = AssetManager.Instance.GetSoftReference<GameObject>(assetPath);
                    if (!_eikthyrWaveReference.IsValid) continue;
                    _eikthyrWaveReference.Load();
                    _eikthyrWaveReference.WaitForLoadToComplete();
                    hierarchyWave = _eikthyrWaveReference.Asset;
                    if (hierarchyWave)
                    {
                        _eikthyrWaveReference.HoldReference();
                        return hierarchyWave;
                    }
                }
                catch (System.Exception error)
                {
                    RootboundWitchPlugin.Log.LogWarning(
                        $"Eikthyr wave soft-reference candidate '{assetPath}' failed: {error.Message}");
                }
            }

            return null;
        }

        /// <summary>
        /// Switches off renderers, particle emission and lights, including those on inactive
        /// children. The Projectile, colliders and networking stay in place.
        /// </summary>
        private static void DisableInheritedProjectileVisual(GameObject projectile)
        {
            foreach (var renderer in projectile.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
            foreach (var particles in projectile.GetComponentsInChildren<ParticleSystem>(true))
            {
                // The emission module is a struct view, so setting enabled through this copy
                // writes to the particle system. Only emission stops, and the system itself stays
                // configured.
                var emission = particles.emission;
                emission.enabled = false;
            }
            foreach (var projectedLight in projectile.GetComponentsInChildren<Light>(true)) projectedLight.enabled = false;
        }

        private static void AttachEikthyrWave(GameObject projectile, GameObject source)
        {
            // Instantiates under the projectile with worldPositionStays false, then zeroes the
            // local pose so the wave sits at the projectile's origin and moves with it.
            var wave = Object.Instantiate(source, projectile.transform, false);
            wave.name = "EikthyrForwardShockwaveVisual";
            wave.transform.localPosition = Vector3.zero;
            wave.transform.localRotation = Quaternion.identity;
            // The fragment is only a visual child. The parent projectile still
            // supplies networking, damage, status, and collision.
            StripLightningVisualGameplayComponents(wave);
            // Activates the child in case the source asset was stored inactive.
            wave.SetActive(true);
        }

        private static void StripLightningVisualGameplayComponents(GameObject wave)
        {
            // Removes networking, sync, physics, collision, Projectile and Aoe components from the
            // copy and its children, active or not. DestroyImmediate removes them now rather than
            // at frame end, so they are gone before the caller activates the copy.
            foreach (var zNetView in wave.GetComponentsInChildren<ZNetView>(true)) Object.DestroyImmediate(zNetView);
            foreach (var zSyncTransform in wave.GetComponentsInChildren<ZSyncTransform>(true)) Object.DestroyImmediate(zSyncTransform);
            foreach (var rigidBody in wave.GetComponentsInChildren<Rigidbody>(true)) Object.DestroyImmediate(rigidBody);
            foreach (var collider in wave.GetComponentsInChildren<Collider>(true)) Object.DestroyImmediate(collider);
            foreach (var nestedProjectile in wave.GetComponentsInChildren<Projectile>(true)) Object.DestroyImmediate(nestedProjectile);
            foreach (var nestedAoe in wave.GetComponentsInChildren<Aoe>(true)) Object.DestroyImmediate(nestedAoe);
        }

        /// <summary>
        /// Spawns a short-lived copy of the shockwave at an enemy hit. The child name searched for
        /// is the one AttachEikthyrWave assigns, so a shell projectile reuses its own visual and
        /// any other projectile falls back to ResolveEikthyrWave. With neither, nothing plays.
        /// </summary>
        internal static void PlayEnemyImpactWave(Projectile projectile, Vector3 hitPoint)
        {
            if (!projectile) return;
            var attachedWave = projectile.GetComponentsInChildren<Transform>(true)
                .FirstOrDefault(child => child && child.name == "EikthyrForwardShockwaveVisual");
            var prefab = attachedWave ? attachedWave.gameObject : ResolveEikthyrWave();
            if (!prefab) return;

            // Placed 0.08 above the hit point and turned to match the projectile's rotation.
            var wave = Object.Instantiate(prefab, hitPoint + Vector3.up * .08f, projectile.transform.rotation);
            wave.name = "FrostedRoot_EikthyrEnemyImpactWave";
            // The copy is stripped again because the fallback asset still carries its gameplay
            // components.
            StripLightningVisualGameplayComponents(wave);
            wave.SetActive(true);
            foreach (var particles in wave.GetComponentsInChildren<ParticleSystem>(true))
            {
                // Stopping with clear and then playing starts each system from an empty state at
                // the impact point.
                particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                particles.Play(true);
            }

            // The instance is destroyed after 8 s, and nothing else keeps track of it.
            Object.Destroy(wave, 8f);
        }

        /// <summary>
        /// Resolves the boss prefab or the named fallback, clones it, configures the sky redirect,
        /// then adds extras keyed by the exact clone name. Only the two names used by the getters
        /// match a branch, and any other name gets the redirect alone.
        /// </summary>
        private static GameObject CloneSkyProjectile(
            string cloneName,
            string bossPrefab,
            string fallbackPrefab,
            float height,
            float spread,
            float speed)
        {
            var source = RootboundContent.FindPrefab(bossPrefab);
            var usedFallback = false;
            if (!source)
            {
                source = RootboundContent.FindPrefab(fallbackPrefab);
                usedFallback = true;
            }

            // The check runs after the fallback choice, so a boss prefab that lacks a Projectile
            // throws instead of falling back.
            if (!source || source.GetComponent<Projectile>() == null)
            {
                throw new System.InvalidOperationException(
                    $"Neither {bossPrefab} nor {fallbackPrefab} resolved to a live Projectile prefab.");
            }

            var clone = PrefabManager.Instance.CreateClonedPrefab(cloneName, source);
            var redirect = clone.AddComponent<FrostedRootSkyRedirect>();
            redirect.Configure(height, spread, speed);
            // The shard gets burst-seed and impact-splash components. The root is scaled per axis
            // by 0.055, 0.055 and 0.32, so a unit-scale root becomes 0.055 wide and 0.32 long, and
            // is then whitened.
            if (cloneName == "FrostedRoot_ModerSkyShard")
            {
                clone.AddComponent<FrostedRootModerBurstSeed>();
                clone.AddComponent<FrostedRootModerImpactSplash>();
            }
            else if (cloneName == "FrostedRoot_ElderSkyRoot")
            {
                // Shrink the root into a thin dagger rather than a wide beam.
                clone.transform.localScale = Vector3.Scale(clone.transform.localScale, new Vector3(.055f, .055f, .32f));
                MakeElderProjectileWhite(clone);
                clone.AddComponent<FrostedRootElderBurstSeed>();
            }
            // Registration comes after all edits, so the registered prefab already carries them.
            PrefabManager.Instance.AddPrefab(new CustomPrefab(clone, true));
            RootboundWitchPlugin.Log.LogInfo(
                $"Frosted Root projectile {cloneName} cloned from {source.name}" + (usedFallback ? " (boss prefab unavailable; live staff fallback)." : "."));
            return clone;
        }

        /// <summary>
        /// Recolours the root toward a pale snow tint. Trail and line renderers are switched off,
        /// other renderers get tinted material copies, particles are tinted and shrunk, and lights
        /// take the same colour.
        /// </summary>
        private static void MakeElderProjectileWhite(GameObject projectile)
        {
            var snow = new Color(.88f, .95f, 1f, 1f);
            foreach (var renderer in projectile.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer is TrailRenderer || renderer is LineRenderer)
                {
                    // Disable inherited trail and line renderers entirely.
                    renderer.enabled = false;
                    continue;
                }

                // sharedMaterials returns an array copy, so the loop edits that array and assigns
                // it back after the loop.
                var materials = renderer.sharedMaterials;
                for (var index = 0; index < materials.Length; index++)
                {
                    // Null material slots are left as they are.
                    if (!materials[index]) continue;
                    // Tint a copy of each material rather than the shared original.
                    var material = new Material(materials[index]) { name = materials[index].name + "_FrostedRootWhiteProjectile" };
                    // Each property is set only if the shader declares it, which covers both the
                    // _MainTex/_Color and the _BaseMap/_BaseColor naming. The emission gets the
                    // snow colour scaled by 0.22, about (0.19, 0.21, 0.22).
                    if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", Texture2D.whiteTexture);
                    if (material.HasProperty("_BaseMap")) material.SetTexture("_BaseMap", Texture2D.whiteTexture);
                    if (material.HasProperty("_Color")) material.SetColor("_Color", snow);
                    if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", snow);
                    if (material.HasProperty("_TintColor")) material.SetColor("_TintColor", snow);
                    if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", snow * .22f);
                    if (material.HasProperty("_Hue")) material.SetFloat("_Hue", .55f);
                    if (material.HasProperty("_Saturation")) material.SetFloat("_Saturation", .08f);
                    if (material.HasProperty("_Value")) material.SetFloat("_Value", 1f);
                    materials[index] = material;
                }
                renderer.sharedMaterials = materials;
                if (renderer is TrailRenderer trail)
                {
                    trail.startColor = snow;
                    trail.endColor = new Color(snow.r, snow.g, snow.b, 0f);
                }
            }
            foreach (var particles in projectile.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = particles.main;
                main.startColor = snow;
                // Particle size shrinks to 12 percent, so a start size multiplier of 2 becomes
                // 0.24.
                main.startSizeMultiplier *= .12f;
            }
            foreach (var projectedLight in projectile.GetComponentsInChildren<Light>(true)) projectedLight.color = snow;
        }

        /// <summary>
        /// Runs on the plugin instance rather than the projectile, so the volley keeps going after
        /// the seed projectile is destroyed. Nothing starts when the seed or the plugin instance is
        /// absent.
        /// </summary>
        internal static void BeginModerContinuation(Projectile seed)
        {
            if (seed && RootboundWitchPlugin.Instance)
            {
                RootboundWitchPlugin.Instance.StartCoroutine(EmitModerContinuation(seed));
            }
        }

        private static System.Collections.IEnumerator EmitModerContinuation(Projectile seed)
        {
            // Owner, hit data, weapon, ammo and noise are read once before the first wait, so
            // later shots still have them if the seed is gone.
            var owner = FrostedRootProjectileState.Owner(seed);
            var hitData = FrostedRootProjectileState.HitData(seed);
            var weapon = FrostedRootProjectileState.Weapon(seed);
            var ammo = FrostedRootProjectileState.Ammo(seed);
            var noise = seed.m_hitNoise;
            // Indices 1 to 5 give five follow-up shards 0.04 s apart, so the seed plus its
            // followers make six shots over about 0.2 s.
            for (var index = 1; index < 6; index++)
            {
                yield return new WaitForSeconds(.04f);
                var prefab = GetModerProjectile();
                // The volley stops early if the owner is gone or the clone cannot be built.
                if (!owner || !prefab) yield break;
                // Aim is read again for each shot, so the volley follows the owner's look
                // direction as it turns.
                var aim = owner.GetLookDir().normalized;
                var instance = Object.Instantiate(prefab, owner.GetEyePoint(), Quaternion.LookRotation(aim));
                var seedMarker = instance.GetComponent<FrostedRootModerBurstSeed>();
                // Marking right after Instantiate, before the new component's Start runs, keeps
                // the follower from starting its own volley.
                if (seedMarker) seedMarker.MarkContinuation();
                // Setup receives velocity aim times 10 and a fresh clone of the seed's hit data
                // for each shot, or an empty HitData when the seed had none.
                instance.GetComponent<Projectile>().Setup(
                    owner,
                    aim * 10f,
                    noise,
                    hitData != null ? hitData.Clone() : new HitData(),
                    weapon,
                    ammo);
            }
        }

        internal static void BeginElderContinuation(Projectile seed)
        {
            if (seed && RootboundWitchPlugin.Instance)
            {
                // Uses the same plugin-hosted coroutine as the shard volley, so the root volley
                // outlives its seed too.
                RootboundWitchPlugin.Instance.StartCoroutine(EmitElderContinuation(seed));
            }
        }

        private static System.Collections.IEnumerator EmitElderContinuation(Projectile seed)
        {
            var owner = FrostedRootProjectileState.Owner(seed);
            var hitData = FrostedRootProjectileState.HitData(seed);
            var weapon = FrostedRootProjectileState.Weapon(seed);
            var ammo = FrostedRootProjectileState.Ammo(seed);
            var noise = seed.m_hitNoise;
            // Indices 1 to 14 give fourteen follow-ups 0.5 s apart, running for about 7 s after
            // the seed.
            for (var index = 1; index < 15; index++)
            {
                yield return new WaitForSeconds(.5f);
                var prefab = GetElderProjectile();
                if (!owner || !prefab) yield break;
                // The vector is scaled by 10 before LookRotation. The rotation uses only its
                // direction, and the same vector becomes the launch velocity.
                var aim = owner.GetLookDir().normalized * 10f;
                var instance = Object.Instantiate(prefab, owner.GetEyePoint(), Quaternion.LookRotation(aim));
                var seedMarker = instance.GetComponent<FrostedRootElderBurstSeed>();
                if (seedMarker) seedMarker.MarkContinuation();
                instance.GetComponent<Projectile>().Setup(
                    owner,
                    aim,
                    noise,
                    hitData != null ? hitData.Clone() : new HitData(),
                    weapon,
                    ammo);
            }
        }
    }
}
