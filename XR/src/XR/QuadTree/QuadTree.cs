using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Serialization;

namespace XR.QuadTree
{
    /// <summary>
    /// Logic class to render CAD Model bounding meshes
    /// </summary>
    public class QuadTree : MonoBehaviour
    {
        [FormerlySerializedAs("Collider")]
        [SerializeField]
        BoxCollider _collider;

        [FormerlySerializedAs("CADModelLayer")]
        [SerializeField]
        int _cadModelLayer = -1;

        [FormerlySerializedAs("UserLayer")]
        [SerializeField]
        int _userLayer = -1;

        [FormerlySerializedAs("UserSurroundsLayer")]
        [SerializeField]
        int _userSurroundsLayer = -1;

        [FormerlySerializedAs("QuadTreeContents")]
        [SerializeField]
        List<QuadTreeItem> _quadTreeContents = new List<QuadTreeItem>();

        [FormerlySerializedAs("QuadTreeBoxContainers")]
        [SerializeField]
        List<QuadTreeBoxContainer> _quadTreeBoxContainers = new List<QuadTreeBoxContainer>();

        bool _begun;

        bool _meshRenderActive;
        bool _boxIndicatorsActive;

        bool _userSurroundsInner;
        bool _userSurroundsOuter;

        Transform _rootParent;

        public bool MeshRenderingActive => _meshRenderActive;
        public bool BoxRenderingActive => _boxIndicatorsActive;

        /// <summary>
        /// Set up Quad Tree references and variables
        /// </summary>
        /// <param name="xPos">X position local to parent</param>
        /// <param name="yPos">Y position local to parent</param>
        /// <param name="zPos">Z position local to parent</param>
        /// <param name="xDist">Distance from X position to X max local to parent</param>
        /// <param name="yDist">Distance from Y position to Y max local to parent</param>
        /// <param name="zDist">Distance from Z position to Z max local to parent</param>
        /// <param name="rootParent">Reference to parent root parent</param>
        public void InitializeQuadTreeNew(float xPos, float yPos, float zPos, float xDist, float yDist, float zDist, Transform rootParent)
        {
            // The cell is centred on X and Z by adding half the span, but Y is used as given, so
            // the box centre sits at yPos. Example: xPos -4 with xDist 2 puts the centre at x -3.
            transform.localPosition = new Vector3(xPos + xDist / 2, yPos, zPos + zDist / 2);
            // The collider stays off until the first Update turns it on, so no trigger events
            // arrive before the references below are set.
            _collider.enabled = false;

            // Dividing by lossyScale makes the world-space size equal the given spans even when
            // the hierarchy is scaled. Example: xDist 2 at scale 0.5 gives a local size of 4.
            _collider.size = new Vector3(xDist/transform.lossyScale.x, yDist/transform.lossyScale.y, zDist/transform.lossyScale.z);

            _rootParent = rootParent;
        }

        /// <summary>
        /// Add a Quad Tree Box Container reference to this Quad Tree
        /// </summary>
        /// <param name="QTBC">Quad Tree Box Container to add</param>
        public void AddQuadTreeBox(QuadTreeBoxContainer QTBC)
        {
            // A container added while boxes are showing is checked at once, so it does not wait
            // for the next mode change.
            _quadTreeBoxContainers.Add(QTBC);

            if (_boxIndicatorsActive)
            {
                QTBC.EnableCheck();
            }
        }

        /// <summary>
        /// Remove a Quad Tree Box Container reference from this Quad Tree
        /// </summary>
        /// <param name="QTBC">Quad Tree Box Container to remove</param>
        public void RemoveQuadTreeBox(QuadTreeBoxContainer QTBC)
        {
            // The container is only asked to re-check when boxes are off here; while they are on,
            // other parents may still need it drawn.
            _quadTreeBoxContainers.Remove(QTBC);

            if (!_boxIndicatorsActive)
            {
                QTBC.DisableCheck();
            }
        }

        /// <summary>
        /// Remove a Quad Tree Item reference from this Quad Tree
        /// </summary>
        /// <param name="qTI">Quad Tree Item to forget</param>
        public void ForgetChild(QuadTreeItem qTI)
        {
            // The Contains test makes forgetting an item that was never added a no-op.
            if (_quadTreeContents.Contains(qTI))
                _quadTreeContents.Remove(qTI);
        }

        /// <summary>
        /// Clear references to all Children
        /// </summary>
        public void ForceReset()
        {
            _quadTreeContents.Clear();
            _quadTreeBoxContainers.Clear();
        }

