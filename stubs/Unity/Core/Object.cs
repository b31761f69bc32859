// Stand-in for the Unity engine: UnityEngine.Object, the base of every engine object.
// Unity's rule holds: a destroyed object compares equal to null (== and implicit bool), while the C# reference stays.
// Destroy is deferred to the end of the current (or next) frame run by UnityEngine.PlayerLoop.RunFrame;
// DestroyImmediate destroys at once. Instantiate clones a GameObject hierarchy with its components, copying the
// serialized fields (public or [SerializeField]) and pointing references inside the hierarchy at the copies.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8,
        DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61
    }

    public enum FindObjectsSortMode { None = 0, InstanceID = 1 }

    public class Object
    {
        static int s_NextInstanceId;

        internal int m_InstanceID;
        internal bool m_Destroyed;
        string m_Name = string.Empty;

        public Object()
        {
            m_InstanceID = Interlocked.Increment(ref s_NextInstanceId);
        }

        public virtual string name
        {
            get { return m_Name; }
            set { m_Name = value; }
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => m_InstanceID;

        public override int GetHashCode() => m_InstanceID;

        public override bool Equals(object other)
        {
            if (other != null && !(other is Object)) return false;
            return CompareBaseObjects(this, (Object)other);
        }

        public override string ToString() => name + " (" + GetType().FullName + ")";

        public static implicit operator bool(Object exists) => !IsNullOrDestroyed(exists);

        public static bool operator ==(Object x, Object y) => CompareBaseObjects(x, y);

        public static bool operator !=(Object x, Object y) => !CompareBaseObjects(x, y);

        static bool CompareBaseObjects(Object a, Object b)
        {
            bool an = IsNullOrDestroyed(a), bn = IsNullOrDestroyed(b);
            if (an && bn) return true;
            if (an || bn) return false;
            return ReferenceEquals(a, b);
        }

        internal static bool IsNullOrDestroyed(Object o) => ReferenceEquals(o, null) || o.m_Destroyed;

        // ---- destruction ----

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (IsNullOrDestroyed(obj)) return;
            PlayerLoop.QueueDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);

        /// <summary>
        /// allowDestroyingAssets is ignored in this stub, so every object is destroyed, while Unity
        /// refuses to destroy an asset unless the flag is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (IsNullOrDestroyed(obj)) return;
            DestroyNow(obj);
        }

        internal static void DestroyNow(Object obj)
        {
            if (IsNullOrDestroyed(obj)) return;
            if (obj is GameObject go) go.DestroyHierarchy();
            else if (obj is Transform t) { Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead."); }
            else if (obj is Component c) c.DestroyComponent();
            else { obj.OnObjectDestroyed(); obj.m_Destroyed = true; }
        }

        /// <summary>Called once when a non-GameObject, non-Component object is destroyed (e.g. a ScriptableObject).</summary>
        internal virtual void OnObjectDestroyed() { }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (IsNullOrDestroyed(go)) return;
            // A child object moves its whole root hierarchy here with no message, while Unity logs
            // a warning that DontDestroyOnLoad only works for root GameObjects.
            go.transform.root.gameObject.m_Scene = SceneManagement.SceneManager.DontDestroyOnLoadScene;
        }

        // ---- instantiation ----

        public static T Instantiate<T>(T original) where T : Object => (T)CloneObject(original, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)CloneObject(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)CloneObject(original, parent, worldPositionStays);

        static Object CloneObject(Object original, Transform parent, bool worldSpace)
        {
            if (IsNullOrDestroyed(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null)
            {
                // A plain asset (ScriptableObject, material ...): a shallow copy with its own identity.
                Object copy = original.CloneAsset();
                copy.name = original.name + "(Clone)";
                return copy;
            }

            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject clone = srcGo.CloneHierarchy(map, null);
            clone.name = srcGo.name + "(Clone)";
            foreach (var pair in map)
            {
                if (pair.Key is Component src && !(src is Transform)) CopySerializedFields(src, (Component)pair.Value, map);
            }

            Transform t = clone.transform;
            if (parent != null)
            {
                if (worldSpace)
                {
                    Vector3 p = srcGo.transform.position; Quaternion r = srcGo.transform.rotation;
                    t.SetParentNoNotify(parent);
                    t.position = p; t.rotation = r;
                }
                else
                {
                    t.SetParentNoNotify(parent);
                }
            }
            clone.m_Scene = parent != null ? parent.root.gameObject.m_Scene : SceneManagement.SceneManager.ActiveSceneInternal;

            PlayerLoop.ActivateHierarchy(clone);

            if (original is GameObject) return clone;
            return map[original];
        }

        /// <summary>The copy of a non-GameObject asset made by Instantiate; shallow by default.</summary>
        internal virtual Object CloneAsset()
        {
            var copy = (Object)MemberwiseClone();
            copy.m_InstanceID = Interlocked.Increment(ref s_NextInstanceId);
            copy.m_Destroyed = false;
            return copy;
        }

        static readonly Dictionary<Type, FieldInfo[]> s_SerializedFields = new Dictionary<Type, FieldInfo[]>();

        internal static FieldInfo[] GetSerializedFields(Type type)
        {
            lock (s_SerializedFields)
            {
                if (s_SerializedFields.TryGetValue(type, out var fields)) return fields;
                var list = new List<FieldInfo>();
                for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(Object); t = t.BaseType)
                {
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (f.IsInitOnly || f.IsLiteral || f.IsNotSerialized) continue;
                        if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                        if (typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                        list.Add(f);
                    }
                }
                fields = list.ToArray();
                s_SerializedFields[type] = fields;
                return fields;
            }
        }

        static void CopySerializedFields(Component src, Component dst, Dictionary<Object, Object> map)
        {
            foreach (var f in GetSerializedFields(src.GetType()))
                f.SetValue(dst, Remap(f.GetValue(src), map, 0));
            if (src is Behaviour sb && dst is Behaviour db) db.m_Enabled = sb.m_Enabled;
        }

        // Serialized values are copied as the engine copies them: references to objects inside the cloned
        // hierarchy point at the copies, arrays, lists and [Serializable] classes are copied (to depth 10).
        static object Remap(object value, Dictionary<Object, Object> map, int depth)
        {
            if (value == null) return null;
            if (value is Object o) return map.TryGetValue(o, out var m) ? m : o;
            Type vt = value.GetType();
            if (vt.IsValueType || value is string || depth >= 10) return value;
            if (value is Array arr && arr.Rank == 1)
            {
                var copy = Array.CreateInstance(vt.GetElementType(), arr.Length);
                for (int i = 0; i < arr.Length; i++) copy.SetValue(Remap(arr.GetValue(i), map, depth + 1), i);
                return copy;
            }
            if (vt.IsGenericType && vt.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(vt);
                foreach (object item in (IList)value) list.Add(Remap(item, map, depth + 1));
                return list;
            }
            if (vt.IsDefined(typeof(SerializableAttribute), false) && !typeof(Delegate).IsAssignableFrom(vt))
            {
                object copy = vt.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                    ? Activator.CreateInstance(vt, true)
                    : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(vt);
                foreach (var f in GetSerializedFields(vt))
                    f.SetValue(copy, Remap(f.GetValue(value), map, depth + 1));
                return copy;
            }
            // A class without [Serializable], and any other type not handled above, keeps the same
            // reference in the clone, while Unity does not serialize such a field at all.
            return value;
        }

        // ---- finding ----

        public static T FindObjectOfType<T>() where T : Object => (T)FindObjectOfType(typeof(T), false);
        public static Object FindObjectOfType(Type type, bool includeInactive)
        {
            foreach (Object o in PlayerLoop.FindAll(type, includeInactive)) return o;
            return null;
        }
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            var list = new List<T>();
            foreach (Object o in PlayerLoop.FindAll(typeof(T), includeInactive)) list.Add((T)o);
            return list.ToArray();
        }
        /// <summary>
        /// sortMode is ignored here, so InstanceID gives no sorting, unlike Unity, which sorts the
        /// result by instance ID.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsOfType<T>(false);
    }
}
