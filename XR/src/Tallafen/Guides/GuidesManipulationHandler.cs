/*
 * Tracks the single GuidesObject being moved by the shared ManipulationManager and announces start
 * and end through ManipulationStateChange. ManipulateObject turns grab mode off, records the
 * object, takes assembled nodes or groups apart and hands the object's IManipulatable to the
 * manipulation manager. EndManipulation reverses this: it raises the grab-state callbacks for
 * ghosts, ghost parents and shapes, then turns grab mode back on. All state is static, so only one
 * object is manipulated at a time.
 */
using UnityEngine;
using Solrelia.ModelManipulation;
using Tallafen.ProductionLayout;
using Tallafen.Guides.UI;

namespace Tallafen.Guides
{
	/// <summary>
	/// Interfaces with the manipulation handler and provides additional feedback to the outside world for when objects start and stop being manipulator,
	///  this information is used to temporarily disable grab mode while objects are being manipulated
	/// </summary>
	public static class GuidesManipulationHandler
	{
		private static GuidesObject _currentlyManipulatedObject;
		private static bool _isManipulating;

		public static event System.Action<GuidesObject, bool> ManipulationStateChange;


		/// <summary>
		/// Setting this always raises ManipulationStateChange with the object recorded at that
		/// moment, even when the value doesn't change.
		/// </summary>
		public static bool IsManipulating
		{
			get { return _isManipulating; }
			private set
			{
				_isManipulating = value;
				ManipulationStateChange?.Invoke(_currentlyManipulatedObject, _isManipulating);
			}
		}


		public static void ManipulateObject(GuidesObject guidesObject)
		{
			GuidesGrabBehaviour.Instance.SetGrabModeActive(false);

			// Recorded before IsManipulating is set, so the event carries this object.
			_currentlyManipulatedObject = guidesObject;

			IsManipulating = true;

			// Assembled nodes and groups are switched to their unassembled state before being
			// moved.
			if (_currentlyManipulatedObject.IsAssemblyNode && _currentlyManipulatedObject.AsAssemblyNode.IsAssembled)
			{
				_currentlyManipulatedObject.AsAssemblyNode.SetAssembledState(false, true);
			}
			else if (_currentlyManipulatedObject.IsGroup && _currentlyManipulatedObject.AsGroup.IsAssembled)
			{
				_currentlyManipulatedObject.AsGroup.SetAssembledState(false, true);
			}
			else if (_currentlyManipulatedObject.IsShape)
			{
				GuidesGrabBehaviour.Instance.OnShapeGrabStateChanged.Invoke(true, _currentlyManipulatedObject.AsShape);
			}

			TransformScaler.Instance.SetScalingModeOff();
			IManipulatable manipulatable = guidesObject.GetComponentInChildren<IManipulatable>();

			// Falls back to the component instance when no IManipulatable is found among the
			// children. If reading CompInstance throws, the method logs and returns with grab mode
			// still off and IsManipulating still true until EndManipulation runs.
			if (manipulatable == null)
			{
				try
				{
					manipulatable = guidesObject.CompInstance;
				}
				catch
				{
					Debug.LogError("No IManipulatable found to manipulate!");
					return;
				}
			}

			ManipulationManager.Instance.ManipulateSpecifiedModel(manipulatable, guidesObject.CompInstance, out _, false);

			if (guidesObject.IsShape)
			{
				// For shapes, the manipulation handle takes on the scale of the shape's active
				// transform.
				ManipulationManager.Instance.ManipulationHandler.transform.localScale = guidesObject.AsShape.ActiveTransform.localScale;
			}
			else if(_currentlyManipulatedObject.IsGhost)
			{
				GuidesGrabBehaviour.Instance.OnGhostGrabStateChanged.Invoke(true, _currentlyManipulatedObject.AsGhost);
			}
			else if (guidesObject.IsGhostParent)
			{
				GuidesGrabBehaviour.Instance.OnGhostParentGrabStateChanged.Invoke(true, (GhostParent)guidesObject);
			}
		}


		/// <summary>
		/// With nothing being manipulated, this only toggles manipulation off, fires the event once
		/// with null and turns grab mode back on. With an object, the event fires twice: first with
		/// the object, then with null.
		/// </summary>
		public static void EndManipulation()
		{
			ManipulationManager.Instance.ToggleManipulation(false);

			if (_currentlyManipulatedObject != null)
			{
				IsManipulating = false;

				if (_currentlyManipulatedObject.IsGhostParent)
				{
					GuidesGrabBehaviour.Instance.OnGhostParentGrabStateChanged.Invoke(false, (GhostParent)_currentlyManipulatedObject);
				}
				else if (_currentlyManipulatedObject.IsGhost)
				{
					GuidesGrabBehaviour.Instance.OnGhostGrabStateChanged.Invoke(false, (GuidesGhost)_currentlyManipulatedObject);

					// After a ghost is moved, the assembly node shown in the author info panel
					// saves its data for the current step.
					if (AuthorMenuInfoPanel.Instance.CurrentlyDisplayedObject.IsAssemblyNode)
					{
						AuthorMenuInfoPanel.Instance.CurrentlyDisplayedObject.AsAssemblyNode.SaveData(StepTracker.Instance.CurrentStep);
					}
				}
				else if (_currentlyManipulatedObject.IsShape)
				{
					GuidesGrabBehaviour.Instance.OnShapeGrabStateChanged?.Invoke(false, null);
				}

				_currentlyManipulatedObject = null;
			}

			IsManipulating = false;
			GuidesGrabBehaviour.Instance.SetGrabModeActive(true);
		}


		/// <summary>
		/// Ends manipulation only when the given object is the one being manipulated; otherwise it
		/// does nothing.
		/// </summary>
		public static void EndManipulationIfManipulatedObject(GuidesObject guidesObject)
		{
			if (_currentlyManipulatedObject == guidesObject)
			{
				EndManipulation();
			}
		}
	}
}
