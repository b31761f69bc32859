/*
 * Destroys the attached placed comment's GameObject when this attach point is destroyed, so the
 * comment goes with it.
 */
using UnityEngine;

namespace Comments
{
    public class PlacedCommentAttachPoint : MonoBehaviour
    {
        [SerializeField]
        private BasePlacedComment _attachedComment;

        private void OnDestroy()
        {
            if (_attachedComment != null)
            {
                Destroy(_attachedComment.gameObject);
            }
        }
    }
}
