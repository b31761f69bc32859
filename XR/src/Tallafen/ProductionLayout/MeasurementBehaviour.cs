using System.Collections;
using System.Collections.Generic;
using Solrelia.Alignment;
using Solrelia.InteractionMenu;
using Solrelia.SwapComponent;
using UnityEngine;
using XR;
using XR.General;
using XR.Utility;

namespace Tallafen.ProductionLayout
{
    public class MeasurementBehaviour : MonoBehaviour, IMeasurementActionHandler
    {
        //Color label vars are used to set host and passive label colors from the Unity Inspector
        [SerializeField] Color _labelColorHost = new Color(0, 0.7518f, 1);
        [SerializeField] Color _labelColorPassive = new Color(1, 128 / 255f, 0);
        [SerializeField] float _labelOffsetMatAlpha = 0.5f;

        [SerializeField] private RulerLine PointsRulerPrefab;
        [SerializeField] private RulerLine OffsetRulerPrefab;
        [SerializeField] private RulerLine FloorRulerPrefab;
        [SerializeField] private RulerLine PositionPrefab;
        [SerializeField] private GameObject axisIndicator;
        [SerializeField] private GameObject vertexSnapIndicator;
        [SerializeField] private LayerMask measureCompatibleLayers;
        [SerializeField] private LayerMask measurementLayer;
        [SerializeField] private LayerMask sceneGeometryLayer;
        [SerializeField] private LayerMask _caldedorGeometryLayer;
        [SerializeField] private LayerMask _ignoreForVertexSnapLayer;
        [SerializeField] private LayerMask _CADModelLayer;

        [Header("Ruler Appearance")]
        [SerializeField] Material _mainRulerLineMaterialTemplate;
        [SerializeField] Material _labelOffsetLineMaterialTemplate;
        
        private readonly List<RulerLine> _rulers = new List<RulerLine>(); //All of the rulers in the scene
        private readonly Dictionary<int, RulerLine> _instances = new Dictionary<int, RulerLine>(); // All of the client rulers in the scene
        private readonly Dictionary<int, ModelRulerManager> _alignableInstances = new Dictionary<int, ModelRulerManager>(); // All of the managers for alignable objects with the ruler enabled

        // Runtime Material
        Material _hostMainRulerLineMaterial;
        Material _hostLabelOffsetLineMaterial;
        Material _passiveMainRulerLineMaterial;
        Material _passiveLabelOffsetLineMaterial;

        public Color HostColor
        {
            get { return _labelColorHost; }
        }

        public Color PassiveColor
        {
            get { return _labelColorPassive; }
        }

        // Primary UI properties
        public Material HostMainMat
        {
            get
            {
                if (_hostMainRulerLineMaterial == null)
                {
                    _hostMainRulerLineMaterial = Instantiate(_mainRulerLineMaterialTemplate);
                    _hostMainRulerLineMaterial.name = "Host-MainRulerLineMaterial";
                    _hostMainRulerLineMaterial.color = _labelColorHost;
                }

                return _hostMainRulerLineMaterial;
            }
        }

        public Material HostLabelOffsetMat
        {
            get
            {
                if (_hostLabelOffsetLineMaterial == null)
                {
                    _hostLabelOffsetLineMaterial = Instantiate(_labelOffsetLineMaterialTemplate);
                    _hostLabelOffsetLineMaterial.name = "Host-LabelOffsetLineMaterial";
                    _hostLabelOffsetLineMaterial.color = UIHelpers.GetColorWithAlpha(_labelColorHost, _labelOffsetMatAlpha);
                }
                return _hostLabelOffsetLineMaterial;
            }
        }

        // Primary UI properties
        public Material PassiveMainMat
        {
            get
            {
                if (_passiveMainRulerLineMaterial == null)
                {
                    _passiveMainRulerLineMaterial = Instantiate(_mainRulerLineMaterialTemplate);
                    _passiveMainRulerLineMaterial.name = "Passive-MainRulerLineMaterial";
                    _passiveMainRulerLineMaterial.color = _labelColorPassive;
                }

                return _passiveMainRulerLineMaterial;
            }
        }

        public Material PassiveLabelOffsetMat
        {
            get
            {
                if (_passiveLabelOffsetLineMaterial == null)
                {
                    _passiveLabelOffsetLineMaterial = Instantiate(_labelOffsetLineMaterialTemplate);
                    _passiveLabelOffsetLineMaterial.name = "Passive-LabelOffsetLineMaterial";
                    _passiveLabelOffsetLineMaterial.color = UIHelpers.GetColorWithAlpha(_labelColorPassive, _labelOffsetMatAlpha);
                }
                return _passiveLabelOffsetLineMaterial;
            }
        }

        //True if this is in Client mode and the User is NOT the Presenter
        private bool IsClient { get { return _appManager.OperationMode == OperationMode.Collaborative && !_multiUser.IsPresenter; } }
        
        /// <summary>
        /// Three cached world-space corners of the last snapped triangle, reused while gaze stays
        /// on that triangle.
        /// </summary>
        Vector3[] worldPoints = new Vector3[3]; //For vertex snapping
        /// <summary>
        /// -1 means no triangle is cached and forces the corners to be recomputed on the next snap.
        /// </summary>
        int previousHitTriangle = -1; //For vertex snapping
        Matrix4x4 previousHitMatrix; //For vertex snapping
        private MeasurementType _currentMeasurementType;
        private GazeManagerDesktop _gazeManager; //Manager that handles the eye tracking or gaze ray input
        private GestureManagerDesktop _gestureManager; //Manager that handles the controller input or user hand input
        private bool _isMeasureModeActive; //if true then user can click on a ruler to modify or delete.
        private bool _isRulerActive; //if true then user is pointing somewhere and one of the endpoints is following gaze
        private RulerLine _activeRuler; //Measurement Ruler currently being created/modified
        private Transform _activeRulerNode; //Node of the measurement currently being created/modified
        private Vector3 _position; //the location of node
        private int _firstPointLayer = -1; //the layer value of the first point of the ruler
        //Stored Raycast
        RaycastHit hit;
        private Mesh hitMesh;
        private Transform hitTransform;
        private Mesh previousHitMesh;
        int[] triangles;
        Vector3[] vertices;
        int hitTriangle;
        int nearest;
        float distance, nearestDistance;

        //RulerLine Syncing Variables
        // The instance id on the next ruler which the placer will place (independent of what measurement place, point to point or offset)
        private int _nextInstanceId = 0;
        // The highest id received from a Server so far
        private int _highestReceivedIndex = 0;
        
        ApplicationManager _appManager;
        MultiUserManager _multiUser;
        bool _isActive = true;

        private Dictionary<int, XRServer.StringVector3Struct[]> _delayedPTPMeasurements = new Dictionary<int, XRServer.StringVector3Struct[]>();
        private bool _isProcessingPTPRequests;
        private Dictionary<int, XRServer.StringVector3Struct[]> _delayedOffsetMeasurements = new Dictionary<int, XRServer.StringVector3Struct[]>();
        private bool _isProcessingOffsetRequests;
        private Dictionary<int, XRServer.StringVector3Struct> _delayedPTFMeasurements = new Dictionary<int, XRServer.StringVector3Struct>();
        private bool _isProcessingPTFRequests;
        private Dictionary<int, XRServer.StringVector3Struct> _delayedPositionMeasurements = new Dictionary<int, XRServer.StringVector3Struct>();
        private bool _isProcessingPositionRequests;

