/*
 * Lets the local user drop and remove pointer pins on CAD meshes and mirrors each change to the
 * server. Initialize hooks SetActive to the multi-user pointer-transmission event, and SetActive
 * adds or removes PointerPinPlacement on the gesture trigger. Each trigger either deletes the
 * gazed pin or creates one on the gazed CAD surface. Local pins are kept by index in a dictionary
 * whose keys match the indices sent in the create and delete RPCs.
 */
using Tallafen.ProductionLayout;
using System.Collections.Generic;
using UnityEngine;
using XR.General;
using XRServer;
using XR.CADLoad;

public class PointerPlacementBehaviour : MonoBehaviour
{
    /// <summary>
    /// Assigned in Start; pins read it during gaze handling.
    /// </summary>
    public static PointerPlacementBehaviour Instance { get; private set; }
    public bool Active { get; private set; } = false;

    private Dictionary<int, GameObject> _pointerPinDictionary = new Dictionary<int, GameObject>();

    private GestureManagerDesktop _gestureManager;
    private GazeManagerDesktop _gazeManager;

    private UserNetworkBehaviour _userNetworkBehaviour;

    private int _cadModelLayer;
    private int _pointerPinLayer;

    /// <summary>
    /// Post-incremented per pin, so the first pin gets index 0 and indices are not reused within
    /// this component's life.
    /// </summary>
    private int _nextPointerPinIndex = 0;

    public void Initialize(UserNetworkBehaviour userNetworkBehaviour)
    {
        _userNetworkBehaviour = userNetworkBehaviour;
        MultiUserManager.Instance.TransmittingPointerAction += SetActive;
    }

    public void SetActive(bool active)
    {
        Active = active;

        if(Active)
        {
            _gestureManager.PointerTriggerPressed += PointerPinPlacement;
        }
        else
        {
            _gestureManager.PointerTriggerPressed -= PointerPinPlacement;
        }
    }

    public void ClearPointerPins()
    {
        if(_pointerPinDictionary.Count == 0)
        {
            return;
        }

        // Sends a delete RPC and destroys each pin while enumerating. The dictionary is cleared
        // only after the loop, since removing entries during enumeration would throw.
        foreach(int index in _pointerPinDictionary.Keys)
        {
            _userNetworkBehaviour.DeleteClientPointerPinServerRpc(index);
            Destroy(_pointerPinDictionary[index]);
        }

        _pointerPinDictionary.Clear();
    }

    private void PointerPinPlacement()
    {
        // Fetched again lazily in case the singleton did not exist yet when Start ran.
        if (_gazeManager == null)
        {
            _gazeManager = BaseGazeManager.Instance;
        }

        // Pins are neither placed nor removed while layout interaction or measurement creation is
        // active.
        if ((LayoutBehaviour.Instance != null && LayoutBehaviour.Instance.InteractionActive) || MeasurementBehaviour.Instance.MeasurementCreationActive)
        {
            return;
        }

        if (_gazeManager.FocusedObject != null && _gazeManager.FocusedObject.layer == _pointerPinLayer)
        {
            // The gazed collider sits on a child of the pin root, so its parent is the object the
            // dictionary holds.
            DeletePointerPin(_gazeManager.FocusedObject.transform.parent.gameObject);
            return;
        }

        GameObject mesh = null;
        Vector3 position = Vector3.zero;
        Vector3 normal = Vector3.zero;

        // Placement needs gaze on a CAD-model-layer object and not on UI; otherwise nothing
        // happens.
        if(mesh == null && !_gazeManager.IsOnUI && _gazeManager.FocusedObject != null && _gazeManager.FocusedObject.layer == _cadModelLayer)
        {
            mesh = _gazeManager.FocusedObject;
            position = _gazeManager.Position;
            normal = _gazeManager.Normal;
        }

        if (mesh != null)
            CreatePointerPin(mesh, mesh.name, _nextPointerPinIndex++, position, normal);
    }

    private void CreatePointerPin(GameObject selectedItem, string meshName, int index, Vector3 position, Vector3 rotation)
    {
        // -1 is sent when the mesh has no ComponentInstance above it.
        int componentInstanceID = -1;
        var componentInstance = selectedItem.GetComponentInParent<ComponentInstance>();
        if (componentInstance)
        {
            componentInstanceID = componentInstance.InstanceId;
        }

        GameObject go = GameObject.Instantiate(MultiUserManager.Instance.GetPointerPin());
        go.transform.position = position;
        // Aligns the pin's up axis to the surface normal passed in as rotation.
        go.transform.up = rotation;

        // A copy of the shared pin material is tinted with the local avatar colour, leaving the
        // asset itself untouched.
        Material pinMaterial = Instantiate(MultiUserManager.Instance.GetPointerPinMaterial());
        pinMaterial.color = MultiUserGlobals.AvatarData.colour;

        var pointerPinBehaviour = go.GetComponent<PointerPinBehaviour>();
        pointerPinBehaviour.SetMaterial(pinMaterial);
        pointerPinBehaviour.SetAsLocalPin();

        go.transform.parent = selectedItem.transform;
        // Multiplies the pin's local scale by the root's x scale after parenting it to the mesh.
        go.transform.localScale *= go.transform.root.localScale.x;

        var layoutInstance = go.GetComponentInParent<LayoutModelInstance>();
        float UnitScale = layoutInstance != null ? layoutInstance.GetCADFile().UnitScale : ApplicationManager.Instance.CurrentBaseCADFile.UnitScale;

        var mtvm = selectedItem.GetComponentInParent<MeshNodeViewModel>();
        // A mesh node without an instance name defers to the next MeshNodeViewModel above it.
        if (string.IsNullOrEmpty(mtvm.InstanceName))
        {
            mtvm = mtvm.transform.parent.GetComponentInParent<MeshNodeViewModel>();
        }
        meshName = mtvm.InstanceName;

        // Position is sent in CAD units: a local position of (2,0,0) with UnitScale 0.001 is sent
        // as (2000,0,0).
        _userNetworkBehaviour.CreateClientPointerPinServerRpc(meshName, index, go.transform.localPosition / UnitScale, go.transform.localEulerAngles, componentInstanceID);
        _pointerPinDictionary.Add(index, go);
    }

    private void DeletePointerPin(GameObject pointerPin)
    {
        if(_pointerPinDictionary.ContainsValue(pointerPin))
        {
            // Reverse lookup by value; -1 means not found.
            int index = -1;
            foreach(KeyValuePair<int, GameObject> pointerPinData in _pointerPinDictionary)
            {
                if(pointerPinData.Value == pointerPin)
                {
                    index = pointerPinData.Key;
                    break;
                }
            }

            if(index != -1)
            {
                _userNetworkBehaviour.DeleteClientPointerPinServerRpc(index);
                Destroy(_pointerPinDictionary[index]);
                _pointerPinDictionary.Remove(index);
            }
        }
    }

    private void Start()
    {
        Instance = this;
        _gestureManager = BaseGestureManager.Instance;
        _gazeManager = BaseGazeManager.Instance;

        // NameToLayer returns -1 for an undefined layer name, which no object's layer matches.
        _cadModelLayer = LayerMask.NameToLayer("CADModel");
        _pointerPinLayer = LayerMask.NameToLayer("PointerPin");
    }

    private void OnDestroy()
    {
        // Unhooks the transmission event and, through SetActive(false), the gesture handler.
        MultiUserManager.Instance.TransmittingPointerAction -= SetActive;
        SetActive(false);
    }
}
