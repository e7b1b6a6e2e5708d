// Stand-in for the Unity engine: Object (fake null, destruction, lookup and cloning).
using System;

namespace UnityEngine
{
    public enum HideFlags
    {
        HideInHierarchy = 1,
        HideAndDontSave = 61
    }

    /// <summary>
    /// Base of every engine object. A destroyed object compares equal to null, as in Unity.
    /// </summary>
    public class Object
    {
        /// <summary>Set when the object is destroyed; from then on it equals null.</summary>
        internal bool destroyed;

        public virtual string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => o != null;

        public override bool Equals(object other) => other is Object o ? this == o : other is null && destroyed;

        public override int GetHashCode() => base.GetHashCode();

        /// <summary>Destroyed at the end of the current frame (OnDisable, then OnDestroy).</summary>
        public static void Destroy(Object obj) => EngineLoop.QueueDestroy(obj);

        public static void DestroyImmediate(Object obj) => EngineLoop.DestroyNow(obj);

        /// <summary>The object's GameObject survives scene loads.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.dontDestroyOnLoad = true;
        }

        /// <summary>The first live component of type T on an active GameObject, or null.</summary>
        public static T FindAnyObjectByType<T>() where T : Object
        {
            foreach (var go in EngineLoop.objects)
            {
                if (go.destroyed || !go.activeInHierarchy) continue;
                foreach (var c in go.components)
                    if (c is T found && !c.destroyed) return found;
            }
            return null;
        }

        /// <summary>Clones original at the scene root (see the overload with a parent).</summary>
        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);

        /// <summary>
        /// Clones a GameObject (or a component's GameObject) with its children and components under
        /// parent, keeping the local placement. Component fields are copied shallowly.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            var source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null) throw new ArgumentException("Only GameObjects and components can be instantiated.");
            var clone = GameObject.Clone(source, parent);
            clone.name = source.name + "(Clone)";
            clone.SetActive(source.activeSelf);
            if (original is GameObject) return clone as T;
            return clone.components[source.components.IndexOf((Component)(Object)original)] as T;
        }
    }
}
