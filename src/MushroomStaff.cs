/*
 * Adds a staff whose two attacks each throw a mushroom that lands where the player aims and
 * becomes a planted pickable mushroom. Register must run first. It looks up the red and yellow
 * mushroom items and clones the two pickable prefabs, giving the yellow clone recoloured materials
 * and a point light. Then it builds the staff and its recipe. On each attack, Use picks the red or
 * yellow pair from those stored prefabs by whether the attack is secondary. It raycasts a target
 * and hands a visual-only object to RootboundMushroomFlight, which arcs it to the target and
 * spawns the plant there.
 */
using System.Linq;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
namespace BELROLIA.RootboundWitch
{
    // Every plant prefab is cloned from a live pickable source; all clones are
    // added before the custom item/recipe pass.
    internal static class RootboundMushroomStaff
    {
        private const string RedPlantPrefab = "RootboundPlantedRedMushroom";
        private const string YellowPlantPrefab = "RootboundPlantedLuminousMushroom";
        /// <summary>
        /// Accessors for the attacker, weapon and secondary-attack flag, which the game keeps in
        /// non-public fields; they are bound once, when the class is first used.
        /// </summary>
        private static readonly AccessTools.FieldRef<Attack, Humanoid> AttackCharacter = AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");
        private static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> AttackWeapon = AccessTools.FieldRefAccess<Attack, ItemDrop.ItemData>("m_weapon");
        private static readonly AccessTools.FieldRef<Humanoid, bool> IsSecondary = AccessTools.FieldRefAccess<Humanoid, bool>("m_currentAttackIsSecondary");
        /// <summary>
        /// Filled by Register; Use and RegisterStaff read them, so Register must have run before
        /// any attack reaches Use.
        /// </summary>
        private static GameObject _redItem;
        private static GameObject _yellowItem;
        private static GameObject _redPlant;
        private static GameObject _yellowPlant;
        internal static void Register()
        {
            // Require throws when a prefab is missing, so registration stops instead of carrying
            // null items forward.
            _redItem = Require("Mushroom"); _yellowItem = Require("MushroomYellow");
            _redPlant = RegisterPlant(RedPlantPrefab, "Pickable_Mushroom", false);
            // Only the yellow clone gets the luminous treatment; the red clone keeps the source
            // look.
            _yellowPlant = RegisterPlant(YellowPlantPrefab, "Pickable_Mushroom_yellow", true);
            // Runs last because MushroomStaffVisual.Apply uses _yellowItem, which is set above.
            RegisterStaff();
        }
        internal static bool IsOurAttack(Attack attack) => attack != null && RootboundState.HasPrefab(AttackWeapon(attack), "MycelialCrook");
        internal static void Use(Attack attack)
        {
            var player = AttackCharacter(attack) as Player;
            if (!RootboundSummonRecall.HasLocalAttackAuthority(player)) return;
            // Starts the visual 0.75 m ahead of the eye along the look direction, so an eye at (0,
            // 1.8, 0) looking along +z gives (0, 1.8, 0.75).
            bool secondary = IsSecondary(player); Vector3 origin = player.GetEyePoint() + player.GetLookDir().normalized * 0.75f;
            // A secondary attack selects the yellow item for the thrown visual and the yellow
            // plant for the landing; the primary attack selects red for both.
            Vector3 target = FindTarget(player); GameObject source = secondary ? _yellowItem : _redItem;
            GameObject projectile = BuildFlightVisual(source, origin);
            // Configure reads the start position from the transform, so BuildFlightVisual must
            // already have placed the root at origin.
            projectile.AddComponent<RootboundMushroomFlight>().Configure(secondary ? _yellowPlant : _redPlant, target); projectile.SetActive(true);
        }