        public static MeasurementBehaviour Instance { get; private set; }
        public MeasurementMode Mode { get; set; }
        public Transform ActiveNode { get; set; }
        public RulerLine ActiveRuler { get; set; }
        public bool IsVertexSnapping { get; set; }
        public bool MeasureModeEnabled { get; private set; }

        /// <summary>
        /// True while any ruler placement type is chosen from the menu.
        /// </summary>
        public bool MeasurementCreationActive => _currentMeasurementType != MeasurementType.None;
        private const string MEASUREMENT_INCOMPATIBLE_TAG = "Measurement Incompatible";
        /*
         * This property dictates when a measurement can be started to create a Ruler.
         *
         * The original feature only allowed rulers to be made to the Caldedor and Scene geometry.
         * Now that we can create rulers to/from model components we need to split up the bool to determine
         * when layout mode is active, if the attached game object is tagged with the dont measure to tag
         * and if cad model layered gameobjects can be attached in the current mode.
         */
        bool CanCreateRulerOnHit
        {
            get
            {
                // In tabletop mode only CAD model layer hits are accepted, regardless of where the
                // first point landed.
                if (LayoutBehaviour.Instance != null && LayoutBehaviour.Instance.IsTableTop && _gazeManager.IsHit)
                {
                    // When tabletop mode is active we only want to list objects that belong on
                    // the defined CAD model layer and allow the first point of the measurement
                    // to be any attachment point
                    if (!_CADModelLayer.ContainsLayer(_gazeManager.HitLayer))
                    {
                        return false;
                    }

                    if (_gazeManager.Hit.transform.gameObject.CompareTag(MEASUREMENT_INCOMPATIBLE_TAG))
                    {
                        return false;
                    }

                    return true;
                }
                else
                {
                    // in full scale, the measurement tool should not support
                    // the floor (but support everything else in there)
                    
                    if(_gazeManager.IsHit)
                    {
                        if(measureCompatibleLayers.ContainsLayer(_gazeManager.HitLayer))
                        {
                            if (!_gazeManager.Hit.transform.gameObject.CompareTag(MEASUREMENT_INCOMPATIBLE_TAG))
                            {
                                // The second point may join two non-CAD layers only if one end is
                                // on the CAD model layer, or this is the first point (-1 means no
                                // first point yet).
                                if (_firstPointLayer == -1 || _CADModelLayer.ContainsLayer(_firstPointLayer) || _CADModelLayer.ContainsLayer(_gazeManager.HitLayer))
                                {
                                    return true;
                                }
                            }
                        }
                    }
                    return false;
                }
            }
        }

        //If this script is enabled then we need the required managers and activate measure mode
        public void SetActiveState(bool isActive)
        {
            _isActive = isActive;
            if (isActive)
            {
                _multiUser = MultiUserManager.Instance;
            }
            else
            {
                ForceClearAllRulers();
                _multiUser = null;
            }
        }

        public void MeasurementPointToPoint(int instanceId, XRServer.StringVector3Struct[] positionStructs)
        {
            // The id is recorded before the ruler is created or delayed, so the next local ruler
            // id is above it either way.
            NewMeasurementIndexReceived(instanceId);
            if (_instances.ContainsKey(instanceId))
            {
                //ruler already exists just modify the positions
                UpdatePointToPoint(instanceId, positionStructs, false);
            }
            else
            {
                //the ruler doesnt exists and needs to be made. However, if the 
                // parent object is not yet created, then delay executing this command.
                if (!string.IsNullOrEmpty(positionStructs[0].StringValue))
                {
                    if (MultiUserManager.Instance.GetComponentManager.GetInstanceObject(positionStructs[0].StringValue) == null)
                    {
                        // Storing by id keeps only the latest update for a ruler still waiting
                        // on its parent.
                        _delayedPTPMeasurements[instanceId] = positionStructs;

                        if (!_isProcessingPTPRequests)
                        {
                            StartCoroutine(ProcessPTPRequests());
                        }
                        return;
                    }
                }
                if (!string.IsNullOrEmpty(positionStructs[1].StringValue))
                {
                    if (MultiUserManager.Instance.GetComponentManager.GetInstanceObject(positionStructs[1].StringValue) == null)
                    {
                        _delayedPTPMeasurements[instanceId] = positionStructs;

                        if (!_isProcessingPTPRequests)
                        {
                            StartCoroutine(ProcessPTPRequests());
                        }
                        return;
                    }
                }

                UpdatePointToPoint(instanceId, positionStructs, false);
            }
        }

        public void MeasurementOffset(int instanceId, XRServer.StringVector3Struct[] positionStructs)
        {
            NewMeasurementIndexReceived(instanceId);
            if (_instances.ContainsKey(instanceId))
            {
                //ruler already exists just modify the positions
                UpdateOffset(instanceId, positionStructs, false);
            }
            else
            {
                //the ruler doesnt exists and needs to be made. However, if the 
                // parent object is not yet created, then delay executing this command.
                if (!string.IsNullOrEmpty(positionStructs[0].StringValue))
                {
                    if (MultiUserManager.Instance.GetComponentManager.GetInstanceObject(positionStructs[0].StringValue) == null)
                    {
                        _delayedOffsetMeasurements[instanceId] = positionStructs;

                        if (!_isProcessingOffsetRequests)
                        {
                            StartCoroutine(ProcessOffsetRequests());
                        }
                        return;
                    }
                }
                if (!string.IsNullOrEmpty(positionStructs[1].StringValue))
                {
                    if (MultiUserManager.Instance.GetComponentManager.GetInstanceObject(positionStructs[1].StringValue) == null)
                    {
                        _delayedOffsetMeasurements[instanceId] = positionStructs;

                        if (!_isProcessingOffsetRequests)
                        {
                            StartCoroutine(ProcessOffsetRequests());
                        }
                        return;
                    }
                }

                UpdateOffset(instanceId, positionStructs, false);
            }
        }

        public void MeasurementPointToFloor(int instanceId, XRServer.StringVector3Struct positionStruct)
        {
            NewMeasurementIndexReceived(instanceId);
            if (_instances.ContainsKey(instanceId))
            {
                //ruler already exists just modify the positions
                UpdatePointToFloor(instanceId, positionStruct, false);
            }
            else
            {
                //the ruler doesnt exists and needs to be made. However, if the 
                // parent object is not yet created, then delay executing this command.
                if (!string.IsNullOrEmpty(positionStruct.StringValue))
                {
                    if (MultiUserManager.Instance.GetComponentManager.GetInstanceObject(positionStruct.StringValue) == null)
                    {
                        _delayedPTFMeasurements[instanceId] = positionStruct;

                        if (!_isProcessingPTFRequests)
                        {
                            StartCoroutine(ProcessPTFRequests());
                        }
                        return;
                    }
                }

                UpdatePointToFloor(instanceId, positionStruct, false);
            }
        }

