/*
 * Binds a loaded CAD assembly to guide data and builds guide objects over it. It can load saved
 * data with InitialiseFromData, which rebuilds node components and named node groups from
 * DataManager records, or start fresh with InitialiseAsNew, which creates a data record and wraps
 * only the top node. Groups live in a collection keyed by group name. That collection is the
 * shared state behind every group method, and an empty group is removed from data and destroyed.
 * The assembly keeps a copy of each renderer's starting material so that SetOriginalMaterials can
 * put it back.
 */
using Tallafen.Guides.AssemblyGroups;
using Tallafen.Guides.UI;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System;
using UnityEngine;
using XR.CADLoad;
using XR.QuadTree;
using Tallafen.ProductionLayout;
using XR.Utility;

namespace Tallafen.Guides
{
    public class GuideAssembly : GuidesObject
    {
        public SceneryAssembly SceneryAssembly { get; private set; } = null;

        private CADAssembly _cadAssembly = null;
        public CADAssembly CADAssembly { get { return _cadAssembly; } }
        public Bounds AssemblyBounds { get; private set; }
        /// <summary>
        /// Reaches the guide component through the CAD top node, so it only works once _cadAssembly
        /// has been set during initialisation.
        /// </summary>
        public GuideAssemblyNode TopNode { get { return _cadAssembly.TopNode.GuidesNodeComponent; } }
        public Transform SceneryTransform { get { return SceneryAssembly.transform; } }

        /// <summary>
        /// Filled by GetOriginalMaterials during either initialisation path and stays null before
        /// that.
        /// </summary>
        public Dictionary<MeshRenderer, Material> OriginalMaterials { get; private set; } = null;

        private int _modelsIndex;
        private int _instanceId;

        /// <summary>
        /// Keyed by AssemblyNodeGroup.Name, so no two groups in one assembly can share a name.
        /// </summary>
        private GroupDictionary _groups = new GroupDictionary();

        public ReadOnlyKeyedCollection<string, AssemblyNodeGroup> Groups { get { return new ReadOnlyKeyedCollection<string, AssemblyNodeGroup>(_groups); } }
        /// <summary>
        /// Builds a new list on each call, so callers can change it without touching the group
        /// collection.
        /// </summary>
        public List<AssemblyNodeGroup> GroupList
        {
            get
            {
                List<AssemblyNodeGroup> groups = new List<AssemblyNodeGroup>();
                foreach (AssemblyNodeGroup group in _groups) { groups.Add(group); }

                return groups;
            }
        }

        /// <summary>
        /// KeyedCollection reads the key from the item when it is added. Adding a second group with
        /// the same name throws, and changing a group's name leaves it under its old key until it
        /// is removed and added again.
        /// </summary>
        public class GroupDictionary : KeyedCollection<string, AssemblyNodeGroup>
        {
            protected override string GetKeyForItem(AssemblyNodeGroup item)
            {
                return item.Name;
            }
        }

        public override void SetActiveState(bool active)
        {
            _cadAssembly.TopNode.GuidesNodeComponent.SetActiveState(active);
        }

        /// <summary>
        /// Loops over a copy of the node list so the enumeration stays valid while nodes are
        /// reattached. Each node owned by this assembly leaves its group before it is reattached.
        /// </summary>
        public override void Delete()
        {
            foreach (GuideAssemblyNode node in DataManager.NodeObjects.ToArray())
            {
                if (node.ParentAssembly == this)
                {
                    if (node.IsInGroup) { RemoveNodeFromGroup(node, node.Group.Name); }
                    node.Reattach();
                }
            }

            base.Delete();
        }

        public override void SetName(string name)
        {
        }

        public override void SaveData(Guid stepId)
        {

        }

        // Its nodes (for an assembly) or its parent (for a ghost) load and unload the step's state.
        public override void LoadAStep(Guid stepId)
        {
        }

        public override void UnloadAStep(Guid stepId)
        {
        }

