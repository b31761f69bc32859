/*
 * Handles selection by playing a tap sound at the object's position, then deactivating the object.
 */
using XR.General;
using UnityEngine;

namespace XR.SnapshotSequence 
{
	public class HideOnTapBehaviour : MonoBehaviour, ISelectionHandler
	{
		public void OnSelect(IGazeRay gazeRay = null)
		{
			AudioFeedbackManager.Instance.Tap(transform.position);
            gameObject.SetActive(false);
		}
	}
}
