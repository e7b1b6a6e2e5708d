// Stand-in for the Unity engine: GameObject, Component and Behaviour (no renderer).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// A named node of the scene: a Transform, a list of components and an active flag. New objects
    /// are active, at the scene root, and live until destroyed.
    /// </summary>
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelfValue = true;
        internal bool dontDestroyOnLoad;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            EngineLoop.objects.Add(this);
        }

        public Transform transform { get; }
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";

        public bool activeSelf => activeSelfValue;

        public bool activeInHierarchy => activeSelfValue && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (value == activeSelfValue) return;
            bool was = activeInHierarchy;
            activeSelfValue = value;
            if (activeInHierarchy != was) EngineLoop.ActiveChanged(this, !was);
        }

        /// <summary>Adds a component; a MonoBehaviour's Awake runs now if the object is active, else on activation.</summary>
        public T AddComponent<T>() where T : Component
        {
            var c = (T)Activator.CreateInstance(typeof(T), true);
            c.gameObject = this;
            components.Add(c);
            if (c is MonoBehaviour mb)
            {
                EngineLoop.behaviours.Add(mb);
                if (activeInHierarchy) EngineLoop.Awake(mb);
            }
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (var c in components)
                if (c is T found) return found;
            return default;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        internal void CollectComponents<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (var c in components)
                if (c is T t) found.Add(t);
            foreach (var child in transform.children) child.gameObject.CollectComponents(found, includeInactive);
        }

        /// <summary>Copies source and its subtree under parent; the copy's root stays inactive for the caller to activate.</summary>
        internal static GameObject Clone(GameObject source, Transform parent)
        {
            var go = new GameObject(source.name) { layer = source.layer, tag = source.tag, hideFlags = source.hideFlags };
            go.activeSelfValue = false;
            go.transform.localPosition = source.transform.localPosition;
            go.transform.localRotation = source.transform.localRotation;
            go.transform.localScale = source.transform.localScale;
            go.transform.SetParent(parent, false);
            foreach (var c in source.components)
                if (!(c is Transform)) go.components.Add(c.CloneFor(go));
            foreach (var child in source.transform.children.ToArray())
                Clone(child.gameObject, go.transform).activeSelfValue = child.gameObject.activeSelfValue;
            return go;
        }
    }

    /// <summary>Something attached to a GameObject.</summary>
    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        /// <summary>Components of type T on this object and all its descendants, depth first.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            gameObject.CollectComponents(found, includeInactive);
            return found.ToArray();
        }

        internal Component CloneFor(GameObject host)
        {
            var c = (Component)MemberwiseClone();
            c.gameObject = host;
            if (c is MonoBehaviour mb)
            {
                mb.awoken = mb.started = false;
                EngineLoop.behaviours.Add(mb);
            }
            return c;
        }
    }

    /// <summary>A component that can be switched on and off.</summary>
    public class Behaviour : Component
    {
        bool enabledValue = true;

        public bool enabled
        {
            get => enabledValue;
            set
            {
                if (value == enabledValue) return;
                enabledValue = value;
                if (!value && this is MonoBehaviour mb && mb.awoken && gameObject.activeInHierarchy)
                    EngineLoop.Send(mb, "OnDisable");
            }
        }
    }
}
