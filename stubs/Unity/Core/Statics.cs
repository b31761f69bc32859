// Stand-in for the Unity engine: SystemInfo (this machine), Screen, Cursor, Random, LayerMask,
// ISerializationCallbackReceiver. There is no display: Screen reports a 1920x1080 window.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public enum DeviceType { Unknown = 0, Handheld = 1, Console = 2, Desktop = 3 }

    public enum OperatingSystemFamily { Other = 0, MacOSX = 1, Windows = 2, Linux = 3 }

    public enum FullScreenMode { ExclusiveFullScreen = 0, FullScreenWindow = 1, MaximizedWindow = 2, Windowed = 3 }

    public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }

    public static class SystemInfo
    {
        public static string deviceName => Environment.MachineName;
        public static string deviceModel => RuntimeInformation.OSArchitecture + " PC";
        public static DeviceType deviceType => DeviceType.Desktop;
        public static string deviceUniqueIdentifier
        {
            get
            {
                string id = Environment.MachineName;
                try { if (File.Exists("/etc/machine-id")) id += File.ReadAllText("/etc/machine-id").Trim(); } catch (IOException) { }
                byte[] hash = System.Security.Cryptography.SHA1.HashData(System.Text.Encoding.UTF8.GetBytes(id));
                return Convert.ToHexString(hash).ToLowerInvariant();
            }
        }
        public static string operatingSystem => RuntimeInformation.OSDescription;
        public static OperatingSystemFamily operatingSystemFamily =>
            RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? OperatingSystemFamily.Windows :
            RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? OperatingSystemFamily.MacOSX :
            RuntimeInformation.IsOSPlatform(OSPlatform.Linux) ? OperatingSystemFamily.Linux : OperatingSystemFamily.Other;
        public static int processorCount => Environment.ProcessorCount;
        public static string processorType => RuntimeInformation.ProcessArchitecture.ToString();
        /// <summary>
        /// This and the graphics figures below are constants, unlike Unity, which reports the real
        /// hardware.
        /// </summary>
        public static int processorFrequency => 0;
        public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));
        public static string graphicsDeviceName => "Null Device";
        public static string graphicsDeviceVendor => "Unknown";
        public static Rendering.GraphicsDeviceType graphicsDeviceType => Rendering.GraphicsDeviceType.Null;
        public static int graphicsMemorySize => 0;
        public static int graphicsShaderLevel => 50;
    }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public int refreshRate { get; set; }
        public override string ToString() => string.Format("{0} x {1} @ {2}Hz", width, height, refreshRate);
    }

    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class Random
    {
        static System.Random s_Random = new System.Random();

        /// <summary>
        /// Unity's Random.value can return 1.0, but NextDouble never does, so the result here lies
        /// in [0, 1).
        /// </summary>
        public static float value => (float)s_Random.NextDouble();
        /// <summary>
        /// For the same reason maxInclusive itself is never returned here, though Unity's float
        /// Range can return it.
        /// </summary>
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (float)s_Random.NextDouble() * (maxInclusive - minInclusive);

        public static Color ColorHSV(float hueMin, float hueMax, float saturationMin, float saturationMax, float valueMin, float valueMax) => ColorHSV(hueMin, hueMax, saturationMin, saturationMax, valueMin, valueMax, 1f, 1f);
        public static Color ColorHSV(float hueMin, float hueMax, float saturationMin, float saturationMax, float valueMin, float valueMax, float alphaMin, float alphaMax)
        {
            Color c = Color.HSVToRGB(Mathf.Lerp(hueMin, hueMax, value), Mathf.Lerp(saturationMin, saturationMax, value), Mathf.Lerp(valueMin, valueMax, value), true);
            c.a = Mathf.Lerp(alphaMin, alphaMax, value);
            return c;
        }
    }

    /// <summary>
    /// Layers 0-5 are the engine's built-in ones. The project's own layer table is not in the tree: each other
    /// layer name gets the next free user layer (8 and up) when first named, so a name always maps to one layer.
    /// </summary>
    [Serializable]
    public struct LayerMask
    {
        static readonly string[] s_Names = new string[32];

        static LayerMask()
        {
            s_Names[0] = "Default"; s_Names[1] = "TransparentFX"; s_Names[2] = "Ignore Raycast"; s_Names[4] = "Water"; s_Names[5] = "UI";
        }

        int m_Mask;

        public int value { get { return m_Mask; } set { m_Mask = value; } }

        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };

        public static int NameToLayer(string layerName)
        {
            if (string.IsNullOrEmpty(layerName)) return -1;
            lock (s_Names)
            {
                for (int i = 0; i < 32; i++) if (s_Names[i] == layerName) return i;
                // Unity's NameToLayer gives -1 for a name missing from the project's layers. Here
                // an unknown name takes the first free slot from 8 up, and -1 comes only once all
                // 24 user slots are taken. So GetMask drops no name until then.
                for (int i = 8; i < 32; i++)
                    if (s_Names[i] == null) { s_Names[i] = layerName; return i; }
            }
            return -1;
        }

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
            {
                int l = NameToLayer(n);
                if (l >= 0) mask |= 1 << l;
            }
            return mask;
        }
    }

    public interface ISerializationCallbackReceiver
    {
        void OnBeforeSerialize();
        void OnAfterDeserialize();
    }
}

namespace UnityEngine.Rendering
{
    /// <summary>The graphics API SystemInfo reports (kept here beside SystemInfo, its only user).</summary>
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, OpenGLES2 = 8, OpenGLES3 = 11, Metal = 16, OpenGLCore = 17, Direct3D12 = 18, Vulkan = 21 }
}
