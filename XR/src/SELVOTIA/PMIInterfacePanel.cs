using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Tallafen;
using Tallafen.ProductionLayout;
using TMPro;
using Unity.Netcode;
using XR.CADLoad;
using XR.General;

namespace SELVOTIA
{
	public class PMIInterfacePanel : BasePanelBehaviour
	{
		/// <summary> What the interface panel should be showing </summary>
		private enum InterfaceState { Overview, SinglePMIControl, NoPMIs }
		/// <summary> Interface panel's current mode </summary>
		private InterfaceState _currentInterfaceState = InterfaceState.NoPMIs;
		/// <summary> Cache the instantiated rows, to facilitate easy removal when needed </summary>
		private Dictionary<PMIExperienceManager, PMIPreviewRow> _instantiatedPreviewRows = new Dictionary<PMIExperienceManager, PMIPreviewRow>();

		#region PANEL ELEMENTS
		[Header("General Panel Interface Elements")]
		[SerializeField] private TextMeshProUGUI _titleText = null;
		[SerializeField] private GameObject _backButton = null;
		[SerializeField] private GameObject _minimiseButton = null;

		[Header("PMI Overview Panel")]
		[SerializeField] private GameObject _pmiOverviewPanel = null;
		/// <summary> The row we instantiate to aid navigation </summary>
		[SerializeField] private PMIPreviewRow _pmiPreviewRowPrefab = null;
		/// <summary> The parent object for instantiated preview rows</summary>
		[SerializeField] private Transform _pmiPreviewRowParent = null;
		[SerializeField] private GameObject _controlAllButtonsContainer = null;

		[Header("Single PMI Control Panel")]
		[SerializeField] private SinglePMIControlPanel _singlePMIControlPanel = null;

		[Header("Overlay Panels")]
		[SerializeField] private ProgressPanelViewModel _progressPanel = null;
		[SerializeField] private ErrorPanelViewModel _errorPanel = null;
		#endregion

		private PMIManager _pmiManager;
		/// <summary> The currently selected PMI on the pmi overview panel </summary>
		private PMIExperienceManager _currentPMI;

		#region COMPONENT ACCESS
		public ProgressPanelViewModel ProgressPanelVM => _progressPanel;
		public ErrorPanelViewModel ErrorPanelVM => _errorPanel;
		#endregion

		public static PMIInterfacePanel Instance { get; private set; }

		public void Initialise(PMIManager pmiManager)
		{
			if (Instance == null)
			{
				Instance = this;
			}
			InitialisePanel();

			_pmiManager = pmiManager;
			
			ClearPMIPreviewRows();
			SetInterfaceState(InterfaceState.Overview);
		}
		public void AddPMIExperienceManager(PMIExperienceManager pmiTallafen)
		{
			if (_instantiatedPreviewRows.ContainsKey(pmiTallafen))
			{
				Debug.LogError("PMIInterfacePanel already has a preview row for pmiTallafen = " + pmiTallafen.name);
				return;
			}

			// Add a row to PMI list
			PMIPreviewRow rowInstance = Instantiate(_pmiPreviewRowPrefab, _pmiPreviewRowParent);
			PMIPreviewRow row = rowInstance.GetComponent<PMIPreviewRow>();
			row.OnInstantiate(pmiTallafen);

			_instantiatedPreviewRows.Add(pmiTallafen, row);

			// In case this is the first PMI being loaded on this client
			if (_currentInterfaceState == InterfaceState.NoPMIs)
			{
				SetInterfaceState(InterfaceState.Overview);
			}
		}

		public void RemovePMIExperienceManager(PMIExperienceManager pmiTallafen)
		{
#if !UNITY_SERVER
			// If we're currently displaying a PMI that's being destroyed, return to pmi overview
			if (_singlePMIControlPanel.CurrentPMIExperience == pmiTallafen)
			{
				SetInterfaceState(InterfaceState.Overview);

			}
			// Remove row from overview list
			if (_instantiatedPreviewRows.ContainsKey(pmiTallafen))
			{
				_instantiatedPreviewRows[pmiTallafen].DestroyPreviewRow();
				Destroy(_instantiatedPreviewRows[pmiTallafen].gameObject);
				_instantiatedPreviewRows.Remove(pmiTallafen);
			}
			else
			{
				Debug.LogError("PMIInterfacePanel has no preview row for pmiTallafen = " + pmiTallafen.name);
			}

			// If we have no PMIs left, show the no PMIs state
			if (_instantiatedPreviewRows.Count < 1)
			{
				SetInterfaceState(InterfaceState.NoPMIs);
			}
#endif
		}
		public PMIPreviewRow GetPreviewRowForPMITallafen(PMIExperienceManager pmiTallafen)
		{
			if (_instantiatedPreviewRows.ContainsKey(pmiTallafen))
			{
				return _instantiatedPreviewRows[pmiTallafen];
			}
			return null;
		}

		public void OnPMISelected(PMIExperienceManager pmi)
		{
			_currentPMI = pmi;
			
			// Ensure panel is showing
			SetPanelIsShowing(true);
			
			_singlePMIControlPanel.DisplayPMI(pmi, LayoutBehaviour.Instance == null);
			
			SetInterfaceState(InterfaceState.SinglePMIControl);
		}

		public void SetMinimiseButtonActive(bool active)
		{
			_minimiseButton.SetActive(active);
		}
		
		public void SetTitleText(string titleText) => _titleText.text = titleText;
		
		public void SetPanelVisibility(bool isOn) => gameObject.SetActive(isOn);
		public void OnBackButtonPressed() => SetInterfaceState(InterfaceState.Overview);

		private void SetInterfaceState(InterfaceState state)
		{
			_currentInterfaceState = state;

			_pmiOverviewPanel.SetActive(_currentInterfaceState == InterfaceState.Overview);
			_singlePMIControlPanel.gameObject.SetActive(_currentInterfaceState == InterfaceState.SinglePMIControl);
			
			_backButton.gameObject.SetActive(state == InterfaceState.SinglePMIControl && LayoutBehaviour.Instance != null);

			switch (state)
			{
				case InterfaceState.NoPMIs:
					SetTitleText("No PMIs");
					break;
				case InterfaceState.SinglePMIControl:
					SetTitleText(_currentPMI.ModelDisplayName);
					break;
				case InterfaceState.Overview:
					SetTitleText("PMI");
					break;
			}
		}
		private void ClearPMIPreviewRows()
		{
			foreach (Transform child in _pmiPreviewRowParent)
			{
				Destroy(child.gameObject);
			}
		}
		private void Awake() => Instance = this;
	}
}
