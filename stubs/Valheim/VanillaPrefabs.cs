// Stand-in for the game's vanilla prefabs: blank placeholders built from vanilla-prefabs.txt (format at its top) under an inactive container.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

public static class VanillaPrefabs
{
    public static readonly List<GameObject> Prefabs = new List<GameObject>();
    public static readonly List<GameObject> Items = new List<GameObject>();
    public static readonly List<Recipe> Recipes = new List<Recipe>();
    public static readonly List<StatusEffect> StatusEffects = new List<StatusEffect>();
    private static readonly Dictionary<string, GameObject> s_prefabs = new Dictionary<string, GameObject>();
    private static readonly Dictionary<string, ScriptableObject> s_scriptables = new Dictionary<string, ScriptableObject>();
    private static readonly Dictionary<string, Object> s_assets = new Dictionary<string, Object>();
    private const BindingFlags All = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
    private static GameObject s_root;

    // kind: components added in order; * marks the object that plain `field=value` tokens set (an item's is its SharedData)
    private const string Kinds = "item:item:ZNetView *ItemDrop|humanoid:character:ZNetView Rigidbody CapsuleCollider *Humanoid MonsterAI CharacterDrop|player:character:ZNetView Rigidbody CapsuleCollider *Player Skills|" +
        "projectile:Default:ZNetView *Projectile|aoe:Default:ZNetView *Aoe|spawn:Default:*SpawnAbility|effect:Default:*TimedDestruction|" +
        "piece:piece:ZNetView *Piece BoxCollider|station:piece:ZNetView Piece BoxCollider *CraftingStation|pickable:piece_nonsolid:ZNetView *Pickable BoxCollider|" +
        "trader:character:ZNetView *Trader CapsuleCollider|tree:static_solid:ZNetView *TreeBase BoxCollider|log:Default:ZNetView *TreeLog ImpactEffect BoxCollider";

