// Stand-in for Valheim's Player and PlayerController (plain: foods, stamina and eitr, controls from ZInput, crafting list, guardian power, doodads), plus the host's Player prefab completion.
using System.Collections.Generic;
using UnityEngine;

public class Player : Humanoid
{
    private class Food
    {
        public ItemDrop.ItemData.SharedData m_shared;
        public float m_time;
    }

    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    private static long s_nextPlayerID;
    private static readonly int s_rested = "Rested".GetStableHashCode();
    public float m_baseHP = 25f, m_baseStamina = 50f, m_maxCarryWeight = 300f, m_crouchSpeed = 2f, m_maxInteractDistance = 5f;
    public float m_staminaRegen = 6f, m_staminaRegenDelay = 1f, m_eitrRegen = 2f, m_eitrRegenDelay = 1f, m_runStaminaDrain = 10f, m_dodgeStaminaUsage = 10f;
    public float m_guardianPowerCooldown;
    private StatusEffect m_guardianSE;
    private Skills m_skills;
    private CraftingStation m_currentStation;
    private IDoodadController m_doodadController;
    private long m_playerID;
    private string m_playerName = "";
    private float m_stamina, m_maxStamina, m_eitr, m_maxEitr, m_staminaRegenTimer, m_eitrRegenTimer, m_dodgeTimer, m_foodRegenTimer, m_restTimer;
    private bool m_crouch;
    private readonly List<Food> m_foods = new List<Food>();
    private readonly HashSet<string> m_uniqueKeys = new HashSet<string>();

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        m_skills = GetComponent<Skills>();
        m_playerID = ++s_nextPlayerID;
        m_playerName = "Player" + m_playerID;
        m_faction = Faction.Players;
        SetMaxHealth(m_baseHP);
        SetHealth(m_baseHP);
        m_stamina = m_maxStamina = m_baseStamina;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (ReferenceEquals(m_localPlayer, this)) m_localPlayer = null;
    }

    public static List<Player> GetAllPlayers() => s_players;
    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;
    public override string GetHoverName() => m_playerName;
    public override bool IsPlayer() => true;
    public override Skills GetSkills() => m_skills;

    public override void RaiseSkill(Skills.SkillType skill, float value = 1f)
    {
        if (m_skills) m_skills.RaiseSkill(skill, value);
    }

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (ReferenceEquals(m_localPlayer, this) && MessageHud.instance) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    protected override void Update()
    {
        base.Update();
        if (m_dead || !IsOwner()) return;
        float dt = Time.deltaTime;
        UpdateFood(dt);
        UpdateStats(dt);
        UpdateEnvStatusEffects(dt);
        m_guardianPowerCooldown = Mathf.Max(0f, m_guardianPowerCooldown - dt);
        m_dodgeTimer -= dt;
        if (m_doodadController != null && !m_doodadController.IsValid()) StopDoodadControl();
        if (m_currentStation && Vector3.Distance(m_currentStation.transform.position, transform.position) > m_currentStation.m_rangeBuild) m_currentStation = null;
        if (!m_onGround || new Vector3(m_currentVel.x, 0f, m_currentVel.z).sqrMagnitude < 0.01f) return;
        if (m_crouch) RaiseSkill(Skills.SkillType.Sneak, dt);
        else if (m_run && !IsEncumbered())
        {
            UseStamina(m_runStaminaDrain * dt);
            RaiseSkill(Skills.SkillType.Run, dt);
        }
    }

    private void UpdateFood(float dt)
    {
        m_foods.RemoveAll(food => (food.m_time -= dt) <= 0f);
        float hp = m_baseHP, stamina = m_baseStamina, eitr = 0f, regen = 0f;
        foreach (var food in m_foods)
        {
            // Each food counts in full for as long as it lasts; in Valheim the health, stamina and
            // eitr a food gives shrink as its time runs out.
            hp += food.m_shared.m_food;
            stamina += food.m_shared.m_foodStamina;
            eitr += food.m_shared.m_foodEitr;
            regen += food.m_shared.m_foodRegen;
        }
        SetMaxHealth(hp);
        SetMaxStamina(stamina, true);
        SetMaxEitr(eitr, true);
        if ((m_foodRegenTimer += dt) < 10f) return;
        m_foodRegenTimer = 0f;
        Heal(regen);
    }

    private void UpdateStats(float dt)
    {
        if ((m_staminaRegenTimer -= dt) <= 0f && m_stamina < m_maxStamina)
        {
            float multiplier = 1f;
            m_seman.ModifyStaminaRegen(ref multiplier);
            m_stamina = Mathf.Min(m_maxStamina, m_stamina + m_staminaRegen * multiplier * dt);
        }
        if ((m_eitrRegenTimer -= dt) <= 0f && m_eitr < m_maxEitr)
            m_eitr = Mathf.Min(m_maxEitr, m_eitr + m_eitrRegen * (1f + GetEquipmentEitrRegenModifier()) * dt);
    }

    // Wet while in water; Rested after 20 s near a fire, longer by the comfort level.
    private void UpdateEnvStatusEffects(float dt)
    {
        if (IsSwimming()) m_seman.AddStatusEffect(SEMan.s_statusEffectWet, true);
        bool warm = Piece.s_allPieces.Exists(p => p && p.m_comfortGroup == Piece.ComfortGroup.Fire && Vector3.Distance(p.transform.position, transform.position) < SE_Rested.c_comfortRadius);
        m_restTimer = warm ? m_restTimer + dt : 0f;
        if (m_restTimer < 20f || m_seman.HaveStatusEffect(s_rested)) return;
        var rested = m_seman.AddStatusEffect(s_rested, true);
        if (rested) rested.m_ttl += 60f * (SE_Rested.CalculateComfortLevel(this) - 1);
    }

    public float GetEquipmentEitrRegenModifier()
    {
        float modifier = 0f;
        foreach (var item in WornItems()) modifier += item.m_shared.m_eitrRegenModifier;
        return modifier;
    }

    public float GetStamina() => m_stamina;
    public float GetMaxStamina() => m_maxStamina;
    public float GetEitr() => m_eitr;
    public float GetMaxEitr() => m_maxEitr;
    public override bool HaveStamina(float amount = 0f) => amount <= 0f ? m_stamina > 0f : m_stamina >= amount;
    public override bool HaveEitr(float amount = 0f) => amount <= 0f ? m_eitr > 0f : m_eitr >= amount;

    public override void UseStamina(float stamina)
    {
        if (stamina <= 0f) return;
        m_stamina = Mathf.Max(0f, m_stamina - stamina);
        m_staminaRegenTimer = m_staminaRegenDelay;
    }

    public override void UseEitr(float eitr)
    {
        if (eitr <= 0f) return;
        m_eitr = Mathf.Max(0f, m_eitr - eitr);
        m_eitrRegenTimer = m_eitrRegenDelay;
    }

    public void AddEitr(float v) => m_eitr = Mathf.Min(m_maxEitr, m_eitr + v);

    /// <summary>
    /// flashBar is ignored here; in Valheim it flashes the HUD's stamina bar when the maximum
    /// grows.
    /// </summary>
    public void SetMaxStamina(float stamina, bool flashBar)
    {
        if (stamina > m_maxStamina) m_stamina += stamina - m_maxStamina;
        m_maxStamina = stamina;
        m_stamina = Mathf.Min(m_stamina, stamina);
    }

    public void SetMaxEitr(float eitr, bool flashBar)
    {
        if (eitr > m_maxEitr) m_eitr += eitr - m_maxEitr;
        m_maxEitr = eitr;
        m_eitr = Mathf.Min(m_eitr, eitr);
    }

    public float GetMaxCarryWeight()
    {
        float limit = m_maxCarryWeight;
        m_seman.ModifyMaxCarryWeight(m_maxCarryWeight, ref limit);
        return limit;
    }

    public override bool IsEncumbered() => m_inventory.GetTotalWeight() > GetMaxCarryWeight();
    public override bool InDodge() => m_dodgeTimer > 0f;

    protected override float GetMoveSpeed()
    {
        float speed = m_crouch || IsEncumbered() ? m_crouchSpeed : m_run && m_stamina > 0f ? m_runSpeed : m_speed, modifier = 0f;
        foreach (var item in WornItems()) modifier += item.m_shared.m_movementModifier;
        return speed * Mathf.Max(0f, 1f + modifier);
    }

    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge = false)
    {
        if (m_dead) return;
        if (m_doodadController != null)
        {
            m_doodadController.ApplyControlls(movedir, m_lookDir, run, autoRun, blockHold);
            movedir = Vector3.zero;
            if (jump) StopDoodadControl();
            jump = false;
        }
        if (crouch) m_crouch = !m_crouch;
        Vector3 forward = new Vector3(m_lookDir.x, 0f, m_lookDir.z);
        forward = forward.sqrMagnitude > 1e-4f ? forward.normalized : transform.forward;
        SetMoveDir(forward * movedir.z + Vector3.Cross(Vector3.up, forward) * movedir.x);
        SetRun(run || autoRun);
        if (jump) Jump();
        if (dodge && m_onGround && !InAttack() && !InDodge() && HaveStamina(m_dodgeStaminaUsage))
        {
            UseStamina(m_dodgeStaminaUsage);
            m_dodgeTimer = 0.5f;
        }
        if (InAttack()) return;
        if (attack || attackHold) StartAttack(null, false);
        else if (secondaryAttack || secondaryAttackHold) StartAttack(null, true);
    }

    // As using an item from the inventory or hotbar: equipment toggles, anything else is consumed.
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (!item.IsEquipable()) ConsumeItem(inventory ?? m_inventory, item);
        else if (IsItemEquiped(item)) UnequipItem(item);
        else EquipItem(item);
    }

    public bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        if (!CanConsumeItem(item, checkWorldLevel)) return false;
        var shared = item.m_shared;
        if (shared.m_food > 0f && !EatFood(item)) return false;
        if (shared.m_consumeStatusEffect) m_seman.AddStatusEffect(shared.m_consumeStatusEffect, true);
        inventory.RemoveOneItem(item);
        return true;
    }

    public bool EatFood(ItemDrop.ItemData item)
    {
        var shared = item.m_shared;
        if (shared.m_food <= 0f && shared.m_foodStamina <= 0f && shared.m_foodEitr <= 0f) return false;
        float burn = shared.m_foodBurnTime > 0f ? shared.m_foodBurnTime : 1800f;
        var same = m_foods.Find(food => food.m_shared.m_name == shared.m_name);
        var oldest = same ?? (m_foods.Count < 3 ? null : m_foods.Find(food => food.m_time <= burn * 0.5f));
        if (same != null && same.m_time > burn * 0.5f || m_foods.Count >= 3 && oldest == null)
        {
            Message(MessageHud.MessageType.Center, "$msg_nomore");
            return false;
        }
        m_foods.Remove(oldest);
        m_foods.Add(new Food { m_shared = shared, m_time = burn });
        UpdateFood(0f);
        return true;
    }

    public void GetAvailableRecipes(ref List<Recipe> available)
    {
        available ??= new List<Recipe>();
        available.Clear();
        var station = GetCurrentCraftingStation();
        if (!ObjectDB.instance) return;
        foreach (var recipe in ObjectDB.instance.m_recipes)
            if (recipe && recipe.m_enabled && recipe.m_item && (station ? recipe.m_craftingStation && recipe.m_craftingStation.m_name == station.m_name : !recipe.m_craftingStation))
                available.Add(recipe);
    }

    public bool HaveRequirements(Recipe piece, bool discover, int qualityLevel)
    {
        foreach (var requirement in piece.m_resources)
            if (requirement != null && requirement.m_resItem && m_inventory.CountItems(requirement.m_resItem.m_itemData.m_shared.m_name) < requirement.GetAmount(qualityLevel)) return false;
        return true;
    }

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel)
    {
        foreach (var requirement in requirements)
            if (requirement != null && requirement.m_resItem) m_inventory.RemoveItem(requirement.m_resItem.m_itemData.m_shared.m_name, requirement.GetAmount(qualityLevel));
    }

    // As the crafting panel (InventoryGui.DoCrafting): an available recipe is paid for at its quality and crafted, or `upgrade` rises one quality.
    public ItemDrop.ItemData Craft(Recipe recipe, ItemDrop.ItemData upgrade = null)
    {
        var available = new List<Recipe>();
        GetAvailableRecipes(ref available);
        int quality = upgrade != null ? upgrade.m_quality + 1 : 1;
        if (!available.Contains(recipe) || (upgrade != null && quality > upgrade.m_shared.m_maxQuality) || !HaveRequirements(recipe, false, quality)) return null;
        ConsumeResources(recipe.m_resources, quality);
        if (upgrade == null) return m_inventory.AddItem(recipe.m_item.gameObject, recipe.m_amount);
        upgrade.m_quality = quality;
        return upgrade;
    }

    public CraftingStation GetCurrentCraftingStation() => m_currentStation;
    public void SetCraftingStation(CraftingStation station) => m_currentStation = station;

    public bool HaveUniqueKey(string name) => m_uniqueKeys.Contains(name);
    public void AddUniqueKey(string name) => m_uniqueKeys.Add(name);
    public Heightmap.Biome GetCurrentBiome() => Heightmap.FindBiome(transform.position);

    public void SetGuardianPower(string name) => m_guardianSE = ObjectDB.instance ? ObjectDB.instance.GetStatusEffect(name.GetStableHashCode()) : null;

    public bool ActivateGuardianPower()
    {
        if (m_guardianPowerCooldown > 0f || !m_guardianSE || m_dead) return false;
        foreach (var player in s_players)
            if (player && !player.IsDead() && Vector3.Distance(player.transform.position, transform.position) <= 10f)
                player.GetSEMan().AddStatusEffect(m_guardianSE, true);
        m_guardianPowerCooldown = m_guardianSE.m_cooldown;
        return true;
    }

    public GameObject GetHoverObject()
    {
        GameObject hover = null;
        float best = m_maxInteractDistance;
        foreach (var hit in Physics.RaycastAll(GetEyePoint(), m_lookDir, m_maxInteractDistance, Physics.AllLayers, QueryTriggerInteraction.Collide))
            if (hit.distance <= best && !hit.collider.transform.IsChildOf(transform)) { best = hit.distance; hover = hit.collider.gameObject; }
        return hover;
    }

    public void Interact(GameObject go, bool hold, bool alt)
    {
        if (!go || m_dead || InAttack()) return;
        var station = go.GetComponentInParent<CraftingStation>();
        if (station) SetCraftingStation(station);
        else go.GetComponentInParent<Interactable>()?.Interact(this, hold, alt);
    }

    public void StartDoodadControl(IDoodadController shipControl) => m_doodadController = shipControl;
    public IDoodadController GetDoodadController() => m_doodadController;

    public void StopDoodadControl()
    {
        if (m_doodadController == null) return;
        if (m_doodadController.IsValid()) m_doodadController.OnUseStop(this);
        m_doodadController = null;
        AttachStop();
    }
}

