using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

/// <summary>
/// Helper component to keep track of all active roots for the navmesh calculation
/// </summary>
/// <remarks>Required due to calculating the navmesh with a Graph (which is empty at runtime) instead of using scene roots</remarks>
public class NavigationManager : MonoBehaviour
{
    #region Variables

    [SerializeField]
    private bool _createTeleportAreas;

    [Tooltip("Tiling for the material texture")]
    [SerializeField]
    private float tiling = 1;

    [Header("Settings")]
    [SerializeField]
    private float userRadius = 0.15f;
    [SerializeField]
    private float stepHeight;
    [SerializeField]
    private float slopeAngle = 5;
    [SerializeField]
    private float minArea = 0.7f;

    /// <summary>
    /// The Navigation object
    /// </summary>
    private GameObject _navigationObject;
    /// <summary>
    /// The Navigation mesh
    /// </summary>
    private Mesh _navMesh;
    /// <summary>
    /// The settings for the navigation mesh
    /// </summary>
    private NavMeshBuildSettings _navSettings;
    /// <summary>
    /// The NavMeshData instance
    /// </summary>
    private NavMeshData _navData;
    /// <summary>
    /// NavMesh Instance
    /// </summary>
    private NavMeshDataInstance _navInstance;
    /// <summary>
    /// The update navigation operation
    /// </summary>
    private AsyncOperation _asynOp;
    /// <summary>
    /// Bounds for the NV mesh
    /// </summary>
    private Bounds _navBounds;

    /// <summary>
    /// List of all current roots in the manges
    /// </summary>
    /// <remarks>
    /// Transform = parent
    /// HashSet[MeshFilter] = children
    /// </remarks>
    private readonly Dictionary<Transform, HashSet<MeshFilter>> _navRoots = new Dictionary<Transform, HashSet<MeshFilter>>();
    /// <summary>
    /// List of all meshes in the scene that would require baking
    /// </summary>
    private readonly Dictionary<MeshFilter, NavMeshBuildSource> _meshSources = new Dictionary<MeshFilter, NavMeshBuildSource>();

    /// <summary>
    /// Are we in the process of updating the nav mesh at the moment
    /// </summary>
    private bool _isUpdating;
    /// <summary>
    /// Do we have changes that requires the mesh to be updated
    /// </summary>
    private bool _hasChanged = true;
    /// <summary>
    /// Do we want to automatically update the mesh whenever there is an update (specifically handling disabling the flag for placement mode)
    /// </summary>
    private bool _canAutoGenerate = true;
    /// <summary>
    /// Are we in the process of refreshing the mesh during the bake (used if there was a change in meshes during the bake)
    /// </summary>
    private bool _isRefreshing;

    /// <summary>
    /// Manager Instance as a singleton
    /// </summary>
    public static NavigationManager Instance { get; private set; }
    #endregion


    /// <summary>
    /// Set the auto bake for the navigation manager
    /// </summary>
    /// <param name="canAutoGenerate">Can we auto generate the nav mesh</param>
    public void SetCanAutoGenerate(bool canAutoGenerate)
    {
        // Auto generation stays off whenever teleport areas are disabled, whatever the caller asks
        // for.
        _canAutoGenerate = canAutoGenerate && _createTeleportAreas;

        // This tests the argument, not the combined flag, so turning auto generation on while
        // teleport areas are disabled neither hides nor bakes here.
        if (!canAutoGenerate)
        {
            //If turning off auto baking, stop everything!
            UpdateNavigation(false);
        }
    }

