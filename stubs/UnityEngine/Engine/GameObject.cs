// Stand-in for the Unity engine (GameObject): plain. AddComponent runs Awake at once (when the object is active).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal Transform m_transform;
        internal bool m_activeSelf = true;

        /// <summary>
        /// A plain field with no range check in this stub, unlike Unity, whose layer property
        /// rejects values outside 0 to 31 with an error.
        /// </summary>
        public int layer;

        public GameObject()
            : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            AttachNew(typeof(Transform));
        }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = components != null && Array.IndexOf(components, typeof(RectTransform)) >= 0;
            AttachNew(rect ? typeof(RectTransform) : typeof(Transform));
            if (components != null)
            {
                foreach (Type type in components)
                {
                    if (type != typeof(Transform) && type != typeof(RectTransform))
                    {
                        AddComponent(type);
                    }
                }
            }
        }

        internal GameObject(string name, bool withTransform)
        {
            this.name = name;
            if (withTransform)
            {
                AttachNew(typeof(Transform));
            }
        }

        private Component AttachNew(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.m_gameObject = this;
            m_components.Add(component);
            if (component is Transform t)
            {
                m_transform = t;
            }
            return component;
        }

        public Transform transform
        {
            get { return m_transform; }
        }

        public GameObject gameObject
        {
            get { return this; }
        }

        public bool activeSelf
        {
            get { return m_activeSelf; }
        }

        public bool activeInHierarchy
        {
            get
            {
                if (!m_activeSelf || m_destroyed)
                {
                    return false;
                }
                Transform parent = m_transform != null ? m_transform.parent : null;
                return parent == null || parent.gameObject.activeInHierarchy;
            }
        }

        public void SetActive(bool value)
        {
            if (m_activeSelf == value)
            {
                return;
            }
            // Deactivating only clears the flag in this stub, unlike Unity, which calls OnDisable
            // on the enabled behaviours that leave the active hierarchy. Activating here only runs
            // the Awake pass, while Unity also calls OnEnable.
            m_activeSelf = value;
            if (value && activeInHierarchy)
            {
                RunAwakeInHierarchy();
            }
        }

        internal void RunAwakeInHierarchy()
        {
            if (!activeInHierarchy)
            {
                return;
            }
            foreach (Component c in m_components.ToArray())
            {
                if (c is MonoBehaviour mb && !mb.m_destroyed)
                {
                    mb.RunAwake();
                }
            }
            if (m_transform != null)
            {
                foreach (Transform child in m_transform.m_children.ToArray())
                {
                    child.gameObject.RunAwakeInHierarchy();
                }
            }
        }

        public static GameObject Find(string name)
        {
            foreach (Object o in FindAll(typeof(GameObject), false))
            {
                var go = (GameObject)o;
                if (name.Contains("/"))
                {
                    string trimmed = name.TrimStart('/');
                    int slash = trimmed.IndexOf('/');
                    string head = slash < 0 ? trimmed : trimmed.Substring(0, slash);
                    if (go.transform.parent == null && go.name == head)
                    {
                        if (slash < 0)
                        {
                            return go;
                        }
                        Transform found = go.transform.Find(trimmed.Substring(slash + 1));
                        if (found != null && found.gameObject.activeInHierarchy)
                        {
                            return found.gameObject;
                        }
                    }
                }
                else if (go.name == name)
                {
                    return go;
                }
            }
            return null;
        }

        // ---- Components ----

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(RectTransform) && !(m_transform is RectTransform))
            {
                // Unity swaps the Transform for a RectTransform.
                Transform old = m_transform;
                var rect = (RectTransform)Activator.CreateInstance(typeof(RectTransform), true);
                rect.m_gameObject = this;
                rect.TakeOver(old);
                int index = m_components.IndexOf(old);
                m_components[index] = rect;
                m_transform = rect;
                old.m_destroyed = true;
                s_live.Remove(old);
                return rect;
            }
            Component component = AttachNew(componentType);
            if (component is MonoBehaviour mb && activeInHierarchy)
            {
                mb.RunAwake();
            }
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_components)
            {
                if (c is T t && !c.m_destroyed)
                {
                    return t;
                }
            }
            return default;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null && !(component is Object o && o == null);
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (Component c in m_components)
            {
                if (c is T t && !c.m_destroyed)
                {
                    list.Add(t);
                }
            }
            return list.ToArray();
        }

        private void CollectInChildren(Type type, bool includeInactive, List<Component> results, bool firstOnly)
        {
            if (!includeInactive && !activeInHierarchy)
            {
                return;
            }
            foreach (Component c in m_components)
            {
                if (type.IsInstanceOfType(c) && !c.m_destroyed)
                {
                    results.Add(c);
                    if (firstOnly)
                    {
                        return;
                    }
                }
            }
            foreach (Transform child in m_transform.m_children)
            {
                child.gameObject.CollectInChildren(type, includeInactive, results, firstOnly);
                if (firstOnly && results.Count > 0)
                {
                    return;
                }
            }
        }

        public T GetComponentInChildren<T>()
        {
            return GetComponentInChildren<T>(false);
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            var list = new List<Component>();
            CollectInChildren(typeof(T), includeInactive, list, true);
            return list.Count > 0 ? (T)(object)list[0] : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            GetComponentsInChildren(includeInactive, list);
            return list.ToArray();
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            var list = new List<Component>();
            CollectInChildren(typeof(T), includeInactive, list, false);
            results.Clear();
            foreach (Component c in list)
            {
                results.Add((T)(object)c);
            }
        }

        private void CollectInParent(Type type, bool includeInactive, List<Component> results, bool firstOnly)
        {
            for (Transform t = m_transform; t != null; t = t.parent)
            {
                GameObject go = t.gameObject;
                if (!includeInactive && !go.activeInHierarchy)
                {
                    continue;
                }
                foreach (Component c in go.m_components)
                {
                    if (type.IsInstanceOfType(c) && !c.m_destroyed)
                    {
                        results.Add(c);
                        if (firstOnly)
                        {
                            return;
                        }
                    }
                }
            }
        }

        public T GetComponentInParent<T>()
        {
            return GetComponentInParent<T>(false);
        }

        public T GetComponentInParent<T>(bool includeInactive)
        {
            var list = new List<Component>();
            CollectInParent(typeof(T), includeInactive, list, true);
            return list.Count > 0 ? (T)(object)list[0] : default;
        }

        internal override void DestroyNow()
        {
            if (m_destroyed)
            {
                return;
            }
            if (m_transform != null)
            {
                foreach (Transform child in m_transform.m_children.ToArray())
                {
                    child.gameObject.DestroyNow();
                }
            }
            foreach (Component c in m_components.ToArray())
            {
                if (c is MonoBehaviour mb && !mb.m_destroyed)
                {
                    mb.RunOnDestroy();
                }
            }
            foreach (Component c in m_components.ToArray())
            {
                c.m_destroyed = true;
                s_live.Remove(c);
            }
            if (m_transform != null && m_transform.parent != null)
            {
                m_transform.parent.m_children.Remove(m_transform);
            }
            base.DestroyNow();
        }
    }
}
