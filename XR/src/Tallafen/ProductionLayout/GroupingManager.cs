/*
 * Keeps the groups of components in a layout: a dictionary from group index to its
 * GroupedComponent list, plus colours generated for indices past the predefined palette.
 * SetupGroupedComponent attaches a GroupedComponent and indicator to an object,
 * ChangeGroupedCollection moves one between lists, and removal runs through RemoveFromCollection,
 * which each set-up component also calls from OnDestroy. Each of these also tells
 * SwapComponentManager the component's group index, -1 when removed. GroupingComponent applies a
 * change received by instance id, and the bounds and visibility methods work over a group's
 * members, leaving out those marked hidden.
 */
using System;
using System.Collections.Generic;
using Solrelia.SwapComponent;
using UnityEngine;

using XR.CADLoad;
using XR.General;
namespace Tallafen.ProductionLayout
{
    public class GroupingManager : MonoBehaviour
    {
        /// <summary>
        /// Assigned in Awake by the first GroupingManager to wake; later ones do not replace it.
        /// </summary>
        public static GroupingManager Instance;

        [SerializeField] private GameObject _groupingIndicator;
        [SerializeField] private Material _groupingIndicatorMaterial;

        [SerializeField] private Color[] _preDefinedColours;

        /// <summary>
        /// Lists stay in the dictionary after they empty, so an index can map to an empty list.
        /// </summary>
        private Dictionary<int, List<GroupedComponent>> _groupedComponentCollections = new Dictionary<int, List<GroupedComponent>>();
        /// <summary>
        /// Caches one colour per index past the palette so repeated GetMaterial calls for the same
        /// group give the same colour.
        /// </summary>
        private Dictionary<int, Color> _randomlyGeneratedColours = new Dictionary<int, Color>();

        /// <summary>
        /// While true, every indicator is shown and per-group visibility requests are ignored.
        /// </summary>
        private bool _allIndicatorsVisible = false;

        public bool GroupingIndicatorsVisible { get { return _allIndicatorsVisible; } }

        public void AddToCollection(GroupedComponent groupedComponent)
        {
            int groupedIndex = groupedComponent.GroupedIndex;
            // The list for an index is created the first time a component joins it.
            if (!_groupedComponentCollections.ContainsKey(groupedIndex))
            {
                _groupedComponentCollections.Add(groupedIndex, new List<GroupedComponent>());
            }

            _groupedComponentCollections[groupedIndex].Add(groupedComponent);
        }

        public void RemoveFromCollection(GroupedComponent groupedComponent)
        {
            if (groupedComponent == null)
            {
                return;
            }

            int groupedIndex = groupedComponent.GroupedIndex;
            // A list must already exist for the component's index, since the dictionary indexer
            // throws for a missing key.
            if (_groupedComponentCollections[groupedIndex].Contains(groupedComponent))
                _groupedComponentCollections[groupedIndex].Remove(groupedComponent);

            // Reports the component as ungrouped even when ChangeGroupedCollection regroups it
            // straight after.
            SwapComponentManager.Instance.SetComponentsGroupedState(groupedComponent.GetComponent<ComponentInstance>(), -1);
        }

        public Dictionary<int, List<GroupedComponent>> GetAllGroupedCollections()
        {
            return _groupedComponentCollections;
        }

        /// <summary>
        /// Returns null when the index has no list, but an empty list when the list exists with no
        /// visible members.
        /// </summary>
        public List<GroupedComponent> GetGroupedCollection(int index)
        {
            List<GroupedComponent> groupedCollection = new List<GroupedComponent>();

            if (_groupedComponentCollections.ContainsKey(index))
            {
                for (int i = 0; i < _groupedComponentCollections[index].Count; i++)
                {
                    if (_groupedComponentCollections[index][i].IsGroupedComponentVisible)
                        groupedCollection.Add(_groupedComponentCollections[index][i]);
                }

                return groupedCollection;
            }

            return null;
        }

        /// <summary>
        /// Unlike GetGroupedCollection, an unknown index gives an empty list rather than null.
        /// </summary>
        public List<ComponentInstance> GetGroupedComponentCollection(int index)
        {
            List<ComponentInstance> groupedCollection = new List<ComponentInstance>();

            if (_groupedComponentCollections.ContainsKey(index))
            {
                for (int i = 0; i < _groupedComponentCollections[index].Count; i++)
                {
                    if (_groupedComponentCollections[index][i].IsGroupedComponentVisible)
                        groupedCollection.Add(_groupedComponentCollections[index][i].ComponentInstance);
                }
            }

            return groupedCollection;
        }

        public int GetGroupedCollectionCount(int index)
        {
            // Counts hidden members too, and throws for an index with no list.
            return _groupedComponentCollections[index].Count;
        }

