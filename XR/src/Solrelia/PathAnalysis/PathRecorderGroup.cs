/*
 * Gathers recorders that share one timeline, whose start is set when the first recorder joins. It
 * can stop all of its recorders and report the stop to the PathRecordingManager. It builds a
 * PathAnalysisDefinition from their paths, optionally merging paths that share an object name. A
 * successful merge result is cached and returned on later requests.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Solrelia.PathAnalysis
{
    public class PathRecorderGroup
    {
        /// <summary>
        /// Set only when the first recorder is added; RealTimeSinceGroupStart measures from it.
        /// </summary>
        private DateTime _groupRecordingStartTime;

        private string _name;
        /// <summary>
        /// Frame of construction, used to tell whether a recorder joined on the group's first
        /// frame.
        /// </summary>
        private int _startFrameNumber;
        /// <summary>
        /// Filled only after a merge pass that completes without error.
        /// </summary>
        private List<Path> _postProcessedPaths;
        private bool _hasPostprocessed = false;

        private List<PathRecorder> _managedRecorders;

        public string Name
        {
            get => _name;
            set => _name = value;
        }

        public bool HasRecordersInProgress
        {
            get
            {
                foreach (PathRecorder recorder in _managedRecorders)
                {
                    if (recorder.RecordingInProgress)
                        return true;
                }

                return false;
            }
        }

        public DateTime GroupStartTime => _groupRecordingStartTime;

        public double RealTimeSinceGroupStart => (DateTime.UtcNow - _groupRecordingStartTime).TotalSeconds;

        /// <summary>
        /// A new list on each call, with one path per recorder in the order they were added.
        /// </summary>
        public List<Path> RecordersAsPaths
        {
            get
            {
                List<Path> pathsToConvert = new List<Path>();
                foreach (PathRecorder recorder in _managedRecorders)
                {
                    pathsToConvert.Add(recorder.Path);
                }

                return pathsToConvert;
            }
        }

        public PathRecorderGroup(string name)
        {
            _name = name;

            _managedRecorders = new List<PathRecorder>();

            _startFrameNumber = Time.frameCount;
        }

        /// <summary>
        /// Only the first recorder sets the start time. For example, a group created on frame 50
        /// reports false to a recorder added on frame 51.
        /// </summary>
        public void AddRecorderToGroup(PathRecorder newRecorder, out bool wasAddedOnStartFrame)
        {
            if (_managedRecorders.Count == 0)
            {
                _groupRecordingStartTime = DateTime.UtcNow;
            }

            _managedRecorders.Add(newRecorder);

            wasAddedOnStartFrame = Time.frameCount == _startFrameNumber;
        }

        public void StopGroup(bool isCancellation)
        {
            // Returning early keeps the manager from being notified again for a group that has
            // already stopped.
            if (!HasRecordersInProgress)
            {
                Debug.LogWarning("Stop Group requested when no recorders in progress, returning");
                return;
            }

            StopAllRecorders();
            PathRecordingManager.Instance.NotifyRecorderGroupStopped(this, isCancellation);
        }

        public void StopAllRecorders()
        {
            foreach (PathRecorder recorder in _managedRecorders)
            {
                recorder.StopRecording();
            }
        }

        /// <summary>
        /// Live recorders report wall time since their own start, while finished ones report their
        /// path's end time.
        /// </summary>
        public double GetLatestElapsedTime()
        {
            double maxVal = 0.0d;
            foreach (PathRecorder recorder in _managedRecorders)
            {
                if (recorder.ElapsedTimeForThisRecorder > maxVal)
                     maxVal = recorder.ElapsedTimeForThisRecorder;
            }

            return maxVal;
        }

        private List<Path> GetPaths(bool usePostProcessing)
        {
            if (usePostProcessing)
            {
                PerformPostprocessing();
                // If the merge failed, the unmerged paths are returned; because the cache flag
                // stays false, the merge is tried again on the next call.
                return _hasPostprocessed ? _postProcessedPaths : RecordersAsPaths;
            }
            else
            {
                return RecordersAsPaths;
            }
        }

        public void PerformPostprocessing()
        {
            if (_hasPostprocessed)
                return;

            //Check for any recorders with the same name, and merge any that are found with the same name (likely to occur at the end of Path Recordings)
            List<Path> paths = RecordersAsPaths;
            // Paths are bucketed by ObjectName. For example, recorders A, B and a second A produce
            // buckets A with 2 paths and B with 1.
            Dictionary<string, List<Path>> pathsHashed = new Dictionary<string, List<Path>>();

            foreach (Path path in paths)
            {
                string pathName = path.ObjectName;
                if (!pathsHashed.ContainsKey(pathName))
                {
                    pathsHashed.Add(pathName, new List<Path>());
                }

                pathsHashed[pathName].Add(path);
            }

            List<Path> mergedPaths = new List<Path>();
            foreach (List<Path> pathsOfName in pathsHashed.Values)
            {
                if (pathsOfName.Count > 1)
                {
                    Path firstPath = pathsOfName[0];
                    for (int i = 1; i < pathsOfName.Count; i++)
                    {
                        Path nextPath = pathsOfName[i];
                        // The first path of a name absorbs the others in recorder order; it is the
                        // one kept in the result.
                        if (!firstPath.AttemptMergePath(nextPath))
                        {
                            // One failed merge abandons the whole pass and leaves no cached
                            // result.
                            Debug.LogError("Failed merge, stopping post processing");
                            return;
                        }
                    }

                    mergedPaths.Add(firstPath);
                }
                else
                {
                    mergedPaths.Add(pathsOfName[0]);
                }
            }

            _postProcessedPaths = mergedPaths;
            _hasPostprocessed = true;
        }

        /// <summary>
        /// Every call creates a new GUID and timestamp, always sets the platform to Desktop, and
        /// leaves PathVideos unset.
        /// </summary>
        public PathAnalysisDefinition GetDefinition(bool performPostProcessing)
        {
            return new PathAnalysisDefinition()
            {
                Name = _name,
                LastModifiedTimeUTC = DateTime.UtcNow,
                GUID = Guid.NewGuid(),
                RecordingPlatform = XRServer.DevicePlatform.Desktop,
                Paths = GetPaths(performPostProcessing),
            };
        }

        public bool Contains(PathRecorder recorder)
        {
            return _managedRecorders.Contains(recorder);
        }
    }
}
