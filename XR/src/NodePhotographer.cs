using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// Class that handles taking photos of nodes and returning a sprite to use as the thumbnail.
/// </summary>
public class NodePhotographer : MonoBehaviour
{
    public static NodePhotographer Instance { get; private set; }

    /// <summary>
    /// Needs a targetTexture to render into. It stays inactive except during a capture.
    /// </summary>
    [SerializeField]
    private Camera _photoCam;

    // the layer that the photo's camera will be taking the photo from
    private const string PHOTO_LAYER = "NodePhoto";
    
    // cache objects that were on the PHOTO_LAYER that were not initially
    // use a cache because we make heavy changes to layers - and we need to revert back to where we started
    private Dictionary<GameObject, int> _oldLayers = new Dictionary<GameObject, int>();

    // keep track of whether a photo is currently being taken
    private bool _isPhotographing = false;

    // the bounds that are focussed on when taking the photo
    private Bounds _bounds;
    
    // cache result when taking photo so that the API can access it
    private Sprite _result;

    /// <summary>
    /// API for getting a thumbnail without having to worry about IEnumerators.
    /// </summary>
    /// <param name="objectTransform">The transform that is to be displayed in the photo.</param>
    /// <returns></returns>
    public async Task<Sprite> GetThumbnail(Transform objectTransform, bool guidesGroup)
    {
        // update status
        _isPhotographing = true;

        // request thumbnail in the b/g
        StartCoroutine(GenerateThumbnailForObject(objectTransform, guidesGroup));

        // wait until thumbnail is generated
        while(_isPhotographing)
        {
            // Polls every 60 ms until the coroutine clears _isPhotographing after setting _result.
            // Calls must not overlap, because they share this flag and _result.
            await Task.Delay(60);
        }

        // store thumbnail result
        var result = _result;

        // reset cache
        _result = null;

        // return result
        return result;
    }