        public void MeasurementPosition(int instanceId, XRServer.StringVector3Struct positionStruct)
        {
            NewMeasurementIndexReceived(instanceId);
            if (_instances.ContainsKey(instanceId))
            {
                //ruler already exists just modify the positions
                UpdatePosition(instanceId, positionStruct, false);
            }
            else
            {
                //the ruler doesnt exists and needs to be made. However, if the 
                // parent object is not yet created, then delay executing this command.
                if (!string.IsNullOrEmpty(positionStruct.StringValue))
                {
                    if (MultiUserManager.Instance.GetComponentManager.GetInstanceObject(positionStruct.StringValue) == null)
                    {
                        _delayedPositionMeasurements[instanceId] = positionStruct;

                        if (!_isProcessingPositionRequests)
                        {
                            StartCoroutine(ProcessPositionRequests());
                        }
                        return;
                    }
                }

                UpdatePosition(instanceId, positionStruct, false);
            }
        }

        private void NewMeasurementIndexReceived(int index)
        {
            if (index > _highestReceivedIndex)
            {
                // Since the index values are sequential for which the server gives the placer on next measurement
                // this sets up for the next consecutive index to start the next measurement correctly
                _highestReceivedIndex = index;
            }
        }

        private IEnumerator ProcessPTPRequests()
        {
            // Guards against a second coroutine for the same queue; callers also check the flag,
            // and the coroutine clears it only once the queue is empty.
            if (_isProcessingPTPRequests)
            {
                yield break;
            }
            _isProcessingPTPRequests = true;
            List<int> processedPTPRequests = new List<int>();
            var failPTPCounts = new Dictionary<int, int>();

            // Polling does not start until the whole application has loaded, so early requests are
            // not counted as failures during loading.
            if (!ApplicationManager.Instance.IsEverythingLoaded)
            {
                yield return new WaitUntil(() => ApplicationManager.Instance.IsEverythingLoaded);
            }
            while (_delayedPTPMeasurements.Count > 0)
            {
                // Waits in real time, so a paused or scaled Time.timeScale does not slow the
                // retries.
                yield return new WaitForSecondsRealtime(0.5f);
                processedPTPRequests.Clear();

                if (_delayedPTPMeasurements.Count > 0)
                {
                    // Dictionary entries are not removed during the loop; processed ids are
                    // collected and removed afterwards, since changing the dictionary while
                    // enumerating it throws.
                    foreach (var ptpRequest in _delayedPTPMeasurements)
                    {
                        if (!string.IsNullOrEmpty(ptpRequest.Value[0].StringValue))
                        {
                            if (MultiUserManager.Instance.GetComponentManager.GetInstanceObject(ptpRequest.Value[0].StringValue) == null)
                            {
                                if (failPTPCounts.ContainsKey(ptpRequest.Key))
                                {
                                    failPTPCounts[ptpRequest.Key]++;
                                }
                                else
                                {
                                    failPTPCounts.Add(ptpRequest.Key, 1);
                                }
                                continue;
                            }
                        }
                        if (!string.IsNullOrEmpty(ptpRequest.Value[1].StringValue))
                        {
                            if (MultiUserManager.Instance.GetComponentManager.GetInstanceObject(ptpRequest.Value[1].StringValue) == null)
                            {
                                if (failPTPCounts.ContainsKey(ptpRequest.Key))
                                {
                                    failPTPCounts[ptpRequest.Key]++;
                                }
                                else
                                {
                                    failPTPCounts.Add(ptpRequest.Key, 1);
                                }
                                continue;
                            }
                        }

                        UpdatePointToPoint(ptpRequest.Key, ptpRequest.Value, false);
                        processedPTPRequests.Add(ptpRequest.Key);
                    }
                }

                //check to see if some measurement requests had failed multiple times.
                //If a measurement failed 60 * the amount that will cause process requests to yield then it failed to 
                // be created and should be removed from the queue.
                foreach (var failKey in failPTPCounts.Keys)
                {
                    // After more than 240 failed checks at 0.5 s each, about two minutes, the
                    // request is dropped with no ruler created.
                    if (failPTPCounts[failKey] > 60 * 4)
                    {
                        processedPTPRequests.Add(failKey);
                    }
                }

                // Removing a dropped or finished id also resets its failure count, so a later
                // request with the same id starts at zero.
                foreach (var ptpRequest in processedPTPRequests)
                {
                    _delayedPTPMeasurements.Remove(ptpRequest);
                    if (failPTPCounts.ContainsKey(ptpRequest))
                    {
                        failPTPCounts.Remove(ptpRequest);
                    }
                }
            }
            // The flag is cleared only when the queue is empty; requests added meanwhile are
            // picked up by the running loop.
            _isProcessingPTPRequests = false;
        }

        private IEnumerator ProcessOffsetRequests()
        {
            if (_isProcessingOffsetRequests)
            {
                yield break;
            }
            _isProcessingOffsetRequests = true;
            List<int> processedOffsetRequests = new List<int>();
            var failOffsetCounts = new Dictionary<int, int>();

            if (!ApplicationManager.Instance.IsEverythingLoaded)
            {
                yield return new WaitUntil(() => ApplicationManager.Instance.IsEverythingLoaded);
            }
            while (_delayedOffsetMeasurements.Count > 0)
            {
                yield return new WaitForSecondsRealtime(0.5f);
                processedOffsetRequests.Clear();

                if (_delayedOffsetMeasurements.Count > 0)
                {
                    foreach (var offsetRequest in _delayedOffsetMeasurements)
                    {
                        if (!string.IsNullOrEmpty(offsetRequest.Value[0].StringValue))
                        {
                            if (MultiUserManager.Instance.GetComponentManager.GetInstanceObject(offsetRequest.Value[0].StringValue) == null)
                            {
                                if (failOffsetCounts.ContainsKey(offsetRequest.Key))
                                {
                                    failOffsetCounts[offsetRequest.Key]++;
                                }
                                else
                                {
                                    failOffsetCounts.Add(offsetRequest.Key, 1);
                                }
                                continue;
                            }
                        }
                        if (!string.IsNullOrEmpty(offsetRequest.Value[1].StringValue))
                        {
                            if (MultiUserManager.Instance.GetComponentManager.GetInstanceObject(offsetRequest.Value[1].StringValue) == null)
                            {
                                if (failOffsetCounts.ContainsKey(offsetRequest.Key))
                                {
                                    failOffsetCounts[offsetRequest.Key]++;
                                }
                                else
                                {
                                    failOffsetCounts.Add(offsetRequest.Key, 1);
                                }
                                continue;
                            }
                        }

                        UpdateOffset(offsetRequest.Key, offsetRequest.Value, false);
                        processedOffsetRequests.Add(offsetRequest.Key);
                    }
                }

                //check to see if some measurement requests had failed multiple times.
                //If a measurement failed 60 * the amount that will cause process requests to yield then it failed to 
                // be created and should be removed from the queue.
                foreach (var failKey in failOffsetCounts.Keys)
                {
                    if (failOffsetCounts[failKey] > 60 * 4)
                    {
                        processedOffsetRequests.Add(failKey);
                    }
                }

                foreach (var offsetRequest in processedOffsetRequests)
                {
                    _delayedOffsetMeasurements.Remove(offsetRequest);
                    if (failOffsetCounts.ContainsKey(offsetRequest))
                    {
                        failOffsetCounts.Remove(offsetRequest);
                    }
                }
            }
            _isProcessingOffsetRequests = false;
        }

