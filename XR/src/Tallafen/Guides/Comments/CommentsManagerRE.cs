/*
 * Watches for a mouse click while recording a comment. Each frame it checks for a left click while
 * the comments panel stays active. A click plays a tap sound at the camera and, for Picture
 * comments, starts a photo capture.
 */
using System.Collections;
using Tallafen.Guides.UI;

using UnityEngine;

namespace Tallafen.Guides.Comments
{
    public class CommentsManagerRE : GuidesCommentsManager
    {
        protected override IEnumerator WaitForMouse()
        {
            // The body runs before the panel check, so a click on the first frame counts even if
            // the panel was already hidden.
            do
            {
                if (Input.GetMouseButtonDown(0))
                {
                    MouseButtonDownHandler();
                    yield break;
                }

                yield return null;
            }
            while (_commentsPanel.gameObject.activeSelf);
        }

        private void MouseButtonDownHandler()
        {
            AudioFeedbackManager.Instance.Tap(Camera.main.transform.position);

            if (_commentType == GuideCommentType.Picture)
            {
                StartCoroutine(TakePhoto());
            }
        }

    }
}