    /// <summary>
    /// Given a parent, get all child <see cref="MeshFilter"/>'s and add them to the cached lists
    /// </summary>
    /// <param name="parent">The parent to fetch children from</param>
    public void AddMeshes(Transform parent)
    {
        // Ensure the root's meshes aren't already loaded/being added to save time
        if (!_createTeleportAreas || _navRoots.ContainsKey(parent))
        {
            // Roots already registered are skipped, so calling this twice for the same parent
            // never double-adds its meshes.
            return;
        }

        // The list to store the root children
        var children = new HashSet<MeshFilter>();

        // Loop through all children and get their meshes
        foreach (var mf in parent.GetComponentsInChildren<MeshFilter>())
        {
            // Ignore null mesh objects/children
            if (mf == null || mf.sharedMesh == null)
            {
                if (mf == null)
                {
                    Debug.LogWarningFormat("Mesh is null!");
                }
                else
                {
                    // Reading mf.mesh in this message can make Unity create an instance mesh on
                    // the filter.
                    Debug.LogWarningFormat("Mesh {0} has no shared mesh! (mesh={1})", mf.name, mf.mesh);
                }
                continue;
            }

            // Add the mesh filter to the list of meshes to build
            var source = new NavMeshBuildSource
            {
                shape = NavMeshBuildSourceShape.Mesh,
                sourceObject = mf.sharedMesh,
                transform = mf.transform.localToWorldMatrix
            };
            // _meshSources.Add throws on a duplicate key, so a filter shared by two registered
            // roots stops this loop part way through.
            children.Add(mf);
            // The matrix is captured now; later moves of the object are only seen through
            // ModifyMeshes.
            _meshSources.Add(mf, source);
        }

        // If we have children, add the root container to the cache
        if (children.Count > 0)
        {
            // A root with no usable meshes is never stored, so a later AddMeshes for it scans its
            // children again.
            _hasChanged = true;
            _navRoots.Add(parent, children);
        }
    }

    /// <summary>
    /// Given a root, remove all children from the cached lists
    /// </summary>
    /// <param name="parent">The parent to see if we have children to remove from cache</param>
    /// <param name="canRefresh">Can we refresh the nav mesh on removing children meshes</param>
    public void RemoveMeshes(Transform parent, bool canRefresh = true)
    {
        if (!_createTeleportAreas)
        {
            return;
        }

        // Ensure the root's meshes are already loaded/added to save time
        if (_navRoots.ContainsKey(parent))
        {
            // Loop through the children and remove them from the cache
            foreach (var mf in _navRoots[parent])
            {
                _meshSources.Remove(mf);
            }
            _navRoots.Remove(parent);
            _hasChanged = true;
            if(canRefresh)
            {
                // Removal rebakes right away by default; pass false to batch several removals and
                // rebake once.
                UpdateNavigation(true);
            }
        }
    }

    /// <summary>
    /// Given a root, the transform may have changed, so update the stored transform for bake'ing
    /// </summary>
    /// <param name="parent">The parent to see if we have children to modify</param>
    /// <param name="modified">The transform that may have changed</param>
    /// <remarks>Another option would be to clear/rebake navmesh whenever any change is detected</remarks>
    public void ModifyMeshes(Transform parent, Transform modified)
    {
        if (!_createTeleportAreas)
        {
            return;
        }

        // Ensure the root's meshes are already loaded/added to save time
        if (_navRoots.ContainsKey(parent))
        {
            // Loop through the children
            foreach (var mf in modified.GetComponentsInChildren<MeshFilter>())
            {
                // This is the read child, update it (note: No changes to the active list of meshes incase of temporary disables) to avoid updating
                if (mf == null || mf.sharedMesh == null)
                {
                    // Only sources that already exist are updated; this never adds or removes a
                    // filter from the cached set.
                    continue;
                }

                //Ensure a mesh source for this meshfilter object exists
                if (_meshSources.ContainsKey(mf))
                {
                    //Grab a reference to the source
                    var source = _meshSources[mf];
                    //Update the source transform
                    source.transform = mf.transform.localToWorldMatrix;
                    // NavMeshBuildSource is a struct, so the edited copy must be written back to
                    // the dictionary.
                    _meshSources[mf] = source;
                }
            }

            // Something here changed, so rebake on next update
            _hasChanged = true;
            // This returns without rebaking; the new transforms only take effect on the next
            // UpdateNavigation(true).
            return;
        }

        // Root wasn't previously known about, so add all children from scratch
        AddMeshes(parent);
    }

