/*
 * Recolours a projectile prefab and its attachments into a dim green palette and lays consecutive
 * projectiles out in a triangle. ApplyToAttack clones the attack's projectile once, attaches
 * RootboundTriangleProjectile, recolours the clone through Recolour and registers it. It then
 * points every later attack at that single cached clone. Recolour and Tint replace shared
 * materials with tinted copies. RootboundTriangleProjectile shifts each projectile once, using a
 * static counter shared by all instances to pick its corner.
 */
using System.Linq;
using System.Threading;
using HarmonyLib;
using UnityEngine;

namespace BELROLIA.RootboundWitch;

/// <summary>
/// Gives the summon weapon's projectile the Draugr Rot palette. Lights are
/// disabled; particles and renderers receive only colour/opacity changes;
/// model geometry and meshes are preserved exactly.
/// </summary>
internal static class DraugrRotVisuals
{
    private const string ProjectilePrefabName = "RootboundCrook_DraugrRotProjectile";
    private static readonly Color RotDark = new(0.006f, 0.022f, 0.010f, 0.10f);
    private static readonly Color RotLight = new(0.045f, 0.115f, 0.038f, 0.26f);
    private static readonly string[] ColourProperties = { "_Color", "_BaseColor", "_TintColor" };

    /// <summary>
    /// Built on the first call and reused afterwards, so later attacks get this clone regardless of
    /// which projectile they carried.
    /// </summary>
    private static GameObject _projectile;

    internal static void ApplyToAttack(Attack attack)
    {
        if (attack == null || !attack.m_attackProjectile)
        {
            return;
        }

        if (!_projectile)
        {
            _projectile = Jotunn.Managers.PrefabManager.Instance.CreateClonedPrefab(
                ProjectilePrefabName, attack.m_attackProjectile);
            _projectile.AddComponent<RootboundTriangleProjectile>();
            Recolour(_projectile);
            Jotunn.Managers.PrefabManager.Instance.AddPrefab(
                new Jotunn.Entities.CustomPrefab(_projectile, true));
            RootboundWitchPlugin.Log.LogInfo(
                $"Rootbound Crook projectile recoloured to the draugr-rot palette from {attack.m_attackProjectile.name}.");
        }

        // Every attack that reaches this line, including the first, ends up pointing at the cached
        // clone.
        attack.m_attackProjectile = _projectile;
    }

    internal static void Recolour(GameObject visual, bool keepSolidGeometryOpaque = false)
    {
        if (!visual)
        {
            return;
        }

        foreach (ParticleSystem particle in visual.GetComponentsInChildren<ParticleSystem>(true))
        {
            ParticleSystem.MainModule main = particle.main;
            Color darkEdge = new(RotDark.r, RotDark.g, RotDark.b, RotDark.a);
            Color brightCore = new(RotLight.r, RotLight.g, RotLight.b, RotLight.a);
            main.startColor = new ParticleSystem.MinMaxGradient(darkEdge, brightCore);
        }

        foreach (Light light in visual.GetComponentsInChildren<Light>(true))
        {
            // Lights are switched off and zeroed rather than tinted.
            light.enabled = false;
            light.intensity = 0f;
        }

        foreach (Renderer renderer in visual.GetComponentsInChildren<Renderer>(true))
        {
            // Each non-null material is copied before Tint changes it, so the source prefab's
            // shared materials are not modified. Null slots stay null, and Tint skips them.
            Material[] materials = renderer.sharedMaterials.Select(material =>
            {
                if (!material)
                {
                    return null;
                }
                return new Material(material);
            }).ToArray();
            foreach (Material material in materials)
            {
                // Particle and trail renderers count as airborne, so they get the fixed
                // translucent alpha and a transparent blend.
                Tint(material, renderer is ParticleSystemRenderer || renderer is TrailRenderer, keepSolidGeometryOpaque);
            }
            renderer.sharedMaterials = materials;
        }
    }

