// Stand-in for the Unity engine (UnityEngine.Object): plain.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode
    {
        None = 0
    }

    public class Object
    {
        private static int s_nextInstanceId = 1;
        internal static readonly List<Object> s_live = new List<Object>();

        private string m_name = "";
        private int m_instanceId;
        internal bool m_destroyed;

        public Object()
        {
            m_instanceId = s_nextInstanceId++;
            s_live.Add(this);
        }

        public virtual string name
        {
            get { return m_name; }
            set { m_name = value; }
        }

        public int GetInstanceID()
        {
            return m_instanceId;
        }

        public override string ToString()
        {
            return name + " (" + GetType().FullName + ")";
        }

        public override bool Equals(object other)
        {
            if (other is Object o)
            {
                return this == o;
            }
            if (other == null)
            {
                return m_destroyed;
            }
            return false;
        }

        public override int GetHashCode()
        {
            return m_instanceId;
        }

        private static bool IsAlive(Object o)
        {
            return !ReferenceEquals(o, null) && !o.m_destroyed;
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aliveA = IsAlive(a);
            bool aliveB = IsAlive(b);
            if (!aliveA && !aliveB)
            {
                return true;
            }
            if (aliveA != aliveB)
            {
                return false;
            }
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public static implicit operator bool(Object o)
        {
            return IsAlive(o);
        }

        // ---- Destroy: at once (OnDestroy runs, the object then compares equal to null); with a delay, at the
        // first frame step that reaches it. ----

        public static void Destroy(Object obj)
        {
            Destroy(obj, 0f);
        }

        public static void Destroy(Object obj, float t)
        {
            if (!IsAlive(obj))
            {
                return;
            }
            if (t > 0f)
            {
                FrameLoop.ScheduleDestroy(obj, Time.time + t);
                return;
            }
            // Unity does not destroy at this point even without a delay: the object lives on, and
            // compares unequal to null, until after the current Update loop.
            obj.DestroyNow();
        }

        public static void DestroyImmediate(Object obj)
        {
            if (IsAlive(obj))
            {
                obj.DestroyNow();
            }
        }

        internal static void DestroyNow(Object obj)
        {
            obj.DestroyNow();
        }

        internal virtual void DestroyNow()
        {
            m_destroyed = true;
            s_live.Remove(this);
        }

        // ---- Instantiate: a copy ----

        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)CloneObject(original, null, false, null, null);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return (T)CloneObject(original, parent, false, null, null);
        }

        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
        {
            return (T)CloneObject(original, parent, instantiateInWorldSpace, null, null);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return (T)CloneObject(original, null, true, position, rotation);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            return (T)CloneObject(original, parent, true, position, rotation);
        }

        public static Object Instantiate(Object original)
        {
            return CloneObject(original, null, false, null, null);
        }

        public static Object Instantiate(Object original, Transform parent)
        {
            return CloneObject(original, parent, false, null, null);
        }

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation)
        {
            return CloneObject(original, null, true, position, rotation);
        }

        private static Object CloneObject(Object original, Transform parent, bool worldSpace, Vector3? position, Quaternion? rotation)
        {
            if (!IsAlive(original))
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            GameObject sourceGo = null;
            if (original is GameObject g)
            {
                sourceGo = g;
            }
            else if (original is Component c)
            {
                sourceGo = c.gameObject;
            }
            if (sourceGo == null)
            {
                // This is a shallow member-wise copy, so array and collection fields stay shared
                // with the original; Unity's Instantiate builds the copy from the object's
                // serialized data instead.
                Object copy = (Object)original.MemberwiseClone();
                copy.Register();
                copy.name = original.name + "(Clone)";
                return copy;
            }

            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject clone = CloneHierarchy(sourceGo, map);
            clone.name = sourceGo.name + "(Clone)";
            foreach (var pair in map)
            {
                RemapFields(pair.Value, map);
            }
            Transform t = clone.transform;
            if (parent != null)
            {
                if (position.HasValue)
                {
                    t.SetParent(parent, true);
                    t.position = position.Value;
                    t.rotation = rotation.Value;
                }
                else
                {
                    t.SetParent(parent, worldSpace);
                }
            }
            else if (position.HasValue)
            {
                t.position = position.Value;
                t.rotation = rotation.Value;
            }
            clone.RunAwakeInHierarchy();
            if (original is GameObject)
            {
                return clone;
            }
            return map[original];
        }

        private static GameObject CloneHierarchy(GameObject source, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.name, false);
            map[source] = go;
            go.m_activeSelf = source.m_activeSelf;
            go.layer = source.layer;
            foreach (Component comp in source.m_components)
            {
                // Every field is copied here, private and non-serialized ones too, whereas Unity
                // copies only serialized fields into a clone.
                Component copy = (Component)comp.MemberwiseClone();
                copy.Register();
                copy.m_gameObject = go;
                if (copy is MonoBehaviour mb)
                {
                    mb.ResetLifecycle();
                }
                if (copy is Transform tr)
                {
                    tr.ResetHierarchy();
                    go.m_transform = tr;
                }
                go.m_components.Add(copy);
                map[comp] = copy;
            }
            foreach (Transform child in source.transform.m_children.ToArray())
            {
                GameObject childCopy = CloneHierarchy(child.gameObject, map);
                childCopy.transform.m_parent = go.transform;
                go.transform.m_children.Add(childCopy.transform);
            }
            return go;
        }

        /// <summary>
        /// After the shallow copy: references into the copied hierarchy point at the copies, and arrays and
        /// lists, sets and dictionaries get their own copy (so a clone does not share them with its original).
        /// </summary>
        private static void RemapFields(Object target, Dictionary<Object, Object> map)
        {
            if (target is GameObject || target is Transform)
            {
                return;
            }
            for (Type type = target.GetType(); type != null && type != typeof(Object); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.Name == "m_gameObject" && type == typeof(Component))
                    {
                        continue;
                    }
                    object value = field.GetValue(target);
                    if (value == null)
                    {
                        continue;
                    }
                    if (value is Object o)
                    {
                        if (map.TryGetValue(o, out Object replaced))
                        {
                            field.SetValue(target, replaced);
                        }
                    }
                    else if (value is Array array)
                    {
                        var copy = (Array)array.Clone();
                        if (array.Rank == 1 && typeof(Object).IsAssignableFrom(array.GetType().GetElementType()))
                        {
                            for (int i = 0; i < copy.Length; i++)
                            {
                                if (copy.GetValue(i) is Object element && map.TryGetValue(element, out Object replaced))
                                {
                                    copy.SetValue(replaced, i);
                                }
                            }
                        }
                        field.SetValue(target, copy);
                    }
                    else if (IsCopiedCollection(value.GetType()))
                    {
                        // The new list, set or dictionary holds the same entries, so Object
                        // references in it still point into the original hierarchy; Unity remaps
                        // references held in serialized lists just as it does in arrays.
                        field.SetValue(target, Activator.CreateInstance(value.GetType(), value));
                    }
                }
            }
        }

        private static bool IsCopiedCollection(Type type)
        {
            if (!type.IsGenericType)
            {
                return false;
            }
            Type definition = type.GetGenericTypeDefinition();
            return definition == typeof(List<>) || definition == typeof(HashSet<>) || definition == typeof(Dictionary<,>);
        }

        internal void Register()
        {
            m_instanceId = s_nextInstanceId++;
            m_destroyed = false;
            s_live.Add(this);
        }

        // ---- Find ----

        internal static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            return ToArray<T>(FindAll(typeof(T), includeInactive));
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            return ToArray<T>(FindAll(typeof(T), false));
        }

        private static T[] ToArray<T>(List<Object> list) where T : Object
        {
            var result = new T[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                result[i] = (T)list[i];
            }
            return result;
        }

        internal static List<Object> FindAll(Type type, bool includeInactive)
        {
            var result = new List<Object>();
            foreach (Object o in s_live.ToArray())
            {
                if (o.m_destroyed || !type.IsInstanceOfType(o))
                {
                    continue;
                }
                if (!includeInactive)
                {
                    if (o is GameObject go && !go.activeInHierarchy)
                    {
                        continue;
                    }
                    if (o is Component c && (c.gameObject == null || !c.gameObject.activeInHierarchy))
                    {
                        continue;
                    }
                }
                result.Add(o);
            }
            return result;
        }
    }
}
