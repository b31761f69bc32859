/*
 * Keeps at most one PMIExperienceManager per model instance id, each created from a prefab as a
 * child of this object. After each add or clear, it tells ApplicationManager whether any PMI is
 * tracked. Initialise must run before PMI is managed; it sets up the interface panel hidden and
 * ignores later calls. The first object to wake becomes the static Instance.
 */
using System.Collections.Generic;
using UnityEngine;
using XR.External;

namespace SELVOTIA
{
    /// <summary>
    /// Keeps one PMI experience per model instance and the PMI interface panel, which is available
    /// only while an instance has PMI.
    /// </summary>
    public class PMIManager : MonoBehaviour
    {
        public static PMIManager Instance { get; private set; }

        [SerializeField]
        private PMIExperienceManager _pmiExperienceManagerPrefab = null;
        [SerializeField]
        private PMIInterfacePanel _pmiInterfacePanel = null;

        private readonly Dictionary<int, PMIExperienceManager> _pmiExperienceManagers = new Dictionary<int, PMIExperienceManager>();
        private bool _hasInitialised;

        public PMIInterfacePanel InterfacePanel => _pmiInterfacePanel;

        public void Initialise()
        {
            // The guard keeps a second call from initialising the panel again and hiding it.
            if (_hasInitialised) return;
            _pmiInterfacePanel.Initialise(this);
            _pmiInterfacePanel.SetPanelIsShowing(false);
            _hasInitialised = true;
        }

        public void SetPMIAvailable(bool pmiAvailable)
        {
            _pmiInterfacePanel.SetPanelIsAvailable(pmiAvailable);
        }

        /// <summary>
        /// Loads the instance's PMI experiences; an instance's earlier PMI is replaced.
        /// </summary>
        public void ManageNewPMIExperience(int instanceId, Transform modelTransform, CADFile modelFile, List<Experience> pmiExperiences)
        {
            // Removing first keeps the Add below from throwing on a duplicate instance id.
            RemoveTrackedPMIExperience(instanceId);
            PMIExperienceManager pmiExperience = Instantiate(_pmiExperienceManagerPrefab, transform).GetComponent<PMIExperienceManager>();
            // Initialise must come before LoadPMIExperiences, because loading uses the preview row
            // that Initialise fetches.
            pmiExperience.Initialise(this);
            _pmiExperienceManagers.Add(instanceId, pmiExperience);
            pmiExperience.LoadPMIExperiences(instanceId, modelTransform, modelFile, pmiExperiences);
            UpdatePMIUIAvailability();
        }

        public void ClearPMIPanels()
        {
            foreach (var pmiExperience in _pmiExperienceManagers.Values)
            {
                pmiExperience.DestroyExperience();
            }
            // The dictionary is cleared only after the loop, because removing entries during the
            // foreach would throw.
            _pmiExperienceManagers.Clear();
            UpdatePMIUIAvailability();
        }

        public void RemoveTrackedPMIExperience(int instanceId)
        {
            // An id with no tracked experience is ignored.
            if (_pmiExperienceManagers.TryGetValue(instanceId, out var pmiExperience))
            {
                pmiExperience.DestroyExperience();
                _pmiExperienceManagers.Remove(instanceId);
            }
        }

        private void UpdatePMIUIAvailability()
        {
            ApplicationManager.Instance.SetPMIAvailable(_pmiExperienceManagers.Count > 0);
        }

        private void Awake()
        {
            // Later copies keep running but never replace the first Instance.
            if (Instance == null)
            {
                Instance = this;
            }
        }

        private void OnDestroy()
        {
            // Only the registered instance clears the reference, so destroying a later copy leaves
            // it in place.
            if (Instance == this)
            {
                Instance = null;
            }
        }
    }
}
