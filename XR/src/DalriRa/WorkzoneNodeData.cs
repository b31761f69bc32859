/*
 * Models one workzone as a tree node holding child workzones, plain child nodes, scan indicators
 * and updatable handlers, and most queries recurse down through the child workzones. The stored
 * scan and model counts are filled in only by the Calculate methods. The scan-node queries skip
 * any child whose stored scan count is zero, so the counts must be computed after the tree is
 * built. Visibility is a three-state value: a user toggle pushes On or Off down to every
 * descendant, then each ancestor recomputes On, Off or Mixed from its children. Each resulting
 * state is applied to the child nodes, the content view row and the tree view row.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace DalriRa
{
    /// <summary>
    /// Holds the data of a workzone node, its child workzones and its child nodes.
    /// </summary>
    public class WorkzoneNodeData : CaldedorNodeData
    {        
        //Workzone data
        private WorkzoneTreeViewRow                 _workzoneTreeViewRow        = null;
        /// <summary>
        /// This row supplies the collapsed state that child workzones read to decide whether their
        /// own content row may be shown.
        /// </summary>
        private WorkzoneContentViewRow              _contentViewRow             = null;
        /// <summary>
        /// This is null for a root workzone; ContentRowVisibility and the upward visibility
        /// recomputation both stop there.
        /// </summary>
        private WorkzoneNodeData                    _parentWorkzoneNode         = null;
        private List<WorkzoneNodeData>              _childWorkzoneNodes         = null;
        private List<CaldedorNodeData>                _childCaldedorNodes           = null;
        /// <summary>
        /// This stays 0 until CalculateChildScanNodesCount runs, and the scan-node queries use it
        /// to decide whether to descend into a child workzone.
        /// </summary>
        private int                                 _childScanNodesCount        = 0;
        private int                                 _childModelNodesCount       = 0;
        private List<ICaldedorUpdatable>              _caldedorUpdatableHandlers    = null;
        private List<ScanVisitorIndicator>          _scanVisitorIndicators      = null;
        /// <summary>
        /// This is taken from the constructor as given; nothing in this class derives it from the
        /// parent.
        /// </summary>
        private int                                 _workzoneDepth              = 0;
        private bool                                _workzoneGenerated          = false;
        /// <summary>
        /// HideWorkzoneInScene sets this to true on this workzone and on every descendant it
        /// visits.
        /// </summary>
        private bool                                _workzoneOpened             = false;
        private bool                                _workzoneVisibility         = false;

        public Action<MixedToggleStateEnum> OnWorkzoneVisibilityStateChanged = null;

        public WorkzoneNodeData ParentWorkzone
        {
            get { return _parentWorkzoneNode; }
        }

        public List<WorkzoneNodeData> ChildWorkzones
        {
            get { return _childWorkzoneNodes; }
        }

        public List<CaldedorNodeData> ChildCaldedorNodes
        {
            get { return _childCaldedorNodes; }
        }

        public List<ScanVisitorIndicator> ScanVisitorIndicators
        {
            get { return _scanVisitorIndicators; }
        }

        public int ChildScanNodesCount
        {
            get { return _childScanNodesCount; }
        }

        public int ChildModelNodesCount
        {
            get { return _childModelNodesCount; }
        }

        public int WorkzoneDepth
        {
            get { return _workzoneDepth; }
        }

        public bool WorkzoneGenerated
        {
            get { return _workzoneGenerated; }
        }

        public bool WorkzoneOpened
        {
            get { return _workzoneOpened; }
        }

        public bool WorkzoneVisibility
        {
            get { return _visibilityState == MixedToggleStateEnum.On; }
        }

        public MixedToggleStateEnum WorkzoneVisibilityState
        {
            get { return _visibilityState; }
        }

        public bool ContentViewCollapsedState
        {
            get { return _contentViewRow.CollapsedState; }
        }

        /// <summary>
        /// All four lists are created here, so a constructed instance can iterate them without null
        /// checks.
        /// </summary>
        public WorkzoneNodeData(CaldedorNodeType nodeType, string id, string name, int workzoneDepth) : base (nodeType, id, name)
        {
            _childWorkzoneNodes         = new List<WorkzoneNodeData>();
            _childCaldedorNodes           = new List<CaldedorNodeData>();
            _caldedorUpdatableHandlers    = new List<ICaldedorUpdatable>();
            _scanVisitorIndicators      = new List<ScanVisitorIndicator>();
            _workzoneDepth              = workzoneDepth;
        }

        public void SetWorkzoneTreeViewRow(WorkzoneTreeViewRow workzoneTreeViewRow)
        {
            _workzoneTreeViewRow = workzoneTreeViewRow;
        }

        public void SetWorkzoneContentViewRow(WorkzoneContentViewRow workzoneContentViewRow)
        {
            _contentViewRow = workzoneContentViewRow;
        }

        public void WorkzoneGenerationComplete()
        {
            _workzoneGenerated = true;
        }

        public void SetParentWorkzoneNode(WorkzoneNodeData parentWorkzoneNode)
        {
            _parentWorkzoneNode = parentWorkzoneNode;
        }

        public void AddChildWorkzoneNode(WorkzoneNodeData childWorkzoneNode)
        {
            _childWorkzoneNodes.Add(childWorkzoneNode);
        }

        public void AddChildNode(CaldedorNodeData childNode)
        {
            _childCaldedorNodes.Add(childNode);
        }

        public int CalculateChildScanNodesCount()
        {
            int scanNodesCount = 0;
            if (_childWorkzoneNodes.Count > 0)
            {
                for (int childWorkzoneNodeIndex = 0; childWorkzoneNodeIndex < _childWorkzoneNodes.Count; childWorkzoneNodeIndex++)
                {
                    // The recursion also refreshes each child's stored count, so one call on the
                    // root updates the whole subtree. Example: two direct Scan nodes plus a child
                    // workzone holding one Scan and three Model nodes return 3 here and store 1 on
                    // the child.
                    scanNodesCount += _childWorkzoneNodes[childWorkzoneNodeIndex].CalculateChildScanNodesCount();
                }
            }

            for (int childCaldedorNodeIndex = 0; childCaldedorNodeIndex < _childCaldedorNodes.Count; childCaldedorNodeIndex++)
            {
                // Only entries in the child node list are counted, by their type; indicators added
                // through AddScanVisitorIndicator are not part of this count.
                if (_childCaldedorNodes[childCaldedorNodeIndex].NodeType == CaldedorNodeType.Scan)
                {
                    scanNodesCount++;
                }
            }

            _childScanNodesCount = scanNodesCount;
            return _childScanNodesCount;
        }

        /// <summary>
        /// The results of child workzones are summed with the model nodes directly under this
        /// workzone. The result is stored, so ChildModelNodesCount holds the latest count.
        /// </summary>
        public int CalculateChildModelNodesCount()
        {
            int modelNodesCount = 0;
            if (_childWorkzoneNodes.Count > 0)
            {
                for (int childWorkzoneNodeIndex = 0; childWorkzoneNodeIndex < _childWorkzoneNodes.Count; childWorkzoneNodeIndex++)
                {
                    // For the tree in the scan-count example, the child stores 3 and this workzone
                    // returns 3 plus any Model nodes of its own.
                    modelNodesCount += _childWorkzoneNodes[childWorkzoneNodeIndex].CalculateChildModelNodesCount();
                }
            }

            for (int childCaldedorNodeIndex = 0; childCaldedorNodeIndex < _childCaldedorNodes.Count; childCaldedorNodeIndex++)
            {
                if (_childCaldedorNodes[childCaldedorNodeIndex].NodeType == CaldedorNodeType.Model)
                {
                    modelNodesCount++;
                }
            }

            _childModelNodesCount = modelNodesCount;
            return _childModelNodesCount;
        }

        public void AddCaldedorUpdatable(ICaldedorUpdatable caldedorUpdatable)
        {
            _caldedorUpdatableHandlers.Add(caldedorUpdatable);
        }

        public List<ICaldedorUpdatable> GetCaldedorUpdatables()
        {
            // This returns the stored list itself, so adding to the result changes this workzone's
            // own handlers.
            return _caldedorUpdatableHandlers;
        }

        public List<ICaldedorUpdatable> GetAllCaldedorUpdatables()
        {
            // A new list is built on each call: descendant handlers come first, in child order,
            // followed by this workzone's own handlers.
            List<ICaldedorUpdatable> caldedorUpdatables = new List<ICaldedorUpdatable>();

            for (int childWorkzoneNodeIndex = 0; childWorkzoneNodeIndex < _childWorkzoneNodes.Count; childWorkzoneNodeIndex++)
            {
                caldedorUpdatables.AddRange(_childWorkzoneNodes[childWorkzoneNodeIndex].GetAllCaldedorUpdatables());
            }

            caldedorUpdatables.AddRange(_caldedorUpdatableHandlers);            
            return caldedorUpdatables;
        }

        public void AddScanVisitorIndicator(ScanVisitorIndicator scanVisitorIndicator)
        {
            _scanVisitorIndicators.Add(scanVisitorIndicator);
        }

        public List<ScanVisitorIndicator> GetAllScanNodes()
        {
            List<ScanVisitorIndicator> scanVisitorIndicators = new List<ScanVisitorIndicator>();            

            // This workzone's indicators come first, then each qualifying child's result, giving a
            // depth-first order.
            scanVisitorIndicators.AddRange(_scanVisitorIndicators);
            for (int childWorkzoneNodeIndex = 0; childWorkzoneNodeIndex < _childWorkzoneNodes.Count; childWorkzoneNodeIndex++)
            {
                // A child whose stored scan count is 0 is skipped, which includes every child when
                // CalculateChildScanNodesCount has not run yet.
                if (_childWorkzoneNodes[childWorkzoneNodeIndex].ChildScanNodesCount > 0)
                {
                    scanVisitorIndicators.AddRange(_childWorkzoneNodes[childWorkzoneNodeIndex].GetAllScanNodes());
                }                                
            }            

            return scanVisitorIndicators;
        }

        /// <summary>
        /// The reference is written only when an indicator is found, so the caller should pass null
        /// to be able to tell that none was found. This workzone's own indicators win; otherwise
        /// qualifying children are searched in list order.
        /// </summary>
        public void GetFirstScanNode(ref ScanVisitorIndicator firstScanNode)
        {                
            if (_scanVisitorIndicators.Count > 0)
            {
                firstScanNode = _scanVisitorIndicators[0];
            }
            else if (_childWorkzoneNodes != null && _childWorkzoneNodes.Count > 0)
            {                
                for (int childWorkzoneNodeIndex = 0; childWorkzoneNodeIndex < _childWorkzoneNodes.Count; childWorkzoneNodeIndex++)
                {
                    if (_childWorkzoneNodes[childWorkzoneNodeIndex].ChildScanNodesCount > 0)
                    {
                        _childWorkzoneNodes[childWorkzoneNodeIndex].GetFirstScanNode(ref firstScanNode);
                    }

                    Debug.LogError($"Check Child Workzone Index {childWorkzoneNodeIndex}");
                    // The check reads the shared reference, so the loop ends as soon as any child
                    // has written it.
                    if (firstScanNode != null)
                    {
                        break;
                    }
                }
            }            
        }

        /// <summary>
        /// IDs are added into the caller's set, so they accumulate across calls and duplicates
        /// collapse; the set must not be null. Children are skipped by their stored scan count, as
        /// in GetAllScanNodes.
        /// </summary>
        public void GetAllScanNodeIDs(ref HashSet<string> scanNodeIDs)
        {
            for (int scanIndicatorIndex = 0; scanIndicatorIndex < _scanVisitorIndicators.Count; scanIndicatorIndex++)
            {
                scanNodeIDs.Add(_scanVisitorIndicators[scanIndicatorIndex].ScanVisitorID);
            }

            for (int childWorkzoneNodeIndex = 0; childWorkzoneNodeIndex < _childWorkzoneNodes.Count; childWorkzoneNodeIndex++)
            {
                if (_childWorkzoneNodes[childWorkzoneNodeIndex].ChildScanNodesCount > 0)
                {
                    _childWorkzoneNodes[childWorkzoneNodeIndex].GetAllScanNodeIDs(ref scanNodeIDs);
                }
            }
        }

        /// <summary>
        /// Returns true when any entry in the child node list of this workzone or of any descendant
        /// has the given ID. Descendants are searched before this workzone's own entries. This
        /// workzone's own ID is not compared, and node type is not checked.
        /// </summary>
        public bool ContainsScan(ref string scanIdentifier)
        {
            //Recursively navigate through the child workzone nodes.
            for (int workzoneNodeIndex = 0; workzoneNodeIndex < _childWorkzoneNodes.Count; workzoneNodeIndex++)
            {
                if (_childWorkzoneNodes[workzoneNodeIndex].ContainsScan(ref scanIdentifier))
                {
                    return true;
                }
            }

            for (int childCaldedorNodeIndex = 0; childCaldedorNodeIndex < _childCaldedorNodes.Count; childCaldedorNodeIndex++)
            {
                if (_childCaldedorNodes[childCaldedorNodeIndex].ID == scanIdentifier)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// When run as a Unity coroutine, each child's ShowWorkzone is yielded and finishes before
        /// the next one starts. Each level ends with a frame wait, so a deep tree is spread over
        /// several frames. This workzone's own indicators are activated only after all its
        /// children.
        /// </summary>
        public IEnumerator ShowWorkzone()
        {
            for (int i = 0; i < _childWorkzoneNodes.Count; i++)
            {
                yield return _childWorkzoneNodes[i].ShowWorkzone();                
            }

            for (int i = 0; i < _scanVisitorIndicators.Count; i++)
            {
                _scanVisitorIndicators[i].gameObject.SetActive(true);
            }

            yield return null;
        }

        public void HideWorkzone()
        {
            for (int childWorkzoneIndex = 0; childWorkzoneIndex < _childWorkzoneNodes.Count; childWorkzoneIndex++)
            {
                _childWorkzoneNodes[childWorkzoneIndex].HideWorkzone();
            }

            for (int i = 0; i < _scanVisitorIndicators.Count; i++)
            {
                _scanVisitorIndicators[i].gameObject.SetActive(false);
            }

            // The updatable handlers are hidden as well, after all descendants have been hidden.
            for (int caldedorUpdatableIndex = 0; caldedorUpdatableIndex < _caldedorUpdatableHandlers.Count; caldedorUpdatableIndex++)
            {
                _caldedorUpdatableHandlers[caldedorUpdatableIndex].SetCaldedorUpdatableVisibility(false);
            }
        }

        /// <summary>
        /// Hides the scene nodes listed under this workzone and all its descendants, by ID, and
        /// marks each visited workzone as opened. This workzone's own ID is not passed to the scene
        /// handler.
        /// </summary>
        public void HideWorkzoneInScene(Caldedor.Viewer.SceneHandler sceneHandler)
        {
            _workzoneOpened = true;

            for (int childWorkzoneIndex = 0; childWorkzoneIndex < _childWorkzoneNodes.Count; childWorkzoneIndex++)
            {
                _childWorkzoneNodes[childWorkzoneIndex].HideWorkzoneInScene(sceneHandler);
            }

            for (int childCaldedorNodeIndex = 0; childCaldedorNodeIndex < _childCaldedorNodes.Count; childCaldedorNodeIndex++)
            {
                sceneHandler.hideNode(_childCaldedorNodes[childCaldedorNodeIndex].ID);
            }
        }

        public void OnWorkzoneVisbilityButtonPressed()
        {
            // Update the visibility logic for this workzone as well as any child workzones.
            bool workzoneVisibility = !WorkzoneVisibility;
            // The new value is the inverse of the On check, so both Mixed and Off become On. The
            // children are pushed before this workzone changes, so the call below still reads the
            // old state and applies the same value. Example: Mixed gives false from
            // WorkzoneVisibility, so the children and this workzone become On.
            for (int workzoneIndex = 0; workzoneIndex < _childWorkzoneNodes.Count; workzoneIndex++)
            {
                _childWorkzoneNodes[workzoneIndex].ParentWorkzoneVisibilityStateChanged(workzoneVisibility);
            }
            WorkzoneVisibilityStateChanged(!WorkzoneVisibility ? MixedToggleStateEnum.On : MixedToggleStateEnum.Off);

            // Let the parent workzone node know that visibility has changed.
            if (_parentWorkzoneNode != null)
            {
                // The parent recomputes its state from all its children and then continues upward
                // to the root.
                _parentWorkzoneNode.ChildWorkzoneVisibilityStateChanged();
            }
        }

        /// <summary>
        /// Applies the parent's value here and then to every descendant, depth-first; no ancestor
        /// is recomputed on this path.
        /// </summary>
        public void ParentWorkzoneVisibilityStateChanged(bool isOn)
        {
            // Ensure that the state change matches the parent's.
            WorkzoneVisibilityStateChanged(isOn ? MixedToggleStateEnum.On : MixedToggleStateEnum.Off);

            // Propagate to all child workzone nodes.
            for (int workzoneIndex = 0; workzoneIndex < _childWorkzoneNodes.Count; workzoneIndex++)
            {
                _childWorkzoneNodes[workzoneIndex].ParentWorkzoneVisibilityStateChanged(isOn);
            }
        }

        /// <summary>
        /// With no child workzones, both flags stay true and the result is On. Any Mixed child
        /// stops the result from being On or Off, and any Off child stops it from being On. Each level
        /// recurses to its parent up to the root.
        /// </summary>
        public void ChildWorkzoneVisibilityStateChanged()
        {
            // Determine the visibility state across the child workzone nodes.
            bool allWorkzoneNodesOn = true;
            bool allWorkzoneNodesOff = true;
            if (_childWorkzoneNodes != null && _childWorkzoneNodes.Count > 0)
            {
                for (int workzoneIndex = 0; workzoneIndex < _childWorkzoneNodes.Count; workzoneIndex++)
                {
                    // Example: one On child and one Off child. The On child clears
                    // allWorkzoneNodesOff and the Off child clears allWorkzoneNodesOn, so the
                    // result is Mixed.
                    if (_childWorkzoneNodes[workzoneIndex].WorkzoneVisibilityState == MixedToggleStateEnum.On ||
                        _childWorkzoneNodes[workzoneIndex].WorkzoneVisibilityState == MixedToggleStateEnum.Mixed)
                    {
                        allWorkzoneNodesOff = false;
                        if (_childWorkzoneNodes[workzoneIndex].WorkzoneVisibilityState == MixedToggleStateEnum.Mixed)
                        {
                            allWorkzoneNodesOn = false;
                        }
                    }
                    else if (_childWorkzoneNodes[workzoneIndex].WorkzoneVisibilityState == MixedToggleStateEnum.Off)
                    {
                        allWorkzoneNodesOn = false;
                    }
                }
            }

            // Update our visibity state to match the child state across the board.
            MixedToggleStateEnum state = MixedToggleStateEnum.Mixed;
            if (allWorkzoneNodesOn)
            {
                state = MixedToggleStateEnum.On;
            }
            else if (allWorkzoneNodesOff)
            {
                state = MixedToggleStateEnum.Off;
            }
            WorkzoneVisibilityStateChanged(state);

            // Ensure the visibilty state is propagated to any parent workzone node.
            if (_parentWorkzoneNode != null)
            {
                // The recomputation climbs one level at a time until it reaches a workzone with no
                // parent.
                _parentWorkzoneNode.ChildWorkzoneVisibilityStateChanged();
            }
        }

        public override void SetContentVisibility(MixedToggleStateEnum visibilityState)
        {
            // If the visibility state has changed, the view needs to be updated.
            bool updateContentView = false;
            // _visibilityState is inherited. Only a switch between Off and On or Mixed refreshes
            // the content row, so On to Mixed or a repeat of the same state leaves the row alone.
            // Example: Off then Mixed refreshes the row, while Mixed then On does not. The change
            // event fires on every call, even when the state is unchanged.
            switch (_visibilityState)
            {
                case MixedToggleStateEnum.On:
                case MixedToggleStateEnum.Mixed:
                    {
                        updateContentView = visibilityState == MixedToggleStateEnum.Off;
                        break;
                    }
                case MixedToggleStateEnum.Off:
                    {
                        updateContentView = visibilityState == MixedToggleStateEnum.Mixed || visibilityState == MixedToggleStateEnum.On;
                        break;
                    }
            }
            _visibilityState = visibilityState;
            

            // Update the visibility state of child nodes.
            if (_visibilityState == MixedToggleStateEnum.On || _visibilityState == MixedToggleStateEnum.Off)
            {
                for (int childNodeIndex = 0; childNodeIndex < ChildCaldedorNodes.Count; childNodeIndex++)
                {
                    ChildCaldedorNodes[childNodeIndex].SetContentVisibility(_visibilityState);
                }
            }

            // If the state has changed, update the content view.
            if (updateContentView)
            {
                // The row is shown only when the state is On or Mixed and the parent's content row
                // is not collapsed; a root workzone's row simply follows the state.
                _contentViewRow.SetContentVisibility(_visibilityState == MixedToggleStateEnum.On || _visibilityState == MixedToggleStateEnum.Mixed ? ContentRowVisibility() : false);
            }

            // Report that the visibility state has been updated.
            OnWorkzoneVisibilityStateChanged?.Invoke(_visibilityState);
        }

        /// <summary>
        /// Depth-first search that starts with this workzone. The loop condition stops as soon as
        /// one child subtree finds the ID, and the out value is null when no workzone in the
        /// subtree matches.
        /// </summary>
        public void GetWorkzoneNodeDataByID(ref string workzoneNodeID, out WorkzoneNodeData workzoneNodeData)
        {
            if (ID == workzoneNodeID)
            {
                workzoneNodeData = this;
            }
            else
            {
                workzoneNodeData = null;
                if (_childWorkzoneNodes.Count > 0)
                {
                    // Check child nodes.
                    for (int childNodeIndex = 0; workzoneNodeData == null && childNodeIndex < _childWorkzoneNodes.Count; childNodeIndex++)
                    {
                        _childWorkzoneNodes[childNodeIndex].GetWorkzoneNodeDataByID(ref workzoneNodeID, out workzoneNodeData);
                    }
                }
            }


        }        

        /// <summary>
        /// Sorts only this level's two lists by Name using string.CompareTo, which compares by
        /// culture. Descendants keep their order unless they are sorted separately.
        /// </summary>
        public void SortWorkzoneCollections()
        {
            if (_childWorkzoneNodes != null &&  _childWorkzoneNodes.Count > 1)
            {
                _childWorkzoneNodes.Sort(delegate (WorkzoneNodeData x, WorkzoneNodeData y)
                {
                    return x.Name.CompareTo(y.Name);
                });
            }

            if (_childCaldedorNodes != null && _childCaldedorNodes.Count > 1)
            {
                _childCaldedorNodes.Sort(delegate (CaldedorNodeData x, CaldedorNodeData y)
                {
                    return x.Name.CompareTo(y.Name);
                });
            }
        }

        /// <summary>
        /// SetContentVisibility runs first, so the tree row receives the state that was just
        /// stored. The tree view row must be assigned before any visibility change. The content
        /// view row must be assigned before any switch between Off and On or Mixed.
        /// </summary>
        private void WorkzoneVisibilityStateChanged(MixedToggleStateEnum workzoneVisibilityState)
        {
            // Update the visibility state of the workzone content.
            SetContentVisibility(workzoneVisibilityState);

            // Update the tree view accordingly.
            _workzoneTreeViewRow.WorkzoneVisibilityStateChanged(WorkzoneVisibilityState);
        }

        /// <summary>
        /// A root workzone's row is always allowed; any other row is allowed only while its
        /// parent's content row is expanded.
        /// </summary>
        private bool ContentRowVisibility()
        {
            if (_parentWorkzoneNode == null)
            {
                return true;
            }
            else
            {
                return _parentWorkzoneNode.ContentViewCollapsedState == false;
            }
        }
    }
}
