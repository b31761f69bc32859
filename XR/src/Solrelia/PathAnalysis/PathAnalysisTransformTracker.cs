/*
 * Marks a GameObject whose world position and rotation can be recorded as a path. Initialise names
 * the tracker from its type, links any AnalysisTargetComponent on the same object, and then
 * registers it with PathRecordingManager. Remove unregisters it before destroying the component. A
 * separate coroutine polls a caller-supplied completion predicate once per frame and invokes a
 * callback when the predicate first returns true.
 */
using Tallafen.ProductionLayout;
using UnityEngine;

namespace Solrelia.PathAnalysis
{
	public class PathAnalysisTransformTracker : MonoBehaviour
	{
		[SerializeField]
		private string _name;

		[SerializeField]
		private TrackedObjectType _type;

		[SerializeField]
		private float _pollRate;

		/// <summary>
		/// When set, this decides whether the tracker survives the end of tracking; see
		/// ShouldRemoveOnComponentTrackingEnd.
		/// </summary>
		Tallafen.ProductionLayout.ComponentManipulationAnalysis.AnalysisTargetComponent _linkedCMATargetComponent;

		PathRecorder _linkedRecorder;

		System.Action _completionCheckPassedCallback;
		System.Func<bool> _completionCheckFunction;
		Coroutine _completionCheckCoroutine;
		bool _completionCheckHasPassed = false;

		public string Name { get { return _name; } }
		public TrackedObjectType ObjectType { get { return _type; } }
		public PathRecorder LinkedRecorder { get { return _linkedRecorder; } set { _linkedRecorder = value; } }

		public Vector3 Position { get { return transform.position; } }
		public Quaternion Rotation { get { return transform.rotation; } }

		/// <summary>
		/// Trackers with no linked target, or whose linked target is no longer the current one, are
		/// removed when tracking ends. Trackers on current analysis targets are kept.
		/// </summary>
		public bool ShouldRemoveOnComponentTrackingEnd { get { return _linkedCMATargetComponent == null || !_linkedCMATargetComponent.IsCurrentTarget; } }

		/// <summary>
		/// The manager is notified last, so the name, type and link are already set if registration
		/// immediately starts a recording for this tracker.
		/// </summary>
		public void Initialise(TrackedObjectType type)
		{
			_name = GetNameFromType(gameObject, type);
			_type = type;

			// if linked to a component, find that now
			Tallafen.ProductionLayout.ComponentManipulationAnalysis.AnalysisTargetComponent cmaTargetComponent = GetComponent<Tallafen.ProductionLayout.ComponentManipulationAnalysis.AnalysisTargetComponent>();
			if (cmaTargetComponent != null)
            {
				SetLinkedCMATargetComponent(cmaTargetComponent);
			}

			PathRecordingManager.Instance.NotifyNewTransformTracker(this);
		}

		/// <summary>
		/// Notifying first lets the manager stop the linked recorder while this component still
		/// exists. Destroy removes only this component, not its GameObject.
		/// </summary>
		public void Remove()
        {
			PathRecordingManager.Instance.NotifyTransformTrackerRemoved(this);
			Destroy(this);
        }

		/// <summary>
		/// A user tracker gets a fixed label. A component tracker gets its ComponentInstance id,
		/// assigned first if it is still -1. Any other type, or a component tracker with no
		/// ComponentInstance, gets an empty name.
		/// </summary>
		static string GetNameFromType(GameObject gO, TrackedObjectType type)
        {
			string name = "";

			switch (type)
            {
				case TrackedObjectType.User:
					name = "User Position";
					break;
				case TrackedObjectType.Component:
					ComponentInstance component = gO.GetComponent<ComponentInstance>();

					if (component != null)
                    {
						if (component.InstanceId == -1)
						{
							component.AssignInstanceId();
						}

						name = component.InstanceId.ToString();
					}
					else
                    {
						Debug.LogError("For Component tracking, couldn't find ComponentInstance");
                    }

					break;
			}

			return name;
		}

		public void SetLinkedCMATargetComponent (Tallafen.ProductionLayout.ComponentManipulationAnalysis.AnalysisTargetComponent cmaTargetComponentToLink)
        {
            // The equality test avoids calling back into the target when the same target is linked
            // again.
            if (_linkedCMATargetComponent != cmaTargetComponentToLink)
            {
				_linkedCMATargetComponent = cmaTargetComponentToLink;
				_linkedCMATargetComponent.SetLinkedPathAnalysisTransformTracker(this);
			}
        }

		public void SetCompletionCheckFunction(System.Func<bool> completionCheckFunction, bool startCheckingNow)
        {
			_completionCheckFunction = completionCheckFunction;

			if (startCheckingNow)
            {
				StartCompletionChecking();
			}
			
        }

		/// <summary>
		/// Any running check is stopped first, so only one polling loop exists at a time.
		/// </summary>
		public void StartCompletionChecking()
        {
			if (_completionCheckCoroutine != null)
            {
				StopCoroutine(_completionCheckCoroutine);
			}

			_completionCheckCoroutine = StartCoroutine(PerformCompletionCheckEveryFrame());
        }

		public void SetCompletionCheckPassedCallback(System.Action completionCheckPassedCallback)
        {
			_completionCheckPassedCallback = completionCheckPassedCallback;
        }

        /// <summary>
        /// The loop ends when the predicate passes or when no predicate is set, and the callback
        /// fires at most once per pass. The passed flag is never cleared, so a later restart ends
        /// at its first test without calling the predicate.
        /// </summary>
        System.Collections.IEnumerator PerformCompletionCheckEveryFrame()
        {
            while (!_completionCheckHasPassed && _completionCheckFunction != null)
            {
				if (_completionCheckFunction())
				{
					_completionCheckHasPassed = true;

					if (_completionCheckPassedCallback != null)
					{
						_completionCheckPassedCallback();
					}
				}

                // The check runs immediately on the frame the coroutine starts, then once per
                // frame after that.
                yield return null;
			}
		}
    }
}