        /// <summary>
        /// Enable or Disable Collider dependent on inputs
        /// </summary>
        /// <param name="enabled">Enable/Disable switch</param>
        /// <param name="forceReset">Forcefully reset all variables</param>
        public void SetColliderState(bool enabled, bool forceReset = false)
        {
            // Turning the collider off clears every mode flag, so the next trigger event starts
            // from the all-false state.
            _collider.enabled = enabled;
            if (!enabled)
            {
                _meshRenderActive = false;
                _boxIndicatorsActive = false;
                _userSurroundsInner = false;
                _userSurroundsOuter = false;
            }
            if (forceReset)
                ForceReset();
        }

        /// <summary>
        /// Reapplies the current surround flags to children without changing them, for use after
        /// the children have been changed.
        /// </summary>
        public void ReestablishRenderingMode()
        {
            if (_userSurroundsInner)
            {
                BeginRenderQuadTree();
                if(_userSurroundsOuter)
                    EndRenderBoxRenderers();
            }
            else if (_userSurroundsOuter)
            {
                if(!_userSurroundsInner)
                    BeginRenderBoxRenderers();
            }
            else
            {
                if (!_userSurroundsInner)
                {
                    EndRenderQuadTree();
                    if (_userSurroundsOuter)
                        BeginRenderBoxRenderers();
                }
                else
                {
                    EndRenderBoxRenderers();
                }
            }
        }

        /// <summary>
        /// Determines which rendering mode this Quad Tree should use in relation to which boolean input triggers have been set
        /// </summary>
        /// <param name="userSurroundsInner">Determines if rendering should be within colliders</param>
        /// <param name="userSurroundsOuter">Determines if rendering should be on larger colliders that encompasses all other colliders</param>
        void DetermineRenderMode(bool userSurroundsInner, bool userSurroundsOuter)
        {
            //Change Inner Surround rendering 
            if (userSurroundsInner != _userSurroundsInner)
            {
                // Entering the inner zone shows full meshes and hides boxes if the outer zone was
                // already active; leaving it hides meshes and brings the boxes back if still
                // inside the outer zone.
                if (userSurroundsInner)
                {
                    BeginRenderQuadTree();
                    if (_userSurroundsOuter)
                        EndRenderBoxRenderers();
                }
                else
                {
                    EndRenderQuadTree();
                    if (_userSurroundsOuter)
                        BeginRenderBoxRenderers();
                }
            }
            //Change Outer Surround rendering
            else if(userSurroundsOuter != _userSurroundsOuter)
            {
                // An outer change only shows boxes when not inside the inner zone, because full
                // meshes take priority over boxes.
                if (userSurroundsOuter)
                {
                    if(!_userSurroundsInner)
                        BeginRenderBoxRenderers();
                }
                else
                {
                    EndRenderBoxRenderers();
                }
            }
            // The flags are stored last, because the branches above compare against the previous
            // values.
            _userSurroundsInner = userSurroundsInner;
            _userSurroundsOuter = userSurroundsOuter;
        }

        /// <summary>
        /// Begin bounding mesh rendering for all Quad Tree Items
        /// </summary>
        void BeginRenderQuadTree()
        {
            // The flag is set before the items are checked, because each item's check reads
            // MeshRenderingActive from its parents.
            _meshRenderActive = true;
            foreach (var QTI in _quadTreeContents)
            {
                QTI.EnableCheck();
            }
        }

        /// <summary>
        /// End bounding mesh rendering for all Quad Tree Items
        /// </summary>
        void EndRenderQuadTree()
        {
            _meshRenderActive = false;
            foreach (var QTI in _quadTreeContents)
            {
                QTI.DisableCheck();
            }
        }

