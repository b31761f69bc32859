/*
 * Plays clip at the object's position on enable, and replays it every repeatSeconds when that is
 * positive. The repeat coroutine keeps the _id it started with; OnDisable bumps _id, so the loop
 * exits after its current wait.
 */
using System.Collections;
using UnityEngine;

namespace XR.SnapshotSequence
{
	public class PlayAudioOnEnable : MonoBehaviour
	{
		[SerializeField]
		private AudioClip clip = null;

		[SerializeField]
		private float repeatSeconds = 0;

		private int _id = 0;
		
		IEnumerator RepeatPlay(int id)
		{
			do {
				AudioFeedbackManager.Instance.PlayClip(clip, transform.position);
				yield return new WaitForSeconds(repeatSeconds);
			}
			while (id == _id);
		}

		private void OnEnable()
		{
			if (repeatSeconds > 0) {
				StartCoroutine(RepeatPlay(_id));
			}
			else {
				AudioFeedbackManager.Instance.PlayClip(clip, transform.position);
			}
		}

		private void OnDisable()
		{
			// break out of the coroutine
			_id++;
		}
	}
}
