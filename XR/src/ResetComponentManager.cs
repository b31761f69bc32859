/*
 * Resets the focused component's rotation, position or both when the pointer trigger is pressed,
 * and records each reset as an undoable move. Initialise must run first: it caches the component
 * and gesture managers and publishes the singleton, and each call sets the mode back to
 * orientation. SetToListenForGesture and NoLongerListenForGesture attach or detach the trigger
 * handler at most once. SetMode, which the options panel calls, chooses what a press resets.
 */
using Tallafen.ProductionLayout;
using Solrelia.Minimap;
using UnityEngine;
using XR.External;
using XR.General;

public class ResetComponentManager : MonoBehaviour
{
    public static ResetComponentManager Instance { get; private set; }

    private ResetComponentMode _mode = ResetComponentMode.ResetOrientation;
    private ComponentManager _compManager = null;
    private GestureManagerDesktop _gestureManager = null;

    /// <summary>
    /// Threshold for the |dot| of two unit quaternions: at or above it, the two rotations count as
    /// the same.
    /// </summary>
    private const float APPROX_ONE = 0.9999999f;
    private bool _initialised = false;
    /// <summary>
    /// Keeps the trigger handler from being subscribed twice, which would run each reset twice per
    /// press.
    /// </summary>
    private bool _actionsSubscribed = false;

    public ResetComponentMode Mode { get { return _mode; } }

    public void Initialise()
    {
        if(_initialised == false)
        {
            _compManager = BaseComponentManager.Instance;
            _gestureManager = BaseGestureManager.Instance;
            Instance = this;
            _initialised = true;
        }

        _mode = ResetComponentMode.ResetOrientation;
    }

    public void SetToListenForGesture()
    {
        if (_actionsSubscribed == false)
        {
            _gestureManager.PointerTriggerPressed += ReorientComponent;
            _actionsSubscribed = true;
        }
    }

    public void NoLongerListenForGesture()
    {
        if (_actionsSubscribed == true)
        {
            _gestureManager.PointerTriggerPressed -= ReorientComponent;
            _actionsSubscribed = false;
        }
    }

    public void SetMode(ResetComponentMode mode)
    {
        _mode = mode;
    }

