/*
 * Holds one saved path analysis session in XML-serializable form: its name, a GUID stored as text,
 * last modification time, recording platform, the recorded paths and any path videos. After
 * deserialization, InitialiseFromXML has to be called so each path can rebuild the runtime state
 * that XML does not carry. The session length is the largest path end time. The two progress
 * methods convert between seconds and a 0–1 fraction of that length.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using System.Xml.Serialization;
using XR.Utility;

namespace Solrelia.PathAnalysis
{
    [Serializable]
    public class PathAnalysisDefinition
    {
        public string Name;

        [XmlElement("Guid")] 
        public string GuidString;

        public DateTime LastModifiedTimeUTC;

        [XmlElement("Device Platform")] 
        public XRServer.DevicePlatform RecordingPlatform;

        [XmlArray("Paths")]
        [XmlArrayItem("Path")]
        public List<Path> Paths;

        [XmlArray("PathVideos")]
        [XmlArrayItem("PathVideo")]
        public List<PathVideo> PathVideos;

        [XmlIgnore] 
        public Guid GUID
        {
            // A null or empty string reads as Guid.Empty; any other string is parsed by the Guid
            // constructor on every read.
            get => string.IsNullOrEmpty(GuidString) ? Guid.Empty : new Guid(GuidString);
            set => GuidString = value.ToString();
        }

        [XmlIgnore] 
        public int PathDisplayCount
        {
            get
            {
                int count = 0;
                // Left and right hand paths are left out of this count, so it reports only user
                // and component style paths.
                foreach (var path in Paths)
                {
                    if (path.TrackedObjectType != TrackedObjectType.LeftHand && 
                        path.TrackedObjectType != TrackedObjectType.RightHand)
                        count++;
                }

                return count;
            }
        }

        public void InitialiseFromXML()
        {
            foreach (Path path in Paths)
            {
                path.InitialiseFromXML();
            }
        }

        public double GetTotalElapsedTime()
        {
            // Starting from zero means an empty path list gives a total of 0.
            double maxVal = 0.0d;
            foreach (Path path in Paths)
            {
                if (path.EndTime > maxVal)
                    maxVal = path.EndTime;
            }

            return maxVal;
        }

        public string GetElapsedTimeString()
        {
            return UnityHelpers.GetTimeDisplayString(GetTotalElapsedTime());
        }

        public float GetProgress01FromTime(double time)
        {
            double timeElapsed = GetTotalElapsedTime();

            // The time is clamped before dividing. For example, with a 20 s total, time 5 gives
            // 0.25, and time 30 is clamped to 20 and gives 1.
            return Mathf.Clamp((float) time, 0f, (float) timeElapsed) / (float) timeElapsed;
        }

        public double GetTimeFromProgress01(float progress01)
        {
            // For example, with a 20 s total, a progress of 1.5 is clamped to 1 and returns 20 s,
            // and 0.5 returns 10 s.
            progress01 = Mathf.Clamp01(progress01);

            return GetTotalElapsedTime() * progress01;
        }
    }
}
