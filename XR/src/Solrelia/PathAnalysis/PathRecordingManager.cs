/*
 * Creates a path recorder for each tracked transform and gathers them into one current
 * PathRecorderGroup. The group is created lazily and named so that it does not clash with existing
 * analysis definitions. Subscription to component tracking changes turns new or ending component
 * tracking into tracker creation or removal, and NewTrackerReactionMode decides whether a new
 * tracker starts recording. When the last recorder in the group stops, monitoring ends and the
 * stop is reported. The _stoppingCurrentGroup flag stops that report during an explicit group stop
 * or clear. Initialise must receive the PathAnalysisManager before any recording starts, because
 * group naming reads its definitions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Tallafen.ProductionLayout;
using XR.Utility;

namespace Solrelia.PathAnalysis
{
	public class PathRecordingManager : MonoBehaviour
	{
		public static PathRecordingManager Instance { get; private set; }
		public PathRecorderGroup CurrentGroup { get { return _currentRecorderGroup; } }

		public NewTrackerReactionMode NewTrackerReactionMode { get { return _newTrackerReactionMode; } }

		PathAnalysisManager _manager;
		PathRecorderGroup _currentRecorderGroup;

		/// <summary>
		/// Guards against subscribing the tracking-state handler twice and against unsubscribing
		/// when it was never subscribed.
		/// </summary>
		bool _componentTrackingStateActionSubscribed;
		/// <summary>
		/// True only while ClearCurrentRecorderGroup or StopCurrentRecorderGroup is stopping
		/// recorders.
		/// </summary>
		bool _stoppingCurrentGroup;

		[SerializeField]
		List<PathAnalysisTransformTracker> _componentTransformTrackers = new List<PathAnalysisTransformTracker>();

		[SerializeField]
		NewTrackerReactionMode _newTrackerReactionMode;

		public Action<PathRecorderGroup> RecorderGroupStarted; // called when a new group is starting
		public Action<PathRecorderGroup, bool> RecorderGroupStopped; // bool is group cancelled
		public Action<PathRecorder> RecorderStopped;
		public Action<PathRecorder> NewRecorderStarted;
		public Action<NewTrackerReactionMode> NewTrackerReactionModeEntered;

		bool _hasInitialised;

		public void Initialise(PathAnalysisManager manager)
        {
			if (!_hasInitialised)
            {
				Instance = this;
				_manager = manager;
				_hasInitialised = true;
			}
        }

		/// <summary>
		/// Recorders are stopped with the flag set, so OnPathRecorderStopped does not raise
		/// RecorderGroupStopped. Nulling the group makes the next StartNewRecording create a fresh
		/// one.
		/// </summary>
		public void ClearCurrentRecorderGroup()
        {
			if (_currentRecorderGroup != null)
			{
				_stoppingCurrentGroup = true;
				_currentRecorderGroup.StopAllRecorders();
				_stoppingCurrentGroup = false;
				_currentRecorderGroup = null;
			}
        }

		/// <summary>
		/// The group is created only when none is current. Its name is the default name made unique
		/// against the names of existing instance definitions. RecorderGroupStarted fires only for
		/// the call that created the group, and only after the first recorder has started.
		/// NewRecorderStarted fires on every call.
		/// </summary>
		public PathRecorder StartNewRecording(PathAnalysisTransformTracker transformTracker)
		{
			bool recorderGroupStarted = false;
			if (_currentRecorderGroup == null)
			{
				List<string> existingGroupNames = _manager.GetInstanceDefinitionsToList().Select(o => o.Name).ToList();
				_currentRecorderGroup = new PathRecorderGroup (UnityHelpers.GetNextAvailableName (PathAnalysisManager.DEFAULT_PATH_ANALYSIS_NAME, existingGroupNames));
				recorderGroupStarted = true;
			}

			PathRecorder recorder = new PathRecorder();
			recorder.StartRecording(this, _currentRecorderGroup, transformTracker, OnPathRecorderNodeAdded, OnPathRecorderStopped);

			StartMonitoringForComponentMovements();

			if (recorderGroupStarted && RecorderGroupStarted != null)
			{
				RecorderGroupStarted(recorder.Group);
			}

			if (NewRecorderStarted != null)
			{
				NewRecorderStarted(recorder);
			}

			return recorder;
		}

		/// <summary>
		/// The mode is stored before the switch. As a result, when None makes
		/// StopMonitoringForComponentMovements remove the trackers, NotifyTransformTrackerRemoved
		/// already sees None and leaves their recorders running. The two recording modes only
		/// ensure the subscription exists.
		/// </summary>
		public void SetNewTrackerReactionMode(NewTrackerReactionMode reactionMode)
        {
			_newTrackerReactionMode = reactionMode;

			switch (_newTrackerReactionMode)
            {
				case NewTrackerReactionMode.None:
					StopMonitoringForComponentMovements();
					break;
				case NewTrackerReactionMode.RecordAny:
				case NewTrackerReactionMode.StartOnFirstComponent:
					StartMonitoringForComponentMovements();
					break;
			}

			if (NewTrackerReactionModeEntered != null)
            {
				NewTrackerReactionModeEntered(_newTrackerReactionMode);
			}
        }

		/// <summary>
		/// Only trackers whose LinkedRecorder is still null get a recording started.
		/// </summary>
		public void EnsureTransformTrackersHaveRecorders()
        {
            if (_componentTransformTrackers == null)
            {
				return;
            }

			foreach (PathAnalysisTransformTracker transformTracker in _componentTransformTrackers)
            {
                if (transformTracker.LinkedRecorder == null)
                {
					StartNewRecording(transformTracker);
				}
			}
        }

		void StartMonitoringForComponentMovements()
        {
			if (!_componentTrackingStateActionSubscribed)
			{
				BaseComponentManager.Instance.ComponentInstanceIsTrackingStateChanged += OnComponentInstanceIsTrackingStateChanged;
				_componentTrackingStateActionSubscribed = true;
			}
		}

		/// <summary>
		/// Nothing happens unless currently subscribed. Every registered tracker is removed before
		/// the handler is detached.
		/// </summary>
		void StopMonitoringForComponentMovements()
        {
			if (_componentTrackingStateActionSubscribed)
            {
				if (_componentTransformTrackers != null && _componentTransformTrackers.Count > 0)
                {
					// Remove calls back into NotifyTransformTrackerRemoved, which deletes from
					// this same list, so the loop walks it from the end.
					for (int i = _componentTransformTrackers.Count - 1; i >= 0; i--)
                    {
						_componentTransformTrackers[i].Remove();
					}
                }

				BaseComponentManager.Instance.ComponentInstanceIsTrackingStateChanged -= OnComponentInstanceIsTrackingStateChanged;
				_componentTrackingStateActionSubscribed = false;
			}
		}

		/// <summary>
		/// On tracking start, a tracker is added to the component's GameObject if it has none. Its
		/// Initialise registers it, which may start a recording. On tracking end, it is removed
		/// only when ShouldRemoveOnComponentTrackingEnd allows it, so trackers on current analysis
		/// targets survive.
		/// </summary>
		void OnComponentInstanceIsTrackingStateChanged(ComponentInstance component, bool isTracking)
        {
			if (_newTrackerReactionMode == NewTrackerReactionMode.None)
            {
				return;
            }

			PathAnalysisTransformTracker transformTracker = component.GetComponent<PathAnalysisTransformTracker>();
			if (transformTracker == null && isTracking)
            {
				transformTracker = component.gameObject.AddComponent<PathAnalysisTransformTracker>();
				transformTracker.Initialise(TrackedObjectType.Component);
            }

			if (!isTracking && transformTracker != null && transformTracker.ShouldRemoveOnComponentTrackingEnd)
            {
				transformTracker.Remove();
			}
        }

		/// <summary>
		/// Duplicate registrations are ignored. RecordAny records every new tracker.
		/// StartOnFirstComponent registers user trackers without recording, and the first component
		/// tracker then starts any animations, records itself, backfills recorders for waiting
		/// trackers and switches the mode to RecordAny.
		/// </summary>
		public void NotifyNewTransformTracker(PathAnalysisTransformTracker tracker)
        {
            if (!_componentTransformTrackers.Contains(tracker))
            {
				_componentTransformTrackers.Add(tracker);

				switch (_newTrackerReactionMode)
                {
					case NewTrackerReactionMode.RecordAny:
						StartNewRecording(tracker);
						break;
                    case NewTrackerReactionMode.StartOnFirstComponent:
					    if (tracker.ObjectType == TrackedObjectType.Component)
                        {
							if (OrthogonalAnimation.OrthogonalAnimationManager.Instance != null)
                            {
								OrthogonalAnimation.OrthogonalAnimationManager.Instance.StartAnimations();
							}

							StartNewRecording(tracker);
							EnsureTransformTrackersHaveRecorders();
							SetNewTrackerReactionMode(NewTrackerReactionMode.RecordAny);
						}
						
						break;
				}
			}
        }

		/// <summary>
		/// Only registered trackers are handled. The linked recorder is stopped in the two
		/// recording modes, and under None it keeps running.
		/// </summary>
		public void NotifyTransformTrackerRemoved(PathAnalysisTransformTracker tracker)
        {
			if (_componentTransformTrackers.Contains(tracker))
            {
				_componentTransformTrackers.Remove(tracker);

				bool shouldStopRecorder = false;
				switch (_newTrackerReactionMode)
                {
					case NewTrackerReactionMode.RecordAny:
					case NewTrackerReactionMode.StartOnFirstComponent:
						shouldStopRecorder = true;
						break;
                }

                if (shouldStopRecorder && tracker.LinkedRecorder != null)
                {
					tracker.LinkedRecorder.StopRecording();
                }
			}
        }

		void OnPathRecorderNodeAdded(PathRecorder recorder)
        {
		}

		/// <summary>
		/// Recorders from any other group are logged and ignored. When none are left in progress,
		/// monitoring stops and every remaining tracker is removed.
		/// </summary>
		void OnPathRecorderStopped(PathRecorder recorder)
        {
			if (!_currentRecorderGroup.Contains(recorder))
            {
				Debug.LogError("Recorder Stopped that was not in current recorder group, returning");
				return;
            }

			bool stillHasRecorders = _currentRecorderGroup.HasRecordersInProgress;
			Debug.LogWarning("OnPathRecorderStopped, recorder group hasRecordersInProgress = " + stillHasRecorders.ToString());

			if (!stillHasRecorders)
            {
				Debug.LogWarning("No recorders in progress, so stopping entire recorder group");
				StopMonitoringForComponentMovements();
				// A stop or clear of the whole group reports itself; a group whose last recorder
				// ended on its own is reported here.
				if (!_stoppingCurrentGroup)
					NotifyRecorderGroupStopped(_currentRecorderGroup, false);
			}
        }

		/// <summary>
		/// The flag stops OnPathRecorderStopped from also reporting the group while StopGroup runs.
		/// The group stays current here and is cleared only by ClearCurrentRecorderGroup.
		/// </summary>
		public void StopCurrentRecorderGroup(bool isCancellation)
        {
			if (_currentRecorderGroup != null)
			{
				_stoppingCurrentGroup = true;
				_currentRecorderGroup.StopGroup(isCancellation);
				_stoppingCurrentGroup = false;
			}
        }

		/// <summary>
		/// A cancelled group is cleared before listeners run, so they see no current group. A group
		/// that finished normally remains available through CurrentGroup.
		/// </summary>
		public void NotifyRecorderGroupStopped(PathRecorderGroup stoppedGroup, bool isCancelled)
        {
			if (isCancelled)
			{
				ClearCurrentRecorderGroup();
			}

			if (RecorderGroupStopped != null)
			{
				RecorderGroupStopped(stoppedGroup, isCancelled);
			}
		}
	}
}