    private async void ReorientComponent()
    {
        if (BaseGazeManager.Instance.IsOnUI)
        {
            return;
        }

        GameObject focusedObject = BaseGazeManager.Instance.FocusedObject;
        // The component is found from the focused object upward through its parents, so pressing
        // on any child object resets the whole component.
        if (focusedObject != null && focusedObject.GetComponentInParent<ComponentInstance>() is ComponentInstance instance)
        {
            // Changes are measured against the instance's stored original transform, using Unity's
            // approximate == on Vector3 and Quaternion.
            bool rotationChanged = instance.transform.localRotation != instance.OriginalRotation;
            bool positionChanged = instance.transform.localPosition != instance.OriginalPosition;

            // validReset is the mode's test for whether anything will change. A press that changes
            // nothing returns without adding an undo entry.
            bool validReset = false;
            switch (_mode)
            {
                case ResetComponentMode.ResetOrientation:
                    validReset = rotationChanged;
                    break;

                case ResetComponentMode.ResetPosition:
                    validReset = positionChanged;
                    break;
                    
                case ResetComponentMode.ResetOrientationAndPosition:
                    validReset = rotationChanged || positionChanged;
                    break;
            }

            BaseMoveAction action;
            // Scenery assemblies use their own reset methods and need a detected change before
            // anything is reset.
            if (focusedObject.GetComponentInParent<SceneryAssembly>())
            {
                if (!validReset)
                {
                    return;
                }
                
                // The undo data is a batch of one. The transform is captured here before the reset
                // and again below after it, so undo and redo restore exact local values.
                UndoRedoModelStruct data =  new UndoRedoModelStruct(){
                    _instanceID = instance.InstanceId,
                    _undoPositions = new Vector3[1],
                    _undoRotations = new Quaternion[1],
                    _redoPositions = new Vector3[1],
                    _redoRotations = new Quaternion[1]
                };

                data._undoPositions[0] = instance.transform.localPosition;
                data._undoRotations[0] = instance.transform.localRotation;
                switch (_mode)
                {
                    case ResetComponentMode.ResetOrientation:
                        instance.ResetSceneryRotation();
                        break;

                    case ResetComponentMode.ResetPosition:                        
                        instance.ResetSceneryPosition();
                        break;
                        
                    case ResetComponentMode.ResetOrientationAndPosition:
                        instance.ResetSceneryPositionAndRotation();
                        break;
                }

                data._redoPositions[0] = instance.transform.localPosition;
                data._redoRotations[0] = instance.transform.localRotation;

                action = new MultiModelMoveAction(new [] { data });
                // The action goes to the network only when an undo listener is set. It is always
                // added locally, and the minimap is redrawn.
                if (ApplicationManager.Instance.UndoActionListener != null)
                {                                        
                    action.NetworkUndoAction(ApplicationManager.Instance.UndoActionListener);
                }
                UndoManager.Instance.Add(action);
                MinimapManager.Instance.UpdateMapRender();
                
            }
            else
            {
                var component = _compManager.GetLayoutData(instance.gameObject);
                // Only components with no layout data, or of Movable type, can be reset. Other
                // layout types fall through with no effect.
                if (component == null || component.Type == LayoutComponent.ComponentType.Movable)
                {
                    // This is awaited before the undo snapshot, so the snapshot reads the
                    // transform as it is once the CAD lookup returns.
                    var cadFile = await LibraryManager.Instance.GetCADFileFromGUIDAsync(instance.ModelId);

                    // Orientation also counts as changed when the current rotation differs from
                    // the CAD file's axis rotation. Abs is taken because q and -q are the same
                    // rotation. Example: identity against a 90° turn gives |dot| ≈ 0.707, which is
                    // below the threshold, so the reset goes ahead; identical rotations give 1.
                    validReset = validReset || ((_mode == ResetComponentMode.ResetOrientation || _mode == ResetComponentMode.ResetOrientationAndPosition)
                        && cadFile != null && Mathf.Abs(Quaternion.Dot(instance.transform.localRotation, cadFile.AxisRotation)) < APPROX_ONE);

                    if (!validReset)
                    {
                        return;
                    }
                   
                    UndoRedoModelStruct data =  new UndoRedoModelStruct(){
                        _instanceID = instance.InstanceId,
                        _undoPositions = new Vector3[1],
                        _undoRotations = new Quaternion[1],
                        _redoPositions = new Vector3[1],
                        _redoRotations = new Quaternion[1]
                    };

                    data._undoPositions[0] = instance.transform.localPosition;
                    data._undoRotations[0] = instance.transform.localRotation;

                    // With a CAD file, an orientation-only reset uses the file's axis rotation,
                    // the layout entry is marked Moved, and UpdateTransform pushes the result.
                    // Without a CAD file, only the instance's own reset methods run.
                    if (cadFile != null)
                    {
                        switch (_mode)
                        {
                            case ResetComponentMode.ResetOrientation:
                                instance.transform.localRotation = cadFile.AxisRotation;
                                break;

                            case ResetComponentMode.ResetPosition:
                                instance.ResetPosition();
                                break;

                            case ResetComponentMode.ResetOrientationAndPosition:
                                instance.ResetOriginalPositionRotation();
                                break;
                        }

                        // Mark component as having been moved now we have reset position/rotation
                        if (component != null)
                        {
                            component.Status = LayoutComponent.ComponentStatus.Moved;
                        }

                        // Force update transform 
                        instance.UpdateTransform();
                    }
                    else
                    {
                        switch (_mode)
                        {
                            case ResetComponentMode.ResetOrientation:
                                instance.ResetRotation();
                                break;

                            case ResetComponentMode.ResetPosition:
                                instance.ResetPosition();
                                break;

                            case ResetComponentMode.ResetOrientationAndPosition:
                                instance.ResetOriginalPositionRotation(); 
                                break;
                        }
                    }

                    data._redoPositions[0] = instance.transform.localPosition;
                    data._redoRotations[0] = instance.transform.localRotation;

                    action = new MultiModelMoveAction(new [] { data });
                        
                    if (ApplicationManager.Instance.UndoActionListener != null)
                    {                                        
                        action.NetworkUndoAction(ApplicationManager.Instance.UndoActionListener);
                    }
                    UndoManager.Instance.Add(action);
                    MinimapManager.Instance.UpdateMapRender();
                }
            }
            
        }

    }

}
