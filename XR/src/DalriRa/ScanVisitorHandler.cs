using System;
using System.Collections.Generic;
using UnityEngine;
using XR.General;

namespace DalriRa
{
    public class ScanVisitorHandler
    {
        //Map of all the scan visitors that are differentiated by their unique ID.
        private Dictionary<string, ScanVisitorIndicator> _scanVisitorDictionary = new Dictionary<string, ScanVisitorIndicator>();

        private CaldedorInteractionManager _caldedorInteractionManager = null;
        //ID of the current scan that the user has teleported to. Is empty when the user teleports out of the scan.
        public string CurrentScanIndicatorID { get { return _currentScanIndicatorID; } }
        /// <summary>
        /// Compared only against string.Empty, so a null ID would count as showing.
        /// </summary>
        public bool CurrentlyShowingScan { get { return _currentScanIndicatorID != string.Empty; } }
        public System.Action<string> OnCurrentScanChanged = null;

        //Indicates whether the view is turbo mesh or standard.
        public bool TurboMeshState => _turboMeshState;

        private string _currentScanIndicatorID = string.Empty;
        private Transform _userTransform = null;       

        // --------------------------------------------------------------------------------------------
        // Turbo Mesh -------------------------------------------------------------------------------
        // --------------------------------------------------------------------------------------------

        //The list of active scan nodes that can be teleported to from minimap or UI.
        private HashSet<string> _activeScanNodes = new HashSet<string>();
        //The list of active turbo mesh nodes that are being rendered in neighborhood of the current scan.
        private HashSet<string> _activeTurboMeshNodes = new HashSet<string>();
        //The limit for the number of nodes that can be shown from the current scan location. 
        private int _turboMeshClosestNodesLimit = 5;        
        //The current state of the Mesh being true for Turbomesh and False for Standard mesh
        private bool _turboMeshState = false;
        // --------------------------------------------------------------------------------------------
        // --------------------------------------------------------------------------------------------

        public void SetCaldedorInteractionManager(CaldedorInteractionManager caldedorInteractionManager)
        {
            _caldedorInteractionManager = caldedorInteractionManager;
        }

        public void SetUserTransform(Transform userTransform)
        {
            _userTransform = userTransform;
        }
        
        /// <summary>
        /// Only the start scan keeps its geometry. Its marker is hidden because the user is
        /// standing in it. Every other scan hides its geometry until it is visited.
        /// </summary>
        public void AddScanVisitIndicator(string scanID, string scanName, ScanVisitorIndicator scanVisitorIndicator, GameObject geometry, bool startVisitorLocation = false)
        {
            //Add the scan visitor to the dictionary based on the scan ID.
            _scanVisitorDictionary.Add(scanID,scanVisitorIndicator);
            scanVisitorIndicator.SetDetails(scanID, scanName, (onScanVisitorSelected) => { OnScanVisitorSelected(onScanVisitorSelected); });
            if (startVisitorLocation)
            {
                //Set the current scan ID to the one passing through the argument.
                _currentScanIndicatorID = scanID;
                //Disable the scan visitor indicator.
                scanVisitorIndicator.gameObject.SetActive(false);
            }
            else
            {
                geometry.SetActive(false);
            }
        }

        public void MoveToScanLocation(ScanVisitorIndicator scanVisitorIndicator)
        {
            ChangeScanLocation(scanVisitorIndicator);
        }

        //Marks the given scan nodes as active so that they can be teleported to.
        public void ScanNodesEnabled(ref HashSet<string> enabledNodes)
        {
            foreach (var enabledNode in enabledNodes)
            {
                //Checks if scan is not already ACTIVE or if a repeat node was called
                if (!_activeScanNodes.Contains(enabledNode))
                {
                    _activeScanNodes.Add(enabledNode);
                }
            }            
        }