// Drives the local player from the buttons the host holds in ZInput, as the game's PlayerController does from the keyboard; keeps the hover text the HUD would show.
public class PlayerController : MonoBehaviour
{
    public string m_hoverText = "";
    private Player m_character;
    private readonly HashSet<string> m_last = new HashSet<string>();

    private void Awake() => m_character = GetComponent<Player>();

    private void Update()
    {
        if (!m_character || !ReferenceEquals(m_character, Player.m_localPlayer)) return;
        bool Held(string button) => ZInput.GetButton(button);
        bool Down(string button) => Held(button) && !m_last.Contains(button);
        var hover = m_character.GetHoverObject();
        m_hoverText = hover ? hover.GetComponentInParent<Hoverable>()?.GetHoverText() ?? "" : "";
        if (Down("Use"))
        {
            if (hover) m_character.Interact(hover, false, Held("AltPlace"));
            else if (m_character.GetDoodadController() != null) m_character.StopDoodadControl();
        }
        if (Down("GP")) m_character.ActivateGuardianPower();
        var move = new Vector3((Held("Right") ? 1f : 0f) - (Held("Left") ? 1f : 0f), 0f, (Held("Forward") ? 1f : 0f) - (Held("Backward") ? 1f : 0f));
        m_character.SetControls(move, Down("Attack"), Held("Attack"), Down("SecondaryAttack"), Held("SecondaryAttack"), Down("Block"), Held("Block"),
            Down("Jump"), Down("Crouch"), Held("Run"), Held("AutoRun"), Down("Dodge"));
        m_last.Clear();
        m_last.UnionWith(ZInput.m_held);
    }
}

