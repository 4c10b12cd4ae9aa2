// Stand-in for Valheim's Sadle (plain: a player attaches to the creature's seat and steers it through the doodad controls; the rider is kept in the creature's ZDO).
using UnityEngine;

public class Sadle : MonoBehaviour, Interactable, IDoodadController
{
    private enum Speed { Stop, Walk, Run, Turn }

    public string m_hoverText = "";
    public float m_maxUseRange = 10f;
    public Transform m_attachPoint;
    public Vector3 m_detachOffset = new Vector3(0f, 0.5f, -1.5f);
    public string m_attachAnimation = "attach_lox";
    private Vector3 m_controlDir;
    private Speed m_speed;

    private Character Creature => GetComponentInParent<Character>(true);
    private ZDO Zdo => GetComponentInParent<ZNetView>(true) is ZNetView view && view ? view.GetZDO() : null;
    private long User => Zdo != null ? Zdo.GetLong(ZDOVars.s_user) : 0L;

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        var player = character as Player;
        if (repeat || alt || !player || !Creature || HaveValidUser() || Vector3.Distance(player.transform.position, transform.position) > m_maxUseRange) return false;
        // The rider is written straight into the ZDO here, whereas the game asks the creature's
        // owner for control over an RPC.
        Zdo?.Set(ZDOVars.s_user, player.GetZDOID().UserID);
        m_speed = Speed.Stop;
        player.StartDoodadControl(this);
        player.AttachStart(m_attachPoint ? m_attachPoint : transform, Creature.gameObject, false, false, false, m_attachAnimation, m_detachOffset);
        return true;
    }

    public bool HaveValidUser()
    {
        long user = User;
        if (user == 0L) return false;
        foreach (var player in Player.GetAllPlayers())
            if (player && player.GetZDOID().UserID == user) return ReferenceEquals(player.GetDoodadController(), this);
        return false;
    }

    public void OnUseStop(Player player)
    {
        Zdo?.Set(ZDOVars.s_user, 0L);
        m_speed = Speed.Stop;
        if (Creature) Creature.SetMoveDir(Vector3.zero);
        if (player) player.AttachStop();
    }

    public void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block)
    {
        var creature = Creature;
        Vector3 flat = new Vector3(lookDir.x, 0f, lookDir.z);
        m_controlDir = flat.sqrMagnitude > 1e-4f ? flat.normalized : creature ? creature.transform.forward : Vector3.forward;
        if (moveDir.z > 0.1f || autoRun) m_speed = run ? Speed.Run : Speed.Walk;
        else if (Mathf.Abs(moveDir.x) > 0.1f && creature)
        {
            m_speed = Speed.Turn;
            m_controlDir = Quaternion.Euler(0f, Mathf.Sign(moveDir.x) * 5f, 0f) * creature.transform.forward;
        }
        else m_speed = Speed.Stop;
    }

    public bool UpdateRiding(float dt)
    {
        var creature = Creature;
        if (!creature || !HaveValidUser()) return false;
        creature.SetMoveDir(m_speed is Speed.Walk or Speed.Run ? m_controlDir : Vector3.zero);
        creature.SetRun(m_speed == Speed.Run);
        if (m_speed != Speed.Stop) creature.SetLookDir(m_controlDir);
        return true;
    }

    public bool IsValid() => this;
}
