// Stand-in for the Unity engine: Resources and JsonUtility.
// The project's Resources folder (prefabs, art) is not in the tree: Load gives a blank placeholder for a
// GameObject (an empty prefab named after the path, outside every scene) and null for other asset types.
// JsonUtility reads and writes what the engine serializes: public fields and [SerializeField] private fields, no properties.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace UnityEngine
{
    public static class Resources
    {
        static readonly Dictionary<string, GameObject> s_Prefabs = new Dictionary<string, GameObject>();

        public static Object Load(string path) => Load(path, typeof(Object));

        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;

        public static Object Load(string path, Type systemTypeInstance)
        {
            if (string.IsNullOrEmpty(path)) return null;
            if (systemTypeInstance != typeof(Object) && systemTypeInstance != typeof(GameObject)) return null;
            lock (s_Prefabs)
            {
                // Unity gives null when no asset exists at the path. Here every path gets its own
                // placeholder, made once and returned again for that path.
                if (!s_Prefabs.TryGetValue(path, out GameObject prefab) || prefab == null)
                {
                    prefab = GameObject.CreateAsset(System.IO.Path.GetFileName(path));
                    s_Prefabs[path] = prefab;
                }
                return prefab;
            }
        }

        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindObjectsOfType<T>(true);

        public static AsyncOperation UnloadUnusedAssets()
        {
            var op = new AsyncOperation();
            // The operation is already complete when returned, whereas Unity's unload runs over
            // later frames.
            op.Complete();
            return op;
        }
    }

    public static class JsonUtility
    {
        static readonly JsonSerializerOptions s_Options = Create(false);
        static readonly JsonSerializerOptions s_Pretty = Create(true);

        static JsonSerializerOptions Create(bool indented)
        {
            var resolver = new DefaultJsonTypeInfoResolver();
            resolver.Modifiers.Add(SerializedFieldsOnly);
            return new JsonSerializerOptions { TypeInfoResolver = resolver, WriteIndented = indented, IncludeFields = true };
        }

        static void SerializedFieldsOnly(JsonTypeInfo info)
        {
            if (info.Kind != JsonTypeInfoKind.Object) return;
            info.Properties.Clear();
            for (Type t = info.Type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsNotSerialized) continue;
                    // Unlike Unity, the field's type is not checked. A public Dictionary field, or
                    // one whose class lacks [Serializable], is written and read here, while Unity
                    // skips it.
                    if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                    FieldInfo field = f;
                    JsonPropertyInfo p = info.CreateJsonPropertyInfo(field.FieldType, field.Name);
                    p.Get = o => field.GetValue(o);
                    p.Set = (o, v) => field.SetValue(o, v);
                    info.Properties.Add(p);
                }
            }
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            try
            {
                object o = JsonSerializer.Deserialize(json, type, s_Options);
                (o as ISerializationCallbackReceiver)?.OnAfterDeserialize();
                return o;
            }
            catch (JsonException e)
            {
                throw new ArgumentException("JSON parse error: " + e.Message, e);
            }
        }
    }
}