    /// <summary>
    /// Ensures the navmesh is the correct state given a the state of
    /// </summary>
    /// <param name="isActive"></param>
    public void UpdateNavigation(bool isActive)
    {
        //Whenever the scene manager is showing/hiding the navigation and the manager in general is aloud to generate a mesh
        if (_canAutoGenerate && isActive)
        {
            // Only update navmesh whenever we have a change to the transforms
            if (_hasChanged)
            {
                //Urgh, need a re-bake here to update nav mesh successfully....stall....
                _isRefreshing = true;
                
                //If an update process isnt already happening, lets bake the nav mesh now!
                if (!_isUpdating)
                {
                    // Set before starting the coroutine so a second call in the same frame does
                    // not start a second bake.
                    _isUpdating = true;
                    // Further changes during this bake only set _isRefreshing, which makes the
                    // running coroutine loop again.
                    StartCoroutine(UpdateNavMesh());
                }
                else
                {
                    //There is already an update process happening, as we have a mesh object to show, set it to true incase it was false!
                    _navigationObject.SetActive(true);
                }                                
            }
            else
            {
                //No changes are needed, just show
                _navigationObject.SetActive(true);
            }
        }
        else
        {
            //We don't want to generate or show anything
            _navigationObject.SetActive(false);
        }
    }

    /// <summary>
    /// Starts the update process (coroutine)
    /// </summary>
    /// <returns>Status until complete</returns>
    private IEnumerator UpdateNavMesh()
    {
        //Hide the navigation obj until complete re-bake
        _navigationObject.SetActive(false);
        //Clear the mesh as blank slate
        _navMesh.Clear();

        //Go until we have baked all all required meshes (no new ones arebeing added)
        while (_isRefreshing)
        {
            //Reset the state to not refresh and no update needed (will be set by AddMeshes etc)
            _isRefreshing = false;
            // Cleared before the bake yields, so changes that arrive during it set the flags again
            // and trigger one more pass.
            _hasChanged = false;
            
            //Render the new nav data mesh
            //Bake nav mesh bounds could be smaller to encompass the average player walk height + size, however after creating a smaller bounds,
            //we found that we open the game in the very small grid and be unable to move until it pings its bounds re-calculation which was causing
            //user experience issues, so keeping the bounds larger (plus this method is async applied!)
            yield return NavMeshBuilder.UpdateNavMeshDataAsync(_navData, _navSettings, new List<NavMeshBuildSource>(_meshSources.Values), _navBounds);            
        }

        //Render the new mesh!
        RenderMesh();
        // Cleared only after RenderMesh, so a request made during rendering cannot start an
        // overlapping bake.
        _isUpdating = false;
    }

    /// <summary>
    /// Renders the calculated navmesh
    /// </summary>
    private void RenderMesh()
    {
        //Get the triangulation
        NavMeshTriangulation triangulatedNavMesh = NavMesh.CalculateTriangulation();

        //Ensure we have faces to build, else why are we going any further!?
        if (triangulatedNavMesh.vertices.Length > 0)
        {
            //Pass over the vertices from the const NavMesh data
            _navMesh.vertices = triangulatedNavMesh.vertices;
            // NavMesh.CalculateTriangulation reads every loaded navmesh, not only _navData.
            _navMesh.triangles = triangulatedNavMesh.indices;

            //Get the masked bounds for the uvs (tiling)
            var uvs = new Vector2[triangulatedNavMesh.vertices.Length];
            // These four bounds are seeded from the first vertex; this block only runs when at
            // least one vertex exists.
            var minX = triangulatedNavMesh.vertices[0].x;
            var maxX = triangulatedNavMesh.vertices[0].x;
            var minZ = triangulatedNavMesh.vertices[0].z;
            var maxZ = triangulatedNavMesh.vertices[0].z;

            for (var i = 1; i < triangulatedNavMesh.vertices.Length; i++)
            {
                if (minX < triangulatedNavMesh.vertices[i].x)
                {
                    minX = triangulatedNavMesh.vertices[i].x;
                }

                if (maxX > triangulatedNavMesh.vertices[i].x)
                {
                    maxX = triangulatedNavMesh.vertices[i].x;
                }

                if (minZ < triangulatedNavMesh.vertices[i].z)
                {
                    minZ = triangulatedNavMesh.vertices[i].z;
                }

                if (maxZ > triangulatedNavMesh.vertices[i].z)
                {
                    maxZ = triangulatedNavMesh.vertices[i].z;
                }
            }

            // From here minX and minZ hold the width and depth divided by tiling, and they are
            // used as UV divisors.
            minX = (minX - maxX) / tiling;
            minZ = (minZ - maxZ) / tiling;

            //Immedite handover for the new uv pass over
            for (var i = 0; i < triangulatedNavMesh.vertices.Length; i++)
            {
                uvs[i] = new Vector2((triangulatedNavMesh.vertices[i].x - maxX) / minX,
                    (triangulatedNavMesh.vertices[i].z - maxZ) / minZ);
            }

            // When the triangulation is empty the old mesh is kept cleared and the object stays
            // hidden.
            _navMesh.uv = uvs;

            //Super important
            _navMesh.RecalculateNormals();                    

            //Enable the gameobject at the end to show something!
            _navigationObject.SetActive(true);
        }
    }