        private IEnumerator ProcessPTFRequests()
        {
            if (_isProcessingPTFRequests)
            {
                yield break;
            }
            _isProcessingPTFRequests = true;
            List<int> processedPTFRequests = new List<int>();
            var failPTFCounts = new Dictionary<int, int>();

            if (!ApplicationManager.Instance.IsEverythingLoaded)
            {
                yield return new WaitUntil(() => ApplicationManager.Instance.IsEverythingLoaded);
            }
            while (_delayedPTFMeasurements.Count > 0)
            {
                yield return new WaitForSecondsRealtime(0.5f);
                processedPTFRequests.Clear();

                if (_delayedPTFMeasurements.Count > 0)
                {
                    foreach (var ptfRequest in _delayedPTFMeasurements)
                    {
                        if (!string.IsNullOrEmpty(ptfRequest.Value.StringValue))
                        {
                            if (MultiUserManager.Instance.GetComponentManager.GetInstanceObject(ptfRequest.Value.StringValue) == null)
                            {
                                if (failPTFCounts.ContainsKey(ptfRequest.Key))
                                {
                                    failPTFCounts[ptfRequest.Key]++;
                                }
                                else
                                {
                                    failPTFCounts.Add(ptfRequest.Key, 1);
                                }
                                continue;
                            }
                        }

                        UpdatePointToFloor(ptfRequest.Key, ptfRequest.Value, false);
                        processedPTFRequests.Add(ptfRequest.Key);
                    }
                }

                //check to see if some measurement requests had failed multiple times.
                //If a measurement failed 60 * the amount that will cause process requests to yield then it failed to 
                // be created and should be removed from the queue.
                foreach(var failKey in failPTFCounts.Keys)
                {
                    if(failPTFCounts[failKey] > 60 * 4)
                    {
                        processedPTFRequests.Add(failKey);
                    }
                }

                foreach (var ptfRequest in processedPTFRequests)
                {
                    _delayedPTFMeasurements.Remove(ptfRequest);
                    if (failPTFCounts.ContainsKey(ptfRequest))
                    {
                        failPTFCounts.Remove(ptfRequest);
                    }
                }
            }
            _isProcessingPTFRequests = false;
        }

        private IEnumerator ProcessPositionRequests()
        {
            if (_isProcessingPositionRequests)
            {
                yield break;
            }
            _isProcessingPositionRequests = true;
            List<int> processedPositionRequests = new List<int>();
            var failPositionCounts = new Dictionary<int, int>();

            if (!ApplicationManager.Instance.IsEverythingLoaded)
            {
                yield return new WaitUntil(() => ApplicationManager.Instance.IsEverythingLoaded);
            }
            while (_delayedPositionMeasurements.Count > 0)
            {
                yield return new WaitForSecondsRealtime(0.5f);
                processedPositionRequests.Clear();

                if (_delayedPositionMeasurements.Count > 0)
                {
                    foreach (var delayedPosistion in _delayedPositionMeasurements)
                    {
                        if (!string.IsNullOrEmpty(delayedPosistion.Value.StringValue))
                        {
                            if (MultiUserManager.Instance.GetComponentManager.GetInstanceObject(delayedPosistion.Value.StringValue) == null)
                            {
                                if (failPositionCounts.ContainsKey(delayedPosistion.Key))
                                {
                                    failPositionCounts[delayedPosistion.Key]++;
                                }
                                else
                                {
                                    failPositionCounts.Add(delayedPosistion.Key, 1);
                                }
                                continue;
                            }
                        }

                        UpdatePosition(delayedPosistion.Key, delayedPosistion.Value, false);
                        processedPositionRequests.Add(delayedPosistion.Key);
                    }
                }

                //check to see if some measurement requests had failed multiple times.
                //If a measurement failed 60 * the amount that will cause process requests to yield then it failed to 
                // be created and should be removed from the queue.
                foreach (var failKey in failPositionCounts.Keys)
                {
                    if (failPositionCounts[failKey] > 60 * 4)
                    {
                        processedPositionRequests.Add(failKey);
                    }
                }

                foreach (var delayedPosistion in processedPositionRequests)
                {
                    _delayedPositionMeasurements.Remove(delayedPosistion);
                    if (failPositionCounts.ContainsKey(delayedPosistion))
                    {
                        failPositionCounts.Remove(delayedPosistion);
                    }
                }
            }
            _isProcessingPositionRequests = false;
        }

        /// <summary>
        /// Enables and Disables the Measure Delete panel
        /// </summary>
        public void MeasureDelete(bool isOn)
        {
            if (isOn)
            {
                // Subscribing and unsubscribing must stay paired: enabling twice without disabling
                // would delete twice for one trigger press.
                _gestureManager.PointerTriggerPressed += DeleteMeasurement;
                RulerDisplayManager.Instance.IsDeleteMode = true;
                SetActive(true);
            }
            else
            {
                _gestureManager.PointerTriggerPressed -= DeleteMeasurement;
                RulerDisplayManager.Instance.IsDeleteMode = false;
                SetActive(false);
            }
        }

        private void DeleteMeasurement()
        {
            GameObject gazedUponGameObject = _gazeManager.FocusedObject;
            if (gazedUponGameObject != null)
            {
                // If applicable: Delete the RulerLine while its attachments still exist
                RulerLine rulerLine = gazedUponGameObject.GetComponentInParent<RulerLine>();
                if (rulerLine != null)
                {
                    // In client mode, rulers that did not come from this user cannot be deleted
                    // here and give fail feedback instead.
                    if (_isMeasureModeActive && !rulerLine.IsClientRuler && IsClient)
                    {
                        AudioFeedbackManager.Instance.Fail(rulerLine.transform.position);
                    }
                    else if (_isMeasureModeActive || rulerLine.IsClientRuler)
                    {
                        AudioFeedbackManager.Instance.Tap(rulerLine.transform.position);
                        rulerLine.Remove();
                    }
                    else
                    {
                        AudioFeedbackManager.Instance.Fail(rulerLine.transform.position);
                    }
                }
            }
        }

        public void MeasureDeleteAll()
        {
            InteractionMenuManager.Instance.QuestionDlg.Show("Do you want to Delete all Measurements?", QuestionDialogViewModel.Buttons.YesNo, RemoveAll);
        }

        /// <summary>
        /// Enables and Disables the Measure Point annotation panel
        /// </summary>
        public void MeasurePoint(bool isOn)
        {
            ChangeMeasurementType(MeasurementType.PointToPoint, isOn);
        }

        /// <summary>
        /// Enables and Disables the Measure Offset annotation panel
        /// </summary>
        public void MeasureOffset(bool isOn)
        {
            ChangeMeasurementType(MeasurementType.Offset, isOn);
        }

        /// <summary>
        /// Enables and Disables the Measure Floor annotation panel
        /// </summary>
        public void MeasureFloor(bool isOn)
        {
            ChangeMeasurementType(MeasurementType.Floor, isOn);
        }

        /// <summary>
        /// Enables and Disables the Measure Position annotation panel
        /// </summary>
        public void MeasurePosition(bool isOn)
        {
            ChangeMeasurementType(MeasurementType.Position, isOn);
        }

        /// <summary>
        /// Enables and Disables the vertex snapping
        /// </summary>
        public void VertexSnap(bool isOn)
        {
            IsVertexSnapping = isOn;
        }

        /// <summary>
        /// Sets the attachment point units. Off is millimetres, on is inches
        /// </summary>
        public void MeasureUnits(bool isOn)
        {
            ProductionLayoutConfiguration.DimensionUnits = (isOn) ? ProductionLayoutConfiguration.UnitType.Inches : ProductionLayoutConfiguration.UnitType.Millimeters;
        }

