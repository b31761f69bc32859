using System.Collections;
using System.Collections.Generic;
using Tallafen.ProductionLayout;
using Solrelia;
using Solrelia.Minimap;
using UnityEngine;
using UnityEngine.UI;
using XR.External;

namespace Solrelia.Alignment
{
    /// <summary>
    /// This class is used to manage a method of manually aligning objects by overlaying sets of 3d surfaces.
    /// Developed initially for an Exploration platform where neither ComponentModel Prefab GameObjects, nor ComponentInstances are guaranteed to have colliders.
    /// </summary>
    public class AlignmentManager : MonoBehaviour
    {
        //Instance
        public static AlignmentManager Instance;
        
        //Alignment state delegate
        public System.Action<bool> AlignmentActiveStateChanged;
        
        //List of AlignableObjects in the scene space
        private List<AlignableObject> _alignableObjects = new List<AlignableObject>();
        
        //A struct to hold the alignment surface data as the user sets it up
        private struct AlignableSurfaceStruct
        {
            public GameObject alignableSurfaceGameObject;
            public MeshRenderer alignableSurfaceMeshRenderer;
            public AlignableObject alignableSurfaceAlignableObject;
        }
        
        //Data structure holding the surfaces that are being aligned to
        private Dictionary<AlignableSurface, AlignableSurfaceStruct> _aligningObjects =
            new Dictionary<AlignableSurface, AlignableSurfaceStruct>();

        private Dictionary<AlignableSurface, List<AlignableSurfaceStruct>> _newAligningObjects =
            new Dictionary<AlignableSurface, List<AlignableSurfaceStruct>>();

        //An AlignableSurface that has been nominated to align to
        private AlignableSurface _alignmentSurface;
        
        //The struct representation of the AlignableSurface seen above
        private AlignableSurfaceStruct _alignmentSurfaceStruct;
        
        //An instance of the ComponentManager, must be set by this point
        private ComponentManager _compManager;

        //If alignment is currently active
        private bool _alignmentActive;
        public bool AlignmentActive
        {
            get { return _alignmentActive; }
            set
            {
                _alignmentActive = value;

                AlignmentActiveStateChanged?.Invoke(_alignmentActive);
            }
        }
        
        //Enum for the mode the user is currently in for alignment
        private enum AlignmentMode
        {
            AlignmentSurface,
            AlignableSurface,
            None
        }
        
        //Current state of the alignment mode
        private AlignmentMode _alignmentMode = AlignmentMode.None;
        
        //This dictionary is used to quickly flag an AlignableObject ad Locked
        private Dictionary<AlignableObject, bool> temporaryObjectsDict = new Dictionary<AlignableObject, bool>();
        
        #region Inspector Assignments
        
        [Header("Face Alignment Mode Toggle Group")]//The face surface mode toggle group
        [SerializeField]
        private ToggleGroup faceModeToggleGroup;
        
        [Header("Alignment Properties")] //The prefab of the alignable surface
        [SerializeField]
        private GameObject alignableSurfacePrefab;
        
        //The selected material
        [SerializeField]
        private Material alignmentSelectedMaterial;
        
        //The selected alignable material
        [SerializeField]
        private Material alignableSelectedMaterial;
        
        //The default material
        [SerializeField]
        private Material defaultMaterial;
        
        //The locked material
        [SerializeField]
        private Material alignmentLockedMaterial;

        #region Auto 
        
        //List of objects excluded from alignment
        private List<AlignableObject> objectsExcluded = new List<AlignableObject>();
        
        //Objects in the process of being aligned
        private List<GameObject> temporaryObjects = new List<GameObject>();

        [Header("Exclusive Alignment Toggle")]
        [SerializeField]
        private Toggle _exclusiveAlignmentToggle;

        private struct PreviousParenting
        {
            public Transform PreviousParent;
            public Vector3 PreviousScale;
        }
        
        private Dictionary<ComponentInstance, PreviousParenting> previousParenting = new Dictionary<ComponentInstance, PreviousParenting>();
        #endregion
        #endregion
        private void Awake()
        {
            Instance = this;
            _compManager = BaseComponentManager.Instance;
        }
        
        /// <summary>
        /// Displays the surfaces and sets the state to show them
        /// </summary>
        private void ShowAlignmentSurfaces()
        {
            foreach (AlignableObject alignableObject in _alignableObjects)
            {
                if (!objectsExcluded.Contains(alignableObject))
                    alignableObject.ShowAlignmentSurfaces();
            }

            AlignmentActive = true;
        }

