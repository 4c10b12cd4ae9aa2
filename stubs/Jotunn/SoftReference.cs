// Stand-in for Valheim's SoftReferenceableAssets.SoftReference<T> (plain: a resolved asset, loaded while referenced).
using UnityEngine;

namespace SoftReferenceableAssets
{
    public struct SoftReference<T> where T : Object
    {
        private readonly T _target;
        private int _references;

        internal SoftReference(T target)
        {
            _target = target;
            _references = 0;
        }

        public bool IsValid => _target;
        public bool IsLoaded => _references > 0 && IsValid;
        public T Asset => IsLoaded ? _target : null;

        public void Load()
        {
            if (!IsValid) throw new System.InvalidOperationException("Can't load an invalid soft reference.");
            _references++;
        }

        /// <summary>
        /// An empty body in this stub, since Load makes Asset available at once; Valheim's version
        /// blocks until the asset has finished loading.
        /// </summary>
        public void WaitForLoadToComplete() { }
        public void HoldReference() => Load();
    }
}