        /// <summary>
        /// Starts and Stops the process of placing annotations
        /// </summary>
        public void SetActive(bool isActive)
        {
            _isMeasureModeActive = isActive;
            axisIndicator.SetActive(isActive);
            if (isActive)
            {
                // Each activation starts a new UpdateMeasureMode loop; the loop ends when
                // _isMeasureModeActive goes false at its next frame check.
                StartCoroutine(UpdateMeasureMode());
            }
            else
            {
                // Leaving measure mode throws away a ruler still being placed rather than keeping
                // it half-finished.
                if (_activeRuler != null)
                {
                    _activeRuler.Remove();
                }
                _activeRulerNode = null;
                _activeRuler = null;
            }
        }

        /// <summary>
        /// Create a new point to point ruler
        /// </summary>
        public void StartMeasurement()
        {
            // Even with client/server running measureNode should always be local
            if (Mode == MeasurementMode.CreateNode)
            {
                CreateMeasurementRuler(MeasurementType.PointToPoint, IsClient);
            }
            else
            {
                ModifyNode();
            }
        }

        /// <summary>
        /// Create a new offset ruler
        /// </summary>
        public void StartOffsetMeasurement()
        {
            // Even with client/server running measureNode should always be local
            if (Mode == MeasurementMode.CreateNode)
            {
                CreateMeasurementRuler(MeasurementType.Offset, IsClient);
            }
            else
            {
                ModifyNode();
            }
        }

        /// <summary>
        /// Create a new point to floor ruler
        /// </summary>
        public void StartFloorMeasurement()
        {
            // Even with client/server running measureNode should always be local
            if (Mode == MeasurementMode.CreateNode)
            {
                CreateMeasurementRuler(MeasurementType.Floor, IsClient);
            }
            else
            {
                ModifyNode();
            }
        }

        /// <summary>
        /// Create a new user marker ruler
        /// </summary>
        public void StartPositionMeasurement()
        {
            // Even with client/server running measureNode should always be local
            if (Mode == MeasurementMode.CreateNode)
            {
                CreateMeasurementRuler(MeasurementType.Position, IsClient);
            }
            else
            {
                ModifyNode();
            }
        }

        /// <summary>
        /// Finalize the apex of the ruler
        /// </summary>
        public void StopMeasurement()
        {
            if (_activeRuler != null)
            {
                _isRulerActive = false;
                // A release over UI or over a disallowed target deletes the ruler being placed
                // instead of finishing it.
                if (_gazeManager.IsOnUI || !CanCreateRulerOnHit)
                {
                    // Delete ruler
                    _activeRuler.Remove();
                }
                else
                {
                    _activeRuler.NotifyPosition();
                    _activeRuler.CreationComplete();
                }

                // Resetting the first point's layer lets the next ruler start on any compatible
                // layer.
                _firstPointLayer = -1;
            }
        }

        public void StartModify()
        {
            if (Mode == MeasurementMode.ModifyNode)
            {
                ModifyNode();
            }
        }

        public void Reset()
        {
            Mode = MeasurementMode.CreateNode;
            ActiveNode = null;
            ActiveRuler = null;
        }

        public void RemoveRuler(RulerLine ruler)
        {
            // Client Rulers are kept in the rulers list as well
            _rulers.Remove(ruler);
            Reset();
        }

        /// <summary>
        /// Remove all existing rulers
        /// </summary>
        public void RemoveAll()
        {
            // Walks backwards because Remove on a ruler can call RemoveRuler, which removes it
            // from _rulers during the loop.
            for (int i = _rulers.Count - 1; i >= 0; i--)
            {
                // In client mode only this user's own client rulers are removed; shared rulers
                // stay.
                if (IsClient)
                {
                    if (_rulers[i].IsClientRuler)
                    {
                        _rulers[i].Remove();
                    }
                }
                else
                {
                    _rulers[i].Remove();
                }
            }
        }

        /// <summary>
        /// Set the state of measure mode to be enabled or not.
        /// This method makes sure that the toggle button state is synchronized with the actual state
        /// irrespective of whether the menu option is active or not.
        /// </summary>
        /// <param name="isEnabled">True if measure mode is enabled; false otherwise.</param>
        public void SetMeasureMode(bool isEnabled)
        {
            MeasureModeEnabled = isEnabled;
            foreach(RulerLine r in _rulers)
            {
                r.SetSelectable(isEnabled);
            }
        }

        public void UpdatePointToPoint(int instance, XRServer.StringVector3Struct[] points, bool isClientRuler)
        {
            var localActiveRuler = _activeRuler;
            var localActiveRulerNode = _activeRulerNode;
            var localIsRulerActive = _isRulerActive;
            // Both ends at exactly zero is the removal signal from the sender, so a real
            // point-to-point ruler with both ends at the local origin cannot be synced.
            var shouldRemove = points[0].VectorValue == Vector3.zero && points[1].VectorValue == Vector3.zero;
            RulerLine ruler = null;
            
            if (!_instances.ContainsKey(instance))
            {
                //ruler does not exist yet, create it
                if (!shouldRemove)
                {
                    // CreateMeasurementRuler leaves the new ruler in _activeRuler; it is read back
                    // right away and cleared at the end of this method.
                    CreateMeasurementRuler(MeasurementType.PointToPoint, isClientRuler, instance);
                    ruler = _activeRuler;
                }
            }
            else
            {
                ruler = _instances[instance];
            }

            if (shouldRemove && ruler != null)
            {
                //remove the ruler at index
                _instances.Remove(instance);
                ruler.Remove();
            }
            else if (!shouldRemove)
            {
                //update the ruler
                var start = GetParentByString(points[0].StringValue, gameObject);
                var end = GetParentByString(points[1].StringValue, gameObject);
                
                ruler.AttachmentPointStart.SetParent(start.transform);
                ruler.AttachmentPointEnd.SetParent(end.transform);
                
                // Received positions are multiplied by the parent's CAD unit scale before being
                // used as local positions, e.g. (2,0,0) with scale 0.001 becomes (0.002,0,0).
                ruler.AttachmentPointStart.localPosition = points[0].VectorValue * GetScale(start);
                ruler.AttachmentPointEnd.localPosition = points[1].VectorValue * GetScale(end);

                ruler.SetCollidable(true);
            }
            // Restoring the local state keeps a synced ruler from being treated as the one the local
            // user is placing.
            _activeRuler = localActiveRuler;
            _activeRulerNode = localActiveRulerNode;
            _isRulerActive = localIsRulerActive;
        }

        public void UpdateOffset(int instance, XRServer.StringVector3Struct[] points, bool isClientRuler)
        {
            var localActiveRuler = _activeRuler;
            var localActiveRulerNode = _activeRulerNode;
            var localIsRulerActive = _isRulerActive;
            var shouldRemove = points[0].VectorValue == Vector3.zero && points[1].VectorValue == Vector3.zero;
            RulerLine ruler = null;
            
            if (!_instances.ContainsKey(instance))
            {
                //ruler does not exist yet, create it
                if (!shouldRemove)
                {
                    CreateMeasurementRuler(MeasurementType.Offset, isClientRuler, instance);
                    ruler = _activeRuler;
                }
            }
            else
            {
                ruler = _instances[instance];
            }

            if (shouldRemove && ruler != null)
            {
                //remove the ruler at index
                _instances.Remove(instance);
                ruler.Remove();
            }
            else if (!shouldRemove)
            {
                //update the ruler
                var start = GetParentByString(points[0].StringValue, gameObject);
                var end = GetParentByString(points[1].StringValue, gameObject);

                ruler.AttachmentPointStart.SetParent(start.transform);
                ruler.AttachmentPointEnd.SetParent(end.transform);

                ruler.AttachmentPointStart.localPosition = points[0].VectorValue * GetScale(start);
                ruler.AttachmentPointEnd.localPosition = points[1].VectorValue * GetScale(end);

                ruler.SetCollidable(true);
            }
            _activeRuler = localActiveRuler;
            _activeRulerNode = localActiveRulerNode;
            _isRulerActive = localIsRulerActive;
        }