        /// <summary>
        /// Hides the alignment surfaces and sets the state to hide them
        /// </summary>
        private void HideAlignmentSurfaces()
        {
            ClearAlignment();

            foreach (AlignableObject alignableObject in _alignableObjects)
            {
                alignableObject.HideAlignmentSurfaces();
            }
            
            AlignmentActive = false;
        }
        
        /// <summary>
        /// Function to display (or revert) the display of those surfaces which are marked as "LockedObject"
        /// </summary>
        /// <param name="showLocked"></param>
        private void DisplayLockedAlignmentSurfaces(bool showLocked)
        {
            ComponentManager compManager = BaseComponentManager.Instance;

            foreach (var alignableObject in _alignableObjects)
            {
                if (objectsExcluded.Contains(alignableObject)) continue;
                
                if (alignableObject.GetComponentInstance() == null)
                {
                    alignableObject.HideAlignmentSurfaces();
                    continue;
                }
                
                var componentData = compManager.GetLayoutData(alignableObject.GetComponentInstance().gameObject);

                if (componentData == null)
                {
                    alignableObject.HideAlignmentSurfaces();
                    continue;
                }

                if (componentData.Type != LayoutComponent.ComponentType.Locked)
                    continue;

                //Break at this point if attempting to display the surfaces of an object already being aligned to
                if (_alignmentSurfaceStruct.alignableSurfaceAlignableObject == alignableObject)
                    continue;

                if (showLocked)
                    alignableObject.SetAlignmentSurfacesLockedState(alignmentLockedMaterial);
                else
                    alignableObject.SetAlignmentSurfacesLockedState(defaultMaterial);
            }
            
            foreach (var keyPair in temporaryObjectsDict)
            {
                //Break at this point if attempting to display the surfaces of an object already being aligned to
                if (_alignmentSurfaceStruct.alignableSurfaceAlignableObject == keyPair.Key)
                    continue;
                
                //Once the auto alignment has progressed far enough for this point to be reached...
                if (keyPair.Value)
                {
                    if (showLocked)
                        keyPair.Key.SetAlignmentSurfacesLockedState(alignmentLockedMaterial);
                    else
                        keyPair.Key.SetAlignmentSurfacesLockedState(defaultMaterial);
                }
            }
        }


        /// <summary>
        /// A function to calculate the transform of the alignableTransform based on the alignmentSurface transform
        /// </summary>
        /// <param name="modelToAlign"></param>
        /// <param name="surfaceToAlign"></param>
        /// <param name="alignableSurfaceSide"></param>
        private void AlignModelToSurface(Transform modelToAlign, Transform surfaceToAlign, AlignableSurfaceSide alignableSurfaceSide)
        {
            if (_alignmentSurface != null)
            {
                var otherForward = surfaceToAlign.forward;
                var alignedForward = _alignmentSurface.transform.forward;
                
                // Changing the parent here has proved to be incredibly finicky for some reason, so just change the child
                // This previously caused glitching when aligning things on top of a surface not alrady part of that surface's object
                var modelTransform = modelToAlign.parent;
                
                if (PreferenceManager.Instance.UseLegacyAlignmentBehaviour)
                {
                    if (otherForward.normalized != alignedForward.normalized && otherForward.normalized != -alignedForward.normalized)
                    {
                        switch (alignableSurfaceSide)
                        {
                            case AlignableSurfaceSide.PosX:
                                modelTransform.right = alignedForward;
                                break;
                            case AlignableSurfaceSide.NegX:
                                modelTransform.right = -alignedForward;
                                break;
                            case AlignableSurfaceSide.PosY:
                                modelTransform.up = alignedForward;
                                break;
                            case AlignableSurfaceSide.NegY:
                                modelTransform.up = -alignedForward;
                                break;
                            case AlignableSurfaceSide.PosZ:
                                modelTransform.forward = alignedForward;
                                break;
                            case AlignableSurfaceSide.NegZ:
                                modelTransform.forward = -alignedForward;
                                break;
                        }
                    }
                }
                else
                {
                    if (Vector3.Dot(otherForward, alignedForward) < 0)
                    {
                        otherForward *= -1;
                    }
                    
                    Vector3 rotationAxis = Vector3.Cross(otherForward, alignedForward);
                    float rotationAmount = Vector3.Angle(otherForward, alignedForward);

                    modelTransform.Rotate(rotationAxis, rotationAmount, Space.World);
                }

                var aPlane = new Plane(_alignmentSurface.transform.forward, _alignmentSurface.transform.position);
                Vector3 p = aPlane.ClosestPointOnPlane(surfaceToAlign.position);
                
                Vector3 diff = surfaceToAlign.position - p;
                modelTransform.position -= diff;
            }
        }
        
