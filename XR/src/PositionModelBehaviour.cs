/*
 * While enabled, keeps its object in front of the main camera at a distance fitted to the child
 * model, with a padded bounding box around the model. Enabling subscribes to two gesture events
 * and starts a coroutine that waits for a MeshNodeViewModel child, then sizes the box and sets the
 * distance. A trigger press leaves the model where it is. The drop button also lowers it so its
 * centre sits half the box height above y = 0. Both handlers disable the component, which hides
 * the box, and refresh the minimap, and in transition mode they also activate the quad trees.
 */
using System.Collections;
using UnityEngine;
using XR.CADLoad;
using XR.General;
using Solrelia.Minimap;

public class PositionModelBehaviour : MonoBehaviour
{
    [SerializeField]
    private Material boxMaterial;

    /// <summary>
    /// World-unit margin added to each box dimension.
    /// </summary>
    private const float PADDING = 0.01f;
    private GameObject _box;
    private Transform _cameraTrans;
    /// <summary>
    /// Stays 0 until ResizeBoundingBox runs, so Update does not move the object before the model
    /// has been measured.
    /// </summary>
    private float _distance;

    public void SetBoxParent(Transform parent)
    {
        if (parent.lossyScale.x != 1)
        {
            // Keeps the margin at PADDING in world units while the rest of the box scales with the
            // parent's x scale. For a parent scale of 2, this adds -0.005 locally, so the world
            // size becomes 2b + 0.01.
            float baseScale = PADDING / parent.lossyScale.x - PADDING;
            Vector3 size = _box.transform.localScale;
            size.x += baseScale;
            size.y += baseScale;
            size.z += baseScale;
            _box.transform.localScale = size;
        }
        _box.transform.SetParent(parent, false);
        // Aligns the box with the new parent's axes and drops the node rotation copied in
        // ResizeBoundingBox.
        _box.transform.localRotation = Quaternion.identity;
    }

    public void SetMaterial(Material boundingboxMaterial)
    {
        boxMaterial = boundingboxMaterial;
        _box.GetComponent<MeshRenderer>().material = boxMaterial;
    }

    private IEnumerator DropToFloor()
    {
        Vector3 velocity = Vector3.zero;
        Vector3 target = transform.position;
        // Rotates the scale vector to approximate the box's vertical extent, removes the padding
        // and halves the result, so a box 2.01 high gives 1.
        target.y = (Mathf.Abs((_box.transform.rotation * _box.transform.localScale).y) - PADDING) / 2;
        // Converts a box-local height into world units using the x scale only.
        target.y *= _box.transform.lossyScale.x / _box.transform.localScale.x;

        // Approaches the target with 0.4 s smoothing, stops within 2 mm and then snaps to the
        // target.
        while (Mathf.Abs(transform.position.y - target.y) > 0.002f)
        {
            transform.position = Vector3.SmoothDamp(transform.position, target, ref velocity, 0.4f);
            yield return null;
        }
        transform.position = target;
        if(ApplicationManager.Instance.IsTransitionMode)
        {
            GameObject appManagers = GameObject.Find("ApplicationManagers");
            appManagers.GetComponent<XR.RoomTransition.TransitionManager>().ActivateQuadTrees();
        }
        // Update minimap rendering
        Solrelia.Minimap.MinimapManager.Instance.UpdateMapRender();
        
    }

    private IEnumerator ResizeBoundingBox()
    {
        MeshNodeViewModel nodeVM;
        do
        {
            nodeVM = GetComponentInChildren<MeshNodeViewModel>();
            // Checks once per frame, so the box can still be sized when the model appears after
            // enabling.
            if(nodeVM == null) yield return null;
        } while (nodeVM == null);

        Transform nodeTrans = nodeVM.transform;
        Vector3 bounds = (nodeVM.RendererBounds.size) * nodeTrans.lossyScale.x;
        bounds += new Vector3(PADDING, PADDING, PADDING);
        // The distance is the largest padded dimension but at least 1, so bounds of (0.5, 2.3,
        // 0.8) give 2.3.
        _distance = Mathf.Max(new float[] { 1, bounds.x, bounds.y, bounds.z });

        _box.transform.localScale = (bounds);
        _box.transform.rotation = nodeTrans.rotation;
        // A handler may have disabled the component while the coroutine waited, and in that case
        // the box stays hidden.
        _box.SetActive(enabled);
    }

    private void TouchpadHandler()
    {
        StartCoroutine(DropToFloor());
        // Disabling stops Update following the camera, while the drop coroutine keeps running.
        enabled = false;
    }

    private void TriggerHandler()
    {
        enabled = false;
        if (ApplicationManager.Instance.IsTransitionMode)
        {
            GameObject appManagers = GameObject.Find("ApplicationManagers");
            if (appManagers != null)
            {
                XR.RoomTransition.TransitionManager transManager = appManagers.GetComponent<XR.RoomTransition.TransitionManager>();
                if (transManager != null)
                {
                    transManager.ActivateQuadTrees();
                }
            }

        }
        // Update minimap rendering
        MinimapManager.Instance.UpdateMapRender();
    }

    private void Awake()
    {
        _box = GameObject.CreatePrimitive(PrimitiveType.Cube);
        _box.name = "BoundingBox";

        // Destroy box's box collider
        BoxCollider boxCollider = _box.GetComponent<BoxCollider>();
        // Removes the cube's collider so that the box takes no part in physics or raycasts.
        if (boxCollider)
        {
            Destroy(boxCollider);
        }

        _box.SetActive(false);
        _box.GetComponent<MeshRenderer>().material = boxMaterial;
        _box.transform.localPosition = Vector3.zero;
        _box.transform.SetParent(transform, false);
    }

    private void OnDestroy()
    {
        Destroy(_box);
    }

    private void OnDisable()
    {
        BaseGestureManager.Instance.PointerTriggerPressed -= TriggerHandler;
        BaseGestureManager.Instance.DropBoxToFloorButtonPressed -= TouchpadHandler;
        _box.SetActive(false);
        // Puts the box back under this object in case SetBoxParent moved it.
        _box.transform.parent = transform;
    }

    private void OnEnable()
    {
        BaseGestureManager.Instance.PointerTriggerPressed += TriggerHandler;
        BaseGestureManager.Instance.DropBoxToFloorButtonPressed += TouchpadHandler;
        // Measures the model again each time the component is enabled.
        StartCoroutine(ResizeBoundingBox());
    }

    private void Start()
    {
        _cameraTrans = Camera.main.transform;
    }

    private void Update()
    {
        if (_distance > 0)
        {
            transform.position = _cameraTrans.position + _cameraTrans.forward * _distance;
        }
    }
}