        public void UpdatePointToFloor(int instance, XRServer.StringVector3Struct point, bool isClientRuler)
        {
            var localActiveRuler = _activeRuler;
            var localActiveRulerNode = _activeRulerNode;
            var localIsRulerActive = _isRulerActive;
            // A zero point is the removal signal for single-point rulers, just as both-zero is for
            // two-point ones.
            var shouldRemove = point.VectorValue == Vector3.zero;
            RulerLine ruler = null;

            if (!_instances.ContainsKey(instance))
            {
                //ruler does not exist yet, create it
                if (!shouldRemove)
                {
                    CreateMeasurementRuler(MeasurementType.Floor, isClientRuler, instance);
                    ruler = _activeRuler;
                }
            }
            else
            {
                ruler = _instances[instance];
            }

            if (shouldRemove && ruler != null)
            {
                //remove the ruler at index
                _instances.Remove(instance);
                ruler.Remove();
            }
            else if (!shouldRemove)
            {
                var start = GetParentByString(point.StringValue, gameObject);

                ruler.AttachmentPointStart.SetParent(start.transform);
                ruler.AttachmentPointStart.localPosition = point.VectorValue * GetScale(start);
                ruler.SetCollidable(true);
            }
            _activeRuler = localActiveRuler;
            _activeRulerNode = localActiveRulerNode;
            _isRulerActive = localIsRulerActive;
        }

        public void UpdatePosition(int instance, XRServer.StringVector3Struct point, bool isClientRuler)
        {
            var localActiveRuler = _activeRuler;
            var localActiveRulerNode = _activeRulerNode;
            var localIsRulerActive = _isRulerActive;
            var shouldRemove = point.VectorValue == Vector3.zero;
            RulerLine ruler = null;

            if (!_instances.ContainsKey(instance))
            {
                //ruler does not exist yet, create it
                if (!shouldRemove)
                {
                    CreateMeasurementRuler(MeasurementType.Position, isClientRuler, instance);
                    ruler = _activeRuler;
                }
            }
            else
            {
                ruler = _instances[instance];
            }

            if (shouldRemove && ruler != null)
            {
                //remove the ruler at index
                _instances.Remove(instance);
                ruler.Remove();
            }
            else if (!shouldRemove)
            {
                var start = GetParentByString(point.StringValue, gameObject);

                ruler.AttachmentPointStart.SetParent(start.transform);
                ruler.AttachmentPointStart.localPosition = point.VectorValue * GetScale(start);
                ruler.SetCollidable(true);
            }
            _activeRuler = localActiveRuler;
            _activeRulerNode = localActiveRulerNode;
            _isRulerActive = localIsRulerActive;
        }

        public void AddModelRulerManager(int instance, ModelRulerManager modelRulerManager)
        {
            if (!_alignableInstances.ContainsKey(instance))
            {
                _alignableInstances.Add(instance, modelRulerManager);
            }
        }

        public void UpdateAutoDimension(int instance, Vector3 properties, Vector3 pointA, Vector3 pointB)
        {
            if (_alignableInstances.ContainsKey(instance))
            {
                // property Y value defines if the ruler is being enabled or disabled. 1 = Enabled
                if (properties.y == 1f)
                {
                    _alignableInstances[instance].UpdateRayPositions((int)properties.x, pointA, pointB, null);
                }
                else
                {
                    _alignableInstances[instance].DisableRuler((int)properties.x);
                }
            }
        }

        public void ForceClearAllRulers()
        {
            // Goes backwards for the same reason as RemoveAll; the ids are reset afterwards so a
            // new session starts its numbering again.
            for (int i = _rulers.Count - 1; i >= 0; --i)
            {
                _rulers[i].Remove();
            }
            _instances.Clear();
            MenuRowMeasure.Instance.SetVertexSnapToggleState(true);

            // Reset indices
            _highestReceivedIndex = 0;
        }

        #region Ruler status queries

        public bool IsRulerOnlyAttachedToModels(RulerEndBase startPoint, RulerEndBase endPoint)
        {
            if (startPoint == null || endPoint == null)
            {
                return false;
            }

            if (startPoint.AttachmentPoint == null || endPoint.AttachmentPoint == null)
            {
                return false;
            }

            if (startPoint.AttachmentPoint.parent == null || endPoint.AttachmentPoint.parent == null)
            {
                return false;
            }

            return _CADModelLayer.ContainsLayer(startPoint.AttachmentPointParent.layer) &&
                   _CADModelLayer.ContainsLayer(endPoint.AttachmentPointParent.layer);
        }

        public bool IsRulerOnlyAttachedToModels(RulerEndBase startPoint)
        {
            if (startPoint == null || startPoint.AttachmentPoint == null)
            {
                return false;
            }

            if (startPoint.AttachmentPoint.parent == null)
            {
                return false;
            }

            return _CADModelLayer.ContainsLayer(startPoint.AttachmentPointParent.layer);
        }

        #endregion

        public void OnExplodeModeToggled(bool explodeMode)
        {
            if (explodeMode == true)
                OnExplode();
            else
                OnExitExplode();
        }

        public void OnExplode()
        {
            foreach (RulerLine ruler in _rulers)
            {
                ruler.gameObject.SetActive(false);
            }
        }

        public void OnExitExplode()
        {
            foreach (RulerLine ruler in _rulers)
            {
                if (ruler.ShouldMeasurementBeActive)
                {
                    ruler.gameObject.SetActive(true);
                }
            }
        }

        private bool CanCreateRulerForCurrentTabletopState(MeasurementType measurementType)
        {
            if (LayoutBehaviour.Instance != null && LayoutBehaviour.Instance.IsTableTop && measurementType == MeasurementType.Floor)
            {
                return false;
            }
            return true;
        }