        /// <summary>
        /// Begin cube bounding rendering for all Quad Tree Box Containers
        /// </summary>
        void BeginRenderBoxRenderers()
        {
            // The flag is set before the loop, because each container's EnableCheck reads
            // BoxRenderingActive and MeshRenderingActive.
            _boxIndicatorsActive = true;
            bool needCleanUp = false;
            foreach (var QTBC in _quadTreeBoxContainers)
            {
                // Destroyed containers compare equal to null in Unity; they are skipped here and
                // pruned after the loop, so the list is not changed while it is being enumerated.
                if (QTBC != null)
                {
                    QTBC.EnableCheck();
                }
                else
                {
                    needCleanUp = true;
                }
            }

            if (needCleanUp)
            {
                // Removing from the end keeps the indexes still to be visited valid.
                for (int i = _quadTreeBoxContainers.Count - 1; i >= 0; i--)
                {
                    if (_quadTreeBoxContainers[i] == null)
                        _quadTreeBoxContainers.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// End cube bounding rendering for all Quad Tree Box Containers
        /// </summary>
        void EndRenderBoxRenderers()
        {
            // The flag is cleared first, so a container's DisableCheck no longer counts this cell
            // as showing boxes.
            _boxIndicatorsActive = false;
            bool needCleanUp = false;
            foreach (var QTBC in _quadTreeBoxContainers)
            {
                if (QTBC != null)
                {
                    QTBC.DisableCheck();
                }
                else
                {
                    needCleanUp = true;
                }
            }

            if (needCleanUp)
            {
                for (int i = _quadTreeBoxContainers.Count - 1; i >= 0; i--)
                {
                    if (_quadTreeBoxContainers[i] == null)
                        _quadTreeBoxContainers.RemoveAt(i);
                }
            }
        }

        //Ensure colliders setup properly
        void Update()
        {
            if (!_begun)
            {
                // The collider is enabled once, on the first frame, after initialisation has set
                // its size and root parent.
                _collider.enabled = true;
                _begun = true;
            }
        }

        /// <summary>
        /// Detects and sets up QTI (Quad Tree Items) or inputs that may have entered this Quad Tree Collider volume
        /// </summary>
        /// <param name="other">Item that entered this Quad Tree Collider</param>
        void OnTriggerEnter(Collider other)
        {
            //Perform same tasks for either single Quad Trees OR Quad Tree Managers
            if (other.gameObject.layer == _cadModelLayer)
            {
                var QTI = other.GetComponent<QuadTreeItem>();
                // Items from another model's root are ignored, so overlapping grids of different
                // models do not share parts.
                if (QTI == null || QTI.RootParent != _rootParent)
                    return;

                // The parent is registered on the item first, so its listeners reach the box
                // container before the render checks below run.
                QTI.AddParent(this);
                _quadTreeContents.Add(QTI);
                if (_meshRenderActive)
                {
                    QTI.EnableCheck();
                    // The box check follows the item check, because it reads the parents' flags
                    // that the item has just joined.
                    QTI.DisableBoxBoundsCheck();
                }
                else
                {
                    QTI.DisableCheck();
                    QTI.DisableBoxBoundsCheck();
                }
            }
            else if (other.gameObject.layer == _userLayer)
            {
                // The user entering keeps the current outer state and changes only the inner one.
                DetermineRenderMode(true, _userSurroundsOuter);
            }
            else if (other.gameObject.layer == _userSurroundsLayer)
            {
                DetermineRenderMode(_userSurroundsInner, true);
            }
        }

        /// <summary>
        /// Detects and resets QTI (Quad Tree Items) or inputs that may have exited this Quad Tree Collider volume
        /// </summary>
        /// <param name="other">Item that exited this Quad Tree Collider</param>
        void OnTriggerExit(Collider other)
        {
            //Perform same tasks for either single Quad Trees OR Quad Tree Managers
            if (other.gameObject.layer == _cadModelLayer)
            {
                var QTI = other.GetComponent<QuadTreeItem>();
                // The implicit bool test also treats a destroyed component as absent.
                if (QTI)
                {
                    if (QTI.RootParent != _rootParent)
                        return;

                    // ForgetParent runs before DisableCheck, so an item left with no parents is
                    // made visible again rather than hidden.
                    QTI.ForgetParent(this);
                    _quadTreeContents.Remove(QTI);
                    QTI.DisableCheck();
                    QTI.DisableBoxBoundsCheck();
                }
            }
            else if (other.gameObject.layer == _userLayer)
            {
                DetermineRenderMode(false, _userSurroundsOuter);
            }
            else if (other.gameObject.layer == _userSurroundsLayer)
            {
                DetermineRenderMode(_userSurroundsInner, false);
            }
        }

        void OnDisable()
        {
            // The boxes are hidden first, while the container references are still held.
            EndRenderBoxRenderers();
            foreach (var QTI in _quadTreeContents)
            {
                if (QTI != null)
                {
                    // Each item is released so it stops counting this cell as a parent; an item
                    // left with no parents becomes visible.
                    QTI.ForgetParent(this);
                    QTI.DisableCheck();
                }
            }
            // The flags are reset, so a re-enabled cell starts out hidden until the user's
            // triggers fire again.
            _quadTreeContents.Clear();
            _meshRenderActive = false;
            _boxIndicatorsActive = false;
            _userSurroundsInner = false;
            _userSurroundsOuter = false;
        }
    }
}
