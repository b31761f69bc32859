/*
 * Describes a video attached to a path analysis: its id, type, name, external view position and
 * resolution. The raw video bytes are left out of XML serialization.
 */
using Unity.Collections;
using UnityEngine;
using UnityEngine.Video;
using System;
using System.Xml.Serialization;

namespace Solrelia.PathAnalysis
{
    [Serializable]
    public class PathVideo
    {
        public Guid PathVideoGUID;
        public PathAnalysisManager.PathVideoType Type;
        public string Name;

        public Vector3 ExternalViewPosition;
        public Vector2Int VideoResolution;

        [XmlIgnore]
        public byte[] VideoBytes;
    }
}
