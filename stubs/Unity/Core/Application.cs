// Stand-in for the Unity engine: Application (paths on this machine, version, platform, log event) and its enums.
// persistentDataPath is $UNITY_PERSISTENT_DATA_PATH when set (tests isolate it so), else
// $XDG_CONFIG_HOME or ~/.config, then unity3d/<companyName>/<productName>, the engine's Linux layout.
// dataPath is <folder of the program>/<program>_Data; streamingAssetsPath is dataPath/StreamingAssets.
// The built player's settings (company, product, version) are not in the tree: UNITY_COMPANY_NAME,
// UNITY_PRODUCT_NAME and UNITY_APP_VERSION override the defaults below.
using System;
using System.IO;
using System.Reflection;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11,
        LinuxPlayer = 13, LinuxEditor = 16, WebGLPlayer = 17, WSAPlayerX86 = 18, WSAPlayerX64 = 19, WSAPlayerARM = 20,
        PS4 = 25, XboxOne = 27, tvOS = 31, Switch = 32, Lumin = 33, Stadia = 34, CloudRendering = 35,
        GameCoreXboxSeries = 36, GameCoreXboxOne = 37, PS5 = 38, EmbeddedLinuxArm64 = 39, EmbeddedLinuxArm32 = 40,
        EmbeddedLinuxX64 = 41, EmbeddedLinuxX86 = 42, LinuxServer = 43, WindowsServer = 44, OSXServer = 45,
    }

    public enum NetworkReachability { NotReachable = 0, ReachableViaCarrierDataNetwork = 1, ReachableViaLocalAreaNetwork = 2 }

    public enum ApplicationInstallMode { Unknown = 0, Store = 1, DeveloperBuild = 2, Adhoc = 3, Enterprise = 4, Editor = 5 }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;
        public static event Action quitting;

        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            logMessageReceivedThreaded?.Invoke(condition, stackTrace, type);
            logMessageReceived?.Invoke(condition, stackTrace, type);
        }

        static string Env(string name, string fallback)
        {
            string v = Environment.GetEnvironmentVariable(name);
            return string.IsNullOrEmpty(v) ? fallback : v;
        }

        static string ProgramName => Path.GetFileNameWithoutExtension((Assembly.GetEntryAssembly()?.Location) ?? "Player");
        static string ProgramFolder => AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        public static string companyName => Env("UNITY_COMPANY_NAME", "DefaultCompany");
        public static string productName => Env("UNITY_PRODUCT_NAME", "XR");
        public static string version => Env("UNITY_APP_VERSION", "1.0.0");
        public static string unityVersion => "2022.3.0f1";
        public static bool genuine => true;
        public static bool genuineCheckAvailable => false;
        public static ApplicationInstallMode installMode => ApplicationInstallMode.Unknown;
        public static int targetFrameRate { get; set; } = -1;

        /// <summary>The desktop player the scripts are built for; UNITY_PLATFORM (a RuntimePlatform name) overrides it.</summary>
        public static RuntimePlatform platform =>
            Enum.TryParse(Env("UNITY_PLATFORM", "WindowsPlayer"), out RuntimePlatform p) ? p : RuntimePlatform.WindowsPlayer;

        public static NetworkReachability internetReachability => NetworkReachability.ReachableViaLocalAreaNetwork;

        public static string dataPath => Env("UNITY_DATA_PATH", Path.Combine(ProgramFolder, ProgramName + "_Data"));
        public static string streamingAssetsPath => Path.Combine(dataPath, "StreamingAssets");

        public static string persistentDataPath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH");
                if (string.IsNullOrEmpty(path))
                {
                    string config = Env("XDG_CONFIG_HOME", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config"));
                    path = Path.Combine(config, "unity3d", companyName, productName);
                }
                Directory.CreateDirectory(path);
                return path;
            }
        }

        /// <summary>Set when Quit was called; a host stops running frames then.</summary>
        public static bool quitRequested { get; internal set; }

        public static void Quit() => Quit(0);

        public static void Quit(int exitCode)
        {
            if (quitRequested) return;
            quitRequested = true;
            PlayerLoop.CallApplicationMessage("OnApplicationQuit");
            quitting?.Invoke();
            PlayerPrefs.Save();
        }

        public static void OpenURL(string url)
        {
            Debug.Log("Application.OpenURL: " + url);
        }
    }
}
