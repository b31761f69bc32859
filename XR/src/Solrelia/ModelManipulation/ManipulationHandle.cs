/*
 * Drives one gaze-selectable handle of a model manipulation gizmo. Selecting it passes its
 * HandleType and itself to _manipulationHandler and listens for the gesture manager's pointer
 * trigger release, which ends the manipulation. Gaze enter and exit swap the visuals' scale, the
 * material and the pointer tooltip to show focus. HandleCurrentConstraints shows or hides the
 * handle from the current constraints, while SetControlLevel and SetInteractionLockedState gate
 * the gaze and select responses. Start takes the tooltip view model from ApplicationManager, and
 * both gaze handlers call it.
 */
using XR.General;
using UnityEngine;

namespace Solrelia.ModelManipulation
{
	public class ManipulationHandle : MonoBehaviour, ISelectionHandler, IGazeEnterExitHandler
	{
		public enum HandleType
		{
			None, FreeRotate, RotateX, RotateY, RotateZ, Position, OrthPositionX, OrthPositionY, OrthPositionZ, Scale, Sectioning
		}

		[SerializeField] private ManipulationHandler _manipulationHandler;
		[SerializeField] private Transform _handleVisualsTransform;
		[SerializeField] private MeshRenderer _handleMeshRenderer;
		[SerializeField] private HandleType _handleType;
		[SerializeField] private int _handleIndex;
		[SerializeField] private Vector3 _inactiveHandlerSize = Vector3.one;
		[SerializeField] private Vector3 _activeHandlerSize = Vector3.one;
		[SerializeField] private Material _defaultMaterial;
		[SerializeField] private Material _highlightMaterial;
		[Tooltip("Tooltip Message"), SerializeField] private string _tooltipMessage = string.Empty;

		private TooltipViewModel _tooltipViewModel = null;
		/// <summary>
		/// Only Position handles set _preventFreePositionGrab, from HasMConstraint; it blocks
		/// OnSelect but leaves the handle visible.
		/// </summary>
		private bool _preventFreePositionGrab = false, _focusedHandle = false;
		private bool _interactedHandle = false, _interactionLocked = false;
		/// <summary>
		/// When false, select and both gaze handlers return at once, so the handle neither
		/// highlights nor starts a manipulation.
		/// </summary>
		private bool _isControlling = true;

		public void OnSelect(IGazeRay rayHandler = null)
		{
			if (!_isControlling) { return; }

			if (_handleType == HandleType.Position && _preventFreePositionGrab) { return; }

			_manipulationHandler.HandleManipulationBegun(_handleType, this);

			// HandleSelectionEnded removes this subscription on the first release, so each begun
			// manipulation gets one matching end call.
			BaseGestureManager.Instance.PointerTriggerReleased += HandleSelectionEnded;
		}

		public void OnGazeEnter(IGazeRay rayHandler)
		{
			if (!_isControlling || _interactionLocked) { return; }

			if (_handleVisualsTransform != null)
			{
				_handleVisualsTransform.localScale = _activeHandlerSize;
			}

			_handleMeshRenderer.material = _highlightMaterial;

			_tooltipViewModel.ShowTooltip(_tooltipMessage);

			_focusedHandle = true;
		}

		public void OnGazeExit(IGazeRay rayHandler)
		{
			if (!_isControlling || _interactionLocked) { return; }

			// The handle marked as interacted keeps its active scale and highlight after gaze
			// leaves; only the tooltip is hidden.
			if (!_interactedHandle)
			{
				if (_handleVisualsTransform != null)
				{
					_handleVisualsTransform.localScale = _inactiveHandlerSize;
				}

				_handleMeshRenderer.material = _defaultMaterial;
				_focusedHandle = false;
			}

			_tooltipViewModel.HideTooltip();
		}

		public string GetName()
		{
			return name;
		}

		public void HandleCurrentConstraints(TransformConstraints constraints)
		{
			// Null constraints re-enable every handle type and allow free position grabs again.
			if (constraints == null)
			{
				gameObject.SetActive(true);
				_preventFreePositionGrab = false;
				return;
			}

			switch (_handleType)
			{
				case HandleType.FreeRotate:
					gameObject.SetActive(!constraints.HasRConstraint);
					break;
				case HandleType.RotateX:
					gameObject.SetActive(!constraints.LockRotationInX);
					break;
				case HandleType.RotateY:
					gameObject.SetActive(!constraints.LockRotationInY);
					break;
				case HandleType.RotateZ:
					gameObject.SetActive(!constraints.LockRotationInZ);
					break;
				case HandleType.Position:
					// Position handles are never deactivated here; a move constraint only stops
					// them from being grabbed.
					_preventFreePositionGrab = constraints.HasMConstraint;
					break;
				case HandleType.OrthPositionX:
					gameObject.SetActive(!constraints.LockManipulationInX);
					break;
				case HandleType.OrthPositionY:
					gameObject.SetActive(!constraints.LockManipulationInZ);
					break;
				case HandleType.OrthPositionZ:
					gameObject.SetActive(!constraints.LockManipulationInY);
					break;
				case HandleType.Scale:
					// Scale and Sectioning use permission flags, so they show when the flag is
					// true, unlike the lock flags above.
					gameObject.SetActive(constraints.CanScale);
					break;
				case HandleType.Sectioning:
					gameObject.SetActive(constraints.CanSection);
					break;
			}
		}

		public int GetHandleIndex()
		{
			return _handleIndex;
		}

		public void SetControlLevel(bool isInControl)
		{
			_isControlling = isInControl;
		}

		public void SetInteractionLockedState(bool interactionLocked, bool interactedHandle)
		{
			_interactionLocked = interactionLocked;
			_interactedHandle = interactedHandle;

			// With interactionLocked true, OnGazeExit returns at once and the highlight stays.
			// With it false and interactedHandle false, scale, material and focus reset.
			if (_focusedHandle) { OnGazeExit(null); }
		}

		private void HandleSelectionEnded()
		{
			BaseGestureManager.Instance.PointerTriggerReleased -= HandleSelectionEnded;

			_manipulationHandler.HandleManipulationEnded();
		}

		private void Start()
		{
			_tooltipViewModel = ApplicationManager.Instance.PointerTooltip;
		}
	}
}
