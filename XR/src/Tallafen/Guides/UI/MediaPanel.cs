using System;

using TMPro;

using UnityEngine;
using UnityEngine.UI;

namespace Tallafen.Guides.UI
{
    /// <summary>
    /// The author's media panel: how new models are placed (as an assembly, at their CAD position),
    /// the point cloud toggle and the model loading progress.
    /// </summary>
    public class MediaPanel : MonoBehaviour, IStepMonitor
    {
        public static MediaPanel Instance { get; private set; }

        [SerializeField] private Toggle _assemblyToggle;
        [SerializeField] private Toggle _cadPositionToggle;
        [SerializeField] private Toggle _pointCloudToggle;

        [Header("Progress")]
        [SerializeField] private GameObject _progressPanel;
        [SerializeField] private TextMeshProUGUI _progressText;

        public Toggle AssemblyToggle => _assemblyToggle;
        public Toggle CADPositionToggle => _cadPositionToggle;

        public void Initialise()
        {
            HideProgressPanel();
            PointCloudCheck();
        }

        /// <summary>
        /// The point cloud toggle is offered only while the guide holds a point cloud.
        /// </summary>
        public void PointCloudCheck()
        {
            GuidesManager guidesManager = GuidesManager.Instance;
            if (_pointCloudToggle && guidesManager != null && guidesManager.DataManager != null)
            {
                _pointCloudToggle.gameObject.SetActive(guidesManager.DataManager.PointClouds.Count > 0);
            }
        }

        public void ShowProgressPanel(string modelName)
        {
            if (_progressText) { _progressText.text = String.Format("Loading '{0}'", modelName); }
            if (_progressPanel) { _progressPanel.SetActive(true); }
        }

        public void HideProgressPanel()
        {
            if (_progressPanel) { _progressPanel.SetActive(false); }
        }

        public void LoadAStep(Guid stepId)
        {
            PointCloudCheck();
        }

        public void UnloadAStep(Guid stepId)
        {
        }

        private void Awake()
        {
            Instance = this;
        }
    }
}
