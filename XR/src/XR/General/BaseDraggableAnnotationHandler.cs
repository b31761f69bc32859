using System;
using System.Collections;
using UnityEngine;

namespace XR.General
{
	/// <summary>
	/// Label that can be dragged away from its line start; a connector line spans the offset and a
	/// popup opens after hovering for _popupDelayTime and closes _popupClosingDelayTime after hover
	/// ends.
	/// </summary>
	public class BaseDraggableAnnotationHandler : MonoBehaviour
	{
		[SerializeField]
		[Tooltip("This is the time it will take of being 'hovered over' before any additional popup elements, such as Delete Measurement appear")]
		private float _popupDelayTime = 1f;

		[SerializeField]
		[Tooltip("This is the time it will take of not being 'hovered over' before any additional elements that have popped up to disappear")]
		private float _popupClosingDelayTime = 0.5f;

		[SerializeField]
		protected Transform _textCanvas;

		/// <summary>
		/// This is the mesh of the line drawn where the repositioning has taken place
		/// </summary>
		[SerializeField]
		protected Transform _annotationLineMesh;

		[SerializeField]
		protected Transform _annotationLineEndTransform;

		[SerializeField]
		protected Transform _annotationLineStartTransform;

		[SerializeField]
		private Transform _annotationLineAttachmentNode;

		[SerializeField]
		private GameObject _popupElement;

		public const float LABEL_HEIGHT = 0.01f;

		public const float LABEL_ABOVE_NODE_HEIGHT = 0.075f;

		/// <summary>
		/// This is the height difference between the place in 3D space.
		/// </summary>
		protected Vector3 _offsetDistance = Vector3.zero;

		private UnityEngine.Camera _camera;

		private float _popUpRemainOpenTime = 0.5f;

		private float _remainingPopupTime = 1f;

		protected Vector3 _currentPointerPosition;

		protected bool _interactionActive;

		protected bool _hoveredOver;

		private bool _popupActive;

		protected bool _isBlocked;

		public Action DraggableAnnotationUpdated;

		public Action PopUpActivated;

		public Action OnAnnotationRepositioned;

		public Transform AnnotationLineStart => _annotationLineStartTransform;

		public Transform TextCanvas => _textCanvas;

		public bool IsHoveredOver => _hoveredOver;

		public Vector3 Offset => _offsetDistance;

		/// <summary>
		/// This starts the coroutine of the popup that allows the user to delete or move the annotation
		/// </summary>
		public void HandlePopUp()
		{
			StartCoroutine(PopupCountdown());
		}

		/// <summary>
		/// This moves the offset of the annotation if it is being dragged used for reposition
		/// </summary>
		public virtual void MoveOffset(Vector3 movementValue, bool userMovement = true)
		{
			// Movements accumulate, so callers pass a delta rather than an absolute offset.
			_offsetDistance += movementValue;
			UpdateAnnotationLine();
			//this lets the annotation know that it has been moved by the user
			if (userMovement && OnAnnotationRepositioned != null)
			{
				OnAnnotationRepositioned();
			}
		}

		/// <summary>
		/// This Reposition TextCanvas to just above the calculated height
		/// </summary>
		public void RepositionTextCanvas()
		{
			// Both lift terms are scaled by the parent's x scale, so a parent scale of 2 doubles
			// the 0.01 up and 0.075 back distances.
			_textCanvas.position = AnnotationLineStart.transform.position + _offsetDistance + (_textCanvas.up * LABEL_HEIGHT - _textCanvas.forward * LABEL_ABOVE_NODE_HEIGHT) * _textCanvas.parent.lossyScale.x;
		}

		/// <summary>
		///  This is just a calculation to Rotate the canvas to always face the users camera
		/// </summary>
		public void UpdateLabelRotation()
		{
			// Throws if no camera has been set through OnCurrentViewingCameraChanged, since
			// _camera starts null.
			_textCanvas.LookAt(_camera.transform.position);
			//this is to turn the canvas right way around to face the camera instead of it being the reverse side
			_textCanvas.Rotate(_textCanvas.up, 180.0f);
		}

		/// <summary>
		/// Sets the current visibility of the popup menu
		/// </summary>
		public void SetPopupVisibility(bool visibility)
		{
			_popupActive = visibility;
			if (_popupActive)
			{
				// Each opening restarts the close countdown from the full closing delay.
				_popUpRemainOpenTime = _popupClosingDelayTime;
			}
			if (_popupElement != null)
			{
				_popupElement.SetActive(_popupActive);
			}
		}

		/// <summary>
		/// This forces the AttachmentNode to have the same position as the AnnotationLineStart as a fail safe if the parent of the line start has been deleted
		/// </summary>
		public void UpdateAttachmentNodePosition()
		{
			if (_annotationLineAttachmentNode != null)
			{
				_annotationLineAttachmentNode.position = _annotationLineStartTransform.position;
			}
		}

