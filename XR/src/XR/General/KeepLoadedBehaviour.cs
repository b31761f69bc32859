using UnityEngine;
using UnityEngine.SceneManagement;

namespace XR.General
{
    public class KeepLoadedBehaviour : MonoBehaviour
    {

        /// <summary>
        /// Boolean to indicate whether or not the gameobject should be removed upon the reloading of the scene it was created in.
        /// If enabled, loading that scene again will destroy this gameobject.
        /// </summary>
        public bool removeOnReload = true;

        private string _creationScene;

        /// <summary>
        /// Destroys the gameobject the script is attached to.
        /// </summary>
        public void Unload()
        {
            Destroy(gameObject);
        }

        /// <summary>
        /// Subscriber for the sceneLoaded event. Destroys the gameobject the script is attached to if the scene it was created in is loaded.
        /// </summary>
        /// <param name="scene">The loaded scene.</param>
        /// <param name="mode">Passed in LoadSceneMode object. Unused.</param>
        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Destroys only on a reload of the scene that was active at Start. Loading other
            // scenes keeps the object.
            if (scene.name == _creationScene)
            {
                // DestroyImmediate removes the object during the load callback, before the newly
                // loaded copy of the scene runs its Start.
                DestroyImmediate(gameObject);
            }
        }

        /// <summary>
        /// Prevents destroying the gameobject upon new scene loading.
        /// </summary>
        private void Awake()
        {
            DontDestroyOnLoad(gameObject);
        }

        /// <summary>
        /// Actions to be attempted upon start. Gets the currently loaded scene and assigns the sceneLoad event to the OnSceneLoaded method.
        /// </summary>
        private void Start()
        {
            // The flag is read again in OnDestroy, so changing it at runtime can leave the handler
            // subscribed or unsubscribe one never added.
            if (removeOnReload)
            {
                _creationScene = SceneManager.GetActiveScene().name;
                SceneManager.sceneLoaded += OnSceneLoaded;
            }
        }

        /// <summary>
        /// Unassigns the OnSceneLoaded event prior to the object being removed on the newly loaded scene.
        /// </summary>
        private void OnDestroy()
        {
            if (removeOnReload)
            {
                SceneManager.sceneLoaded -= OnSceneLoaded;
            }
        }
    }
}
