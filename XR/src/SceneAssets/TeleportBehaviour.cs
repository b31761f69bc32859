/*
 * Stores the controller and passes it the teleport areas and points assigned in the Inspector.
 * Areas are sent before points. An array that is null or empty is skipped, so the controller gets
 * no call for that kind.
 */
using UnityEngine;

namespace SceneAssets
{

    public class TeleportBehaviour: AbstractTeleport
    {
        [SerializeField]
        private GameObject[] teleportPoints;

        [SerializeField]
        private GameObject[] teleportAreas;

        private ITeleportController _controller;

        public override void SetTeleportController(ITeleportController controller)
        {
            _controller = controller;

            if(teleportAreas != null && teleportAreas.Length > 0)
            {
                _controller.SetTeleportAreas(teleportAreas);
            }


            if (teleportPoints != null && teleportPoints.Length > 0)
            {
                _controller.SetTeleportPoints(teleportPoints);
            }
        }
    }
}