// Host-only (not Valheim API): completes the data file's Player prefab with the parts the flows use.
public static class PlayerPrefab
{
    public static void Complete(GameObject go)
    {
        var capsule = go.GetComponent<CapsuleCollider>() ?? go.AddComponent<CapsuleCollider>();
        capsule.center = new Vector3(0f, 0.9f, 0f);
        capsule.height = 1.8f;
        capsule.radius = 0.4f;
        var visual = Child(go.transform, "Visual");
        var body = Child(visual, "body");
        var skin = body.GetComponent<SkinnedMeshRenderer>() ?? body.gameObject.AddComponent<SkinnedMeshRenderer>();
        var texture = new Texture2D(4, 4) { name = "player_body_d" };
        var material = new Material(skin.sharedMaterial ? skin.sharedMaterial : new Material(Shader.Find("Standard"))) { name = "player_body" };
        material.SetColor("_SkinColor", Color.white);
        material.SetTexture("_ChestTex", texture);
        material.SetTexture("_LegsTex", texture);
        skin.sharedMaterial = material;
        var spine = Child(visual, "Armature/Hips/Spine/Spine1/Spine2");
        var vis = go.GetComponent<VisEquipment>() ?? go.AddComponent<VisEquipment>();
        vis.m_bodyModel = skin;
        vis.m_helmet = Child(spine, "Neck/Head");
        vis.m_rightHand = Child(spine, "RightShoulder/RightArm/RightForeArm/RightHand");
        vis.m_leftHand = Child(spine, "LeftShoulder/LeftArm/LeftForeArm/LeftHand");
        skin.rootBone = Child(visual, "Armature/Hips");
        skin.bones = new[] { skin.rootBone, spine, vis.m_helmet, vis.m_rightHand, vis.m_leftHand };
        if (!go.GetComponent<PlayerController>()) go.AddComponent<PlayerController>();
    }

    private static Transform Child(Transform t, string path)
    {
        foreach (var name in path.Split('/'))
        {
            var next = t.Find(name);
            if (!next)
            {
                next = new GameObject(name).transform;
                next.SetParent(t, false);
            }
            t = next;
        }
        return t;
    }
}