        #region API
        
        /// <summary>
        /// Returns a reference to the alignableSurfacePrefab to support Instantiation
        /// </summary>
        /// <returns></returns>
        public GameObject GetAlignableSurfacePrefab()
        {
            return alignableSurfacePrefab;
        }

        /// <summary>
        /// Called when an AlignableObject is initialised
        /// </summary>
        /// <param name="alignableObject"></param>
        public void AlignableObjectCreated(AlignableObject alignableObject)
        {
            _alignableObjects.Add(alignableObject);
        }
        
        /// <summary>
        /// Called when an AlignableObject is destroyed
        /// </summary>
        /// <param name="alignableObject"></param>
        public void AlignableObjectDestroyed(AlignableObject alignableObject)
        {
            _alignableObjects.Remove(alignableObject);
        }

        /// <summary>
        /// Called whenever an alignable surface is selected regardless of the mode state
        /// </summary>
        /// <param name="alignableSurface"></param>
        /// <param name="alignableSurfaceGameObject"></param>
        /// <param name="alignableSurfaceMeshRenderer"></param>
        /// <param name="alignableObject"></param>
        public void AlignableSurfaceSelected(AlignableSurface alignableSurface, GameObject alignableSurfaceGameObject, MeshRenderer alignableSurfaceMeshRenderer, AlignableObject alignableObject)
        {
            switch (_alignmentMode)
            {
                //If nominating the alignment surface 
                case AlignmentMode.AlignmentSurface:
                    
                    //Remove it incase it resides in the _aligningObjects dict
                    if (_aligningObjects.ContainsKey(alignableSurface))
                        _aligningObjects.Remove(alignableSurface);
                    
                    //If currently alignable surface nominated
                    if (_alignmentSurface != null)
                    {
                        //Should set as selected?
                        bool setAsSelected = _alignmentSurface != alignableSurface;
                        
                        //Set the old default material
                        _alignmentSurfaceStruct.alignableSurfaceMeshRenderer.material = defaultMaterial;
                        _alignmentSurfaceStruct.alignableSurfaceAlignableObject.AlignmentSurfaceDeselected();
                        
                        //Clear data
                        _alignmentSurface = null;
                        _alignmentSurfaceStruct = new AlignableSurfaceStruct();
                        
                        //Bail early
                        if(!setAsSelected)
                            return;
                    }
                    
                    //Nominate the primary alignment surface
                    _alignmentSurface = alignableSurface;
                    
                    //Set the alignment material
                    alignableSurfaceMeshRenderer.material = alignmentSelectedMaterial;
                    
                    //Add to struct
                    _alignmentSurfaceStruct = new AlignableSurfaceStruct();
                    _alignmentSurfaceStruct.alignableSurfaceGameObject = alignableSurfaceGameObject;
                    _alignmentSurfaceStruct.alignableSurfaceMeshRenderer = alignableSurfaceMeshRenderer;
                    _alignmentSurfaceStruct.alignableSurfaceAlignableObject = alignableObject;
                    
                    //Set alignment surfaces off
                    alignableObject.AlignmentSurfaceSelected(alignableSurfaceGameObject);

                    return;
                    
                //If nominating the secondary alignment surface
                case AlignmentMode.AlignableSurface:
                    
                    //No alignments onto locked components
                    if (!temporaryObjectsDict.ContainsKey(alignableObject))
                    {
                        if(BaseComponentManager.Instance.GetLayoutData(alignableSurfaceGameObject.GetComponentInParent<ComponentInstance>().gameObject).Type == LayoutComponent.ComponentType.Locked)
                            break;
                    }
                    //For auto alignment, no alignments onto groups holding locked components
                    else
                    {
                        if(temporaryObjectsDict[alignableObject])
                            break;
                    }
                    
                    //If already selected...
                    if (_aligningObjects.ContainsKey(alignableSurface))
                    {
                        //...Remove from list
                        _aligningObjects.Remove(alignableSurface);
                        alignableObject.AlignmentSurfaceDeselected();
                        
                        //Reset Material
                        alignableSurfaceMeshRenderer.material = defaultMaterial;
                        
                        #if UNITY_EDITOR
                        Debug.Log("Removing AS");
                        #endif
                        
                        break;
                    }

                    //Clear Alignment surface
                    if (_alignmentSurface == alignableSurface)
                    {
                        _alignmentSurface = null;
                        _alignmentSurfaceStruct = new AlignableSurfaceStruct();
                    }
                    
                    //Set the selected material
                    alignableSurfaceMeshRenderer.material = alignableSelectedMaterial;
                    
                    //Add the selected surface and created surface to a tuple
                    AlignableSurfaceStruct alignableSurfaceStruct = new AlignableSurfaceStruct();
                    alignableSurfaceStruct.alignableSurfaceGameObject = alignableSurfaceGameObject;
                    alignableSurfaceStruct.alignableSurfaceMeshRenderer = alignableSurfaceMeshRenderer;
                    alignableSurfaceStruct.alignableSurfaceAlignableObject =  alignableObject;
                    
                    //Add to dictionary
                    _aligningObjects.Add(alignableSurface, alignableSurfaceStruct);
                    
                    //Set alignment surfaces off
                    alignableObject.AlignmentSurfaceSelected(alignableSurfaceGameObject);
                    
                    break;
            }
        }

