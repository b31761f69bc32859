using Caldedor.Data;
using System;
using Pose = Caldedor.Data.Pose;

namespace DalriRa
{
    /// <summary>
    /// Data container for Mesh/Node display
    /// </summary>
    public class CaldedorNodeData
    {
        private CaldedorNodeType _nodeType;

        // UI Properties
        private uint _meshpartCount;

        private Pose _originalPose;

        private Caldedor.Viewer.Scene.Mesh _caldedorMesh;

        // CaldedorNode Reference
        private ICaldedorNode _caldedorNode;

        /// <summary>
        /// ICaldedorUpdatable reference for CaldedorNode (replaces e.g. MeshRenderer)
        /// </summary>
        private ICaldedorUpdatable _caldedorUpdatable;

        protected MixedToggleStateEnum _visibilityState;

        /// <summary>
        /// A general purpose action that can be attached to to be invoked when the UI element is externally assigned an ICaldedorUpdatable.
        /// Created when trying to work around an issue where 'SetDimmed' is called very quickly in succession after the node is highlighted
        /// only to cause an error because the ICaldedorUpdatable wasn't assigned yet
        /// </summary>
        public Action OnCaldedorUpdatableEstablished;

        public CaldedorNodeType NodeType
        {
            get { return _nodeType; }
        }

        public Caldedor.Viewer.Scene.Mesh CaldedorMesh
        {
            get { return _caldedorMesh; }
        }

        public string ID
        {
            get
            {
                // Names and ids are read lazily from the mesh; an object built with the id and
                // name constructor and given an empty value throws here, as it has no mesh.
                if (String.IsNullOrEmpty(_id))
                {
                    _id = _caldedorMesh.id;
                }

                return _id;
            }
        }
        private string _id = String.Empty;

        public string Name
        {
            get
            {
                if (String.IsNullOrEmpty(_name))
                {
                    _name = _caldedorMesh.name;
                }

                return _name;
            }
        }
        private string _name = String.Empty;

        public uint MeshPartCount
        {
            get
            {
                // A zero count is treated as not yet read, so a mesh that really has no parts is
                // queried on every access.
                if (_meshpartCount == 0)
                {
                    _meshpartCount = _caldedorMesh.nbMeshParts;
                }
                return _meshpartCount;
            }
        }

        public Pose Pose
        {
            get
            {
                // The pose is cached once read; a null pose from the mesh is fetched again on each
                // access.
                if (_originalPose == null)
                {
                    _originalPose = _caldedorMesh.originalPose;
                }
                return _originalPose;
            }
        }

        public ICaldedorNode CaldedorNode
        {
            get { return _caldedorNode; }
        }

        public ICaldedorUpdatable CaldedorUpdatable
        {
            get { return _caldedorUpdatable; }
        }

        public MixedToggleStateEnum VisibilityState
        {
            get { return _visibilityState; }
        }

        public CaldedorNodeData()
        {
        }

        public CaldedorNodeData(CaldedorNodeType nodeType, string id, string name)
        {
            _nodeType = nodeType;
            _id = id;
            _name = name;
        }

        public CaldedorNodeData(CaldedorNodeType nodeType, Caldedor.Viewer.Scene.Mesh caldedorMesh)
        {
            _nodeType = nodeType;
            _caldedorMesh = caldedorMesh;
        }

        /// <summary>
        /// Called by CaldedorNode in assignment of ICaldedorUpdatable (replaces e.g. MeshRenderer)
        /// </summary>
        public void SetCaldedorUpdatableReference(ICaldedorUpdatable caldedorUpdatable)
        {
            _caldedorUpdatable = caldedorUpdatable;

            // Internal usage only but allows other scripts can attach a delegate to know that this CaldedorUpdatable has been assigned
            OnCaldedorUpdatableEstablished?.Invoke();
        }

        public virtual void SetContentVisibility(MixedToggleStateEnum visibilityState)
        {
            _visibilityState = visibilityState;
        }
    }
}
