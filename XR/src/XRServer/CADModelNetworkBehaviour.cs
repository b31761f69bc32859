using System.Collections.Generic;
using UnityEngine;

namespace XRServer
{
    /// <summary>
    /// The session's synchronised CAD model. The server keeps its selected component and latest
    /// transform and passes each change to the application-side model (ICADModel) that the client
    /// server creates. The whole session runs in one process, so an RPC runs where it is called.
    /// </summary>
    public class CADModelNetworkBehaviour : Unity.Netcode.NetworkBehaviour
    {
        private static readonly List<CADModelNetworkBehaviour> _sessionModels = new List<CADModelNetworkBehaviour>();

        private ICADModel _behaviour;
        private bool _hasTransform;
        private Vector3 _position;
        private Vector3 _rotation;
        private float _scale = 1f;

        /// <summary>
        /// The session's models, which a user's load request loads.
        /// </summary>
        public static IEnumerable<CADModelNetworkBehaviour> SessionModels => _sessionModels.ToArray();

        public string SelectedComponent { get; private set; }

        public void ComponentSelectServerRpc(string instanceName)
        {
            SelectedComponent = instanceName;
            _behaviour?.ComponentSelected(instanceName);
        }

        public void SetTransformServerRpc(Vector3 position, Vector3 rotation, float scale)
        {
            _hasTransform = true;
            _position = position;
            _rotation = rotation;
            _scale = scale;
            _behaviour?.SetTransform(position, rotation, scale);
        }

        /// <summary>
        /// Sends the model's latest transform again, when one has been set.
        /// </summary>
        public void RefreshTransform()
        {
            if (_hasTransform)
                _behaviour?.SetTransform(_position, _rotation, _scale);
        }

        public void LoadModel(ExperienceType tallafenType, string[] additionalExperienceIds, string modelID, string tallafenId, bool useLayoutHeightOffset)
        {
            _behaviour?.LoadModel(tallafenType, additionalExperienceIds, modelID, tallafenId, useLayoutHeightOffset);
        }

        public override void OnNetworkSpawn()
        {
            _sessionModels.Add(this);
            _behaviour = ClientServerManager.Instance.CreateBehaviour<ICADModel>(this);
        }

        public override void OnDestroy()
        {
            base.OnDestroy();
            _sessionModels.Remove(this);
        }
    }
}
