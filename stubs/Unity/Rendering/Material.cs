// Stand-in for the Unity engine: Shader, Material and MaterialPropertyBlock as property and keyword stores. Nothing is drawn.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();
        static readonly List<string> s_names = new List<string>();
        static readonly HashSet<string> s_globalKeywords = new HashSet<string>();
        static readonly Dictionary<int, object> s_globals = new Dictionary<int, object>();
        static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();

        // The properties that the engine's built-in shaders named by the project declare.
        static readonly string[] s_standard = { "_Color", "_MainTex", "_Glossiness", "_Metallic", "_EmissionColor", "_SpecColor", "_Mode", "_SrcBlend", "_DstBlend", "_ZWrite", "_Cutoff" };
        static readonly string[] s_lit = { "_BaseColor", "_BaseMap", "_Smoothness", "_Metallic", "_EmissionColor", "_SpecColor", "_Surface", "_Blend", "_SrcBlend", "_DstBlend", "_ZWrite", "_Cutoff" };
        static readonly string[] s_unlit = { "_Color", "_MainTex" };
        static readonly string[] s_skybox = { "_Tint", "_Exposure", "_Rotation", "_MainTex" };

        internal readonly HashSet<string> properties = new HashSet<string>();


        internal Shader(string shaderName)
        {
            name = shaderName;
            string[] declared = shaderName.StartsWith("Standard") ? s_standard
                : shaderName.StartsWith("Universal Render Pipeline/") ? s_lit
                : shaderName.StartsWith("Skybox/") ? s_skybox
                : shaderName.StartsWith("Unlit/") ? s_unlit : new string[0];
            properties.UnionWith(declared);
        }

        /// <summary>Any shader name is found (the engine's shaders are not loaded); the same name gives the same shader.</summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (!s_shaders.TryGetValue(name, out Shader shader)) s_shaders[name] = shader = new Shader(name);
            return shader;
        }

        public static int PropertyToID(string name)
        {
            if (!s_ids.TryGetValue(name, out int id)) { id = s_names.Count; s_ids[name] = id; s_names.Add(name); }
            return id;
        }

        internal static string IDToName(int id) => id >= 0 && id < s_names.Count ? s_names[id] : "";

        public static void EnableKeyword(string keyword) => s_globalKeywords.Add(keyword);
        public static void DisableKeyword(string keyword) => s_globalKeywords.Remove(keyword);
        public static void SetKeyword(in GlobalKeyword keyword, bool value) { if (value) EnableKeyword(keyword.name); else DisableKeyword(keyword.name); }

        public static void SetGlobalFloat(string name, float value) => s_globals[PropertyToID(name)] = value;
        public static void SetGlobalFloat(int nameID, float value) => s_globals[nameID] = value;
        public static void SetGlobalVector(string name, Vector4 value) => s_globals[PropertyToID(name)] = value;
        public static void SetGlobalVector(int nameID, Vector4 value) => s_globals[nameID] = value;
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        readonly HashSet<string> _keywords = new HashSet<string>();
        Shader _shader;

        public Material(Shader shader) { this.shader = shader; }

        public Material(Material source)
        {
            if (source == null) return;
            name = source.name;
            _shader = source._shader;
            foreach (var kv in source._values) _values[kv.Key] = kv.Value;
            _keywords.UnionWith(source._keywords);
            renderQueue = source.renderQueue;
        }

        internal override Object CloneAsset() => new Material(this);

        public Shader shader
        {
            get => _shader;
            set => _shader = value;
        }

        public int renderQueue { get; set; } = 2000;

        string ColorProperty => HasProperty("_BaseColor") ? "_BaseColor" : "_Color";
        string TextureProperty => HasProperty("_BaseMap") ? "_BaseMap" : "_MainTex";

        public Color color { get => GetColor(ColorProperty); set => SetColor(ColorProperty, value); }
        public Texture mainTexture { get => GetTexture(TextureProperty); set => SetTexture(TextureProperty, value); }

        /// <summary>
        /// Held apart from any _ST vector set through SetVector, unlike Unity, where the scale is
        /// the first two components of that vector.
        /// </summary>
        public Vector2 mainTextureScale
        {
            get => _values.TryGetValue(TextureProperty + "_ST.scale", out object v) ? (Vector2)v : Vector2.one;
            set => _values[TextureProperty + "_ST.scale"] = value;
        }

        /// <summary>True when the shader declares the property or a value is held for it.</summary>
        public bool HasProperty(string name) => _values.ContainsKey(name) || (_shader != null && _shader.properties.Contains(name));
        public bool HasProperty(int nameID) => HasProperty(Shader.IDToName(nameID));
        /// <summary>
        /// True here for any declared property that holds no non-float value, so a colour or
        /// texture property counts; Unity's HasFloat is true only for Float or Range properties.
        /// </summary>
        public bool HasFloat(string name) => HasProperty(name) && (!_values.TryGetValue(name, out object v) || v is float);

        T Get<T>(string name, T fallback) => _values.TryGetValue(name, out object v) && v is T t ? t : fallback;

        public void SetFloat(string name, float value) => _values[name] = value;
        public void SetFloat(int nameID, float value) => SetFloat(Shader.IDToName(nameID), value);
        public float GetFloat(string name) => _values.TryGetValue(name, out object v) ? (v is int i ? i : v is float f ? f : 0f) : 0f;
        public float GetFloat(int nameID) => GetFloat(Shader.IDToName(nameID));
        public void SetInt(string name, int value) => _values[name] = (float)value;
        public void SetInt(int nameID, int value) => SetInt(Shader.IDToName(nameID), value);
        /// <summary>
        /// Stored as a float here, like SetInt; in Unity SetInteger sets a true integer property,
        /// separate from the float that SetInt sets.
        /// </summary>
        public void SetInteger(string name, int value) => SetInt(name, value);
        public int GetInt(string name) => (int)GetFloat(name);
        public void SetColor(string name, Color value) => _values[name] = value;
        public void SetColor(int nameID, Color value) => SetColor(Shader.IDToName(nameID), value);
        public Color GetColor(string name) => _values.TryGetValue(name, out object v) && v is Vector4 v4 ? (Color)v4 : Get(name, name == "_Color" || name == "_BaseColor" ? Color.white : new Color(0, 0, 0, 0));
        public Color GetColor(int nameID) => GetColor(Shader.IDToName(nameID));
        public void SetVector(string name, Vector4 value) => _values[name] = value;
        public void SetVector(int nameID, Vector4 value) => SetVector(Shader.IDToName(nameID), value);
        public void SetTexture(string name, Texture value) => _values[name] = value;
        public void SetTexture(int nameID, Texture value) => SetTexture(Shader.IDToName(nameID), value);
        public Texture GetTexture(string name) => Get<Texture>(name, null);

        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);

        /// <summary>Copies the values of the source for the properties that this material's shader declares or already holds.</summary>
        public void CopyMatchingPropertiesFromMaterial(Material source)
        {
            if (source == null) return;
            foreach (var kv in source._values) if (HasProperty(kv.Key)) _values[kv.Key] = kv.Value;
        }
    }

    /// <summary>Per-renderer overrides of material values.</summary>
    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public void SetInt(string name, int value) => values[name] = (float)value;
    }
}

namespace UnityEngine.Rendering
{
    public readonly struct GlobalKeyword
    {
        public readonly string name;
        public GlobalKeyword(string name) { this.name = name; }
        public static GlobalKeyword Create(string name) => new GlobalKeyword(name);
        public override string ToString() => name;
    }
}