    #region Movement Bounds Handling
    /// <summary>
    /// Handles the bounds changing for the navigation baker
    /// </summary>
    /// <param name="movementBounds">The new movement bounds</param>
    private void BoundsChangedHandler(Bounds movementBounds)
    {
        // This reads the bounds from the singleton rather than using the handler argument.
        _navBounds = NavigationBehaviourDesktop.Instance.MovementBounds;

        //Bounds were updated so the mesh will need updating
        _hasChanged = true;
    }
    #endregion
    #region Unity Methods

    /// <summary>
    /// Awake
    /// </summary>
    private void Awake()
    {
        // A later instance overwrites this reference; there is no duplicate check.
        Instance = this;

        // Construct and add navigation data to nav mesh
        _navData = new NavMeshData();
        // Registered once here and removed in OnDestroy; every bake updates this same data in
        // place.
        _navInstance = NavMesh.AddNavMeshData(_navData);

        // Settings start from agent type 0 and are then overridden by the serialized user values.
        _navSettings = NavMesh.GetSettingsByID(0);
        _navSettings.agentRadius = userRadius;
        _navSettings.agentSlope = slopeAngle;
        _navSettings.agentClimb = stepHeight;
        _navSettings.minRegionArea = minArea;
        _navSettings.overrideTileSize = true;
        // A fixed tile size of 128 voxels overrides Unity's default tiling for this bake.
        _navSettings.tileSize = 128;

        //Get the movement bounds
        _navBounds = NavigationBehaviourDesktop.Instance.MovementBounds;
        
        // Initialises mesh
        _navMesh = new Mesh();

        //Get the ui effect we are targetting to show navigation (ui root > ui effect > child1 > child...)
        _navigationObject = transform.GetChild(0).gameObject;
        
        //Pass over the nav mesh to the UI display object
        _navigationObject.GetComponent<MeshFilter>().sharedMesh = _navMesh;
        // The collider shares the same Mesh, so the displayed area and the collider surface always
        // match.
        _navigationObject.GetComponent<MeshCollider>().sharedMesh = _navMesh;
        #region Register for events

        //Update when movement bounds have been updated
        NavigationBehaviourDesktop.Instance.NavigationBoundsChanged += BoundsChangedHandler;
        #endregion        
    }

    /// <summary>
    /// On Destroy
    /// </summary>
    private void OnDestroy()
    {
        #region Unregister for events

        //Stop solving the bounds have been updated
        if (NavigationBehaviourDesktop.Instance != null)
        {
            // The null check covers the case where the desktop navigation singleton is destroyed
            // first on shutdown.
            NavigationBehaviourDesktop.Instance.NavigationBoundsChanged -= BoundsChangedHandler;
        }
        #endregion
        //Remove the nav destroy
        _navInstance.Remove();
    }
    #endregion
}
