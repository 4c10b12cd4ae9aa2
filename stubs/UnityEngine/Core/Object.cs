// Stand-in for Unity's Object (plain: identity, names, Instantiate by Unity's serialization rules, Destroy).
using System;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        private static int s_nextId;
        internal int m_instanceId = ++s_nextId;
        internal string m_name = "";
        internal bool m_destroyed;

        public string name { get => GetName(); set => SetName(value); }
        public HideFlags hideFlags { get; set; }

        internal virtual string GetName() => m_name;
        internal virtual void SetName(string value) => m_name = value ?? "";
        public int GetInstanceID() => m_instanceId;
        public override string ToString() => name + " (" + GetType().FullName + ")";
        public override int GetHashCode() => m_instanceId;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !this;

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.m_destroyed;
        public static implicit operator bool(Object exists) => !IsNull(exists);
        public static bool operator ==(Object x, Object y)
        {
            bool xn = IsNull(x), yn = IsNull(y);
            return xn || yn ? xn && yn : ReferenceEquals(x, y);
        }
        public static bool operator !=(Object x, Object y) => !(x == y);

        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Instantiate((Object)original, position, rotation);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Instantiate((Object)original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            (T)Instantiate((Object)original, parent, worldPositionStays);

        public static Object Instantiate(Object original) => Cloner.Instantiate(original, null, false, null);
        public static Object Instantiate(Object original, Transform parent, bool worldPositionStays) =>
            Cloner.Instantiate(original, parent, worldPositionStays, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) =>
            Cloner.Instantiate(original, null, true, (position, rotation));

        public static void Destroy(Object obj) => Engine.DestroyLater(obj, 0f);
        public static void Destroy(Object obj, float t) => Engine.DestroyLater(obj, t);
        public static void DestroyImmediate(Object obj) => Engine.DestroyNow(obj);
        /// <summary>
        /// This does nothing here because the stub has no scenes, while Unity moves the target into
        /// its DontDestroyOnLoad scene.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>
        /// Only components are searched, so asking for GameObject or ScriptableObject always yields
        /// an empty array, unlike Unity, which returns such objects too.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object => Engine.AllComponents(false).OfType<T>().ToArray();
    }

    [Flags]
    public enum HideFlags
    {
        DontSave = 52, HideAndDontSave = 61
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) => this.order = order;
        public int order { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;
    }
}