        private void CreateMeasurementRuler(MeasurementType measurementType, bool isClientRuler, int instance = -1)
        {
            // Do not allow  the placement of new rulers on the UI
            if (instance == -1)
            {
                // Only locally placed rulers (instance -1) are checked against gaze; rulers built
                // from synced data skip this, since they get their parents from the received
                // strings.
                if(_gazeManager.FocusedObject == null || !CanCreateRulerOnHit || !CanCreateRulerForCurrentTabletopState(measurementType))
                {
                    return ;
                }
            }
            // Synced rulers never attach to the gaze target, even if the user happens to be
            // looking at something.
            var hitTransform = instance == -1 && _gazeManager.FocusedObject != null ? _gazeManager.FocusedObject.transform : null;

            RulerLine prefab = null;

            switch (measurementType)
            {
                case MeasurementType.Floor:
                    prefab = FloorRulerPrefab;
                    break;
                case MeasurementType.Offset:
                    prefab = OffsetRulerPrefab;
                    break;
                case MeasurementType.PointToPoint:
                    prefab = PointsRulerPrefab;
                    break;
                case MeasurementType.Position:
                    prefab = PositionPrefab;
                    break;
                default:
                    break;
            }

            _activeRuler = Instantiate(prefab, transform);
            _rulers.Add(_activeRuler);

            // Client rulers created locally keep instance -1 and are never added to _instances, so
            // they are not looked up by id.
            if (instance == -1 && !isClientRuler)
            {
                instance = _nextInstanceId;
            }

            if (instance != -1)
            {
                // Keeps the next local id above every id seen so far. Example:
                // _highestReceivedIndex 7 and instance 3 gives next id 8; instance 9 with highest
                // 7 gives 10.
                if (_highestReceivedIndex > instance)
                {
                    // This allows for the possibility that when collaborative mode starts on a given device existing shared
                    // rulers register their index which will be higher than the next index as expected and needs
                    // to be incremented past the highest received index
                    _nextInstanceId = _highestReceivedIndex + 1;
                }
                else
                {
                    // Normal: just increment current index
                    _nextInstanceId = instance + 1;
                }
            }
            
            if (hitTransform != null)
            {
                _activeRuler.AttachmentPointStart.position = GetPosition(hitTransform);
                if (sceneGeometryLayer.ContainsLayer(hitTransform.gameObject.layer) || _caldedorGeometryLayer.ContainsLayer(hitTransform.gameObject.layer))
                {
                    _activeRuler.AttachmentPointStart.parent = transform;
                }
                else 
                {
                    AlternativeComponentModel altComponentModel = hitTransform.GetComponentInParent<AlternativeComponentModel>();
                    if (altComponentModel != null)
                    {
                        _activeRuler.AttachmentPointStart.parent = altComponentModel.OriginalComponentModel.ComponentInstance.MeshNodeVM.transform;
                        _activeRuler.RulerLineStartNode.AttachedToOriginalComponent = true;
                    }
                    else
                    {
                        _activeRuler.AttachmentPointStart.parent = hitTransform;
                    }
                }
            }
            else
            {
                _activeRuler.AttachmentPointStart.parent = transform;
            }

            if (!isClientRuler)
            {
                _instances.Add(instance, _activeRuler);
                _activeRuler.SetInstance(instance);
            }

            if (measurementType == MeasurementType.Floor || measurementType == MeasurementType.Position)
            {
                // This will be the only attachment, Set it so that active node can follow gaze
                _activeRulerNode = _activeRuler.AttachmentPointStart;

                // Allow all position rulers to use the annotation style line
                if(measurementType == MeasurementType.Position)
                {
                    _activeRuler.SetParentAnnotationLine(_activeRuler.AttachmentPointStart.parent);
                }
            }
            else if (hitTransform != null)
            {
                // We have a 2 point measurement and at creation the first attachment is added.
                // set second node so that active node can follow gaze
                AlternativeComponentModel altComponentModel = hitTransform.GetComponentInParent<AlternativeComponentModel>();
                if (altComponentModel != null)
                {
                    _activeRuler.AttachmentPointEnd.parent = altComponentModel.OriginalComponentModel.ComponentInstance.MeshNodeVM.transform;
                    _activeRuler.RulerLineEndNode.AttachedToOriginalComponent = true;
                }
                else
                {
                    _activeRuler.AttachmentPointEnd.parent = hitTransform;
                }
                // Both ends start at the same hit point; the end node then follows gaze while the
                // start stays fixed.
                _activeRuler.AttachmentPointEnd.position = GetPosition(hitTransform);
                _activeRulerNode = _activeRuler.AttachmentPointEnd;
            }
            else
            {
                _activeRuler.AttachmentPointEnd.parent = transform;
            }

            // The new ruler cannot be selected or collided with while it is being placed, so the
            // gaze ray does not hit the ruler it is dragging.
            _activeRuler.SetSelectable(false);
            _activeRuler.SetCollidable(false);
            _activeRuler.SetIsClient(isClientRuler);
            _isRulerActive = true;

            // We don't allow creating a ruler from here if the ruler was not initiated by us and we are a client
            if (IsClient && !_activeRuler.IsClientRuler)
            {
                _isRulerActive = false;
            }

            // Remembers the first point's layer for CanCreateRulerOnHit. Synced rulers have no
            // hitTransform and leave the value as it is.
            if (hitTransform != null)
            {
                _firstPointLayer = _isRulerActive ? hitTransform.gameObject.layer : -1;
            }
        }

        private void ModifyNode()
        {
            _activeRuler = ActiveRuler;
            _activeRulerNode = ActiveNode;
            _activeRuler.SetSelectable(false);
            _activeRuler.SetCollidable(false);
            _isRulerActive = true;
        }

        IEnumerator UpdateMeasureMode()
        {
            bool isRulerActive = false;

            while (_isMeasureModeActive)
            {
                // Notices the change from placing to not placing, between frames, and makes the
                // finished ruler selectable and collidable again.
                if (isRulerActive && !_isRulerActive)
                {
                    if (_activeRuler != null)
                    {
                        _activeRuler.SetSelectable(true);
                        _activeRuler.SetCollidable(true);
                        _activeRuler = null;
                        _activeRulerNode = null;
                    }
                    isRulerActive = false;
                }

                // With snapping on, GetPosition still runs while nothing is being placed, only to
                // keep the snap indicator showing.
                if (_isRulerActive || IsVertexSnapping)
                {
                    Transform hitTransform = _gazeManager.IsOnUI ? null //do not get the hit transform for anything on the UI
                        : (_gazeManager.FocusedObject != null ? _gazeManager.FocusedObject.transform : null);
                    
                    if (_isRulerActive && _activeRulerNode != null)
                    {
                        isRulerActive = true;
                        _activeRulerNode.transform.position = GetPosition(hitTransform);
                    }
                    else
                    {
                        GetPosition(hitTransform);
                    }
                }
                yield return null;
            }
            // Hides the indicator once measure mode ends, since GetPosition no longer runs to turn
            // it off.
            vertexSnapIndicator.SetActive(false);
        }

