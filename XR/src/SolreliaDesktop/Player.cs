using UnityEngine;

namespace SolreliaDesktop.InteractionSystem
{
    /// <summary>
    /// The local player's rig: its transform is where the user stands and faces. The first player
    /// in the scene is the one the application moves.
    /// </summary>
    public class Player : MonoBehaviour
    {
        public static Player Instance { get; private set; }

        private void Awake()
        {
            if (Instance == null)
            {
                Instance = this;
            }
        }

        private void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }
    }
}
