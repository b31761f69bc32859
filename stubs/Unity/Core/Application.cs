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

    public enum SystemLanguage
    {
        Afrikaans = 0, Arabic = 1, Basque = 2, Belarusian = 3, Bulgarian = 4, Catalan = 5, Chinese = 6, Czech = 7, Danish = 8,
        Dutch = 9, English = 10, Estonian = 11, Faroese = 12, Finnish = 13, French = 14, German = 15, Greek = 16, Hebrew = 17,
        Hungarian = 18, Icelandic = 19, Indonesian = 20, Italian = 21, Japanese = 22, Korean = 23, Latvian = 24, Lithuanian = 25,
        Norwegian = 26, Polish = 27, Portuguese = 28, Romanian = 29, Russian = 30, SerboCroatian = 31, Slovak = 32, Slovenian = 33,
        Spanish = 34, Swedish = 35, Thai = 36, Turkish = 37, Ukrainian = 38, Vietnamese = 39, ChineseSimplified = 40,
        ChineseTraditional = 41, Unknown = 42,
    }

    public enum NetworkReachability { NotReachable = 0, ReachableViaCarrierDataNetwork = 1, ReachableViaLocalAreaNetwork = 2 }

    public enum ApplicationInstallMode { Unknown = 0, Store = 1, DeveloperBuild = 2, Adhoc = 3, Enterprise = 4, Editor = 5 }

    public enum ApplicationSandboxType { Unknown = 0, NotSandboxed = 1, Sandboxed = 2, SandboxBroken = 3 }

    public enum ThreadPriority { Low = 0, BelowNormal = 1, Normal = 2, High = 4 }

    public enum StackTraceLogType { None = 0, ScriptOnly = 1, Full = 2 }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public delegate void LowMemoryCallback();

        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;
        public static event Action quitting;
        public static event Action<bool> focusChanged;
        public static event LowMemoryCallback lowMemory;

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
        public static string identifier => "com." + companyName + "." + productName;
        public static string version => Env("UNITY_APP_VERSION", "1.0.0");
        public static string unityVersion => "2022.3.0f1";
        public static string buildGUID => string.Empty;
        public static string cloudProjectId => string.Empty;
        public static bool genuine => true;
        public static bool genuineCheckAvailable => false;
        public static ApplicationInstallMode installMode => ApplicationInstallMode.Unknown;
        public static ApplicationSandboxType sandboxType => ApplicationSandboxType.NotSandboxed;
        public static bool isEditor => false;
        public static bool isPlaying => true;
        public static bool isFocused { get; internal set; } = true;
        public static bool isMobilePlatform => false;
        public static bool isConsolePlatform => false;
        public static bool isBatchMode => true;
        public static bool runInBackground { get; set; } = true;
        public static int targetFrameRate { get; set; } = -1;
        public static ThreadPriority backgroundLoadingPriority { get; set; } = ThreadPriority.Normal;
        public static SystemLanguage systemLanguage => SystemLanguage.English;
        public static string absoluteURL => string.Empty;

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

        public static string temporaryCachePath
        {
            get
            {
                string path = Path.Combine(Path.GetTempPath(), companyName, productName);
                Directory.CreateDirectory(path);
                return path;
            }
        }

        public static string consoleLogPath => string.Empty;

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

        public static void SetStackTraceLogType(LogType logType, StackTraceLogType stackTraceType) { }
        public static StackTraceLogType GetStackTraceLogType(LogType logType) => StackTraceLogType.ScriptOnly;
        public static bool CanStreamedLevelBeLoaded(string levelName) => true;
        public static bool CanStreamedLevelBeLoaded(int levelIndex) => levelIndex >= 0;
    }
}