        public void ChangeGroupedCollection(GroupedComponent groupedComponent, int newIndex)
        {
            // Removal runs while the old index is still set so the right list is found; the index
            // and material change only afterwards.
            RemoveFromCollection(groupedComponent);
            groupedComponent.GroupedIndex = newIndex;
            // A fresh material instance is made on each move rather than recolouring the current
            // one.
            groupedComponent.SetRendererMaterial(GetMaterial(newIndex));

            AddToCollection(groupedComponent);

            SwapComponentManager.Instance.SetComponentsGroupedState(groupedComponent.GetComponent<ComponentInstance>(), newIndex);
        }

        /// <summary>
        /// Returns the key of the first empty list met while enumerating, otherwise the number of
        /// entries; with keys 0, 1, 2 all in use it returns 3, and if the list at key 1 is empty it
        /// returns 1.
        /// </summary>
        public int GetNextGroupIndex()
        {
            int nextIndex = 0;
            foreach (KeyValuePair<int, List<GroupedComponent>> kvp in _groupedComponentCollections)
            {
                if (kvp.Value.Count == 0)
                {
                    nextIndex = kvp.Key;
                    break;
                }
                nextIndex++;
            }
            return nextIndex;
        }

        public Material GetMaterial(int index, Material currentMaterial = null)
        {
            // this is used for changing from one group to another, without the need to instantiate a new material.
            if (currentMaterial == null)
            {
                Material material = Instantiate(_groupingIndicatorMaterial);
                // Indices past the palette's last slot get a random fully saturated,
                // full-brightness hue that keeps the template material's alpha; with a six-colour
                // palette, index 6 and up are random.
                if (index > (_preDefinedColours.Length - 1))
                {
                    if (_randomlyGeneratedColours.ContainsKey(index))
                    {
                        material.color = _randomlyGeneratedColours[index];
                    }
                    else
                    {
                        float alphaValue = material.color.a;
                        Color randomColour = UnityEngine.Random.ColorHSV(0f, 1f, 1f, 1f, 1f, 1f);
                        randomColour.a = alphaValue;

                        // Cached so later calls for this index return the same colour.
                        _randomlyGeneratedColours.Add(index, randomColour);
                        material.color = randomColour;
                    }
                }
                else
                {
                    material.color = _preDefinedColours[index];
                }

                return material;
            }
            else
            {
                if (index > (_preDefinedColours.Length - 1))
                {
                    // A random colour is drawn before the cache check but kept only when the index
                    // has no cached colour yet.
                    float alphaValue = currentMaterial.color.a;
                    Color randomColour = UnityEngine.Random.ColorHSV(0f, 1f, 1f, 1f, 1f, 1f);
                    randomColour.a = alphaValue;

                    // A colour already cached for this index is reused, as in the branch above.
                    if (_randomlyGeneratedColours.ContainsKey(index))
                        randomColour = _randomlyGeneratedColours[index];
                    else
                        _randomlyGeneratedColours.Add(index, randomColour);
                    currentMaterial.color = randomColour;
                }
                else
                {
                    currentMaterial.color = _preDefinedColours[index];
                }
            }

            return currentMaterial;
        }

        public void SetupGroupedComponent(int index, GameObject component, Vector3 componentBounds)
        {
            // The indicator is set before the visibility and material calls because both use its
            // renderer.
            GroupedComponent groupedComponent = component.AddComponent<GroupedComponent>();
            GameObject groupingIndicator = Instantiate(_groupingIndicator, component.transform);
            groupedComponent.SetGroupingIndicator(groupingIndicator);
            // A new indicator follows the current global visibility flag.
            groupedComponent.SetGroupingIndicatorVisibility(_allIndicatorsVisible);
            groupedComponent.SetRendererMaterial(GetMaterial(index));
            // Destroying the GroupedComponent later removes it from its list through this
            // callback.
            groupedComponent.SetOnDestroyAction(RemoveFromCollection);
            groupedComponent.GroupedIndex = index;
            // The indicator's local scale is the component's Bounds vector, so bounds of (2, 1, 3)
            // scale it 2 by 1 by 3 under the component.
            groupedComponent.SetDimensions(componentBounds);

            groupedComponent.ComponentInstance = groupedComponent.GetComponent<ComponentInstance>();

            AddToCollection(groupedComponent);

            SwapComponentManager.Instance.SetComponentsGroupedState(groupedComponent.GetComponent<ComponentInstance>(), index);
        }

