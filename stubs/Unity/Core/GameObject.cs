// Stand-in for the Unity engine: GameObject (components, active state, tag, layer, Find) and PrimitiveType.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }

    public enum SendMessageOptions { RequireReceiver = 0, DontRequireReceiver = 1 }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        readonly List<Type> m_AddingRequired = new List<Type>();
        internal Transform m_Transform;
        internal bool m_ActiveSelf = true;
        internal Scene m_Scene;
        string m_Tag = "Untagged";
        int m_Layer;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(name, null) { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            m_Scene = SceneManager.ActiveSceneInternal;
            bool rect = false;
            if (components != null) foreach (Type c in components) if (c == typeof(RectTransform)) rect = true;
            m_Transform = rect ? new RectTransform() : new Transform();
            m_Transform.m_GameObject = this;
            m_Components.Add(m_Transform);
            PlayerLoop.RegisterGameObject(this);
            if (components != null)
                foreach (Type c in components)
                    if (!typeof(Transform).IsAssignableFrom(c)) AddComponent(c);
        }

        public Transform transform => m_Transform;
        public GameObject gameObject => this;
        public Scene scene => m_Transform.root.gameObject.m_Scene;
        public bool isStatic { get; set; }

        public string tag
        {
            get { return m_Tag; }
            // Any tag is stored here, and null or empty becomes "Untagged", unlike Unity, which
            // throws for a tag that is not defined in the tag manager.
            set { m_Tag = string.IsNullOrEmpty(value) ? "Untagged" : value; }
        }

        public int layer
        {
            get { return m_Layer; }
            // Any value is stored here, unlike Unity, which accepts only layers 0 to 31 and logs
            // an error for any other value.
            set { m_Layer = value; }
        }

        /// <summary>
        /// This stub only compares the strings, while Unity also logs an error when the tag is not
        /// defined in the tag manager.
        /// </summary>
        public bool CompareTag(string tag) => m_Tag == tag;

        public bool activeSelf => m_ActiveSelf;

        public bool activeInHierarchy
        {
            get
            {
                if (m_Destroyed) return false;
                for (Transform t = m_Transform; t != null; t = t.m_Parent)
                    if (!t.m_GameObject.m_ActiveSelf) return false;
                return true;
            }
        }

        public void SetActive(bool value)
        {
            if (m_Destroyed || m_ActiveSelf == value) return;
            m_ActiveSelf = value;
            PlayerLoop.SyncHierarchy(this);
        }

        // ---- components ----

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (m_Destroyed) throw new MissingReferenceException("The object of type 'GameObject' has been destroyed but you are still trying to access it.");
            if (componentType == null || componentType.IsAbstract || !typeof(Component).IsAssignableFrom(componentType))
            {
                Debug.LogError("AddComponent asking for invalid type " + componentType);
                return null;
            }
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType == typeof(RectTransform) && !(m_Transform is RectTransform)) ReplaceTransform(new RectTransform());
                return m_Transform;
            }
            // Two components that require each other: the one being added is not added again by the other.
            m_AddingRequired.Add(componentType);
            foreach (RequireComponent req in componentType.GetCustomAttributes(typeof(RequireComponent), true))
            {
                foreach (Type needed in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                    if (needed != null && GetComponent(needed) == null && !m_AddingRequired.Contains(needed)) AddComponent(needed);
            }
            m_AddingRequired.Remove(componentType);
            var comp = (Component)Activator.CreateInstance(componentType, true);
            comp.m_GameObject = this;
            m_Components.Add(comp);
            PlayerLoop.ComponentAdded(comp);
            return comp;
        }

        internal void ReplaceTransform(Transform replacement)
        {
            Transform old = m_Transform;
            replacement.m_GameObject = this;
            replacement.CopyFrom(old);
            int i = m_Components.IndexOf(old);
            m_Components[i] = replacement;
            m_Transform = replacement;
            old.m_Destroyed = true;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type)
        {
            foreach (Component c in m_Components)
                if (!c.m_Destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            GetComponents(list);
            return list.ToArray();
        }

        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            foreach (Component c in m_Components)
                if (!c.m_Destroyed && c is T t) results.Add(t);
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);

        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return null;
            Component c = GetComponent(type);
            if (c != null) return c;
            foreach (Transform child in m_Transform.m_Children.ToArray())
            {
                if (child.m_Destroyed) continue;
                c = child.m_GameObject.GetComponentInChildren(type, includeInactive);
                if (c != null) return c;
            }
            return null;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            GetComponentsInChildren(includeInactive, list);
            return list.ToArray();
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            CollectInChildren(includeInactive, results);
        }

        void CollectInChildren<T>(bool includeInactive, List<T> results)
        {
            if (m_Destroyed || (!includeInactive && !activeInHierarchy)) return;
            foreach (Component c in m_Components)
                if (!c.m_Destroyed && c is T t) results.Add(t);
            foreach (Transform child in m_Transform.m_Children.ToArray())
                child.m_GameObject.CollectInChildren(includeInactive, results);
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive) => (T)(object)GetComponentInParent(typeof(T), includeInactive);

        public Component GetComponentInParent(Type type, bool includeInactive)
        {
            for (Transform t = m_Transform; t != null; t = t.m_Parent)
            {
                GameObject go = t.m_GameObject;
                if (!includeInactive && !go.activeInHierarchy) continue;
                Component c = go.GetComponent(type);
                if (c != null) return c;
            }
            return null;
        }

        // ---- messages ----

        public void SendMessage(string methodName, object value) => SendMessage(methodName, value, SendMessageOptions.RequireReceiver);

        public void SendMessage(string methodName, object value, SendMessageOptions options)
        {
            bool received = false;
            foreach (Component c in m_Components.ToArray())
                if (c is MonoBehaviour mb && !mb.m_Destroyed) received |= PlayerLoop.CallByName(mb, methodName, value);
            if (!received && options == SendMessageOptions.RequireReceiver)
                Debug.LogError("SendMessage " + methodName + " has no receiver!");
        }

        // ---- finding ----

        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (name.Contains("/"))
            {
                string path = name.TrimStart('/');
                int slash = path.IndexOf('/');
                string rootName = slash < 0 ? path : path.Substring(0, slash);
                foreach (GameObject go in PlayerLoop.AllGameObjects())
                {
                    if (go.m_Transform.m_Parent != null || go.name != rootName || !go.activeInHierarchy) continue;
                    if (slash < 0) return go;
                    Transform t = go.m_Transform.Find(path.Substring(slash + 1));
                    if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                }
                return null;
            }
            foreach (GameObject go in PlayerLoop.AllGameObjects())
                if (go.name == name && go.activeInHierarchy) return go;
            return null;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            // A primitive is a mesh filter (a mesh with the primitive's bounds), a renderer and its collider.
            var go = new GameObject(type.ToString());
            Vector3 size;
            switch (type)
            {
                case PrimitiveType.Sphere: size = Vector3.one; break;
                case PrimitiveType.Capsule: case PrimitiveType.Cylinder: size = new Vector3(1f, 2f, 1f); break;
                case PrimitiveType.Plane: size = new Vector3(10f, 0f, 10f); break;
                case PrimitiveType.Quad: size = new Vector3(1f, 1f, 0f); break;
                default: size = Vector3.one; break;
            }
            // The mesh carries only bounds of the primitive's size, with no vertices or triangles,
            // unlike Unity's built-in primitive meshes.
            var mesh = new Mesh { name = type.ToString() };
            mesh.bounds = new Bounds(Vector3.zero, size);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>();
            // Capsule and Cylinder get no collider here, while Unity gives each of them a
            // CapsuleCollider.
            switch (type)
            {
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Plane: case PrimitiveType.Quad: go.AddComponent<MeshCollider>().sharedMesh = mesh; break;
            }
            return go;
        }

        // ---- assets and hierarchy helpers for the player loop ----

        GameObject(bool asset)
        {
            m_Dormant = true;
            m_Transform = new Transform { m_GameObject = this };
            m_Components.Add(m_Transform);
        }

        /// <summary>A prefab-like object outside every scene: no lifecycle, not found by Find; Instantiate copies it.</summary>
        internal static GameObject CreateAsset(string name) => new GameObject(true) { name = name };

        internal GameObject CloneHierarchy(Dictionary<Object, Object> map, Transform parent)
        {
            var clone = new GameObject(name) { m_ActiveSelf = m_ActiveSelf, m_Tag = m_Tag, m_Layer = m_Layer, isStatic = isStatic };
            // The clone stays dormant until the whole hierarchy is copied: PlayerLoop.ActivateHierarchy wakes it.
            clone.m_Dormant = true;
            map[this] = clone;
            if (m_Transform is RectTransform && !(clone.m_Transform is RectTransform)) clone.ReplaceTransform(new RectTransform());
            clone.m_Transform.CopyFrom(m_Transform, false);
            map[m_Transform] = clone.m_Transform;
            if (parent != null) clone.m_Transform.SetParentNoNotify(parent, false);
            foreach (Component c in m_Components)
            {
                if (c is Transform || c.m_Destroyed) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.m_GameObject = clone;
                clone.m_Components.Add(copy);
                map[c] = copy;
                c.OnCloned(copy);
            }
            foreach (Transform child in m_Transform.m_Children)
                if (!child.m_Destroyed) child.m_GameObject.CloneHierarchy(map, clone.m_Transform);
            return clone;
        }

        /// <summary>True while Instantiate is still copying this object: no lifecycle calls yet.</summary>
        internal bool m_Dormant;

        internal void DestroyHierarchy()
        {
            if (m_Destroyed) return;
            // Disable first (OnDisable), then destroy children and components (OnDestroy), then detach.
            bool wasActive = activeInHierarchy;
            foreach (Transform child in m_Transform.m_Children.ToArray()) child.m_GameObject.DestroyHierarchy();
            foreach (Component c in m_Components.ToArray())
                if (!(c is Transform)) c.DestroyComponent();
            m_Destroyed = true;
            m_Transform.m_Destroyed = true;
            if (m_Transform.m_Parent != null) m_Transform.m_Parent.m_Children.Remove(m_Transform);
            PlayerLoop.UnregisterGameObject(this);
        }
    }
}
