// Stand-in for Valheim's BaseAI (plain: who is an enemy by faction, taming and aggravation, sight by distance, moving toward points, following, idle wandering).
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    public float m_viewRange = 50f, m_viewAngle = 90f, m_hearRange = 9999f, m_idleSoundInterval = 5f, m_idleSoundChance = 0.5f, m_randomMoveRange, m_randomMoveInterval = 5f;
    public bool m_mistVision, m_passiveAggresive, m_canBeAlerted = true;
    public EffectList m_idleSound = new EffectList();
    protected Character m_character;
    protected ZNetView m_nview;
    protected Tameable m_tamable;
    protected bool m_alerted, m_aggravated;
    private float m_idleSoundTimer, m_randomMoveTimer;
    private Vector3 m_spawnPoint, m_randomMoveTarget;
    private bool m_haveRandomMoveTarget;

    protected virtual void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
        m_tamable = GetComponent<Tameable>();
        m_spawnPoint = transform.position;
    }

    private void Update()
    {
        if (m_character && !m_character.IsDead() && (!m_nview || m_nview.IsOwner())) UpdateAI(Time.deltaTime);
    }

    protected virtual bool UpdateAI(float dt)
    {
        if ((m_idleSoundTimer += dt) < m_idleSoundInterval) return true;
        m_idleSoundTimer = 0f;
        if (Random.value < m_idleSoundChance) m_idleSound.Create(transform.position, Quaternion.identity);
        return true;
    }

    public static bool IsEnemy(Character a, Character b)
    {
        if (!a || !b || a == b) return false;
        bool sideA = PlayerSide(a), sideB = PlayerSide(b);
        if (sideA && sideB) return false;
        // The Dvergr stay neutral to the player's side until a player hurts them.
        if (sideA || sideB) return (sideA ? b : a) is var other && (other.m_faction != Character.Faction.Dverger || (other.GetComponent<BaseAI>() is BaseAI ai && ai && ai.m_aggravated));
        return false;
    }

    private static bool PlayerSide(Character c) => c.IsPlayer() || c.IsTamed() || c.m_faction is Character.Faction.Players or Character.Faction.PlayerSpawned;

    public bool IsEnemy(Character other) => IsEnemy(m_character, other);

    protected Character FindEnemy()
    {
        if (m_character.m_aiCannotTargetOthers) return null;
        Character best = null;
        // Only distance within view range decides here; view angle, hearing range and mist vision
        // are not checked, unlike Valheim's sight tests.
        float bestDistance = m_viewRange;
        foreach (var other in Character.GetAllCharacters())
        {
            if (!other || other.IsDead() || other.m_aiSkipTarget || !IsEnemy(other)) continue;
            float distance = Vector3.Distance(transform.position, other.transform.position);
            if (distance > bestDistance) continue;
            best = other;
            bestDistance = distance;
        }
        return best;
    }

    protected void Follow(GameObject go, float dt)
    {
        float distance = Vector3.Distance(go.transform.position, transform.position);
        if (distance < 3f) StopMoving();
        else MoveTo(go.transform.position, distance > 10f);
    }

    protected void MoveTo(Vector3 point, bool run)
    {
        Vector3 dir = point - transform.position;
        if (!m_character.m_flying) dir.y = 0f;
        MoveTowards(dir.normalized, run);
    }

    public void MoveTowards(Vector3 dir, bool run)
    {
        m_character.SetMoveDir(dir);
        m_character.SetRun(run);
        if (dir.sqrMagnitude > 1e-4f) m_character.SetLookDir(dir);
    }

    public void StopMoving() => m_character.SetMoveDir(Vector3.zero);

    protected void IdleMovement(float dt)
    {
        if ((m_randomMoveTimer -= dt) <= 0f && m_randomMoveRange > 0f)
        {
            m_randomMoveTimer = m_randomMoveInterval;
            Vector2 offset = Random.insideUnitCircle * m_randomMoveRange;
            m_randomMoveTarget = m_spawnPoint + new Vector3(offset.x, 0f, offset.y);
            m_haveRandomMoveTarget = true;
        }
        var to = m_randomMoveTarget - transform.position;
        to.y = 0f;
        if (m_haveRandomMoveTarget && to.magnitude > 0.5f) MoveTo(m_randomMoveTarget, false);
        else
        {
            m_haveRandomMoveTarget = false;
            StopMoving();
        }
    }

    public void ResetRandomMovement()
    {
        m_randomMoveTimer = m_randomMoveInterval;
        m_haveRandomMoveTarget = false;
    }

    public bool IsAlerted() => m_alerted;

    public void SetAlerted(bool alert)
    {
        if (!alert || m_canBeAlerted) m_alerted = alert;
    }

    public void SetDespawnInDay(bool despawn)
    {
        if (m_nview && m_nview.GetZDO() != null) m_nview.GetZDO().Set("DespawnInDay", despawn);
    }

    public virtual void OnDamaged(HitData hit)
    {
        SetAlerted(true);
        if (hit.GetAttacker() is Character attacker && attacker && attacker.IsPlayer()) m_aggravated = true;
    }
}
