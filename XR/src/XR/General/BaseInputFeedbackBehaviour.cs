/*
 * Plays audio cues through AudioFeedbackManager at this object's position when a UI control is
 * pointed at, clicked or selected, choosing a tap or a fail sound by whether the control is
 * interactable.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Serialization;

namespace XR.General
{
	[RequireComponent(typeof(UnityEngine.UI.Selectable))]
	public class BaseInputFeedbackBehaviour : MonoBehaviour, IPointerEnterHandler, IEventSystemHandler, IPointerClickHandler, ISelectionHandler
	{
		[SerializeField]
		[FormerlySerializedAs("hasClickAudio")]
		protected bool _hasClickAudio = true;

		protected UnityEngine.UI.Selectable _control;

		public virtual void OnPointerEnter(PointerEventData eventData)
		{
			// A null control counts as interactable, so the hover sound still plays.
			if (_control == null || _control.interactable)
			{
				AudioFeedbackManager.Instance.GazeOver(transform.position);
			}
		}

		public virtual void OnPointerClick(PointerEventData eventData)
		{
			// Click audio being off silences clicks and selections, but hover feedback still
			// plays.
			if (!_hasClickAudio)
			{
				return;
			}
			if (_control == null || _control.interactable)
			{
				AudioFeedbackManager.Instance.Tap(transform.position);
			}
			else
			{
				AudioFeedbackManager.Instance.Fail(transform.position);
			}
		}

		/// <summary>
		/// Gaze-ray selection follows the same tap or fail choice as a pointer click.
		/// </summary>
		public virtual void OnSelect(IGazeRay rayHandler = null)
		{
			if (!_hasClickAudio)
			{
				return;
			}
			if (_control == null || _control.interactable)
			{
				AudioFeedbackManager.Instance.Tap(transform.position);
			}
			else
			{
				AudioFeedbackManager.Instance.Fail(transform.position);
			}
		}

		private void Awake()
		{
			_control = GetComponent<UnityEngine.UI.Selectable>();
		}
	}
}