        //Removes the given scan nodes from the active scan nodes.
        public void ScanNodesDisabled(ref HashSet<string> disabledNodes)
        {
            foreach (var disabledNode in disabledNodes)
            {
                // If the node was previously Active, then remove it
                if (_activeScanNodes.Contains(disabledNode))
                {
                    _activeScanNodes.Remove(disabledNode);
                }
            }
        }

        // --------------------------------------------------------------------------------------------
        // Turbo Mesh ---------------------------------------------------------------------------------
        // --------------------------------------------------------------------------------------------

        //Send the user back to the current scan location.
        public void ResetToCurrentScanLocation()
        {
                                  
                // Looked up straight from the dictionary, so the current ID must still be
                // registered, which after Clear it never is.
                if (!string.IsNullOrEmpty(_currentScanIndicatorID))
                {
                        _scanVisitorDictionary[_currentScanIndicatorID].gameObject.SetActive(false);
                        _scanVisitorDictionary[_currentScanIndicatorID].TransitionUser(_userTransform);
                }            

        }

        //Shows the indicator of the current scan again and clears the current scan.
        public void DisableCurrentScanLocation()
        {
            if (!string.IsNullOrEmpty(_currentScanIndicatorID))
            {
                _scanVisitorDictionary[_currentScanIndicatorID].gameObject.SetActive(true);
            }
            //Switching from scan to Model view, reset back to Original location
            _currentScanIndicatorID = string.Empty;
            ReportCurrentScanNodeChanged();
        }

        //Disables all active turbo mesh nodes while in turbo mesh mode.
        public void DisableAllTurboMeshNodes()
        {
            if(_turboMeshState)
            {
                foreach (var activeNode in _activeTurboMeshNodes)
                {
                    _caldedorInteractionManager.SetCaldedorNodeState(activeNode, false);
                }

                _activeTurboMeshNodes.Clear();
            }

        }

        //Called when toggling between Standard and Turbo Mesh.
        public void OnTurboMeshStateChanged(bool turboMeshState)
        {
            // Repeated calls with the same state do nothing, so the node sets are not rebuilt.
            if (_turboMeshState == turboMeshState)
            {
                //Nothing has changed, ignore.
                return;
            }

            //Turbo mesh state has changed, update accordingly.
            _turboMeshState = turboMeshState;
            if (_turboMeshState)
            {
                //If currently in a scan, show its indicator again.
                if (CurrentlyShowingScan)
                {
                    _scanVisitorDictionary[_currentScanIndicatorID].gameObject.SetActive(true);
                }


                //Moving from standard mesh to Turbo Mesh, the nodes nearest to the user need to be shown.
                FindClosestScanNodes();
            }
            else
            {
                //Clear the current scan so the closest scan can be entered.
                _currentScanIndicatorID = string.Empty;

                DisableAllTurboMeshNodes();

                //On Disabling user will move to the closest scan nodes in standard mesh.
                MoveToClosestScanNode();
            }
        }



        //Teleport to the active scan node closest to the user.
        public void MoveToClosestScanNode()
        {
            string closestScanID = FindClosestActiveScan(_userTransform.position);
            if (!string.IsNullOrEmpty(closestScanID))
            {
                ChangeScanLocation(_scanVisitorDictionary[closestScanID]);
            }

        }

        //If the user moved to tag or location, then Move to the closest scan to that target position.
        public void MoveToClosestScanNode(CaldedorTag caldedorTag, Vector3 targetPosition)
        {
            string closestScanID = FindClosestActiveScan(targetPosition);
            if (!string.IsNullOrEmpty(closestScanID))
            {
                RotateToFace(_scanVisitorDictionary[closestScanID].transform.position, targetPosition);
                // The user is only rotated here, with no position transition, so the rotation done
                // by RotateToFace is kept.
                ChangeScanLocation(_scanVisitorDictionary[closestScanID], false);
                

            }
            else
            {
                RotateToFace(_userTransform.position, targetPosition);
            }
            
            if (caldedorTag.ShowingPropertiesPanel)
            {
                caldedorTag.OnTagSelected();
            }
        }

