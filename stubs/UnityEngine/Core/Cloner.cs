// Stand-in for Unity's instantiation: copies serialized fields as Unity's serializer does (see Object.Instantiate).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal sealed class Cloner
    {
        private const BindingFlags Declared = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        private static readonly Dictionary<Type, FieldInfo[]> s_fields = new Dictionary<Type, FieldInfo[]>();
        private static readonly HashSet<Type> s_engineBases = new HashSet<Type>
            { typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(ScriptableObject), typeof(GameObject), typeof(Transform) };
        private static readonly MethodInfo s_memberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        private readonly Dictionary<Object, Object> m_map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);

        internal static Object Instantiate(Object original, Transform parent, bool worldPositionStays, (Vector3, Quaternion)? pose)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            var cloner = new Cloner();
            if (original is GameObject || original is Component)
            {
                var source = original is Component c ? c.gameObject : (GameObject)original;
                var root = cloner.CloneHierarchy(source);
                root.m_name = source.m_name + "(Clone)";
                var t = root.transform;
                if (parent) t.AttachTo(parent, false);
                else Engine.AddRoot(root);
                if (pose.HasValue) { t.position = pose.Value.Item1; t.rotation = pose.Value.Item2; }
                else if (parent && worldPositionStays) { t.position = source.transform.position; t.rotation = source.transform.rotation; }
                Engine.Activate(root);
                return cloner.m_map[original];
            }
            var copy = (Object)Activator.CreateInstance(original.GetType(), true);
            cloner.CopyFields(original, copy, original.GetType());
            copy.m_name = original.m_name + "(Clone)";
            copy.hideFlags = original.hideFlags;
            return copy;
        }

        private GameObject CloneHierarchy(GameObject source)
        {
            var pairs = new List<(Component, Component)>();
            var root = Shell(source, pairs);
            foreach (var (from, to) in pairs) CopyFields(from, to, from.GetType());
            return root;
        }

        private GameObject Shell(GameObject src, List<(Component, Component)> pairs)
        {
            var go = new GameObject(src.m_name, false) { layer = src.layer, tag = src.tag, hideFlags = src.hideFlags };
            go.m_activeSelf = src.m_activeSelf;
            m_map[src] = go;
            m_map[src.transform] = go.transform;
            go.transform.CopyLocal(src.transform);
            foreach (var component in src.m_components)
            {
                if (component is Transform) continue;
                var clone = (Component)Activator.CreateInstance(component.GetType(), true);
                go.Attach(clone);
                if (component is Behaviour b) ((Behaviour)clone).m_enabled = b.m_enabled;
                m_map[component] = clone;
                pairs.Add((component, clone));
            }
            foreach (var child in src.transform.Children())
                Shell(child.gameObject, pairs).transform.AttachTo(go.transform, false);
            return go;
        }

        private static bool IsEngineType(Type t) => t.Namespace != null && t.Namespace.StartsWith("UnityEngine", StringComparison.Ordinal);

        private static FieldInfo[] Fields(Type type)
        {
            lock (s_fields)
            {
                if (s_fields.TryGetValue(type, out var cached)) return cached;
                var list = new List<FieldInfo>();
                for (var t = type; t != null && t != typeof(object) && !s_engineBases.Contains(t); t = t.BaseType)
                {
                    bool engine = IsEngineType(t);
                    foreach (var f in t.GetFields(Declared))
                    {
                        if ((f.Attributes & FieldAttributes.NotSerialized) != 0 || f.IsLiteral) continue;
                        if (!engine && (f.IsInitOnly || !(f.IsPublic || f.IsDefined(typeof(SerializeField), false)))) continue;
                        if (!engine && !Serializable(f.FieldType)) continue;
                        list.Add(f);
                    }
                }
                return s_fields[type] = list.ToArray();
            }
        }

        private static bool Serializable(Type t)
        {
            // Any struct counts as serializable here, whereas Unity copies only its built-in
            // structs and structs marked [Serializable]. Arrays and lists of arrays or lists also
            // pass the two checks below, though Unity does not serialize nested collections and
            // drops such fields.
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t.IsValueType || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return t.GetArrayRank() == 1 && Serializable(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Serializable(t.GetGenericArguments()[0]);
            return t.IsClass && !t.IsAbstract && t.IsDefined(typeof(SerializableAttribute), false) && !typeof(Delegate).IsAssignableFrom(t)
                && !t.IsGenericType;
        }

        private void CopyFields(object from, object to, Type type, int depth = 0)
        {
            foreach (var f in Fields(type)) f.SetValue(to, Copy(f.GetValue(from), depth));
        }

        private object Copy(object value, int depth)
        {
            if (value == null || value is string) return value;
            if (value is Object o) return m_map.TryGetValue(o, out var mapped) ? mapped : o;
            var t = value.GetType();
            if (t.IsPrimitive || t.IsEnum || value is Delegate) return value;
            if (depth > 10) return null;
            if (value is Array array)
            {
                var copy = Array.CreateInstance(t.GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++) copy.SetValue(Copy(array.GetValue(i), depth + 1), i);
                return copy;
            }
            if (value is IDictionary dictionary)
            {
                var copy = (IDictionary)Activator.CreateInstance(t);
                foreach (DictionaryEntry entry in dictionary) copy[entry.Key] = Copy(entry.Value, depth + 1);
                return copy;
            }
            if (value is IList list)
            {
                var copy = (IList)Activator.CreateInstance(t);
                foreach (var item in list) copy.Add(Copy(item, depth + 1));
                return copy;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(HashSet<>))
                return Activator.CreateInstance(t, value);
            if (t.IsValueType)
            {
                var boxed = s_memberwiseClone.Invoke(value, null);
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    if (!f.FieldType.IsPrimitive && !f.FieldType.IsEnum) f.SetValue(boxed, Copy(f.GetValue(value), depth + 1));
                return boxed;
            }
            if (!t.IsDefined(typeof(SerializableAttribute), false) && !IsEngineType(t)) return value;
            object instance;
            try { instance = Activator.CreateInstance(t, true); }
            catch (MissingMethodException) { instance = RuntimeHelpers.GetUninitializedObject(t); }
            CopyFields(value, instance, t, depth + 1);
            return instance;
        }
    }
}