    private static void Tint(Material material, bool airborne, bool keepSolidGeometryOpaque)
    {
        if (!material)
        {
            return;
        }
        material.name = material.name + "_DraugrRot";

        foreach (string property in ColourProperties)
        {
            if (material.HasProperty(property))
            {
                Color authored = material.GetColor(property);
                // Brightness picks the shade: authored white (grayscale 1) becomes RotLight, black
                // becomes RotDark, and mid grey lands halfway between them.
                Color tinted = Color.Lerp(RotDark, RotLight, Mathf.Clamp01(authored.grayscale));
                // Airborne materials get alpha 0.20 and opaque geometry keeps 1. Anything else
                // gets 0.38 of its authored alpha, held between 0.22 and 0.42, so alpha 1 gives
                // 0.38 and alpha 0.5 gives 0.19, which is raised to 0.22.
                tinted.a = airborne ? 0.20f : keepSolidGeometryOpaque ? 1f : Mathf.Min(0.42f, Mathf.Max(0.22f, authored.a * 0.38f));
                material.SetColor(property, tinted);
            }
        }

        if (material.HasProperty("_EmissionColor"))
        {
            material.SetColor("_EmissionColor", Color.black);
        }
        material.DisableKeyword("_EMISSION");

        // Solid materials not flagged as opaque keep their blend settings and only receive the
        // reduced alpha.
        if (airborne)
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
        else if (keepSolidGeometryOpaque)
        {
            if (material.HasProperty("_Surface")) material.SetFloat("_Surface", 0f);
            if (material.HasProperty("_Mode")) material.SetFloat("_Mode", 0f);
            if (material.HasProperty("_SrcBlend")) material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.One);
            if (material.HasProperty("_DstBlend")) material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.Zero);
            if (material.HasProperty("_ZWrite")) material.SetInt("_ZWrite", 1);
            material.DisableKeyword("_SURFACE_TYPE_TRANSPARENT");
            material.DisableKeyword("_ALPHABLEND_ON");
            material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            // A render queue of -1 hands the queue back to the shader's default.
            material.renderQueue = -1;
        }
    }
}

/// <summary>
/// Moves each of three consecutive summon projectiles onto one corner of a
/// triangle around its flight line, once, when it first moves. Vanilla owns
/// the actual Projectile raycast and damage pipeline.
/// </summary>
internal sealed class RootboundTriangleProjectile : MonoBehaviour
{
    private static readonly AccessTools.FieldRef<Projectile, Character> Owner = AccessTools.FieldRefAccess<Projectile, Character>("m_owner");
    private static readonly AccessTools.FieldRef<Projectile, Vector3> Velocity = AccessTools.FieldRefAccess<Projectile, Vector3>("m_vel");
    private static readonly AccessTools.FieldRef<Projectile, Vector3> StartPoint = AccessTools.FieldRefAccess<Projectile, Vector3>("m_startPoint");
    private static int _sequence;

    private Projectile _projectile;
    private bool _placed;

    private void Awake()
    {
        _projectile = GetComponent<Projectile>();
    }

    /// <summary>
    /// Waits until the projectile has an owner and a speed of at least 0.1, then moves it exactly
    /// once.
    /// </summary>
    private void Update()
    {
        if (_placed || _projectile == null || Owner(_projectile) == null || Velocity(_projectile).sqrMagnitude < 0.01f)
        {
            return;
        }
        // The counter is static and incremented atomically, so corners cycle 0, 1, 2 across every
        // such projectile rather than per owner.
        int order = (Interlocked.Increment(ref _sequence) - 1) % 3;
        Vector3 forward = Vector3.ProjectOnPlane(Velocity(_projectile).normalized, Vector3.up).normalized;
        // A straight-up or straight-down flight flattens to nothing, so the owner's facing
        // supplies the forward direction instead.
        if (forward.sqrMagnitude < 0.01f)
        {
            forward = Vector3.ProjectOnPlane(Owner(_projectile).transform.forward, Vector3.up).normalized;
        }
        Vector3 lateral = Vector3.Cross(Vector3.up, forward).normalized;
        // Corners sit 120 degrees apart on a circle of radius 1.9. Order 0 lands 1.9 ahead, while
        // orders 1 and 2 land 0.95 behind and about 1.65 to either side.
        float angle = order * Mathf.PI * 2f / 3f + Mathf.PI / 2f;
        Vector3 offset = lateral * (Mathf.Cos(angle) * 1.9f) + forward * (Mathf.Sin(angle) * 1.9f);
        transform.position += offset;
        // The start point moves by the same offset, so it keeps matching the projectile's shifted
        // position.
        StartPoint(_projectile) += offset;
        _placed = true;
    }
}