        //Activates the active scan nodes closest to the user as turbo mesh nodes, up to the limit.
        public void FindClosestScanNodes()
        {
            Vector3 userPosition = _userTransform.position;

            //Reompute list of closest scan nodes.
            List<Tuple<string, float>> closestNodes = new List<Tuple<string, float>>();
            float closestNodesMaxDist = Mathf.Infinity;
            foreach (string activeNode in _activeScanNodes)
            {
                //Add to turbo mesh view if closer than furthest node or total space is less than limit.
                float distance = Vector3.Distance(userPosition, _scanVisitorDictionary[activeNode].transform.position);
                if (distance < closestNodesMaxDist)
                {
                    //Find location node should be inserted.
                    Tuple<string, float> nodeData = new Tuple<string, float>(activeNode, distance);
                    int index = 0;
                    for (index = 0; index < closestNodes.Count; index++)
                    {
                        // A node at an equal distance goes after the existing ones, so earlier
                        // entries keep their place.
                        if (distance < closestNodes[index].Item2)
                        {
                            break;
                        }
                    }

                    //Insert node at index location, update max distance.
                    closestNodes.Insert(index, nodeData);
                    if (closestNodes.Count >= _turboMeshClosestNodesLimit)
                    {
                        closestNodesMaxDist = closestNodes[_turboMeshClosestNodesLimit - 1].Item2;
                        if (closestNodes.Count > _turboMeshClosestNodesLimit)
                        {
                            closestNodes.RemoveAt(_turboMeshClosestNodesLimit);
                        }
                    }
                }
            }

            //Get list of new turbo mesh nodes.
            HashSet<string> unusedActiveTurboMeshNodes = new HashSet<string>();
            HashSet<string> nodesToActivate = new HashSet<string>();
            HashSet<string> updateActiveTurboMeshNodes = new HashSet<string>();
            foreach (string activeNodeID in _activeTurboMeshNodes)
            {
                unusedActiveTurboMeshNodes.Add(activeNodeID);
            }
            foreach (Tuple<string, float> newNodeData in closestNodes)
            {
                if (unusedActiveTurboMeshNodes.Contains(newNodeData.Item1))
                {
                    unusedActiveTurboMeshNodes.Remove(newNodeData.Item1);
                }
                else
                {
                    nodesToActivate.Add(newNodeData.Item1);
                }
                
                updateActiveTurboMeshNodes.Add(newNodeData.Item1);
            }

            //Deactivate unused nodes, update active nodes.
            foreach (var deactivateNodeID in unusedActiveTurboMeshNodes)
            {
                _caldedorInteractionManager.SetCaldedorNodeState(deactivateNodeID, false);
            }

            foreach (var newTurboMeshNode in nodesToActivate)
            {
                _caldedorInteractionManager.SetCaldedorNodeState(newTurboMeshNode, true);
            }

            _activeTurboMeshNodes = updateActiveTurboMeshNodes;

            // The nearest node becomes the current scan. With no active scan nodes, the current
            // scan is cleared.
            _currentScanIndicatorID = closestNodes.Count > 0 ? closestNodes[0].Item1 : string.Empty;
            ReportCurrentScanNodeChanged();
        }

        /// <summary>
        /// Turbo mesh nodes and the mode flag are left untouched.
        /// </summary>
        public void Clear()
        {
            _scanVisitorDictionary.Clear();
            _currentScanIndicatorID = string.Empty;

            //Clear the active scan node set.
            _activeScanNodes.Clear();

        }

        // --------------------------------------------------------------------------------------------
        // --------------------------------------------------------------------------------------------

        private string FindClosestActiveScan(Vector3 position)
        {
            string closestScanID = string.Empty;
            float closestDist = Mathf.Infinity;
            foreach (string activeNode in _activeScanNodes)
            {
                float distance = Vector3.Distance(position, _scanVisitorDictionary[activeNode].transform.position);
                if (distance < closestDist)
                {
                    closestDist = distance;
                    closestScanID = activeNode;
                }
            }

            return closestScanID;
        }