        public async Task InitialiseFromData(CADAssembly assembly, int modelsIndex, int instanceIndex)
        {
            ObjectType = GuideObjectType.Assembly;

            // Pairs the component with its saved record first; the name and thumbnail lookups that
            // follow go through DataManager for this object.
            DataManager.PairWithData(this, modelsIndex, instanceIndex);

            SetActiveTransform(transform);
            _cadAssembly = assembly;
            _cadAssembly.SetGuideAssembly(this);
            Name = gameObject.name = DataManager.GetName(this);
            Thumbnail = DataManager.GetSprite(this);

            SceneryAssembly = GetComponentInChildren<SceneryAssembly>();
            _instanceId = SceneryAssembly.InstanceId;

            GetMaxTreeLevel(SceneryTransform);

            Vector3 pos = transform.position;
            // Subtracting up times -100 raises the object by 100 units. The saved position is put
            // back only after nodes and groups have been built.
            transform.position -= Vector3.up * -100;

            GetOriginalMaterials();

            // Requires the scenery assembly to have at least one child with a MeshNodeViewModel.
            // Its renderer bounds stand for the whole assembly.
            AssemblyBounds = SceneryAssembly.transform.GetChild(0).GetComponent<MeshNodeViewModel>().RendererBounds;

            // Destroys the quad-tree manager together with every quad-tree item and box container
            // below this object. Unity destroys components at the end of the frame.
            if (GetComponentInChildren<QuadTreeManager>())
            {
                Destroy(GetComponentInChildren<QuadTreeManager>());
                {
                    foreach (QuadTreeItem child in GetComponentsInChildren<QuadTreeItem>())
                    {
                        Destroy(child);
                    }
                }
                {
                    foreach (QuadTreeBoxContainer child in GetComponentsInChildren<QuadTreeBoxContainer>())
                    {
                        Destroy(child);
                    }
                }
            }

            // When a saved node reference can't be resolved, the assembly has already been
            // deleted, so group creation and the label button are skipped.
            if (!await CreateNodes())
            {
                return;
            }

            await CreateNodeGroups();

            transform.position = pos;

            LabelsPanel.Instance.CreateModelButton(this);
        }

        public async Task InitialiseAsNew(CADAssembly assembly, int modelsIndex, bool cadPosition)
        {
            DataManager.CreateNewAssemblyData(this, modelsIndex);
            ObjectType = GuideObjectType.Assembly;
            Name = DataManager.GetName(this);
            SetActiveTransform(transform);
            Thumbnail = DataManager.GetSprite(this);
            SceneryAssembly = GetComponentInChildren<SceneryAssembly>();
            _instanceId = SceneryAssembly.InstanceId;

            GetMaxTreeLevel(SceneryTransform);

            Vector3 pos = transform.position;
            // Here the raised position is restored straight after the CAD assembly is linked,
            // before materials and bounds are read.
            transform.position -= Vector3.up * -100;
            _cadAssembly = assembly;
            _cadAssembly.SetGuideAssembly(this);
            transform.position = pos;

            GetOriginalMaterials();

            AssemblyBounds = SceneryAssembly.transform.GetChild(0).GetComponent<MeshNodeViewModel>().RendererBounds;

            if (GetComponentInChildren<QuadTreeManager>())
            {
                Destroy(GetComponentInChildren<QuadTreeManager>());
                {
                    foreach (QuadTreeItem child in GetComponentsInChildren<QuadTreeItem>())
                    {
                        Destroy(child);
                    }
                }
                {
                    foreach (QuadTreeBoxContainer child in GetComponentsInChildren<QuadTreeBoxContainer>())
                    {
                        Destroy(child);
                    }
                }
            }

            if (!cadPosition)
            {
                // Distance from the bounds' min to max corners is the box diagonal. For a diagonal
                // of 3 and x scale 1, offset = 0.5 + 3/1.5 = 2.5, so the top node is placed 2.5
                // units along the camera's forward direction.
                float dist = Vector3.Distance(AssemblyBounds.min, AssemblyBounds.max);
                float offset = (0.5f + (dist / 1.5f)) * _cadAssembly.TopNode.Transform.localScale.x;
                _cadAssembly.TopNode.Transform.position = Camera.main.transform.position + (Camera.main.transform.forward * offset);
            }

            // A new assembly wraps only its top node; further nodes get components later through
            // DetachNode.
            await _cadAssembly.TopNodeObject.AddComponent<GuideAssemblyNode>().InitialiseAsNew(_cadAssembly.TopNode, this);
            LabelsPanel.Instance.CreateModelButton(this);
        }

