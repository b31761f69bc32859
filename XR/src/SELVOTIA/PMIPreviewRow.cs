using UnityEngine;
using UnityEngine.UI;
using TMPro;
using XR.General;
using Tallafen;
using Tallafen.ProductionLayout;

namespace SELVOTIA
{
	public class PMIPreviewRow : MonoBehaviour
	{
		#region PANEL ELEMENTS
		[SerializeField] private TextMeshProUGUI _pmiNameText = null;
		[SerializeField] private ProgressPanelViewModel _blockingProgressPanel = null;
		[SerializeField] private ErrorPanelViewModel _blockingErrorPanel = null;

		[Header("PMI State Visuals")]
		[SerializeField] private Image _toggleOnImage = null;
		[SerializeField] private Sprite _allOnSprite = null;
		[SerializeField] private Sprite _mixedSprite = null;
		#endregion

		private PMIExperienceManager _linkedPMIExperience;
		private PMIManager _pmiManager;
		private PMIInterfacePanel _pmiInterfacePanel;
		private PMIViewModel _pmiVM;
		/// <summary> The definition we should be matching the state of </summary>
		private PMIDefinition _currentPMIDefinition;
		private bool _statusLinked;

		#region COMPONENT ACCESS
		public ProgressPanelViewModel ProgressPanelVM => _blockingProgressPanel;
		public ErrorPanelViewModel ErrorPanelVM => _blockingErrorPanel;
		#endregion

		public void OnInstantiate(PMIExperienceManager pmiExperience)
		{
#if !UNITY_SERVER
			_pmiManager = PMIManager.Instance;
			_linkedPMIExperience = pmiExperience;
			_pmiInterfacePanel = PMIManager.Instance.InterfacePanel;
			_pmiVM = pmiExperience.PMIVM;
			_pmiVM.PMIViewModelLoaded = OnPMIViewModelLoaded;
#endif
		}
		public void DestroyPreviewRow()
		{
#if !UNITY_SERVER
			_pmiVM.PMIViewModelLoaded = null;
			if (_statusLinked && _pmiManager != null)
			{
				_pmiVM.CurrentPMIDefinitionChanged -= OnPMIStatusChanged;
				_currentPMIDefinition.ElementVisibilityStateChanged -= OnPMIElementVisibilityStateChanged;
				_statusLinked = false;
			}
#endif
		}

		public void OnRowButtonPressed() => _pmiInterfacePanel.OnPMISelected(_linkedPMIExperience);
		public void OnQuickPMITogglePressed(bool isOn)
		{
			if (_currentPMIDefinition != null)
			{
				_currentPMIDefinition.PMIElementVisibilityChanged(!_currentPMIDefinition.PMIElementEnabled);
			}
		}
		
		public void SetPreviewRowDetails() => UpdateTextElements();

		private void OnPMIViewModelLoaded()
		{
			_pmiVM.CurrentPMIDefinitionChanged = OnPMIStatusChanged;
			_currentPMIDefinition = _pmiVM.CurrentPMIDefinition;
			_currentPMIDefinition.ElementVisibilityStateChanged += OnPMIElementVisibilityStateChanged;
			OnPMIElementVisibilityStateChanged(_currentPMIDefinition.ElementVisibilityState);
			_statusLinked = true;
		}
		
		private void UpdateTextElements() { _pmiNameText.text = _linkedPMIExperience.ModelDisplayName; }

		private void OnPMIStatusChanged(PMIDefinition newPMIDefinition)
		{
			_currentPMIDefinition.ElementVisibilityStateChanged -= OnPMIElementVisibilityStateChanged;

			_currentPMIDefinition = newPMIDefinition;
			
			_currentPMIDefinition.ElementVisibilityStateChanged += OnPMIElementVisibilityStateChanged;

			OnPMIElementVisibilityStateChanged(_currentPMIDefinition.ElementVisibilityState);
		}

		private void OnPMIElementVisibilityStateChanged(PMIElement.PMIElementVisibilityState newVisibilityState)
		{
			_toggleOnImage.gameObject.SetActive(true);
			switch (newVisibilityState)
			{
				case PMIElement.PMIElementVisibilityState.On:
					_toggleOnImage.sprite = _allOnSprite;
					break;
				case PMIElement.PMIElementVisibilityState.Off:
					_toggleOnImage.gameObject.SetActive(false);
					break;
				case PMIElement.PMIElementVisibilityState.Mixed:
					_toggleOnImage.sprite = _mixedSprite;
					break;
			}
		}
	}
}