        private void OnScanVisitorSelected(ScanVisitorIndicator scanVisitorIndicator)
        {
            ChangeScanLocation(scanVisitorIndicator);
        }

        /// <summary>
        /// Reselecting the current scan still moves the user, but the scan node is not enabled a
        /// second time.
        /// </summary>
        private void ChangeScanLocation(ScanVisitorIndicator scanVisitorIndicator, bool transitionUser = true)
        {
            string scanVisitorID = scanVisitorIndicator.ScanVisitorID;

            //Check if the current scan is unique and not the same.
            bool changingScan = _currentScanIndicatorID != scanVisitorID;
            if (changingScan)
            {
                //Deselect the current indicator, select the new indicator.
                if (!string.IsNullOrEmpty(_currentScanIndicatorID))
                {
                    //Enables the current scan indicator because user is leaving current scan.
                    _scanVisitorDictionary[_currentScanIndicatorID].gameObject.SetActive(true);

                    //Disable the Scan node that was previously visited.
                    if(!TurboMeshState)
                    {
                        _caldedorInteractionManager.SetCaldedorNodeState(_currentScanIndicatorID, false);

                        //remove from the turbo mesh nodes list upon entering and existing a scan.
                        if (_activeTurboMeshNodes.Contains(_currentScanIndicatorID))
                        {
                            _activeTurboMeshNodes.Remove(_currentScanIndicatorID);

                        }
                    }
                    
                }

                _currentScanIndicatorID = scanVisitorID;
            }

            //If transitioning the user, move to the current scan visitor node.
            if (transitionUser)
            {
                _scanVisitorDictionary[_currentScanIndicatorID].TransitionUser(_userTransform);
            }

            //When Turbo mesh is disabled, hide the indicator of the current scan.
            if (!TurboMeshState)
            {
                _scanVisitorDictionary[_currentScanIndicatorID].gameObject.SetActive(false);

                //Enable the new Scan node only when the scan has changed.
                if (changingScan)
                {
                    _caldedorInteractionManager.SetCaldedorNodeState(_currentScanIndicatorID, true);
                }

                ClearTurboMeshNodes();

                ReportCurrentScanNodeChanged();
            }
        }

        /// <summary>
        /// The current scan is left enabled and is kept as the only entry in the set.
        /// </summary>
        private void ClearTurboMeshNodes()
        {
            foreach (var turboMeshNode in _activeTurboMeshNodes)
            {
                if (turboMeshNode != _currentScanIndicatorID)
                {
                    _caldedorInteractionManager.SetCaldedorNodeState(turboMeshNode, false);
                }
            }

            //Clear Turbo Mesh nodes.
            _activeTurboMeshNodes.Clear();

            //If a scanID was there, keep it as the active node.
            if (!string.IsNullOrEmpty(_currentScanIndicatorID))
            {
                _activeTurboMeshNodes.Add(_currentScanIndicatorID);
            }
        }

        private void ReportCurrentScanNodeChanged()
        {
            string currentNodeName = string.Empty;
            if (!string.IsNullOrEmpty(_currentScanIndicatorID) && _scanVisitorDictionary.ContainsKey(_currentScanIndicatorID))
            {
                currentNodeName = _scanVisitorDictionary[_currentScanIndicatorID].ScanVisitorName;
            }

            OnCurrentScanChanged?.Invoke(currentNodeName);
        }

        /// <summary>
        /// Does nothing when no PlayerManager instance exists.
        /// </summary>
        private void RotateToFace(Vector3 userPosition, Vector3 targetPosition)
        {
            //Can not rotate if Player Manager is null.
            var playerManager = PlayerManager.Instance;
            if (playerManager == null)
            {
                return;
            }

            //Rotate towards the target position.
            var rotation = Quaternion.LookRotation(targetPosition - userPosition, Vector3.up);
            playerManager.TeleportToPoint(userPosition, rotation, PlayerPositioningType.HeadPosition, true);
        }

    }
}