        /// <summary>
        /// Applies a group change reported for an instance id: -1 ungroups, any other index moves
        /// the component or creates its GroupedComponent. An unknown id is ignored, and -1 for a
        /// component with no GroupedComponent does nothing.
        /// </summary>
        public void GroupingComponent(int componentInstance, int groupIndex, Vector3 colour)
        {
            ComponentInstance component = BaseComponentManager.Instance.GetComponentForInstance(componentInstance);

            if (component != null)
            {
                GroupedComponent groupedComponent = component.GetComponent<GroupedComponent>();

                if (groupedComponent)
                {
                    if (groupIndex != -1)
                    {
                        ChangeGroupedCollection(groupedComponent, groupIndex);
                    }
                    else
                    {
                        // RemoveFromCollection runs here and again from OnDestroy; the second call
                        // finds the component already gone from the list and only reports -1
                        // again.
                        RemoveFromCollection(groupedComponent);
                        Destroy(groupedComponent);
                    }

                }
                else
                {
                    if (groupIndex != -1)
                    {
                        SetupGroupedComponent(groupIndex, component.gameObject, component.Bounds);
                    }
                }
            }
        }

        /// <summary>
        /// Starts from the first instance's world box and grows it to enclose each other one; an
        /// empty list gives a zero-size box at the origin.
        /// </summary>
        public Bounds CalculateCollectiveBounds(List<ComponentInstance> componentInstances)
        {
            Bounds collectiveBounds = new Bounds(Vector3.zero, Vector3.zero);
            bool initialEncapsulation = false;
            foreach (ComponentInstance componentInstance in componentInstances)
            {
                if (!initialEncapsulation)
                {
                    initialEncapsulation = true;
                    // GetWorldBounds is passed as the size argument of Bounds, with GetWorldCentre
                    // as its centre.
                    collectiveBounds = new Bounds(componentInstance.GetWorldCentre(), componentInstance.GetWorldBounds());
                }
                else
                {
                    Bounds componentBounds = new Bounds(componentInstance.GetWorldCentre(), componentInstance.GetWorldBounds());
                    collectiveBounds.Encapsulate(componentBounds);
                }
            }

            return collectiveBounds;
        }

        /// <summary>
        /// Same result as the list overload over the group's visible members; the index must exist
        /// in the dictionary.
        /// </summary>
        public Bounds CalculateCollectiveBounds(int groupIndex)
        {
            Bounds collectiveBounds = new Bounds(Vector3.zero, Vector3.zero);
            bool initialEncapsulation = false;

            List<ComponentInstance> componentInstances = new List<ComponentInstance>();
            foreach (var item in _groupedComponentCollections[groupIndex])
            {
                if (item.IsGroupedComponentVisible)
                    componentInstances.Add(item.GetComponent<ComponentInstance>());
            }

            foreach (ComponentInstance componentInstance in componentInstances)
            {
                if (!initialEncapsulation)
                {
                    initialEncapsulation = true;
                    collectiveBounds = new Bounds(componentInstance.GetWorldCentre(), componentInstance.GetWorldBounds());
                }
                else
                {
                    Bounds componentBounds = new Bounds(componentInstance.GetWorldCentre(), componentInstance.GetWorldBounds());
                    collectiveBounds.Encapsulate(componentBounds);
                }
            }

            return collectiveBounds;
        }

        /// <summary>
        /// Applies the flag to every member, hidden ones included; GroupedComponent itself refuses
        /// to show a member marked hidden.
        /// </summary>
        public void SetGroupingVisibility(bool visibility)
        {
            _allIndicatorsVisible = visibility;

            foreach (KeyValuePair<int, List<GroupedComponent>> kvp in _groupedComponentCollections)
            {
                foreach (GroupedComponent groupedComponent in kvp.Value)
                {
                    SetGroupedComponentVisibility(groupedComponent, _allIndicatorsVisible);
                }
            }
        }

        public void SetGroupingVisibility(int groupIndex, bool visibility)
        {
            // While all indicators are shown, a single group cannot be shown or hidden on its own.
            if (_allIndicatorsVisible)
                return;

            foreach (var item in _groupedComponentCollections[groupIndex])
            {
                SetGroupedComponentVisibility(item, visibility);
            }
        }

        /// <summary>
        /// Leaves a member untouched when its swap state means the model is not on display: an
        /// original that is currently swapped out, or an alternative that is not visible.
        /// </summary>
        private void SetGroupedComponentVisibility(GroupedComponent groupedComponent, bool visibility)
        {
            if (groupedComponent.ComponentInstance.IsSwapComponentReferencePresent)
            {
                if (groupedComponent.ComponentInstance.OriginalComponentModel != null)
                {
                    if (groupedComponent.ComponentInstance.OriginalComponentModel.IsCurrentlySwapped)
                        return;
                }
                else
                {
                    if (!groupedComponent.ComponentInstance.AlternativeComponentModel.IsCurrentlyVisible)
                        return;
                }
            }

            groupedComponent.SetGroupingIndicatorVisibility(visibility);
        }
        private void Awake()
        {
            // Only the first instance claims the static; a second instance stays but is not
            // referenced by it.
            if (Instance == null)
            {
                Instance = this;
            }
        }
    }
}
