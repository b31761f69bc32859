/*
 * Shows a user avatar and a line from the user's recorded position to the model position stored in
 * a SessionComment, placed in the space of the loaded assembly. Show aligns the object to the
 * assembly, under its root in production layout mode or under modelRoot with the root's local
 * transform copied, then scales the comment coordinates into scene units and activates it. Hide
 * returns the object to the comments parent and clears the cached id, so the next Show realigns
 * it. Update hides the avatar model and line while the camera is within offset of centrePoint.
 */
using UnityEngine;
using Tallafen.ProductionLayout;
using TMPro;
using Guid = System.Guid;
using XR.Utility;
using XR.External;
using XR.CADLoad;

[RequireComponent(typeof(LineRenderer))]
public class AvatarViewModel : MonoBehaviour
{
    #region Serialized
    [SerializeField]
    private float offset = 0.4f;
    [SerializeField]
    private Transform _commentsParent;
    [SerializeField]
    private Transform modelRoot;
    [SerializeField]
    private Transform avatarModel;
    [SerializeField]
    private TextMeshProUGUI userName;
    [SerializeField]
    private Transform centrePoint;
    #endregion

    #region Private Members
    private Transform _camera;
    private LineRenderer _lineRenderer;
    /// <summary>
    /// Top node id the avatar was last aligned to; Guid.Empty makes the next Show realign.
    /// </summary>
    private Guid _id = Guid.Empty;
    private bool _isHidden;
    /// <summary>
    /// While false, SetVisualsEnabledState cannot reactivate the object.
    /// </summary>
    private bool _displayingForComment;
    #endregion

    #region Public Properties
    public string UserName { get { return userName.text; } }
    public Transform AvatarTransform { get { return avatarModel; } }
    #endregion

    #region Public Methods
    /// <summary>
    /// Shows an avatar given a SessionComment.
    /// </summary>
    /// <param name="comment"></param>
    public void Show(SessionComment comment)
    {
        _displayingForComment = true;

        float scaleFactor;
        Vector3 userPosition;
        Vector3 modelPosition;

        if (ProductionLayoutManager.Instance != null)
        {
            // Reparenting happens only if the comment's component instance resolves to an external
            // component.
            var components = ApplicationManager.Instance.GetExternalComponent(comment.ComponentInstanceId);
            if (components != null)
            {

                Transform avatarMovementParent = null;

                if (AssemblyManager.Instance.Root != null)
                    avatarMovementParent = AssemblyManager.Instance.Root.transform;

                // Request a reparent because we are in a different "workspace" than was last used or reset
                if(avatarMovementParent != transform.parent)
                {
                    transform.SetParent(avatarMovementParent, false);
                    transform.localPosition = Vector3.zero;
                    transform.localRotation = Quaternion.identity;
                    transform.localScale = Vector3.one;
                    // Cancels the parent's scale so the avatar keeps its world size; a lossy scale
                    // of 0.001 gives a local scale of 1000. Only the x component is read.
                    avatarModel.localScale = Vector3.one / transform.lossyScale.x;
                }
            }
        }
        else
        {
            Guid topNodeInstanceID = AssemblyManager.Instance.Id;
            Transform parentAssemblyTransform = null;
            // The root is read only when an assembly id is set.
            if (topNodeInstanceID != Guid.Empty)
                parentAssemblyTransform = AssemblyManager.Instance.Root.transform;
            
            // Realigns only when the assembly differs from the one used at the last Show.
            if (_id != topNodeInstanceID)
            {
                _id = topNodeInstanceID;
                transform.SetParent(modelRoot, false);
                // Copying the root's local transform under modelRoot makes the avatar's local
                // space match the assembly's.
                transform.localPosition = parentAssemblyTransform.localPosition;
                transform.localRotation = parentAssemblyTransform.localRotation;
                transform.localScale = parentAssemblyTransform.localScale;
                avatarModel.localScale = Vector3.one / transform.lossyScale.x;
            }
        }

        userName.text = comment.Author;

        // Production layout uses the base CAD file's unit scale; otherwise coordinates are
        // multiplied by 0.001, so 1500 becomes 1.5.
        scaleFactor = ProductionLayoutManager.Instance != null ? ApplicationManager.Instance.CurrentBaseCADFile.UnitScale : 0.001f;
        userPosition = comment.UserPosition.ToVector3() * scaleFactor;
        modelPosition = comment.ModelPosition.ToVector3() * scaleFactor;

        if (_lineRenderer == null)
        {
            _lineRenderer = GetComponent<LineRenderer>();
        }

        _lineRenderer.SetPosition(0, userPosition);
        _lineRenderer.SetPosition(1, modelPosition);

        avatarModel.localPosition = userPosition;
        // The stored rotation is applied as Euler angles.
        avatarModel.localRotation = Quaternion.Euler(comment.UserRotation.ToVector3());
        
        gameObject.SetActive(true);
    }

    /// <summary>
    /// Hides an avatar model while preserving its transform for use in the next SessionComment
    /// This is meant to be called before a Show(SessionComment comment) call but model switching cases
    /// should still be handled
    /// </summary>
    public void Hide()
    {
        _displayingForComment = false;
        // Moved back to the comments parent; clearing the id forces the next Show to realign.
        this.transform.parent = _commentsParent;
        _id = Guid.Empty;

        if(this.gameObject != null)
            this.gameObject.SetActive(false);
    }

    /// <summary>
    /// Allows other methods to hide the avatar if the toggle avatars
    /// button is pressed.
    /// </summary>
    /// <param name="enabled"></param>
    public void SetVisualsEnabledState(bool enabled)
    {
        // if the comment is not being displayed, do not 
        // show it even if asked
        if (!_displayingForComment)
            return;

        this.gameObject.SetActive(enabled);
    }
    #endregion

    #region Lifecycle Methods

    private void Start()
    {
        // The main camera is cached once here and used for every distance check.
        _camera = Camera.main.transform;

        // Link up the line renderer
        if (_lineRenderer == null)
        {
            _lineRenderer = GetComponent<LineRenderer>();
        }
    }

    private void Update()
    {
        // _isHidden means the line and model are toggled only when the distance crosses offset; at
        // exactly offset they are hidden.
        float checkdist = Vector3.Distance(centrePoint.position, _camera.position);
        if (_isHidden)
        {
            if (checkdist > offset)
            {
                _lineRenderer.enabled = true;
                avatarModel.gameObject.SetActive(true);
                _isHidden = false;
            }
        }
        else if (checkdist <= offset)
        {
            _lineRenderer.enabled = false;
            avatarModel.gameObject.SetActive(false);
            _isHidden = true;
        }
    }
    #endregion
}