    /// <summary>
    /// The placeholders are built at runtime from a text resource and hold only the components,
    /// fields and children that the text names, while the game's prefabs come fully built from its
    /// asset data.
    /// </summary>
    public static void Load()
    {
        if (s_root) return;
        s_root = new GameObject("VanillaPrefabs");
        s_root.SetActive(false);
        var kinds = Kinds.Split('|').Select(k => k.Split(':')).ToDictionary(k => k[0]);
        using var stream = typeof(VanillaPrefabs).Assembly.GetManifestResourceStream("Valheim.vanilla-prefabs.txt");
        var lines = new StreamReader(stream).ReadToEnd().Split('\n').Select(l => l.Trim())
            .Where(l => l.Length > 0 && l[0] != '#').Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(t => t.Replace('+', ' ')).ToArray()).ToList();
        var mains = lines.Select(line => Create(line[0], line[1], line, kinds)).ToList();
        for (int i = 0; i < lines.Count; i++)
            foreach (var token in lines[i].Skip(2))
                try { Apply(mains[i] is ScriptableObject ? null : s_prefabs[lines[i][0]], mains[i], token); }
                catch (Exception e) { throw new InvalidDataException($"vanilla-prefabs.txt: {lines[i][0]} '{token}': {e.Message}", e); }
        foreach (var player in mains.OfType<Player>()) PlayerPrefab.Complete(player.gameObject);
    }

    private static object Create(string name, string kind, string[] line, Dictionary<string, string[]> kinds)
    {
        if (kind == "se" || kind == "recipe")
        {
            var cls = line.FirstOrDefault(t => t.StartsWith("class="))?.Substring(6) ?? (kind == "se" ? "SE_Stats" : "Recipe");
            var so = ScriptableObject.CreateInstance(FindType(cls));
            so.name = name;
            s_scriptables[name] = so;
            if (so is StatusEffect se) { se.m_name = "$se_" + name.ToLowerInvariant(); StatusEffects.Add(se); }
            else { var r = (Recipe)so; r.m_item = s_prefabs.GetValueOrDefault(name.Replace("Recipe_", ""))?.GetComponent<ItemDrop>(); Recipes.Add(r); }
            return so;
        }
        var spec = kinds[kind];
        var go = new GameObject(name);
        go.transform.SetParent(s_root.transform, false);
        go.layer = LayerMask.NameToLayer(spec[1]);
        object main = null;
        foreach (var comp in spec[2].Split(' '))
        {
            var c = go.AddComponent(FindType(comp.TrimStart('*')));
            if (comp[0] == '*') main = c;
            if (c is CapsuleCollider capsule) capsule.center = Vector3.up;
        }
        s_prefabs[name] = go;
        Prefabs.Add(go);
        string lower = name.ToLowerInvariant();
        if (main is ItemDrop drop)
        {
            Items.Add(go);
            drop.m_itemData.m_dropPrefab = go;
            main = drop.m_itemData.m_shared;
            // These tokens always come from the lowercased prefab name, and so does the
            // status-effect token set in Create; the game's own tokens do not always follow that
            // pattern.
            drop.m_itemData.m_shared.m_name = "$item_" + lower;
            drop.m_itemData.m_shared.m_description = "$item_" + lower + "_description";
            drop.m_itemData.m_shared.m_icons = new[] { (Sprite)Parse(name + "_icon", typeof(Sprite), go) };
            Model(Child(go.transform, "attach/model").gameObject, lower + "_mat");
        }
        else if (main is Character character)
        {
            character.m_name = "$enemy_" + lower;
            Model(Child(go.transform, "Visual/body").gameObject, "*" + lower + "_skin");
        }
        return main;
    }

    // token: @child/path[:token | =material], Component, Component.field=value, field=value (on the kind's object), layer=name, active=false
    private static void Apply(GameObject go, object main, string token)
    {
        var root = go;
        if (token[0] == '@')
        {
            int cut = token.IndexOfAny(new[] { ':', '=' });
            var child = Child(go.transform, cut < 0 ? token.Substring(1) : token.Substring(1, cut - 1)).gameObject;
            if (cut < 0) return;
            if (token[cut] == '=') { Model(child, token.Substring(cut + 1)); return; }
            go = child;
            main = null;
            token = token.Substring(cut + 1);
        }
        int eq = token.IndexOf('=');
        if (eq < 0) { Component(go, token); return; }
        var key = token.Substring(0, eq);
        var value = token.Substring(eq + 1);
        if (key == "class") return;
        if (key == "layer") { go.layer = LayerMask.NameToLayer(value); return; }
        if (key == "active") { go.SetActive(bool.Parse(value)); return; }
        var path = key.Split('.');
        var target = main;
        if (char.IsUpper(path[0][0])) { target = Component(go, path[0]); path = path.Skip(1).ToArray(); }
        Set(target, path, 0, value, root);
    }

    private static Component Component(GameObject go, string type) => go.GetComponent(FindType(type)) ?? go.AddComponent(FindType(type));

    private static Type FindType(string name) =>
        typeof(VanillaPrefabs).Assembly.GetType(name) ?? typeof(GameObject).Assembly.GetType("UnityEngine." + name) ?? throw new InvalidDataException("unknown type " + name);

    private static void Set(object target, string[] path, int i, string value, GameObject root)
    {
        var (type, get, set) = Member(target.GetType(), path[i]);
        if (i == path.Length - 1) { set(target, Parse(value, type, root)); return; }
        var inner = get(target) ?? Activator.CreateInstance(type);
        Set(inner, path, i + 1, value, root);
        set(target, inner);
    }

    private static (Type, Func<object, object>, Action<object, object>) Member(Type type, string name)
    {
        for (var t = type; t != null; t = t.BaseType)
        {
            var f = t.GetField("m_" + name, All) ?? t.GetField(name, All);
            if (f != null) return (f.FieldType, f.GetValue, f.SetValue);
        }
        var p = type.GetProperty(name) ?? throw new InvalidDataException($"{type.Name} has no m_{name}");
        return (p.PropertyType, p.GetValue, p.SetValue);
    }

    // values: numbers, enums, x,y,z vectors, r,g,b[,a] colours, prefab names (@path = a child of this prefab),
    // status effects / materials / primitive meshes / sprites by name, lists a,b and plain elements x:y:z (fields in declaration order)
    private static object Parse(string v, Type t, GameObject root)
    {
        if (t == typeof(string)) return v;
        if (t.IsEnum) return Enum.Parse(t, v.Replace('|', ','));
        if (t.IsPrimitive) return Convert.ChangeType(v, t, CultureInfo.InvariantCulture);
        var f = t == typeof(Vector3) || t == typeof(Color) ? v.Split(',').Select(x => float.Parse(x, CultureInfo.InvariantCulture)).ToArray() : null;
        if (t == typeof(Vector3)) return new Vector3(f[0], f[1], f[2]);
        if (t == typeof(Color)) return new Color(f[0], f[1], f[2], f.Length > 3 ? f[3] : 1f);
        if (t.IsArray || t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
        {
            var e = t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
            var items = v.Split(',').Select(p => Parse(p, e, root)).ToArray();
            if (!t.IsArray) { var list = (IList)Activator.CreateInstance(t); foreach (var item in items) list.Add(item); return list; }
            var array = Array.CreateInstance(e, items.Length);
            Array.Copy(items, array, items.Length);
            return array;
        }
        if (t == typeof(Material) || t == typeof(Mesh) || t == typeof(Sprite)) return Asset(v, t);
        if (typeof(Object).IsAssignableFrom(t))
        {
            if (typeof(ScriptableObject).IsAssignableFrom(t)) return s_scriptables.GetValueOrDefault(v) ?? throw new InvalidDataException("no asset " + v);
            var go = v[0] == '@' ? Child(root.transform, v.Substring(1)).gameObject : s_prefabs.GetValueOrDefault(v) ?? throw new InvalidDataException("no prefab " + v);
            return t == typeof(GameObject) ? go : t == typeof(Transform) ? go.transform : go.GetComponent(t) ?? throw new InvalidDataException(v + " has no " + t.Name);
        }
        var o = Activator.CreateInstance(t);
        var fields = t.GetFields(BindingFlags.Instance | BindingFlags.Public).OrderBy(x => x.MetadataToken).ToArray();
        var parts = v.Split(':');
        for (int i = 0; i < parts.Length; i++)
            if (parts[i].Length > 0) fields[i].SetValue(o, Parse(parts[i], fields[i].FieldType, root));
        return o;
    }

    // Shared blank assets: a material with a small pale texture, a primitive mesh, an icon sprite.
    private static Object Asset(string name, Type t)
    {
        // Unlike the game's art, every material, mesh and icon here is a shared blank: one pale
        // 4×4 texture for each material name, a Unity primitive mesh, or a white sprite.
        if (s_assets.TryGetValue(t.Name + name, out var asset)) return asset;
        if (t == typeof(Material))
        {
            var texture = new Texture2D(4, 4) { name = name + "_d" };
            texture.SetPixels(Enumerable.Repeat(new Color(0.75f, 0.68f, 0.55f, 1f), 16).ToArray());
            asset = new Material(Shader.Find("Standard")) { name = name, mainTexture = texture };
        }
        else if (t == typeof(Mesh))
        {
            var primitive = GameObject.CreatePrimitive(Enum.Parse<PrimitiveType>(name));
            asset = primitive.GetComponent<MeshFilter>().sharedMesh;
            Object.DestroyImmediate(primitive);
        }
        else asset = Sprite.Create(Texture2D.whiteTexture, new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f));
        asset.name = name;
        return s_assets[t.Name + name] = asset;
    }

    // material | *material (skinned) [:Primitive]
    private static void Model(GameObject go, string spec)
    {
        var parts = spec.TrimStart('*').Split(':');
        var mesh = (Mesh)Asset(parts.Length > 1 ? parts[1] : "Cube", typeof(Mesh));
        Renderer renderer;
        if (spec[0] == '*') { var skin = go.AddComponent<SkinnedMeshRenderer>(); skin.sharedMesh = mesh; renderer = skin; }
        else { go.AddComponent<MeshFilter>().sharedMesh = mesh; renderer = go.AddComponent<MeshRenderer>(); }
        renderer.sharedMaterial = (Material)Asset(parts[0], typeof(Material));
    }

    private static Transform Child(Transform t, string path)
    {
        foreach (var name in path.Split('/'))
        {
            var next = t.Find(name);
            if (!next) { next = new GameObject(name).transform; next.SetParent(t, false); }
            t = next;
        }
        return t;
    }
}
