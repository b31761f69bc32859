/*
 * Creates, pages and removes the labels shown in a guide: node labels for one tree level of a
 * model, selection labels for correct and incorrect picks, and one label per shape. Each kind is
 * held in its own list or dictionary. Labels keep these collections in step by calling
 * AddToActiveLabels, RemoveFromActiveLabels and LabelDestroyed from BaseLabel. Node labels are
 * shown one page at a time, MaximumLabels per page, and NextPage and PreviousPage wrap CurrentPage
 * around. Awake publishes Instance, and Start builds the world-space container and subscribes to
 * shape grab changes, which OnDestroy undoes.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using XR.CADLoad;
using System.Collections.ObjectModel;
using System.Linq;
using Tallafen.Guides.AutoPlayback;
using Tallafen.Guides.UI;
using System;

namespace Tallafen.Guides.Labels
{
    public class LabelManager : MonoBehaviour
    {
        [SerializeField] private GameObject _nodeLabelPrefab;
        [SerializeField] private GameObject _selectionLabelPrefab;
        [SerializeField] private GameObject _screenSpaceSelectionLabelPrefab;
        [SerializeField] private GameObject _shapeLabelPrefab;

        [SerializeField] private Transform _screenSpaceLabelContainer;

        public static LabelManager Instance { get; private set; }

        /// <summary>
        /// Seconds before every listed incorrect-selection label is destroyed.
        /// </summary>
        private const float INCORRECT_SELECTION_TIMER = 2;

        private GuidesManager _guidesManager;

        private Transform _labelContainer;

        /// <summary>
        /// Every node label of the current level, in generation order; page ranges index into it.
        /// </summary>
        private List<BaseLabel> _modelLabels = new List<BaseLabel>();
        /// <summary>
        /// Labels shown now. Only Standard labels enter this list, through
        /// BaseLabel.SetLabelActiveState.
        /// </summary>
        private List<BaseLabel> _activeModelLabels = new List<BaseLabel>();
        private List<BaseLabel> _correctSelectionLabels = new List<BaseLabel>();
        private List<BaseLabel> _incorrectSelectionLabels = new List<BaseLabel>();
        /// <summary>
        /// Keyed by shape so that grab events and removal find a shape's label directly.
        /// </summary>
        private Dictionary<GuideShape, ShapeLabel> _shapeLabels = new Dictionary<GuideShape, ShapeLabel>();

        public bool ModelLabelsShowing
        {
            get { return _activeModelLabels.Count > 0; }
        }
        /// <summary>
        /// Labels per page; this changes only through SetMaximumLabels.
        /// </summary>
        public int MaximumLabels { get; private set; }
        public int CurrentLevel { get; private set; }
        public int CurrentPage { get; private set; }
        public int MaxPages { get; private set; }
        /// <summary>
        /// Wraps the live list, so it reflects later additions and removals.
        /// </summary>
        public ReadOnlyCollection<BaseLabel> LabelsThisLevel
        {
            get { return new ReadOnlyCollection<BaseLabel>(_modelLabels); }
        }

        //Sets all currently generated labels to the active state given.
        public void SetLabelsActiveState(bool active)
        {
            if (active)
            {
                // Iterates a copy because deactivating a label removes it from _activeModelLabels.
                foreach (var label in _activeModelLabels.ToList())
                    label.SetLabelActiveState(false);

                // Example: with 12 labels, 5 per page and page 2, start is 10 and end is 15,
                // clamped to 12, so labels 10 and 11 show.
                var startIndex = CurrentPage * MaximumLabels;
                var endIndex = startIndex + MaximumLabels;
                endIndex = endIndex > LabelsThisLevel.Count ? LabelsThisLevel.Count : endIndex;

                for (int i = startIndex; i < endIndex; i++)
                    _modelLabels[i].SetLabelActiveState(true);
            }
            else
            {
                foreach (var label in _activeModelLabels.ToList())
                    label.SetLabelActiveState(false);

                // Hiding also rewinds paging, so the next show starts at the first page.
                CurrentPage = 0;
            }
        }

        public void GoToFirstPage()
        {
            // Only resets the counter; the labels shown change on the next
            // SetLabelsActiveState(true).
            CurrentPage = 0;
        }

        public void NextPage()
        {
            // Wraps past the end: with 3 pages, page 2 goes to 0.
            CurrentPage = CurrentPage + 1 <= MaxPages - 1 ? CurrentPage + 1 : 0;

            SetLabelsActiveState(true);
        }

        public void PreviousPage()
        {
            // Wraps before the start: from page 0 with 3 pages it goes to 2, and with 0 pages it
            // stays at 0.
            CurrentPage = CurrentPage - 1 >= 0 ? CurrentPage - 1 : Math.Max(MaxPages - 1, 0);

            SetLabelsActiveState(true);
        }

        public void ExpandLabels()
        {
            // The average position of the shown labels is passed to each label as the point to
            // move away from. The foreach casts assume that every active label is a NodeLabel.
            Vector3 averagePosition = new Vector3();
            foreach (NodeLabel label in _activeModelLabels)
            {
                averagePosition += label.transform.position;
            }
            averagePosition /= _activeModelLabels.Count;

            foreach (NodeLabel label in _activeModelLabels)
            {
                label.IncreaseDistance(averagePosition);
            }
        }

        //Remove all current model component labels.
        public void DestroyLabels()
        {
            // Iterates a copy because each DestroyLabel calls LabelDestroyed, which removes the
            // label from _modelLabels.
            foreach (NodeLabel label in _modelLabels.ToList())
            {
                label.DestroyLabel();
            }

            CurrentLevel = 0;
            // CurrentPage is left at 1 here; GenerateLabelsForGuidesObject sets it to 0 after
            // rebuilding.
            CurrentPage = 1;
            MaxPages = 1;
            LabelsPanel.Instance.RefreshUI();
        }

        public void LabelDestroyed(BaseLabel label)
        {
            // Called back from BaseLabel.DestroyLabel. Type picks the collection to clean, and the
            // Shape branch relies on the label being a ShapeLabel.
            switch (label.Type)
            {
                case BaseLabel.LabelType.Standard:
                    if (_modelLabels.Contains(label))
                        _modelLabels.Remove(label);
                    if (_activeModelLabels.Contains(label))
                        _activeModelLabels.Remove(label);
                    break;
                case BaseLabel.LabelType.Shape:
                    ShapeLabel shapeLabel = (ShapeLabel)label;
                    if (_shapeLabels.ContainsKey(shapeLabel.PairedShape))
                        _shapeLabels.Remove(shapeLabel.PairedShape);
                    break;
                case BaseLabel.LabelType.CorrectSelection:
                    if (_correctSelectionLabels.Contains(label)) _correctSelectionLabels.Remove(label);
                    break;
                case BaseLabel.LabelType.IncorrectSelection:
                    if (_incorrectSelectionLabels.Contains(label)) _incorrectSelectionLabels.Remove(label);
                    break;
            }
        }

        public void SetMaximumLabels(int numberOfLabels)
        {
            // MaxPages is recomputed only in GenerateLabelsForGuidesObject.
            MaximumLabels = numberOfLabels;
            GuidesSettings.Instance.UpdateMaximumLabels(numberOfLabels);
            LabelsPanel.Instance.RefreshUI();
        }

        //Adds a label to the active list
        public void AddToActiveLabels(BaseLabel label)
        {
            // The guard keeps each label in the list once, since activation can repeat.
            if (!_activeModelLabels.Contains(label))
                _activeModelLabels.Add(label);
        }

        //Adds a label to the shape labels list.
        //Currently uses a dictionary with the key as the GuideShape to allow for faster data look up if required.
        public void AddShapeLabel(GuideShape shape)
        {
            //Generate label and give it its shape, save it to a list.
            ShapeLabel shapeLabel = Instantiate(_shapeLabelPrefab, _labelContainer).GetComponent<ShapeLabel>();
            // The label is initialised with its shape before it is stored and shown.
            shapeLabel.Initialise(shape);

            //If the shape already has one, remove it and replace with the new version - shouldn't happen but had to consider it.
            if (_shapeLabels.ContainsKey(shape))
                _shapeLabels.Remove(shape);

            _shapeLabels.Add(shape, shapeLabel);

            shapeLabel.SetLabelActiveState(true);
        }

        //Destroys the shape label containing the passed shape and removes it from the list.
        public void DestroyShapeLabel(GuideShape shape)
        {
            ShapeLabel shapeLabel;
            //Try to find the shapeLabel to destroy.
            if (_shapeLabels.TryGetValue(shape, out shapeLabel))
            {
                // DestroyLabel already drops the key through LabelDestroyed, so the Remove below
                // finds nothing.
                shapeLabel.DestroyLabel();

                _shapeLabels.Remove(shape);
            }
        }

        public void RemoveFromActiveLabels(BaseLabel label)
        {
            if (_activeModelLabels.Contains(label))
                _activeModelLabels.Remove(label);
        }

        public void GenerateLabelsForGuidesObject(GuidesObject model, int level)
        {
            //Remove any existing labels
            DestroyLabels();

            CurrentLevel = level;

            // Collects the nodes of the requested tree level; only these get labels.
            List<MeshNodeViewModel> meshesThisLevel = new List<MeshNodeViewModel>();

            foreach (var mesh in model.Nodes)
            {
                if (mesh.TreeLevel == level)
                    meshesThisLevel.Add(mesh);
            }

            // Float division lets a partial page count: 12 nodes at 5 per page give ceil(2.4) = 3
            // pages.
            MaxPages = (int)Math.Ceiling((float)meshesThisLevel.Count / MaximumLabels);

            for (int i = 0; i < meshesThisLevel.Count; i++)
            {
                MeshNodeViewModel mesh = meshesThisLevel[i];
                NodeLabel nodeLabel = Instantiate(_nodeLabelPrefab, _labelContainer).GetComponent<NodeLabel>();
                nodeLabel.Initialise(mesh);
                // Each label is created hidden and outside the active list; SetLabelsActiveState
                // then shows only the first page.
                nodeLabel.SetLabelActiveState(false);
                _modelLabels.Add(nodeLabel);
            }

            CurrentPage = 0;
            SetLabelsActiveState(true);
        }

        public BaseLabel GenerateLabelOnSelection(bool correctSelection, MeshNodeViewModel node, string overwriteName = "")
        {
            BaseLabel label = null;

            // Auto playback uses screen-space labels under the serialized container; otherwise
            // labels go to the world-space container built in Start.
            if (AutoPlaybackManager.Instance.IsAutoPlaybackMode)
            {
                ScreenSpaceSelectionLabel selectionLabel = Instantiate(_screenSpaceSelectionLabelPrefab, _screenSpaceLabelContainer).GetComponent<ScreenSpaceSelectionLabel>();
                selectionLabel.Initialise(node, correctSelection, StepTracker.Instance.CurrentStep, overwriteName);
                label = selectionLabel;
                if (correctSelection)
                {
                    _correctSelectionLabels.Add(label);
                }
                else
                {
                    _incorrectSelectionLabels.Add(label);
                    // Each incorrect label starts its own timer, and any timer that fires destroys
                    // all incorrect labels listed at that moment. Labels made at 0 s and 1.5 s are
                    // both removed at 2 s.
                    StartCoroutine(IncorrectLabelsSelectionTimer());
                }


                label.SetLabelActiveState(true);

            }
            else
            {
                SelectionLabel selectionLabel = Instantiate(_selectionLabelPrefab, _labelContainer).GetComponent<SelectionLabel>();
                selectionLabel.Initialise(node, correctSelection, StepTracker.Instance.CurrentStep, overwriteName);
                label = selectionLabel;

                if (correctSelection)
                {
                    _correctSelectionLabels.Add(label);
                }
                else
                {
                    _incorrectSelectionLabels.Add(label);
                    StartCoroutine(IncorrectLabelsSelectionTimer());
                }


                label.SetLabelActiveState(true);
            }

            // Refreshes the step panel's required-actions text after either kind of label is
            // added.
            GuidesUI.StepPanel.WriteActionsRequiredPanel();

            return label;
        }

        //Check if the mesh received already has a label
        public bool LabelAlreadyGenerated(MeshNodeViewModel mesh)
        {
                // Only correct-selection labels are checked. The cast follows the current playback
                // mode, so the list is expected to hold labels of that mode's type.
                foreach (BaseLabel label in _correctSelectionLabels)
                {
                if (!AutoPlaybackManager.Instance.IsAutoPlaybackMode)
                {
                    if (((SelectionLabel)label).ParentMeshNode == mesh)
                    {
                        return true;
                    }
                }
                else
                {
                    if (((ScreenSpaceSelectionLabel)label).ParentMeshNode == mesh)
                    {
                        return true;
                    }
                }

                }
                return false;
        }

        //For updating the position of a shape label, if it is being grabbed.
        private void ShapeGrabStateChanged(bool isGrabbed, GuideShape shape)
        {
            // Ignores null shapes and shapes without labels, and passes the grab state on to the
            // shape's label.
            if (shape != null && _shapeLabels.ContainsKey(shape))
            {
                _shapeLabels[shape].SetMaintainPositionForShapeLabel(isGrabbed);
            }
        }

        private IEnumerator IncorrectLabelsSelectionTimer()
        {
            yield return new WaitForSeconds(INCORRECT_SELECTION_TIMER);

            // Iterates a copy because each DestroyLabel removes the label from this list; the
            // Clear that follows empties whatever remains.
            foreach (BaseLabel incorrectLabel in _incorrectSelectionLabels.ToList())
            {
                incorrectLabel.DestroyLabel();
            }

            _incorrectSelectionLabels.Clear();
        }

        #region - Unity Methods -
        private void Awake()
        {
            // Set in Awake so that labels starting later can find it; a second instance replaces
            // the first.
            Instance = this;
        }
        private void Start()
        {
            _guidesManager = GuidesManager.Instance;
            GameObject labelContainer = new GameObject("LabelContainer");
            _labelContainer = labelContainer.transform;
            _labelContainer.SetParent(this.transform);
            // The position is set after parenting, so the container sits at the world origin
            // whatever the parent's transform.
            _labelContainer.position = Vector3.zero;

            CurrentPage = 0;
            MaxPages = 1;
            CurrentLevel = 0;

            GuidesGrabBehaviour.Instance.OnShapeGrabStateChanged += ShapeGrabStateChanged;
        }

        private void OnDestroy()
        {
            GuidesGrabBehaviour.Instance.OnShapeGrabStateChanged -= ShapeGrabStateChanged;
            // The container is destroyed with the manager, taking the world-space labels parented
            // under it.
            Destroy(_labelContainer.gameObject);
        }
        #endregion
    }
}
