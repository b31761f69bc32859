/*
 * Records one tracked transform into a Path by sampling its pose at a fixed poll rate, from a
 * coroutine run on the PathRecordingManager. Node times are measured from the group's start, so
 * paths in one group share a single timeline. StartRecording joins the group, links the transform
 * tracker, writes the start node and starts the coroutine. The tracker calls StopRecording when
 * its completion check passes. StopRecording captures one final sample, removes the tracker and
 * invokes the stopped callback.
 */
using System;
using UnityEngine;
using System.Collections;


namespace Solrelia.PathAnalysis
{
    public class PathRecorder
    {
        private PathAnalysisTransformTracker _transformTracker = null;
        private float _pollRate = 0.0f;
        /// <summary>
        /// Counts samples taken so far; the next sample time is scheduled from it.
        /// </summary>
        private int _elapsedPollTicks = 0;

        private PathRecordingManager _manager;
        private Path _path;

        private PathRecorderGroup _linkedGroup = null;

        private Coroutine _recordingCoroutine;

        private Action<PathRecorder> _nodeAddedCallback;
        private Action<PathRecorder> _recordingStoppedCallback;

        private DateTime _recorderGroupStartTime;
        private DateTime _thisRecorderStartTime;
        private bool _recordingInProgress = false;

        public bool RecordingInProgress => _recordingInProgress;

        public Path Path => _path;

        public DateTime RecordingStartTime => _thisRecorderStartTime;
        
        public double RealTimeSinceRecordingStart => (DateTime.UtcNow - _thisRecorderStartTime).TotalSeconds;

        public PathRecorderGroup Group => _linkedGroup;

        /// <summary>
        /// While recording, this is wall-clock seconds since this recorder started; afterwards it
        /// is the path's end time, which is measured on the group timeline.
        /// </summary>
        public double ElapsedTimeForThisRecorder
        {
            get
            {
                if (_recordingInProgress)
                    return RealTimeSinceRecordingStart;
                else
                    return _path.EndTime;
            }
        }

        public void StartRecording(PathRecordingManager manager,   
            PathRecorderGroup group, 
            PathAnalysisTransformTracker transformTracker, 
            Action<PathRecorder> nodeAddedCallback,
            Action<PathRecorder> recordingStoppedCallback)
        {
            _manager = manager;
            _transformTracker = transformTracker;
            // The poll rate is read once at start, so later changes do not affect a recording
            // already running.
            _pollRate = PathAnalysisManager.Instance.RecorderPollRate;

            //Group
            _linkedGroup = group;
            _linkedGroup.AddRecorderToGroup(this, out bool startedOnSameFrame);

            _nodeAddedCallback = nodeAddedCallback;
            _recordingStoppedCallback = recordingStoppedCallback;

            transformTracker.LinkedRecorder = this;
            // The tracker calls StopRecording itself once its completion check passes.
            transformTracker.SetCompletionCheckPassedCallback(StopRecording);

            _path = new Path();
            _path.SetObjectName(transformTracker.Name);
            _path.SetType(transformTracker.ObjectType);

            // A recorder added on the frame the group was created starts at 0, so recorders
            // started together line up. For example, one added 0.004 s later on that same frame
            // still gets 0.
            var pathStartTimeRelativeToGroup = _linkedGroup.RealTimeSinceGroupStart;
            if (startedOnSameFrame)
                pathStartTimeRelativeToGroup = 0.0d;

            PathNode pathStart = new PathNode();
            pathStart.InitialiseAsFirstInPath(transformTracker.Position, transformTracker.Rotation,
                pathStartTimeRelativeToGroup);
            _path.SetStartNode(pathStart);
            // The start node is both the path's start and its first node.
            _path.AddPathNode(pathStart);

            _recordingCoroutine = _manager.StartCoroutine(MonitorRecording());
        }

        private IEnumerator MonitorRecording()
        {
            _recordingInProgress = true;
            _thisRecorderStartTime = DateTime.UtcNow;

            //It is important that the Transform Tracker starts checking for completion after the recording has actually started - the other transform can be stationary when the Path is started, and end the recording instantly on the same frame
            _transformTracker.StartCompletionChecking();
            while(_recordingInProgress)
            {
                // Each sample is scheduled from the fixed start time, so late frames do not add
                // up. For example, with a 0.1 s rate, samples fall due at 0.1, 0.2, 0.3 s; a
                // sample taken late at 0.13 s still leaves the next due at 0.2 s.
                TimeSpan timeToAdd = TimeSpan.FromSeconds(_pollRate * (_elapsedPollTicks + 1));
                yield return new WaitUntil(() => DateTime.UtcNow >= _thisRecorderStartTime.Add(timeToAdd));

                CaptureSample();
                _elapsedPollTicks++;
            }
        }

        public void StopRecording()
        {
            // The null check makes a second call do nothing, so a tracker stop and a group stop do
            // not both finish the recording.
            if (_recordingCoroutine != null)
            {
                _manager.StopCoroutine(_recordingCoroutine);
                _recordingCoroutine = null;

                // Capture the last frame
                CaptureSample();
                _transformTracker.Remove();
                _recordingInProgress = false;

                _recordingStoppedCallback.Invoke(this);
            }
        }

        public void CaptureSample()
        {
            if (_recordingInProgress)
            {
                //Record the next PathNode
                PathNode next = new PathNode();
                // The new node is linked after the path's current last node and timed on the group
                // timeline.
                next.Initialise(_transformTracker.Position, _transformTracker.Rotation, _linkedGroup.RealTimeSinceGroupStart, _path.LastNode);
                _path.AddPathNode(next);
                _nodeAddedCallback.Invoke(this);
            }
            else
            {
                Debug.LogError("CaptureSample called, but _recordingInProgress is false");
            }
        }
    }
}
