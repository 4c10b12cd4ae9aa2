// Stand-in for Valheim's interaction interfaces: IDestructible, IDoodadController, Interactable, Hoverable.
using UnityEngine;

public interface IDestructible
{
    void Damage(HitData hit);
}

public interface IDoodadController
{
    void OnUseStop(Player player);
    void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block);
    bool IsValid();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
}

/// <summary>
/// Valheim's Hoverable also declares GetHoverName, which this interface leaves out.
/// </summary>
public interface Hoverable
{
    string GetHoverText();
}
