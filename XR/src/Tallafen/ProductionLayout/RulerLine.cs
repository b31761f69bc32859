/*
 * Drives one measurement ruler, keeping its line, end nodes, offset axes and label in step with
 * its attachment points and reporting its endpoints to a measurement listener. Updates arrive
 * through the draggable annotation handler's event, which checks whether an endpoint moved past a
 * small threshold or the display units changed, then rewrites the label and rebuilds the geometry.
 * Point-to-point and offset rulers use two nodes, point-to-floor drops the start onto the floor
 * level, and position uses the start alone. Awake subscribes to the handler and the tabletop-mode
 * event. Remove unsubscribes, notifies the listener, unregisters from MeasurementBehaviour and
 * destroys the object, and its work runs only once.
 */
using System;
using System.Collections.Generic;
using XR;
using XR.CADLoad;
using XR.General;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Tallafen.ProductionLayout
{
    public class RulerLine : MonoBehaviour
    {
        enum RulerType { PointToPoint, PointToFloor, Position, Offset}
        [Header("Ruler")]
        [SerializeField] RulerType rulerType;
        [SerializeField] Transform _rulerLine;
        [SerializeField] RulerEndBase _rulerLineStartNode;
        [SerializeField] RulerEndBase _rulerLineEndNode;

        [Header("Label")]
        [SerializeField] TextMeshProUGUI rulerText;
        [SerializeField] UIColliderBehaviour _textCollider;
        /// <summary>
        /// Set by Remove so that any second call, including the one from OnDestroy after Remove has
        /// destroyed the object, does nothing.
        /// </summary>
        bool _isRemoved;
        /// <summary>
        /// Set when the label text changes; the text collider is resized on the next annotation
        /// update instead of straight away.
        /// </summary>
        bool _updateTextColliderNextFrame;
        const float LABEL_POSITION_ALONG_LINE = 0.5f;
        /// <summary>
        /// Smallest endpoint movement, in world units, that counts as a change. Smaller jitter
        /// leaves the label and line untouched.
        /// </summary>
        const float CHANGE_THRESHOLD = 0.000001f;

        [Header("Visuals")]
        [SerializeField] Image _labelBackgroundImage;
        [SerializeField] List<Renderer> _mainRulerLineRenderers;
        [SerializeField] List<Renderer> _labelAnnotationLineRenderers;
        [SerializeField] DraggableAnnotationHandler _draggableAnnotationHandler;

        [Header("Offset Type Ruler Only")]
        [SerializeField] Transform[] offsetAxis;

        [Header("Serialized for Debug")]
        [SerializeField] int _instanceId = -1;
        RulerDisplayManager m_RDM;

        MeasurementBehaviour _measurementBehaviour;

        IMeasurementActionListener _actionListener = null;
        ProductionLayoutConfiguration.UnitType _units;

        /// <summary>
        /// Endpoints from the last processed update, used to detect movement. Both are zeroed in
        /// Awake, so any attachment point away from the origin triggers a full update on the first
        /// event.
        /// </summary>
        Vector3 _startPosition;
        Vector3 _endPosition;

        [SerializeField]
        bool _isClientRuler;
        [SerializeField]
        bool _isOnlyAttachedToModels;


        /// <summary>
        /// End used for distances. For point-to-floor it is the start point dropped straight down
        /// to the floor level, or to 0 when no BaseComponentManager exists. For position it is the
        /// start itself, giving zero length. Otherwise it is the end node, or Vector3.zero when
        /// there is none.
        /// </summary>
        public Vector3 AttachmentPointEndPosition
        {
            get
            {
                if (rulerType == RulerType.PointToFloor)
                {
                    if (BaseComponentManager.Instance != null)
                        return new Vector3(_rulerLineStartNode.AttachmentPoint.position.x, BaseComponentManager.Instance.FloorLevel, _rulerLineStartNode.AttachmentPoint.position.z);
                    else
                        return new Vector3(_rulerLineStartNode.AttachmentPoint.position.x, 0, _rulerLineStartNode.AttachmentPoint.position.z);
                }

                if (rulerType == RulerType.Position)
                    return _rulerLineStartNode.AttachmentPoint.position;

                if (_rulerLineEndNode == null)
                    return Vector3.zero;

                return _rulerLineEndNode.AttachmentPoint.position;
            }

        }

        public bool IsClientRuler { get { return _isClientRuler; } }

        public Transform AttachmentPointStart { get { return _rulerLineStartNode.AttachmentPoint; } }
        /// <summary>
        /// Null for rulers built without an end node; callers check this before using it.
        /// </summary>
        public Transform AttachmentPointEnd
        {
            get
            {
                if (_rulerLineEndNode == null)
                    return null;
                return _rulerLineEndNode.AttachmentPoint;
            }
        }

        public RulerEndBase RulerLineStartNode => _rulerLineStartNode;
        public RulerEndBase RulerLineEndNode => _rulerLineEndNode;

        /// <summary>
        /// True only while every existing attachment point is active in the hierarchy; a ruler
        /// without an end node depends on its start alone.
        /// </summary>
        public bool ShouldMeasurementBeActive => !AttachmentPointEnd ? AttachmentPointStart.gameObject.activeInHierarchy : AttachmentPointStart.gameObject.activeInHierarchy && AttachmentPointEnd.gameObject.activeInHierarchy;

        public void SetInstance(int instanceId)
        {
            _instanceId = instanceId;
        }

        public void SetSelectable(bool isSelectable)
        {
            _rulerLineStartNode.CanModify(isSelectable);
            if (_rulerLineEndNode != null)
                _rulerLineEndNode.CanModify(isSelectable);
        }

        /// <summary>
        /// Tear-down runs once. When the presenter removes its own ruler that has an id, the
        /// listener first gets the ruler's type call with empty names and zero vectors. After that
        /// the ruler leaves the tabletop event, unregisters from MeasurementBehaviour and is
        /// destroyed.
        /// </summary>
        public void Remove()
        {
            if (_isRemoved == false)
            {
                if (_actionListener != null && _instanceId >= 0 && BaseNetworkClientMain.Instance.IsPresenter && !_isClientRuler)
                {
                    switch (rulerType)
                    {
                        case RulerType.Offset:
                            _actionListener.MeasurementOffset(_instanceId, "", Vector3.zero, "", Vector3.zero);
                            break;
                        case RulerType.PointToFloor:
                            _actionListener.MeasurementPointToFloor(_instanceId, "", Vector3.zero);
                            break;
                        case RulerType.PointToPoint:
                            _actionListener.MeasurementPointToPoint(_instanceId, "", Vector3.zero, "", Vector3.zero);
                            break;
                        case RulerType.Position:
                            _actionListener.MeasurementPosition(_instanceId, "", Vector3.zero);
                            break;
                    }
                }

                // Flagged before Destroy, so the OnDestroy that follows calls Remove again without
                // repeating any of this.
                _isRemoved = true;
                
                if (LayoutBehaviour.Instance != null)
                {
                    LayoutBehaviour.Instance.OnTabletopModeChanged -= TabletopModeResponder;
                }

                // The instance may not be cached yet if SetIsClient was never called.
                if (_measurementBehaviour == null)
                    _measurementBehaviour = MeasurementBehaviour.Instance;

                if (_measurementBehaviour != null)
                {
                    _measurementBehaviour.RemoveRuler(this);
                }

                if (this.gameObject != null)
                {
                    Destroy(this.gameObject);
                }
            }
        }

        /// <summary>
        /// Reports the ruler's endpoints to the listener. An endpoint on a model is sent as that
        /// model's instance name with its local position divided by the CAD file's unit scale. An
        /// endpoint not on a model is sent with an empty name and its world position.
        /// </summary>
        public void NotifyPosition()
        {
            if (_actionListener != null && _instanceId >= 0)
            {
                MeshNodeViewModel mnv = (AttachmentPointStart == null) ? null : AttachmentPointStart.transform.GetComponentInParent<MeshNodeViewModel>();

                // In the occlusion ruler, they have those plane meshes that we need to look in the original
                if (mnv == null && AttachmentPointStart != null && _rulerLineStartNode.AttachedToOriginalComponent)
                    mnv = AttachmentPointStart.parent.GetComponent<MeshNodeViewModel>();

                MeshNodeViewModel endMnv = (AttachmentPointEnd == null) ? null : AttachmentPointEnd.transform.GetComponentInParent<MeshNodeViewModel>();
                
                // In the occlusion ruler, they have those plane meshes that we need to look in the original
                if (endMnv == null && AttachmentPointEnd != null && _rulerLineEndNode.AttachedToOriginalComponent)
                    endMnv = AttachmentPointEnd.parent.GetComponent<MeshNodeViewModel>();
                

                // A name left empty means the endpoint found no model, and the switch below then
                // sends the world position for it.
                string firstInstName = "";
                string secondInstName = "";
                
                // Scales default to 1 and are replaced by the scenery assembly's CAD file, else
                // the component's CAD file, else the current base CAD file.
                float firstUnitScale = 1;
                float secondUnitScale = 1;

                if (mnv != null)
                {
                    if (!string.IsNullOrEmpty(mnv.InstanceName))
                    {
                        firstInstName = mnv.InstanceName;
                    }
                    else
                    {
                        // A node with no instance name takes the name of its parent node.
                        firstInstName = mnv.transform.parent.GetComponent<MeshNodeViewModel>().InstanceName;
                    }
                    
                    SceneryAssembly scenerAssembly = mnv.GetComponentInParent<SceneryAssembly>();
                    if (scenerAssembly)
                    {
                        // For scenery the attachment point's parent name is appended, so the sent
                        // name also identifies that part.
                        firstInstName += AttachmentPointStart.parent.name;
                        firstUnitScale = scenerAssembly.CadFile.UnitScale;
                    }
                    else
                    {
                        ComponentInstance componentInst = mnv.GetComponentInParent<ComponentInstance>();
                        firstUnitScale = componentInst != null ? componentInst.CADFile.UnitScale : ApplicationManager.Instance.CurrentBaseCADFile.UnitScale;
                    }
                    
                }

                if (endMnv != null)
                {
                    if (!string.IsNullOrEmpty(endMnv.InstanceName))
                    {
                        secondInstName = endMnv.InstanceName;
                    }
                    else
                    {
                        secondInstName = endMnv.transform.parent.GetComponent<MeshNodeViewModel>().InstanceName;
                    }
                    
                    SceneryAssembly scenerAssembly = endMnv.GetComponentInParent<SceneryAssembly>();
                    if (scenerAssembly)
                    {
                        secondInstName += AttachmentPointEnd.parent.name;
                        secondUnitScale = scenerAssembly.CadFile.UnitScale;
                    }
                    else
                    {
                        ComponentInstance componentInst = endMnv.GetComponentInParent<ComponentInstance>();
                        secondUnitScale = componentInst != null ? componentInst.CADFile.UnitScale : ApplicationManager.Instance.CurrentBaseCADFile.UnitScale;
                    }
                }

                switch (rulerType)
                {
                    case RulerType.Offset:
                        // Example: a local position of (500, 0, 250) with unit scale 1000 is sent
                        // as (0.5, 0, 0.25).
                        _actionListener.MeasurementOffset(_instanceId, firstInstName, string.IsNullOrEmpty(firstInstName) ? AttachmentPointStart.position : AttachmentPointStart.localPosition / firstUnitScale, secondInstName, string.IsNullOrEmpty(secondInstName) ? AttachmentPointEnd.position : AttachmentPointEnd.localPosition / secondUnitScale);
                        break;
                    case RulerType.PointToFloor:
                        // Floor and position rulers send world positions when the name is empty.
                        _actionListener.MeasurementPointToFloor(_instanceId, firstInstName, string.IsNullOrEmpty(firstInstName) ? AttachmentPointStart.position : AttachmentPointStart.localPosition / firstUnitScale);
                        break;
                    case RulerType.PointToPoint:
                        _actionListener.MeasurementPointToPoint(_instanceId, firstInstName, string.IsNullOrEmpty(firstInstName) ? AttachmentPointStart.position : AttachmentPointStart.localPosition / firstUnitScale, secondInstName, string.IsNullOrEmpty(secondInstName) ? AttachmentPointEnd.position : AttachmentPointEnd.localPosition / secondUnitScale);
                        break;
                    case RulerType.Position:
                        _actionListener.MeasurementPosition(_instanceId, firstInstName, string.IsNullOrEmpty(firstInstName) ? AttachmentPointStart.position : AttachmentPointStart.localPosition / firstUnitScale);
                        break;
                }
            }
        }


        /// <summary>
        /// Switches between the passive look for client rulers and the host look for the
        /// presenter's rulers, using materials and colors from MeasurementBehaviour, which is
        /// fetched here if not yet cached.
        /// </summary>
        public void SetIsClient(bool isClientRuler)
        {
            if (_measurementBehaviour == null)
                _measurementBehaviour = MeasurementBehaviour.Instance;

            _isClientRuler = isClientRuler;

            // assumes only one material for those lines
            foreach (Renderer line in _mainRulerLineRenderers)
            {
                // sharedMaterial assigns the material asset itself, so no per-renderer material
                // copy is created.
                line.sharedMaterial = _isClientRuler ? _measurementBehaviour.PassiveMainMat : _measurementBehaviour.HostMainMat;
            }
            foreach (Renderer line in _labelAnnotationLineRenderers)
            {
                line.sharedMaterial = _isClientRuler ? _measurementBehaviour.PassiveLabelOffsetMat : _measurementBehaviour.HostLabelOffsetMat;
            }

            _labelBackgroundImage.color = _isClientRuler ? _measurementBehaviour.PassiveColor : _measurementBehaviour.HostColor;
        }

        /// <summary>
        /// Called once placement finishes: it passes the player's mouse lock state to the
        /// annotation handler and, for a position ruler, pins the annotation line start to the
        /// measured point.
        /// </summary>
        public void CreationComplete()
        {
            _draggableAnnotationHandler.MouseLockedState(PlayerManager.Instance.MouseLocked);
            if (rulerType == RulerType.Position)
            {
                _draggableAnnotationHandler.AnnotationLineStart.position = AttachmentPointStart.position;
            }
        }

        public void SetParentAnnotationLine(Transform parent)
        {
            _draggableAnnotationHandler.AnnotationLineStart.transform.SetParent(parent);
        }

        /// <summary>
        /// Point-to-point, offset and position rulers stay valid in tabletop mode only while
        /// attached solely to models; point-to-floor rulers are never valid there.
        /// </summary>
        public bool IsRulerValidInTabletop()
        {
            if (rulerType == RulerType.PointToPoint || rulerType == RulerType.Offset || rulerType == RulerType.Position)
            {
                if (!_isOnlyAttachedToModels) {
                    return false;
                }
            }

            // non-rigid ruler modes will be off in tabletop
            else {
                return false;
            }
            

            return true;
        }

        public void SetCollidable(bool isCollidable)
        {
            _rulerLineStartNode.SetCollidable(isCollidable);
            if (_rulerLineEndNode != null)
                _rulerLineEndNode.SetCollidable(isCollidable);

            if (_rulerLine != null)
            {
                _rulerLine.GetComponent<Collider>().enabled = isCollidable;
            }

            if (_textCollider != null)
            {
                _textCollider.SetCollidable(isCollidable);
            }
        }

        /// <summary>
        /// Position and offset labels list three axis values plus, for offset, the straight-line
        /// distance in brackets. Other types show only the distance and turn the canvas to run
        /// along the line.
        /// </summary>
        private void UpdateLabelText()
        {
            if (rulerType == RulerType.Position)
            {
                // Label Y shows world z and label Z shows world y, so the readout puts height on
                // Z.
                rulerText.text = string.Format("Position:\nX = {0}\nY = {1}\nZ = {2}", m_RDM.GetDistanceString(AttachmentPointStart.position.x), m_RDM.GetDistanceString(AttachmentPointStart.position.z), m_RDM.GetDistanceString(AttachmentPointStart.position.y));
                _draggableAnnotationHandler.TextCanvas.up = Vector3.up;
            }
            else if (rulerType == RulerType.Offset)
            {
                // Example: start (0,0,0), end (3,4,0) in meters at three decimals with scale 1
                // reads X = 3m, Y = 0m, Z = 4m and (5m).
                rulerText.text = string.Format("Offset:\n<color=red>X</color> = {0}\n<color=blue>Y</color> = {1}\n<color=green>Z</color> = {2}\n({3})",
                    m_RDM.GetDistanceString(Mathf.Abs(AttachmentPointEndPosition.x - AttachmentPointStart.position.x)),
                    m_RDM.GetDistanceString(Mathf.Abs(AttachmentPointEndPosition.z - AttachmentPointStart.position.z)),
                    m_RDM.GetDistanceString(Mathf.Abs(AttachmentPointEndPosition.y - AttachmentPointStart.position.y)),
                    m_RDM.GetDistanceString(Vector3.Distance(AttachmentPointStart.position, AttachmentPointEndPosition)));
                _draggableAnnotationHandler.TextCanvas.up = Vector3.up;
            }
            else
            {
                // The canvas's right axis follows the start-to-end vector, so the text runs along
                // the line.
                _draggableAnnotationHandler.TextCanvas.right = AttachmentPointEndPosition - AttachmentPointStart.position;
                rulerText.text = m_RDM.GetDistanceString(Vector3.Distance(AttachmentPointStart.position, AttachmentPointEndPosition));
            }

            if (_textCollider != null)
            {
                _updateTextColliderNextFrame = true;
            }
        }

        /// <summary>
        /// Rebuilds the geometry from the attachment points. The ruler root moves to the midpoint,
        /// the line's parent is turned to point from start to end, and the nodes are placed half
        /// the length each way along that axis, inset by their own y scale. It also refreshes the
        /// attached-to-models flag that IsRulerValidInTabletop reads.
        /// </summary>
        private void UpdateRulerLine()
        {
            if (rulerType == RulerType.Position)
            {
                _rulerLineStartNode.transform.position = AttachmentPointStart.position;
                _isOnlyAttachedToModels = _measurementBehaviour.IsRulerOnlyAttachedToModels(_rulerLineStartNode);
            }
            else
            {
                Vector3 vector = AttachmentPointEndPosition - AttachmentPointStart.position;
                Vector3 scale = _rulerLine.localScale;

                // RULER B POSITION

                Vector3 offset = AttachmentPointStart.position + vector / 2;

                // RULER A1
                float rulerA1LocalScaleLength = _rulerLineStartNode.transform.localScale.y;
                // A zero parent scale is replaced by 1 to avoid dividing by zero below.
                float rulerLineParentScaleX = (_rulerLine.parent != null) ? _rulerLine.parent.lossyScale.x : 1;
                if (rulerLineParentScaleX == 0)
                    rulerLineParentScaleX = 1;

                // RULER A2
                // get the scaling of the end attachment to shorten the ruler line's length
                float rulerA2LocalScaleLength = _rulerLineEndNode.transform.localScale.y;

                // RULER TOTAL LENGTH
                float magnitude = vector.magnitude;

                // RULER A TOTAL SCALE MATH
                float newRulerLineYScale = (magnitude) - (rulerA1LocalScaleLength + rulerA2LocalScaleLength) * rulerLineParentScaleX;
                // Example: length 1.0, node y scales of 0.05 each and parent scale 1 give (1.0 -
                // 0.1) / 2 = 0.45. Ends closer together than the two node lengths give a negative
                // value, which is clamped to 0.
                scale.y = newRulerLineYScale / (2 * rulerLineParentScaleX);
                if (scale.y < 0)
                {
                    scale.y = 0;
                }
                _rulerLine.localScale = scale;

                // ORIENT AND CENTER THE RULER
                _rulerLine.parent.up = vector;
                transform.position = offset;

                // UPDATE RULER LINE ARROWS INDIVIDUAL POSITIONS
                Vector3 temp = _rulerLine.localPosition;
                // Shifts the line by half the difference in node lengths: node scales 0.05 and
                // 0.03 move it 0.01 toward the end.
                temp.y = (rulerA1LocalScaleLength - rulerA2LocalScaleLength) / 2;
                _rulerLine.localPosition = temp;

                // MOVE NODES AWAY FROM CENTER
                temp = _rulerLineStartNode.transform.localPosition;
                // Example: length 1.0 with both node scales 0.05 puts the start node at -0.45 and
                // the end node at 0.45.
                temp.y = rulerA1LocalScaleLength - magnitude / 2;
                _rulerLineStartNode.transform.localPosition = temp;
                temp.y = magnitude / 2 - rulerA2LocalScaleLength;
                _rulerLineEndNode.transform.localPosition = temp;

                _isOnlyAttachedToModels = _measurementBehaviour.IsRulerOnlyAttachedToModels(_rulerLineStartNode, _rulerLineEndNode);

                if (rulerType == RulerType.Offset)
                {
                    // Each offset bar takes the absolute half component of the start-to-end vector
                    // as its y scale, with the same parent-scale correction as the main line, and
                    // is placed from the other components. offsetAxis needs at least three entries
                    // for offset rulers.
                    Vector3 comp = vector / (2 * rulerLineParentScaleX);
                    for (int i = 0; i < 3; i++)
                    {
                        scale = offsetAxis[i].localScale;
                        scale.y = Mathf.Abs(comp[i]);
                        offsetAxis[i].localScale = scale;
                    }
                    offsetAxis[0].localPosition = new Vector3(-comp[1], 0, -comp[2]);
                    offsetAxis[1].localPosition = new Vector3(0, -comp[0], -comp[2]);
                    offsetAxis[2].localPosition = new Vector3(comp[1], -comp[0], 0);
                }

            }
        }

        /// <summary>
        /// Hides rulers that are not valid in tabletop mode while it is on and shows them again
        /// when it is off; valid rulers are left alone.
        /// </summary>
        private void TabletopModeResponder(bool isTabletopMode)
        {
            if (!IsRulerValidInTabletop())
            {
                this.gameObject.SetActive(!isTabletopMode);
            }
        }

        /// <summary>
        /// Per-update handler with a fixed order: the pending collider resize is handled first,
        /// then movement is detected and the stored endpoints refreshed. The label is rewritten on
        /// movement or a unit change, the label is rotated, and only on movement the line is
        /// rebuilt last.
        /// </summary>
        void OnDraggableAnnotationUpdated()
        {
            // Nothing is updated once the start attachment point is gone.
            if (AttachmentPointStart == null)
                return;

            bool updatePositionUnits = false;

            if (_updateTextColliderNextFrame)
            {
                _updateTextColliderNextFrame = false;
                _textCollider.ReSize();
            }

            // Once the start has moved, the end is not checked, because both stored endpoints are
            // refreshed together below.
            if (Vector3.Distance(AttachmentPointStart.position, _startPosition) > CHANGE_THRESHOLD)
            {
                updatePositionUnits = true;
            }
            else if (Vector3.Distance(AttachmentPointEndPosition, _endPosition) > CHANGE_THRESHOLD)
            {
                updatePositionUnits = true;
            }

            if (updatePositionUnits)
            {
                if (rulerType == RulerType.Position)
                {
                    _draggableAnnotationHandler.AnnotationLineStart.position = AttachmentPointStart.position;
                }
                _startPosition = AttachmentPointStart.position;
                _endPosition = AttachmentPointEndPosition;
            }

            // Comparing units relabels a ruler that has not moved when
            // ProductionLayoutConfiguration.DimensionUnits changes.
            if (updatePositionUnits || _units != ProductionLayoutConfiguration.DimensionUnits)
            {
                _units = ProductionLayoutConfiguration.DimensionUnits;
                UpdateLabelText();
            }

            _draggableAnnotationHandler.UpdateLabelRotation();

            if (updatePositionUnits)
            {
                this.UpdateRulerLine();
            }
        }

        /// <summary>
        /// In collaborative mode the popup opens only for the presenter or for a client ruler,
        /// which is what the condition reduces to. Outside collaboration it opens every time.
        /// </summary>
        void OnPopUpActivated()
        {
            if (ApplicationManager.Instance.OperationMode == OperationMode.Collaborative)
            {
                if (BaseNetworkClientMain.Instance.IsPresenter || (!BaseNetworkClientMain.Instance.IsPresenter && IsClientRuler))
                {
                    _draggableAnnotationHandler.SetPopupVisibility(true);
                }
            }
            else
            {
                _draggableAnnotationHandler.SetPopupVisibility(true);
            }


            if (_textCollider != null)
            {
                _textCollider.ReSize();
            }
        }

        /// <summary>
        /// Caches RulerDisplayManager.Instance and the listener from ApplicationManager, so both
        /// must be set before a ruler wakes. The text collider falls back to the one on the label
        /// text.
        /// </summary>
        void Awake()
        {
            m_RDM = RulerDisplayManager.Instance;
            _startPosition = Vector3.zero;
            _endPosition = Vector3.zero;

            if (_textCollider == null)
            {
                _textCollider = rulerText.GetComponent<UIColliderBehaviour>();
            }

            _actionListener = ApplicationManager.Instance.MeasurementActionListener;

            if (_textCollider != null)
            {
                _textCollider.ReSize();
            }

            _draggableAnnotationHandler.DraggableAnnotationUpdated += OnDraggableAnnotationUpdated;
            _draggableAnnotationHandler.PopUpActivated += OnPopUpActivated;
            // Subscribed only when a layout exists; Remove unsubscribes under the same check.
            if (LayoutBehaviour.Instance != null)
            {
                LayoutBehaviour.Instance.OnTabletopModeChanged += TabletopModeResponder;
            }
        }

        /// <summary>
        /// Clearing the listener first means the Remove call below skips the listener notification
        /// when destruction reaches it. The rest of Remove still runs once if it has not already
        /// run.
        /// </summary>
        private void OnDestroy()
        {
            _actionListener = null;

            _draggableAnnotationHandler.DraggableAnnotationUpdated -= OnDraggableAnnotationUpdated;
            _draggableAnnotationHandler.PopUpActivated -= OnPopUpActivated;

            Remove();
        }
    }
}