        private static void RegisterStaff()
        {
            // Prefers BMP_SurtlingStaff when that prefab exists, otherwise StaffFireball; Require
            // throws if the chosen one is absent.
            GameObject source = Require(RootboundContent.FindPrefab("BMP_SurtlingStaff") ? "BMP_SurtlingStaff" : "StaffFireball");
            var sourceShared = source.GetComponent<ItemDrop>().m_itemData.m_shared;
            if (sourceShared.m_attack == null) throw new System.InvalidOperationException("Mycelial Crook has no live projectile-cast architecture.");
            // The source staff's visual state is captured before cloning and restored after the
            // crook's visuals are applied.
            var sourceVisual = ReclaimedStaffVisual.CaptureSource(source);
            GameObject itemPrefab = ReclaimedStaffVisual.CreateIsolatedItemPrefab(source, "MycelialCrook"); var item = new CustomItem(itemPrefab, true);
            ItemDrop.ItemData.SharedData shared = item.ItemDrop.m_itemData.m_shared;
            shared.m_name = "$item_mycelial_crook"; shared.m_description = "$item_mycelial_crook_desc";
            shared.m_maxQuality = 1; shared.m_skillType = Skills.SkillType.ElementalMagic;
            // Both attacks are cloned from the same source attack, so they share its cast
            // behaviour and differ only in the eitr cost set next.
            shared.m_attack = sourceShared.m_attack.Clone(); shared.m_secondaryAttack = sourceShared.m_attack.Clone();
            // Primary costs 2 eitr and secondary costs 5.
            ConfigurePlantAttack(shared.m_attack, 2f); ConfigurePlantAttack(shared.m_secondaryAttack, 5f);
            // Damage and force are zeroed so the cast only plants.
            shared.m_damages = new HitData.DamageTypes(); shared.m_damagesPerLevel = new HitData.DamageTypes(); shared.m_attackForce = 0f;
            ReclaimedStaffVisual.Apply(item.ItemPrefab);
            ReclaimedStaffVisual.RemoveGeneratedOvergrowth(item.ItemPrefab);
            MushroomStaffVisual.Apply(item.ItemPrefab, _yellowItem);
            RootboundStaffIcons.Apply(shared, RootboundStaffIcon.MycelialCrook);
            sourceVisual.Restore("Mycelial Crook");
            ItemManager.Instance.AddItem(item);
            // The recipe references the item's ItemDrop, so it is added after the item.
            AddRecipe(item.ItemDrop);
            RootboundWitchPlugin.Log.LogInfo("Mycelial Crook registered: red pickable on primary, room-bright luminous yellow pickable on secondary.");
        }
        /// <summary>
        /// Leaves a flat eitr cost and strips health costs, extra eitr, extra projectiles and
        /// damage and force scaling.
        /// </summary>
        private static void ConfigurePlantAttack(Attack attack, float eitr)
        {
            attack.m_attackEitr = eitr; attack.m_attackEitrAdd = 0f; attack.m_attackHealth = 0f;
            attack.m_attackHealthPercentage = 0f; attack.m_attackHealthLowBlockUse = false; attack.m_attackHealthReturnHit = 0f;
            attack.m_projectiles = 1; attack.m_projectileBursts = 1; attack.m_damageMultiplier = 0f; attack.m_forceMultiplier = 0f;
        }
        private static GameObject RegisterPlant(string cloneName, string sourceName, bool luminous)
        {
            GameObject source = RootboundContent.FindPrefab(sourceName);
            if (!source) throw new System.InvalidOperationException("Live pickable mushroom prefab is missing: " + sourceName);
            GameObject clone = PrefabManager.Instance.CreateClonedPrefab(cloneName, source);
            // A persistent ZNetView keeps planted mushrooms saved with the world.
            var view = clone.GetComponent<ZNetView>(); if (view != null) view.m_persistent = true;
            if (luminous) MakeLuminous(clone);
            PrefabManager.Instance.AddPrefab(new CustomPrefab(clone, true)); return clone;
        }
        private static void MakeLuminous(GameObject plant)
        {
            // Takes the glow colour from the strongest campfire point light, or uses a fixed
            // orange if none is found.
            Light campfire = FindCampfireLight(); Color glow = campfire ? campfire.color : new Color(1f, 0.42f, 0.16f, 1f);
            // Moves 35% from gold toward the glow; with the fallback glow this gives about (1,
            // 0.641, 0.16).
            Color surface = Color.Lerp(new Color(1f, 0.76f, 0.16f, 1f), glow, 0.35f);
            foreach (Renderer renderer in plant.GetComponentsInChildren<Renderer>(true))
            {
                Material[] shared = renderer.sharedMaterials; var next = new Material[shared.Length];
                // Each material is copied before recolouring so the source pickable's shared
                // materials stay untouched; null slots stay null in the new array.
                for (int i = 0; i < shared.Length; i++) if (shared[i]) { var material = new Material(shared[i]) { name = shared[i].name + "_RootboundLuminous" }; if (material.HasProperty("_Color")) material.SetColor("_Color", surface); if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", surface); if (material.HasProperty("_EmissionColor")) { material.SetColor("_EmissionColor", glow * 1.25f); material.EnableKeyword("_EMISSION"); } next[i] = material; }
                renderer.sharedMaterials = next;
            }
            var holder = new GameObject("RootboundLuminousMushroomLight"); holder.transform.SetParent(plant.transform, false); holder.transform.localPosition = Vector3.up * 0.35f;
            // The configured range is raised to at least 5 m.
            var owned = holder.AddComponent<Light>(); owned.type = LightType.Point; owned.color = glow; owned.range = Mathf.Max(5f, RootboundWitchPlugin.LuminousMushroomRange.Value);
            // Intensity is the base (campfire intensity or 2) times the configured multiplier, and
            // each is floored at 0.1; a base of 2 with a multiplier of 1.5 gives 3, and a
            // multiplier of 0 gives 0.2.
            owned.intensity = Mathf.Max(0.1f, (campfire ? campfire.intensity : 2f) * Mathf.Max(0.1f, RootboundWitchPlugin.LuminousMushroomIntensity.Value));
            owned.bounceIntensity = campfire ? campfire.bounceIntensity : 1f; owned.shadows = campfire ? campfire.shadows : LightShadows.Hard; owned.shadowStrength = campfire ? campfire.shadowStrength : 0.55f;
            owned.renderMode = campfire ? campfire.renderMode : LightRenderMode.Auto; plant.AddComponent<RootboundLuminousMushroomLifetime>();
            RootboundWitchPlugin.Log.LogInfo("Planted luminous mushroom light uses " + (campfire ? "the live campfire profile" : "the campfire fallback profile") + " at " + owned.range.ToString("0.#") + " metres and " + owned.intensity.ToString("0.##") + " intensity.");
        }
        /// <summary>
        /// Checks the two fire prefab names in order and returns the first point light found,
        /// ranking a prefab's lights by intensity times max(1, range); intensity 2 with range 10
        /// scores 20 and beats intensity 3 with range 0.5, which scores 3.
        /// </summary>
        private static Light FindCampfireLight()
        {
            foreach (string name in new[] { "fire_pit", "piece_firepit" })
            {
                GameObject prefab = RootboundContent.FindPrefab(name); if (!prefab) continue;
                Light light = prefab.GetComponentsInChildren<Light>(true).Where(source => source && source.type == LightType.Point).OrderByDescending(source => source.intensity * Mathf.Max(1f, source.range)).FirstOrDefault();
                if (light) return light;
            }
            return null;
        }
        /// <summary>
        /// Uses the first non-trigger hit within 4096 m, nudged 3 cm off the surface. With no hit,
        /// takes a point 512 m out and drops it onto any ground within 180 m below; otherwise the
        /// point stays in the air.
        /// </summary>
        private static Vector3 FindTarget(Player player)
        {
            Vector3 origin = player.GetEyePoint(), direction = player.GetLookDir().normalized;
            if (Physics.Raycast(origin, direction, out RaycastHit hit, 4096f, ~0, QueryTriggerInteraction.Ignore)) return hit.point + hit.normal * 0.03f;
            Vector3 point = origin + direction * 512f;
            if (Physics.Raycast(point + Vector3.up * 2f, Vector3.down, out RaycastHit ground, 180f, ~0, QueryTriggerInteraction.Ignore)) point = ground.point + Vector3.up * 0.03f;
            return point;
        }
        /// <summary>
        /// Copies the first enabled renderer's object and strips behaviours, colliders and
        /// rigidbodies so the copy is purely visual at 75% scale. If there is no enabled renderer,
        /// an empty root still flies and still plants.
        /// </summary>
        private static GameObject BuildFlightVisual(GameObject itemPrefab, Vector3 origin)
        {
            var root = new GameObject("RootboundThrownMushroom"); root.transform.position = origin;
            var renderer = itemPrefab.GetComponentsInChildren<Renderer>(true).FirstOrDefault(r => r.enabled);
            if (renderer != null)
            {
                var graphic = Object.Instantiate(renderer.gameObject); graphic.name = "MushroomProjectileGraphic";
                foreach (MonoBehaviour behaviour in graphic.GetComponentsInChildren<MonoBehaviour>(true)) Object.Destroy(behaviour);
                foreach (Collider collider in graphic.GetComponentsInChildren<Collider>(true)) Object.Destroy(collider);
                foreach (Rigidbody rigidbody in graphic.GetComponentsInChildren<Rigidbody>(true)) Object.Destroy(rigidbody);
                graphic.transform.SetParent(root.transform, false); graphic.transform.localPosition = Vector3.zero; graphic.transform.localRotation = Quaternion.identity; graphic.transform.localScale = Vector3.one * 0.75f;
                graphic.SetActive(true);
            }
            return root;
        }
        private static void AddRecipe(ItemDrop result)
        {
            var recipe = ScriptableObject.CreateInstance<Recipe>(); recipe.name = "Recipe_MycelialCrook";
            recipe.m_item = result; recipe.m_amount = 1; recipe.m_enabled = true; recipe.m_minStationLevel = 1;
            // The workbench is required at level 1 and also serves as the repair station; if the
            // bench prefab is missing, both stations stay null.
            GameObject bench = RootboundContent.FindPrefab("piece_workbench"); recipe.m_craftingStation = bench ? bench.GetComponent<CraftingStation>() : null; recipe.m_repairStation = recipe.m_craftingStation;
            // Crafting consumes an existing RootboundCrook plus ten each of red mushrooms, yellow
            // mushrooms and sap.
            recipe.m_resources = new[] { Requirement("RootboundCrook", 1), Requirement("Mushroom", 10), Requirement("MushroomYellow", 10), Requirement("Sap", 10) };
            if (!ItemManager.Instance.AddRecipe(new CustomRecipe(recipe, false, false))) throw new System.InvalidOperationException("Jotunn rejected Recipe_MycelialCrook");
        }
        /// <summary>
        /// Throws when a material prefab lacks an ItemDrop; materials are marked recoverable.
        /// </summary>
        private static Piece.Requirement Requirement(string name, int amount) { GameObject prefab = RootboundContent.FindPrefab(name); var item = prefab ? prefab.GetComponent<ItemDrop>() : null; if (item == null) throw new System.InvalidOperationException("Mycelial Crook recipe material is missing: " + name); return new Piece.Requirement { m_resItem = item, m_amount = amount, m_recover = true }; }
        private static GameObject Require(string name) { GameObject prefab = RootboundContent.FindPrefab(name); if (!prefab) throw new System.InvalidOperationException("Required mushroom-staff prefab is missing: " + name); return prefab; }
    }