        /// <summary>
        /// Adds a guide node component to the CAD node's object. If the top node is hidden, it is
        /// shown on the current step for the duration of the node's initialisation and hidden again
        /// afterwards.
        /// </summary>
        public async Task<GuideAssemblyNode> DetachNode(CADNode node)
        {
            bool wasHidden = false;
            if (!TopNode.IsCurrentlyActive)
            {
                wasHidden = true;
                TopNode.SetVisibilityStateOnStep(true, StepTracker.Instance.CurrentStep);
            }

            GuideAssemblyNode guideNode = node.Transform.gameObject.AddComponent<GuideAssemblyNode>();

            await guideNode.InitialiseAsNew(node, this);

            if (wasHidden)
            {
                TopNode.SetVisibilityStateOnStep(false, StepTracker.Instance.CurrentStep);
            }

            return guideNode;
        }

        public void SetOriginalMaterials()
        {
            foreach (KeyValuePair<MeshRenderer, Material> pair in OriginalMaterials)
            {
                // Skips renderers that Unity has already destroyed, because a destroyed object
                // compares as false.
                if (pair.Key) { pair.Key.material = pair.Value; }
            }
        }

        //GROUPS----------------------------------
        public bool GroupExists(string groupName)
        {
            return _groups.Contains(groupName);
        }

        public async Task<AssemblyNodeGroup> CreateGroupFromMultiSelect(string groupName, List<GuideAssemblyNode> nodes)
        {
            // The first node creates the group; each later node is added through AddNodeToGroup,
            // which finds the group by then.
            for (int i = 0; i < nodes.Count; i++)
            {
                if (i == 0) { await CreateGroup(nodes[0], groupName); }
                else { await AddNodeToGroup(nodes[i], groupName); }
            }

            // With an empty node list nothing is created, so this returns the existing group of
            // that name or logs an error and returns null.
            if (!_groups.Contains(groupName))
            {
                Debug.LogError("Error creating group from multi select: " + groupName);
                return null;
            }

            return _groups[groupName];
        }

        /// <summary>
        /// Group created from the UI with its first node. The group is added to the keyed
        /// collection only after initialisation, when its name is in place.
        /// </summary>
        private async Task CreateGroup(GuideAssemblyNode node, string groupName)
        {
            GameObject groupObj = new GameObject("GROUP: " + groupName, new Type[] { typeof(AssemblyNodeGroup) });
            groupObj.transform.parent = SceneryTransform;

            AssemblyNodeGroup group = groupObj.GetComponent<AssemblyNodeGroup>();
            await group.InitialiseAndAddNode(this, groupName, node);

            _groups.Add(group);
        }

        /// <summary>
        /// Group rebuilt from the saved record at groupsIndex, which also supplies the GameObject's
        /// name.
        /// </summary>
        private async Task<AssemblyNodeGroup> CreateGroup(int groupsIndex)
        {
            string groupName = string.Format("GROUP {0}", DataManager.GetNodeGroups(this)[groupsIndex].GroupName);

            AssemblyNodeGroup group = new GameObject(groupName).AddComponent<AssemblyNodeGroup>();
            group.transform.parent = SceneryTransform;

            await group.InitialiseFromData(this, groupsIndex);

            _groups.Add(group);

            return group;
        }

        /// <summary>
        /// Creates the group with this node when no group of that name exists yet, otherwise
        /// appends the node.
        /// </summary>
        public async Task AddNodeToGroup(GuideAssemblyNode node, string groupName)
        {
            if (!GroupExists(groupName))
            {
                await CreateGroup(node, groupName);
            }
            else
            {
                await _groups[groupName].AddNodeToGroup(node);
            }
        }