        /// <summary>
        /// Toggles the 3d surfaces used for nominating a surface to align to
        /// </summary>
        public void ToggleNominateAlignmentSurface()
        {
            _alignmentMode = AlignmentMode.AlignmentSurface;
            DisplayLockedAlignmentSurfaces(false);
        }
        
        /// <summary>
        /// Toggles the 3d surfaces used for aaligning objects to a nominated surface
        /// </summary>
        public void ToggleNominateAlignableSurface()
        {
            _alignmentMode = AlignmentMode.AlignableSurface;
            DisplayLockedAlignmentSurfaces(true);
        }

        /// <summary>
        /// Toggles off the alignment surfaces
        /// </summary>
        public void ToggleOffAlignmentSurfacesMode()
        {
            _alignmentMode = AlignmentMode.None;
        }
        
        /// <summary>
        /// Runs a coroutine which confirms the alignment of the 3d model geometries
        /// </summary>
        public IEnumerator ConfirmAlignment(System.Action onCompleteAction = null)
        {
            if (_alignmentSurface != null && _aligningObjects.Count > 0)
            {
                int capacity = 0;

                foreach (var alignableSurfaceStructKeyPair in _aligningObjects)
                {
                    if (alignableSurfaceStructKeyPair.Value.alignableSurfaceAlignableObject.GetComponentInstance() != null)
                    {
                        capacity++;
                        continue;
                    }
                    
                    List<ComponentInstance> childComponentInstances =
                        new List<ComponentInstance>(alignableSurfaceStructKeyPair.Value.alignableSurfaceAlignableObject
                            .transform.parent
                            .GetComponentsInChildren<ComponentInstance>());

                    capacity += childComponentInstances.Count;
                }
                    //Undo
                    //Capacity is equal to all childComponentInstances, all AlignmentSurfaceObjectsParenty
                    UndoRedoModelStruct[] undoRedoModelStructs = new UndoRedoModelStruct[capacity];
                    List<ComponentInstance> componentInstances = new List<ComponentInstance>();
                    
                    int index = 0;

                    foreach (var alignableSurfaceStructKeyPair in _aligningObjects)
                    {
                        var componentInstance = alignableSurfaceStructKeyPair.Value.alignableSurfaceAlignableObject
                            .GetComponentInstance();
                        
                        if (componentInstance != null)
                        {
                            componentInstances.Add(componentInstance);
                        }
                        else
                        {
                            componentInstances.AddRange(alignableSurfaceStructKeyPair.Value.alignableSurfaceAlignableObject
                                .transform.parent
                                .GetComponentsInChildren<ComponentInstance>());
                        }
                    }
                    
                    foreach (var alignableSurfaceStructKeyPair in _aligningObjects)
                    {
                        alignableSurfaceStructKeyPair.Value.alignableSurfaceAlignableObject.SetAlignableCollidersState(true);
                    }

                    yield return new WaitForEndOfFrame();
                    yield return new WaitForEndOfFrame();

                    var pathComponentManager = BaseComponentManager.Instance.transform;

                    foreach (ComponentInstance componentInstance in componentInstances)
                    {
                        int id = componentInstance.InstanceId;
                        
                        if(componentInstance.AlternativeComponentModel != null)
                            id = componentInstance.AlternativeComponentModel.OriginalComponentModel.ComponentInstance.InstanceId;

                        UndoRedoModelStruct undoRedoModel = new UndoRedoModelStruct();
                        undoRedoModel._instanceID = id;
                        
                        Transform pathParent = componentInstance.transform.parent;
                        Transform newMover = componentInstance.transform;

                        bool shouldReparent = false;

                        if (pathParent != pathComponentManager)
                        {
                            newMover.SetParent(pathComponentManager);
                            shouldReparent = true;
                        }

                        undoRedoModel._undoPositions = new Vector3[1];
                        undoRedoModel._undoRotations = new Quaternion[1];
                        undoRedoModel._redoPositions = new Vector3[1];
                        undoRedoModel._redoRotations = new Quaternion[1];
                        undoRedoModel._undoPositions[0] = newMover.localPosition;
                        undoRedoModel._undoRotations[0] = newMover.localRotation;

                        if (shouldReparent)
                        {
                            newMover.SetParent(pathParent);
                        }

                        undoRedoModelStructs[index] = undoRedoModel;
                        index++;
                    }

                    foreach (var alignableSurfaceStructKeyPair in _aligningObjects)
                    {
                        AlignModelToSurface(alignableSurfaceStructKeyPair.Value.alignableSurfaceAlignableObject.transform,
                            alignableSurfaceStructKeyPair.Value.alignableSurfaceGameObject.transform, alignableSurfaceStructKeyPair.Key.GetAlignableSurfaceSide());
                    }

                    foreach (ComponentInstance componentInstance in componentInstances)
                    {
                        _compManager.GetLayoutData(componentInstance.gameObject).Status = LayoutComponent.ComponentStatus.Moved;
                        componentInstance.UpdateTransform();
                    }

                    index = 0;
                    
                    foreach (ComponentInstance componentInstance in componentInstances)
                    {
                        Component component = componentInstance;
                        Transform pathParent = component.transform.parent;
                        Transform newMover = component.transform;

                        bool shouldReparent = false;

                        if (pathParent != pathComponentManager)
                        {
                            newMover.SetParent(pathComponentManager);
                            shouldReparent = true;
                        }

                        undoRedoModelStructs[index]._redoPositions[0] = newMover.localPosition;
                        undoRedoModelStructs[index]._redoRotations[0] = newMover.localRotation;

                        if (shouldReparent)
                        {
                            newMover.SetParent(pathParent);
                        }

                        index++;
                    }

                    MultiModelMoveAction moveAction =
                        new MultiModelMoveAction(undoRedoModelStructs, false);
                    
                    if (ApplicationManager.Instance.UndoActionListener != null)
                    {
                        moveAction.NetworkUndoAction(ApplicationManager.Instance.UndoActionListener);
                    }
                    
                    UndoManager.Instance.Add(moveAction);

                    yield return new WaitForEndOfFrame();

                    foreach (var alignableSurfaceStructKeyPair in _aligningObjects)
                    {
                        alignableSurfaceStructKeyPair.Value.alignableSurfaceAlignableObject.SetAlignableCollidersState(false);
                    }

                    ClearAlignment();

                    MinimapManager.Instance.UpdateMapRender();
            }

            onCompleteAction?.Invoke();
        }