		public void SetDraggableBlockedState(bool blockedState)
		{
			_isBlocked = blockedState;
		}

		protected bool EnterHandler()
		{
			// Repeated enter events while already hovered return false and start no second
			// countdown.
			if (_hoveredOver)
			{
				return false;
			}
			// Resetting here makes every new hover wait the full delay again.
			_remainingPopupTime = _popupDelayTime;
			_hoveredOver = true;
			if (_popupElement != null)
			{
				HandlePopUp();
			}
			return true;
		}

		protected bool CanExit()
		{
			return _hoveredOver;
		}

		protected void ExitHandler()
		{
			_hoveredOver = false;
			// The popup closes only if hover stays off until the countdown runs out; re-entering
			// ends the loop.
			StartCoroutine(ClosePopUpCountdown());
		}

		protected virtual void ProcessDraggableAnnotationStart()
		{
			_currentPointerPosition = _textCanvas.position;
			_interactionActive = true;
		}

		protected bool ProcessDraggableAnnotationEnd()
		{
			if (_interactionActive)
			{
				_interactionActive = false;
				return true;
			}
			return false;
		}

		protected void OnCurrentViewingCameraChanged(UnityEngine.Camera newCamera)
		{
			_camera = newCamera;
		}

		protected virtual bool CanSetPopupVisibility()
		{
			// When a PopUpActivated listener exists the event is raised instead of showing the
			// popup element.
			return PopUpActivated == null;
		}

		protected virtual bool CanActivatePopup()
		{
			return true;
		}

		/// <summary>
		/// Movement tick.
		/// </summary>
		protected virtual void DoUpdate()
		{
		}

		/// <summary>
		/// This moves the Line intermediate from the small node, to ensure the small node appears at the same place as its parents line start
		/// </summary>
		private void UpdateAnnotationLine()
		{
			if (_offsetDistance != Vector3.zero)
			{
				// The line and its end are only ever switched on here, never hidden again when the
				// offset returns to zero.
				if (!_annotationLineMesh.gameObject.activeSelf)
				{
					_annotationLineMesh.gameObject.SetActive(value: true);
				}
				if (!_annotationLineEndTransform.gameObject.activeSelf)
				{
					_annotationLineEndTransform.gameObject.SetActive(value: true);
				}
			}
			// The mesh sits at the midpoint and its y scale is half the length, e.g. an offset of
			// 0.2 gives position start + 0.1 and y scale 0.1, assuming a mesh two units tall.
			Vector3 position = AnnotationLineStart.transform.position + _offsetDistance / 2f;
			_annotationLineMesh.position = position;
			_annotationLineMesh.up = (position - AnnotationLineStart.transform.position).normalized;
			Vector3 localScale = _annotationLineMesh.localScale;
			localScale.y = _offsetDistance.magnitude / 2f;
			_annotationLineMesh.localScale = localScale;
			_annotationLineEndTransform.position = AnnotationLineStart.transform.position + _offsetDistance;
		}

		/// <summary>
		/// Coroutine for the popup widget
		/// </summary>
		/// <returns>The countdown.</returns>
		private IEnumerator PopupCountdown()
		{
			// Stops once hover ends or the popup is shown.
			while (_hoveredOver && !_popupActive)
			{
				if (_remainingPopupTime > 0f)
				{
					_remainingPopupTime -= Time.deltaTime;
					yield return null;
					continue;
				}
				if (CanSetPopupVisibility())
				{
					SetPopupVisibility(visibility: true);
				}
				else if (CanActivatePopup())
				{
					// Raised once per hover; a listener may leave the popup inactive, so the loop ends here.
					PopUpActivated();
					yield break;
				}
				yield return null;
			}
		}

		/// <summary>
		/// Coroutine to destroy the popup if the user has stopped hovering for a certain amount of time
		/// </summary>
		private IEnumerator ClosePopUpCountdown()
		{
			while (!IsHoveredOver && _popupActive)
			{
				if (_popUpRemainOpenTime > 0f)
				{
					_popUpRemainOpenTime -= Time.deltaTime;
					yield return null;
				}
				else
				{
					SetPopupVisibility(visibility: false);
				}
			}
		}

		private void Update()
		{
			if (_interactionActive)
			{
				DoUpdate();
			}
		}

		private void LateUpdate()
		{
			// Skips all updates once the line start is destroyed.
			if (AnnotationLineStart == null)
			{
				return;
			}
			UpdateAttachmentNodePosition();
			UpdateLabelRotation();

			DraggableAnnotationUpdated?.Invoke();

			// Keeps the line attached while the start point moves, even without dragging.
			if (_offsetDistance != Vector3.zero)
			{
				UpdateAnnotationLine();
			}
			DoLateUpdate();
		}

		/// <summary>
		/// Movement tick.
		/// </summary>
		protected virtual void DoLateUpdate()
		{
		}
	}
}