        public async Task RemoveNodeFromGroup(GuideAssemblyNode node, string groupName)
        {
            if (!GroupExists(groupName))
            {
                Debug.LogErrorFormat("{0} is not in the group dictionary - cannot remove {1} from group.", groupName, node.Name);
                return;
            }

            AssemblyNodeGroup group = _groups[groupName];
            await group.RemoveNodeFromGroup(node);

            // A group left without nodes is removed from saved data, from the collection and from
            // the scene.
            if (group.NodesInGroup.Count < 1)
            {
                DataManager.RemoveFromData(group);
                _groups.Remove(group.Name);
                Destroy(group.gameObject);
            }
        }

        public void ChangeGroupName(string oldName, string newName)
        {
            oldName.RemoveWhitespace();
            newName.RemoveWhitespace();

            if (!GroupExists(oldName))
            {
                Debug.LogErrorFormat("Group {0} not found in dictionary; can't update name.", oldName);
                return;
            }

            AssemblyNodeGroup group = _groups[oldName];
            // The key is taken from the group name, so the entry is removed under the old name and
            // added again under the new one.
            _groups.Remove(oldName);
            group.SetName(newName);
            _groups.Add(group);
        }

        /// <summary>
        /// Throws if the saved node list is empty, because the first entry is read first. Returns
        /// false when the assembly was deleted because a saved reference no longer resolves.
        /// </summary>
        private async Task<bool> CreateNodes()
        {
            //Temporary fix to update old data to new style reference
            if (DataManager.GetNodes(this)[0].ChildRef == "0,0")
            {
                DataManager.FixOutdatedNodeRefs(this);
            }

            // For each saved node reference, the exact CAD path is tried first. If that fails, the
            // last comma-separated index is halved with integer division, so "0,3,7" becomes
            // "0,3,3". A match on the halved path is written back to the saved record.
            for (int i = 0; i < DataManager.GetNodes(this).Count; i++)
            {
                var refString = DataManager.GetNodes(this)[i].ChildRef;
                if (_cadAssembly.GetNode(refString) == null)
                {
                    var splitRef = refString.Split(',');
                    // int.Parse throws if the last segment isn't an integer.
                    int last = int.Parse(splitRef[splitRef.Length - 1]);
                    last /= 2;
                    splitRef[splitRef.Length - 1] = last.ToString();
                    refString = string.Join(",", splitRef);

                    if (_cadAssembly.GetNode(refString) == null)
                    {
                        GuideStartPanel.Instance.ShowErrorPanel("Assembly upgrades:", string.Format("Data for {0} is no longer compatible and has been deleted from the guide. \n Please re-import the assembly.", gameObject.name));
                        Delete();
                        return false;
                    }

                    DataManager.GetNodes(this)[i].SetNodeRef(refString);
                }

                await _cadAssembly.GetNodeTransform(refString).gameObject.AddComponent<GuideAssemblyNode>().InitialiseFromData(_cadAssembly.GetNode(refString), this);
            }

            return true;
        }

        private async Task<bool> CreateNodeGroups()
        {
            for (int i = 0; i < DataManager.GetNodeGroups(this).Count; i++)
            {
                await CreateGroup(i);
            }

            return true;
        }

        /// <summary>
        /// Includes inactive children, so every MeshRenderer under the assembly gets an entry.
        /// </summary>
        private void GetOriginalMaterials()
        {
            OriginalMaterials = new Dictionary<MeshRenderer, Material>();
            foreach (MeshRenderer mr in transform.GetComponentsInChildren<MeshRenderer>(true))
            {
                OriginalMaterials.Add(mr, mr.material);
            }
        }

        /// <summary>
        /// Uses the instance id captured during initialisation to remove this assembly from the
        /// assembly dictionary.
        /// </summary>
        private void OnDestroy()
        {
            LabelsPanel.Instance.ModelDeleted(this);
            AssemblyDictionary.Instance.RemoveAssembly(_instanceId);
        }
    }

}