    /// <summary>
    /// Moves the target onto the NodePhoto layer and enables hidden CADModel renderers. It then
    /// frames _bounds from a fixed diagonal, renders once, turns the render into a sprite, and
    /// restores renderers and layers. It spans at least one frame.
    /// </summary>
    public IEnumerator GenerateThumbnailForObject(Transform targetTransform, bool guidesGroup)
    {
        // get all renderers in this node
        var renderers = targetTransform.GetComponentsInChildren<Renderer>(true);

        // cache disabled renderers that we gotta enable
        var disabledRenderers = new List<Renderer>();

        // get the layer number of the photo layer
        var layerNumber = LayerMask.NameToLayer(PHOTO_LAYER);

	    // components have their bounding boxes set along with mesh size set in the ComponentInstance scripts
	    if(guidesGroup)
        {
            // get all the renderers directly and manually calculate the bounds
            // otherwise the bounds will not get extended by any renderers that are animated
            // (such as when the user is in assembly mode)
            ManuallyCalculateBounds(renderers, out disabledRenderers);

            // set layer to override scene lighting
            SetLayer(targetTransform, layerNumber);
        }
	    // load options from the library already have their bounding boxes calculated
        else
        {
            // The non-group path requires a ComponentInstance on the target and a node registered
            // in AssemblyDictionary.
            var component = targetTransform.GetComponent<Tallafen.ProductionLayout.ComponentInstance>();
		    var node = AssemblyDictionary.Instance.GetNode(targetTransform);
		
		    // override bounds, as the provided mesh-based bounds does not take into account CAD hierachical objects
		    var bounds = component.BoundingBoxMeshBounds;

		    // Bounds under 0.001 in diagonal are enlarged 1000 times so the camera distance below
		    // is not near zero. Example: size (0.0005,0,0) becomes (0.5,0,0).
		    if (bounds.size.magnitude < 0.001f)
		    {
				bounds.size = bounds.size * 1000;
		    }
		
		    var boundsStartCenter = bounds.center;
		    var boundsStartExtends = bounds.size;
		    _bounds = new Bounds(boundsStartCenter, boundsStartExtends);

		    // Manually enabling the disabled renderers since they are needed in the render.
		    foreach (var renderer in renderers)
		    {
			    // check if visible or not, we want to render non-visible as well - but restore visibility state after
			    if (!renderer.enabled && renderer.gameObject.layer == LayerMask.NameToLayer("CADModel"))
			    {
				    disabledRenderers.Add(renderer);
				    renderer.enabled = true;
			    }
		    }

            // need to make these disabled renderers visible from the photo's camera
            SetLayer(node, layerNumber);
        }

        // enable photo cam
        _photoCam.gameObject.SetActive(true);

	    // Zero out the rotation so that the angles on the bounds object and objects are uniform.
	    var startEuler = targetTransform.eulerAngles;
	    targetTransform.eulerAngles = Vector3.zero;

	    // Slight offset from the center.
        var offset = 0.7f;
	
	    // this moves the camera to where it's actually taking the photo from
	    var scaleOfDistance = _bounds.extents.magnitude * offset / Mathf.Sin(Mathf.Deg2Rad * _photoCam.fieldOfView / 2);
	    _photoCam.transform.position = _bounds.center + Vector3.back * scaleOfDistance + Vector3.up * scaleOfDistance + Vector3.right * scaleOfDistance;

        _photoCam.transform.LookAt(_bounds.center);

        // Renders once on demand into the camera's targetTexture, which is read below.
        _photoCam.Render();

        // Put the rotation back to it's original position.
	    targetTransform.eulerAngles = startEuler;

        var rTex = _photoCam.targetTexture;

        // create texture2D to transfer the render onto
        Texture2D tex = new Texture2D(rTex.width, rTex.height, rTex.graphicsFormat, 1, UnityEngine.Experimental.Rendering.TextureCreationFlags.None);

        yield return new WaitForEndOfFrame();

        // read the pixels from the render texture
        RenderTexture.active = rTex;
        Graphics.CopyTexture(rTex, tex);

        tex.Apply();

        // generate the actual sprite asset from the texture2D
        _result = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0f,0f));

        // disable photo cam
        _photoCam.gameObject.SetActive(false);

        // re-invisible anything that was disabled
        foreach(var r in disabledRenderers)
        {
            // Only renderers this capture enabled are turned off again.
            r.enabled = false;
        }

        ResetLayers();

        // update status
        _isPhotographing = false;
    }

    // method that manually calculates the bounds of the entire group
	// seems more performant to reach each renderer directly and calculating the bounds of these directly
	// as opposed to reaching all the transforms and getting the bounds of them
    private void ManuallyCalculateBounds(Renderer[] renderers, out List<Renderer> disabledRenderers)
    {
        disabledRenderers = new List<Renderer>();

        foreach (var renderer in renderers)
        {
            if (!renderer.enabled && renderer.gameObject.layer == LayerMask.NameToLayer("CADModel") && !disabledRenderers.Contains(renderer))
            {
                disabledRenderers.Add(renderer);
                renderer.enabled = true;
            }
        }

        // Bounds cover entire group.
        if (renderers.Length > 0)
        {
            _bounds = renderers[0].bounds;
            for (var i = 0; i < renderers.Length; i++)
            {
	            if (renderers[i].gameObject.layer == LayerMask.NameToLayer("CADModel"))
	            {
		            // this is the line that grows the bounds box to around the entire group
		            _bounds.Encapsulate(renderers[i].bounds);
	            }
            }
        }
    }

    // sets the layer to the CADModel layer if nodes are configured on the LayerMask
    private void SetLayer(CADNode node, int layerNumber)
    {
        // Only do this if the nodes being instantiated have a layer set in the LayerMask that is considered to be a CADModel - so objects that are dynamically generated - etc.
        var transforms = node.Transform.GetComponentsInChildren<Transform>(true);

        // Only CADModel objects are moved and recorded. The first recorded layer is kept, so a
        // repeat call never replaces the original.
        foreach(var child in transforms)
        {
            // cache the old layer of the objects so that we can re-set it later, if it doesn't already exist in the cache
            if (!_oldLayers.ContainsKey(child.gameObject) && child.gameObject.layer == LayerMask.NameToLayer("CADModel"))
            {
                _oldLayers.Add(child.gameObject, child.gameObject.layer);
                child.gameObject.layer = layerNumber;
            }
        }
    }

    /// <summary>
    /// Moves every object under the transform whatever its layer, recording each original layer
    /// only once.
    /// </summary>
    private void SetLayer(Transform transform, int layerNumber)
	{
		var transforms = transform.GetComponentsInChildren<Transform>(true);

		foreach (var child in transforms)
		{
            if (!_oldLayers.ContainsKey(child.gameObject))
            {
                _oldLayers.Add(child.gameObject, child.gameObject.layer);
                child.gameObject.layer = layerNumber;
            }
		}
	}

	private void ResetLayers()
    {
        // re-set all objects that were changed back to their original layer if they exist still
        foreach(var pair in _oldLayers)
        {
            // if the gameobject still exists - reset it's layer
            if (pair.Key != null)
            {
                pair.Key.layer = pair.Value;
            }
        }

        // clear whole cache once all have been reset
        _oldLayers.Clear();
    }

    private void Awake()
    {
        // The photo camera stays off until a capture turns it on.
        Instance = this;
        _photoCam.gameObject.SetActive(false);
    }
}
