// Stand-in for the Unity engine: UnityEngine.SceneManagement. Scenes are not written: loading one makes an empty
// loaded scene at the start of the next frame (UnityEngine.PlayerLoop.RunFrame), destroys the objects of the
// replaced scenes (LoadSceneMode.Single, DontDestroyOnLoad objects stay) and raises the events.
using System;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    [Serializable]
    public struct Scene : IEquatable<Scene>
    {
        internal int m_Handle;

        internal Scene(int handle) { m_Handle = handle; }

        internal SceneManager.SceneData Data => SceneManager.Lookup(m_Handle);

        public string name { get { return Data?.Name; } set { if (Data != null) Data.Name = value; } }
        public bool isLoaded => Data?.IsLoaded ?? false;

        public bool IsValid() => Data != null;

        public GameObject[] GetRootGameObjects()
        {
            var list = new List<GameObject>();
            GetRootGameObjects(list);
            return list.ToArray();
        }

        public void GetRootGameObjects(List<GameObject> rootGameObjects)
        {
            rootGameObjects.Clear();
            foreach (GameObject go in PlayerLoop.AllGameObjects())
                if (go.transform.parent == null && go.m_Scene.m_Handle == m_Handle && m_Handle != 0) rootGameObjects.Add(go);
        }

        public static bool operator ==(Scene a, Scene b) => a.m_Handle == b.m_Handle;
        public static bool operator !=(Scene a, Scene b) => a.m_Handle != b.m_Handle;
        public bool Equals(Scene other) => m_Handle == other.m_Handle;
        public override bool Equals(object other) => other is Scene s && Equals(s);
        public override int GetHashCode() => m_Handle;
    }

    public static class SceneManager
    {
        internal sealed class SceneData
        {
            public int Handle;
            public string Name;
            public int BuildIndex = -1;
            public bool IsLoaded;
        }

        sealed class PendingLoad
        {
            public string Name;
            public int BuildIndex = -1;
            public LoadSceneMode Mode;
            public AsyncOperation Operation;
            public bool Unload;
            public Scene Scene;
        }

        static readonly List<SceneData> s_Scenes = new List<SceneData>();
        static readonly List<PendingLoad> s_Pending = new List<PendingLoad>();
        static readonly List<string> s_BuildScenes = new List<string>();
        static int s_NextHandle;
        static Scene s_Active;
        static Scene s_DontDestroy;

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;

        static SceneManager() { Reset(); }

        /// <summary>The scene every host starts with; its name is what the first scene is called in the build.</summary>
        internal const string FirstSceneName = "Bootstrap";

        internal static void Reset()
        {
            s_Scenes.Clear();
            s_Pending.Clear();
            s_BuildScenes.Clear();
            s_NextHandle = 0;
            s_DontDestroy = Create("DontDestroyOnLoad", -1, true);
            s_Active = Create(FirstSceneName, 0, true);
        }

        static Scene Create(string name, int buildIndex, bool loaded)
        {
            var d = new SceneData { Handle = ++s_NextHandle, Name = name, BuildIndex = buildIndex, IsLoaded = loaded };
            s_Scenes.Add(d);
            return new Scene(d.Handle);
        }

        internal static SceneData Lookup(int handle)
        {
            if (handle == 0) return null;
            foreach (SceneData d in s_Scenes) if (d.Handle == handle) return d;
            return null;
        }

        internal static Scene ActiveSceneInternal => s_Active;
        internal static Scene DontDestroyOnLoadScene => s_DontDestroy;

        public static Scene GetActiveScene() => s_Active;

        public static bool SetActiveScene(Scene scene)
        {
            if (!scene.IsValid() || !scene.isLoaded || scene == s_DontDestroy) return false;
            Scene previous = s_Active;
            s_Active = scene;
            if (previous != scene) activeSceneChanged?.Invoke(previous, scene);
            return true;
        }

        public static Scene GetSceneByName(string name)
        {
            // A path matches only in the form Assets/Scenes/<name>.unity, whereas Unity matches
            // the scene's real path.
            foreach (SceneData d in s_Scenes)
                if (d.IsLoaded && d.Handle != s_DontDestroy.m_Handle && (d.Name == name || "Assets/Scenes/" + d.Name + ".unity" == name)) return new Scene(d.Handle);
            return default(Scene);
        }

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        public static void LoadScene(string sceneName, LoadSceneMode mode) => Queue(sceneName, -1, mode);

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode) => Queue(sceneName, -1, mode).Operation;

        public static AsyncOperation UnloadSceneAsync(string sceneName) => UnloadSceneAsync(GetSceneByName(sceneName));

        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            if (!scene.IsValid() || !scene.isLoaded) throw new ArgumentException("Scene to unload is invalid");
            // The unload is queued even when this is the only loaded scene, whereas Unity refuses
            // to unload the last loaded scene.
            var p = new PendingLoad { Unload = true, Scene = scene, Operation = new AsyncOperation() };
            s_Pending.Add(p);
            return p.Operation;
        }

        static string BuildSceneName(int index) => index >= 0 && index < s_BuildScenes.Count ? s_BuildScenes[index] : "Scene" + index;

        static PendingLoad Queue(string name, int buildIndex, LoadSceneMode mode)
        {
            // Any name is accepted: an unknown one is added to the build list and loads, whereas
            // Unity refuses a scene that is not in the build settings. Indices given here start at
            // 1, e.g. the first new name gets 1, because the starting scene holds 0.
            if (buildIndex < 0) buildIndex = BuildIndexOf(name);
            var p = new PendingLoad { Name = name, BuildIndex = buildIndex, Mode = mode, Operation = new AsyncOperation() };
            p.Operation.SetProgress(0.9f);
            s_Pending.Add(p);
            return p;
        }

        static int BuildIndexOf(string name)
        {
            int i = s_BuildScenes.IndexOf(name);
            if (i < 0) { s_BuildScenes.Add(name); i = s_BuildScenes.Count - 1; }
            return i + 1;
        }

        /// <summary>Run by the player loop at the start of each frame.</summary>
        internal static void ProcessPending()
        {
            if (s_Pending.Count == 0) return;
            var batch = s_Pending.ToArray();
            foreach (PendingLoad p in batch)
            {
                if (!p.Unload && !p.Operation.allowSceneActivation) continue;
                s_Pending.Remove(p);
                if (p.Unload)
                {
                    Unload(p.Scene);
                    p.Operation.Complete();
                    continue;
                }
                if (p.Mode == LoadSceneMode.Single)
                {
                    foreach (SceneData d in s_Scenes.ToArray())
                        if (d.IsLoaded && d.Handle != s_DontDestroy.m_Handle) Unload(new Scene(d.Handle));
                }
                Scene scene = Create(p.Name, p.BuildIndex, true);
                if (p.Mode == LoadSceneMode.Single)
                {
                    Scene previous = s_Active;
                    s_Active = scene;
                    Time.levelLoadTime = Time.time;
                    activeSceneChanged?.Invoke(previous, scene);
                }
                sceneLoaded?.Invoke(scene, p.Mode);
                p.Operation.Complete();
            }
        }

        static void Unload(Scene scene)
        {
            foreach (GameObject go in PlayerLoop.AllGameObjects())
                if (!go.m_Destroyed && go.transform.parent == null && go.m_Scene == scene) Object.DestroyNow(go);
            SceneData d = scene.Data;
            if (d != null) { d.IsLoaded = false; s_Scenes.Remove(d); }
            sceneUnloaded?.Invoke(scene);
        }
    }
}