        /// <summary>
        /// Clear of the current alignment
        /// </summary>
        public void ClearAlignment()
        {
            //Clear primary surface
            if (_alignmentSurface != null)
            {
                //Clear Alignment surface
                _alignmentSurface = null;

                //Set the old material
                _alignmentSurfaceStruct.alignableSurfaceMeshRenderer.material = defaultMaterial;
                _alignmentSurfaceStruct.alignableSurfaceAlignableObject.AlignmentSurfaceDeselected();

                //Resets the struct to null
                _alignmentSurfaceStruct = new AlignableSurfaceStruct();
            }

            //Clear secondary surfaces
            foreach (var alignableSurfaceKeyPair in _aligningObjects)
            {
                //Set the old material
                alignableSurfaceKeyPair.Value.alignableSurfaceMeshRenderer.material = defaultMaterial;
                alignableSurfaceKeyPair.Value.alignableSurfaceAlignableObject.AlignmentSurfaceDeselected();
            }

            //Clears the dictionary (holds the created surfaces)
            _aligningObjects.Clear();

            ShowAlignmentSurfaces();
            DisplayLockedAlignmentSurfaces(false);
        }
        
        public void BeginAlignment()
        {
            UndoManager.Instance.SetState(false);

            #if UNITY_EDITOR
            foreach (AlignableObject alignableObject in _alignableObjects)
            {
                Debug.LogError($"{alignableObject.GetComponentInParent<ComponentInstance>().name}, {alignableObject.GetComponentInParent<GroupedComponent>() != null}");
            }
            #endif
            
            //Make sure the component manager is set
            if (_compManager == null)
            {
                _compManager = BaseComponentManager.Instance;
            }
            
            //We have our list of items to align to, now we cycle through the parents and instance them into the data structure
            for (int j = 0; j < _alignableObjects.Count; j++)
            {
                //If we are dealing with a child object for alignment calculations, we ignore it
                if (objectsExcluded.Contains(_alignableObjects[j])) continue;
         
                //Retrieve the group the component belongs to
                GroupedComponent grouped = _alignableObjects[j].GetComponentInParent<GroupedComponent>();

                //If the item is part of a group...
                if (grouped)
                {
                    //Grab the data for that group
                    List<GroupedComponent> comps = GroupingManager.Instance.GetGroupedCollection(grouped.GroupedIndex);
                    //If that "group" consists of two elements or more (which by definition all groups should)
                    if (comps.Count > 1)
                    {
                        //Calculate the bounds of the group (this is used to create a large, single alignable object)
                        Bounds collectiveBounds = GroupingManager.Instance.CalculateCollectiveBounds(grouped.GroupedIndex);

                        /***
                         * We create a new parent object which will hold the created alignable object and all of the group's
                         * components. We finalize by setting parental bindings off of the object this script is running off of,
                         * which assigns a new object to this object's parent in scene space.
                         ***/
                        GameObject alignmentParentObj = new GameObject("CollectiveAlignableObject");
                        alignmentParentObj.transform.position = collectiveBounds.center;

                        //Creates the alignable object
                        GameObject alignableGO = new GameObject("AlignableGO");

                        //Parents the alignable object to the new object
                        alignableGO.transform.SetParent(alignmentParentObj.transform, false);

                        //Generates the alignment surfaces
                        alignableGO.AddComponent<AlignableObject>().GenerateAlignmentSurfaces(alignableGO, collectiveBounds);
                        
                        temporaryObjects.Add(alignmentParentObj);
                        
                        //Displays the temporary surfaces
                        alignableGO.GetComponent<AlignableObject>().ShowAlignmentSurfaces();
                        
                        //Only redefine the parent if we aren't already there
                        if (alignmentParentObj.transform.parent != BaseComponentManager.Instance.transform)
                        {
                            alignmentParentObj.transform.SetParent(BaseComponentManager.Instance.transform, true);
                        }

                        bool hasLockedItem = false;
                        
                        for (int i = 0; i < comps.Count; i++)
                        {
                            
                            //To ensure everything works correctly, we have to reassign the parent object's one of the components temporarily
                            var alignableObject = comps[i].GetComponentInChildren<AlignableObject>();
                            var compInstance = alignableObject.GetComponentInstance();

                            if (_compManager.GetLayoutData(compInstance.gameObject).Type ==
                                LayoutComponent.ComponentType.Locked)
                                hasLockedItem = true;
                            
                            objectsExcluded.Add(alignableObject);

                            previousParenting.Add(compInstance,
                                new PreviousParenting
                                { PreviousParent = compInstance.Transform.parent, PreviousScale = compInstance.transform.localScale });

                            compInstance.Transform.SetParent(alignmentParentObj.transform);
                        }

                        temporaryObjectsDict.Add(alignableGO.GetComponent<AlignableObject>(), hasLockedItem);
                    }
                }
            }

            ShowAlignmentSurfaces();
        }

        public void EndAlignment()
        {
            HideAlignmentSurfaces();

            foreach (var keyPair in previousParenting)
            {
                keyPair.Key.transform.SetParent(keyPair.Value.PreviousParent);
                keyPair.Key.transform.localScale = keyPair.Value.PreviousScale;
            }
            
            previousParenting.Clear();

            objectsExcluded.Clear();

            foreach (var tempObj in temporaryObjects)
            {
                Destroy(tempObj);
            }
            
            temporaryObjects.Clear();

            temporaryObjectsDict.Clear(); 
            
            _exclusiveAlignmentToggle.isOn = false;

            UndoManager.Instance.SetState(true);
        }

        #endregion
    }
}
