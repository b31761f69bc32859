// Stand-in for the Unity engine: AssetBundle. Bundles are not unpacked: a file that starts with the engine's
// bundle signature ("UnityFS") counts as a scene bundle holding one scene named after the file; any other
// file loads as a bundle without scenes; a missing file gives null.
using System.IO;
using System.Text;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        string[] m_ScenePaths = new string[0];

        public bool isStreamedSceneAssetBundle { get; private set; }

        public static AssetBundle LoadFromFile(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            var bundle = new AssetBundle { name = Path.GetFileName(path) };
            byte[] head = new byte[7];
            using (FileStream fs = File.OpenRead(path)) fs.Read(head, 0, head.Length);
            if (Encoding.ASCII.GetString(head) == "UnityFS")
            {
                bundle.isStreamedSceneAssetBundle = true;
                bundle.m_ScenePaths = new[] { "Assets/Scenes/" + Path.GetFileNameWithoutExtension(path) + ".unity" };
            }
            return bundle;
        }

        public string[] GetAllScenePaths() => (string[])m_ScenePaths.Clone();

        public void Unload(bool unloadAllLoadedObjects) => DestroyNow(this);
    }
}