        private Vector3 GetPosition(Transform focusedTrans)
        {
            // Starts from the raw gaze position, so a miss, UI hit or disallowed hit still returns
            // a usable point without snapping.
            _position = _gazeManager.Position;
            if (focusedTrans != null && CanCreateRulerOnHit)
            {
                hit = _gazeManager.Hit;
                // Raycast hits on the measurement layer (existing rulers) are ignored for snapping
                // and reparenting, so a node never snaps to or parents under another ruler; the
                // gaze position is returned unchanged.
                if((1 << hit.transform.gameObject.layer & measurementLayer) == 0)
                {
                    hitMesh = hit.collider is MeshCollider ? (hit.collider as MeshCollider).sharedMesh : null;
                    if ((IsVertexSnapping) &&
                        (hitMesh != null) &&
                        !_ignoreForVertexSnapLayer.ContainsLayer(hit.transform.gameObject.layer))
                    {
                        hitTriangle = hit.triangleIndex;

                        // Triangles and vertices are copied from the mesh only when the hit mesh
                        // changes, because reading Mesh.triangles and Mesh.vertices allocates new
                        // arrays on every call.
                        if (hitMesh != previousHitMesh)
                        {
                            previousHitMesh = hitMesh;
                            previousHitTriangle = -1;

                            triangles = hitMesh.triangles;
                            vertices = hitMesh.vertices;
                        }
                        // hitTransform always follows the collider that was hit, so the world
                        // corners are in the space of the current object.
                        hitTransform = hit.collider.transform;
                        // World corners are recomputed when the hit triangle or the hit object's
                        // transform changes; otherwise the three cached points are reused every
                        // frame.
                        if(hitTriangle != previousHitTriangle || hitTransform.localToWorldMatrix != previousHitMatrix)
                        {
                            previousHitTriangle = hitTriangle;
                            previousHitMatrix = hitTransform.localToWorldMatrix;
                            // Triangle i owns indices 3i, 3i+1 and 3i+2 of the triangle array,
                            // e.g. triangle 5 reads entries 15, 16 and 17.
                            worldPoints[0] = hitTransform.TransformPoint(vertices[triangles[hitTriangle * 3 + 0]]);
                            worldPoints[1] = hitTransform.TransformPoint(vertices[triangles[hitTriangle * 3 + 1]]);
                            worldPoints[2] = hitTransform.TransformPoint(vertices[triangles[hitTriangle * 3 + 2]]);
                        }

                        // Picks the corner of the hit triangle nearest to the hit point. Ties keep
                        // the lower corner index because only strictly smaller distances replace
                        // it.
                        nearest = 0;
                        nearestDistance = Vector3.Distance(worldPoints[0], hit.point);

                        distance = Vector3.Distance(worldPoints[1], hit.point);
                        if (distance < nearestDistance)
                        {
                            nearestDistance = distance;
                            nearest = 1;
                        }

                        // The third corner's distance is not stored in nearestDistance because no
                        // later comparison needs it.
                        if(Vector3.Distance(worldPoints[2], hit.point) < nearestDistance)
                            {
                                nearest = 2;
                            }
                        _position = worldPoints[nearest];
                    }

                    // The indicator line runs from the snapped corner to the raw hit point; with
                    // snapping off both ends are the same point.
                    vertexSnapIndicator.GetComponent<LineRenderer>().SetPositions(new Vector3[] { _position, hit.point });
                    vertexSnapIndicator.transform.position = _position;

                    //Hack to fix parent object bug
                    if (_activeRulerNode != null)
                    {
                        if (sceneGeometryLayer.ContainsLayer(hit.transform.gameObject.layer) || _caldedorGeometryLayer.ContainsLayer(hit.transform.gameObject.layer))
                        {
                            _activeRulerNode.transform.parent = transform;
                        }
                        else
                        {
                            _activeRulerNode.transform.parent = hit.transform;
                        }
                    }
                    vertexSnapIndicator.SetActive(true);
                }
                else
                {
                    vertexSnapIndicator.SetActive(false);
                }
            }
            else
            {
                vertexSnapIndicator.SetActive(false);
            }
            return _position;
        }

        /// <summary>
        /// Set the current measurement type. If isOn is false, then the rulerType is no longer used to create and delete
        /// </summary>
        /// <param name="measurementType">type of measurement you want to use</param>
        /// <param name="isOn"></param>
        private void ChangeMeasurementType(MeasurementType measurementType, bool isOn)
        {
            // set the current measurement type, or return out if the measurement state is the same as it was
            if (_currentMeasurementType == measurementType)
            {
                if (isOn)
                {
                    return;
                }
            }
            else if (!isOn)
            {
                return;
            }


            // Clean up the previous measurement type
            switch (_currentMeasurementType)
            {
                case MeasurementType.PointToPoint:
                case MeasurementType.Offset:
                case MeasurementType.Floor:
                case MeasurementType.Position:
                    SetActive(false);
                    _gestureManager.PointerTriggerPressed -= StartMeasurementCreation;
                    _gestureManager.PointerTriggerReleased -= StopMeasurementCreation;
                    break;
                default:
                    break;
            }

            // now set the current measurement type and initalize the new measurement type
            if (!isOn)
            {
                _currentMeasurementType = MeasurementType.None;
            }
            else
            {
                _currentMeasurementType = measurementType;
            }

            switch (_currentMeasurementType)
            {
                case MeasurementType.PointToPoint:
                case MeasurementType.Offset:
                case MeasurementType.Floor:
                case MeasurementType.Position:
                    SetActive(true);
                    _gestureManager.PointerTriggerPressed += StartMeasurementCreation;
                    _gestureManager.PointerTriggerReleased += StopMeasurementCreation;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Based on the measurement type currently active, start that measurement.
        /// If UI is hit, we wont start a measurement there.
        /// </summary>
        private void StartMeasurementCreation()
        {                
            // The None case cannot be reached through this handler, because it is only subscribed
            // while a measurement type is set.
            if (!_gazeManager.IsOnUI && CanCreateRulerOnHit)
            {
                switch (_currentMeasurementType)
                {
                    case MeasurementType.PointToPoint:
                        StartMeasurement();
                        break;
                    case MeasurementType.Offset:
                        StartOffsetMeasurement();
                        break;
                    case MeasurementType.Floor:
                        StartFloorMeasurement();
                        break;
                    case MeasurementType.Position:
                        StartPositionMeasurement();
                        break;
                    case MeasurementType.None:
                        StartModify();
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Based on the measurement type currently active, stop that measurement.
        /// </summary>
        private void StopMeasurementCreation()
        {
            if (_activeRuler != null)
            {
                _isRulerActive = false;
                if (_gazeManager.IsOnUI || !CanCreateRulerOnHit)
                {
                    // Delete ruler
                    _activeRuler.Remove();
                }
                else
                {
                    _activeRuler.NotifyPosition();
                    _activeRuler.CreationComplete();
                }

                _firstPointLayer = -1;
            }
        }

        private GameObject GetParentByString(string parentValue, GameObject fallbackParent)
        {
            if (!string.IsNullOrEmpty(parentValue))
            {
                var parent = MultiUserManager.Instance.GetComponentManager.GetInstanceObject(parentValue);
                if (parent != null)
                {
                    return parent;
                }
            }
            
            return fallbackParent;
        }

        private float GetScale(GameObject model)
        {
            // Rulers parented to this behaviour use scale 1. Otherwise the nearest assembly, then
            // the nearest component instance, then the base CAD file gives the unit scale.
            if(model == null || model == gameObject)
            {
                return 1;
            }
            var assembly = model.GetComponentInParent<SceneryAssembly>();
            if (assembly)
            {
                return assembly.CadFile.UnitScale;
            }
            var alignableInstance = model.GetComponentInParent<ComponentInstance>();
            if (alignableInstance != null)
            {
                return alignableInstance.CADFile.UnitScale;
            }
            return ApplicationManager.Instance.CurrentBaseCADFile.UnitScale;
        }

        #region MonoBehaviour

        void Awake()
        {
            Instance = this;
            Mode = MeasurementMode.CreateNode;

            _gazeManager = BaseGazeManager.Instance;
            _gestureManager = BaseGestureManager.Instance;
            _appManager = ApplicationManager.Instance;
            _multiUser = MultiUserManager.Instance;
            // Vertex snapping starts on; ForceClearAllRulers also turns the menu toggle back on.
            IsVertexSnapping = true;
        }

        void OnDestroy()
        {
            _rulers.Clear();
            Instance = null;
        }
        #endregion

        public enum MeasurementMode
        {
            CreateNode,
            ModifyNode,
            DeleteNode
        };
        
    }
}