    /// <summary>
    /// Moves the thrown mushroom from its start to the target over 0.65 s while spinning, then
    /// spawns the plant and destroys itself.
    /// </summary>
    internal sealed class RootboundMushroomFlight : MonoBehaviour
    {
        private GameObject _plant; private Vector3 _start; private Vector3 _target; private float _started;
        internal void Configure(GameObject plant, Vector3 target) { _plant = plant; _target = target; _start = transform.position; _started = Time.time; }
        private void Update()
        {
            float t = Mathf.Clamp01((Time.time - _started) / 0.65f);
            // Adds a sine arc, so at 0.325 s, where t is 0.5, the mushroom sits 2.2 m above the
            // straight line.
            transform.position = Vector3.Lerp(_start, _target, t) + Vector3.up * (Mathf.Sin(t * Mathf.PI) * 2.2f);
            transform.Rotate(220f * Time.deltaTime, 145f * Time.deltaTime, 90f * Time.deltaTime, Space.Self);
            if (t < 1f) return;
            // Gives the plant a random yaw; it goes through ZNetScene when one exists, otherwise
            // it is a local instance.
            if (_plant) { var rotation = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f); if (ZNetScene.instance != null) ZNetScene.instance.SpawnObject(_target, rotation, _plant); else Object.Instantiate(_plant, _target, rotation).SetActive(true); }
            Object.Destroy(gameObject);
        }
    }
}
