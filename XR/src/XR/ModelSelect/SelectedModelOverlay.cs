using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using XR.External;
using XR.General;
using XR.Utility;

namespace XR.ModelSelect
{
	/// <summary>
	/// Panel shown over the model list for one selected CAD file, listing its user-selectable
	/// experiences and outputs with sort and search, and forwarding the chosen load back to the
	/// linked select panel.
	/// </summary>
	public class SelectedModelOverlay : MonoBehaviour
	{
		[SerializeField] private TextMeshProUGUI	_modelNameText = null;			// Name of the selected model
		[SerializeField] private TextMeshProUGUI	_modelSizeText = null;			// Size of the selected model
		[SerializeField] private TextMeshProUGUI	_modelDateText = null;			// Modified Date of the selected model
		[SerializeField] private ModelButtonViewModel _modelTile = null;			// The model thumbnail
		[SerializeField] private Button				_modelTileButton = null;		// The button on the model thumbnail

		[Header("Experience Listing")]
		[SerializeField] private Transform							_additionalFileButtonContainer = null;				// Parent transform for the instantiated experience buttons
		[SerializeField] private AdditionalFileSelectionButton       _additionalFileSelectionButtonPrefab = null;		// Prefab for the experiences buttons
		[SerializeField] private GameObject							_noExperiencesMessage = null;						// Cover message for when there are no experiences available
		[SerializeField] private ScrollRect							_experienceScrollRect = null;						// The scroll rect for the additional file button listing

		[Header("Experience Sorting")]
		[SerializeField] private SortButton							_sortNameButton = null;								// Experience name sort button
		[SerializeField] private SortButton							_sortDateButton = null;								// Experience date sort button
		[SerializeField] private TMP_InputField						_searchInputField = null;							// Experience search text box
		[SerializeField] private GameObject							_clearSearchButton = null;							// Clear search button

		[Header("Default Load Options")]
		[SerializeField] private GameObject							_visualizationButton = null;						// The visualization only button

		[Header("Visualization Blocking Panel")]
		[SerializeField] private FileSelectBlockingPanel			_visBlockingPanel = null;							// Blocking panel to stop visualization actions when using a feature gated version of the executable

		FileCacheManager											_cacheManager = null;								// Reference to the cache manager to get thumbnails

		List<AdditionalFileSelectionButton>							_instantiatedAdditionalFileButtons = new List<AdditionalFileSelectionButton>();	// A list of instantiated experience buttons

		BaseSelectModelViewModel										_linkedSelectModelPanel = null;						// A reference to the model select panel, used for calling load methods in the select panel

		CADFile														_currentCADFile = null;								// The CAD file the this overlay is displaying
		ModelAdditionalFile[]										_modelAdditionalFiles = null;						// All the experiences associated with this overlay

		SortType													_currentSortType = SortType.DateDes;				// The current experience sort type
		bool														_hasInitialised = false;							// Has the overlay done its initialisation

		#region Public Methods

		/// <summary>
		/// Initialises the select model overlay with a refernce to the select model panel
		/// </summary>
		public void Initialise(BaseSelectModelViewModel selectModelPanel)
		{
			// Guarded so a second call does not wipe buttons already instantiated into the
			// container or replace the cache manager and panel links.
			if (!_hasInitialised)
			{
				_cacheManager = Managers.Get<FileCacheManager>();

				_linkedSelectModelPanel = selectModelPanel;

				// Destroy any test placeholders
				foreach (Transform item in _additionalFileButtonContainer)
				{
					// Destroy is deferred to the end of the frame, so these children are still
					// under the container until then; the button list starts empty and never holds
					// them.
					Destroy(item.gameObject);
				}

				// Date descending is the default, and the sort buttons are set to match so the UI
				// and _currentSortType agree before the first Display.
				_currentSortType = SortType.DateDes;
				SetSortButtonStates();

				_hasInitialised = true;
			}
		}

		/// <summary>
		/// Pass in a CAD file to display its details, and show the possible additional file selections
		/// </summary>
		public void Display(CADFile file)
		{
			// Re-linked on every display because Hide deactivates the tile.
			_modelTile.SetLinkedSelectModelViewModel(_linkedSelectModelPanel);

			// Store the current file
			_currentCADFile = file;

			// Display the CAD file details
			_modelNameText.text = file.Name;
			_modelSizeText.text = file.FileSize.ToSizeString();
			_modelDateText.text = file.ModifiedDate.ToDateTimeText();

			// Update the thumbnail
			_modelTile.SetFile(file, false, false);
			// The tile here only shows the thumbnail; clicking it must not start another
			// selection.
			_modelTileButton.interactable = false;

			// Filter the experiences and outputs to remove the binaries that users should not be able to visualise
			// Assign the associated cad file while sorting the experiences and outputs
			Experience[] experiences = AdditionalFileHelper.GetUserSelectableExperiences(file.Experiences);

			// GetUserSelectableExperiences returns an empty array rather than null for null input,
			// so this check never fails for results from that helper.
			if(experiences != null)
			{
				for(int experiencesIndex = 0; experiencesIndex < experiences.Length; experiencesIndex++)
				{
					// Each experience records its parent CAD file here, before sorting and
					// listing, so later selection knows which model to load with it.
					experiences[experiencesIndex].AssociatedCADFile = file;
				}
			}

			Output[] outputs = AdditionalFileHelper.GetUserSelectableOutputs(file.Outputs);
			foreach (var output in outputs)
			{
				output.ModifiedDate = file.ModifiedDate;
			}

			// Combine to one list of additional files
			var newfiles = experiences.ToList<ModelAdditionalFile>();
			// Experiences come first in the combined array, but the sort that follows reorders the
			// whole array, so this order is not kept.
			newfiles.AddRange(outputs.ToList<ModelAdditionalFile>());

			_modelAdditionalFiles = newfiles.ToArray();

			// Sorting also resets the scroll position and rebuilds the button listing, so no
			// separate refresh is needed.
			UpdateAdditionalFileListingSort();
			UpdateClearSearchButton();

			// Enable the visualise button
			_visualizationButton.SetActive(true);

			// If the user is not licensed to load files, show the blocking panel
			EFeatureType requiredFeature = EFeatureType.Visualization;
			// The listing is still shown when the licence check fails; only the blocking panel
			// stops visualization actions.
			if (!BaseLicensingManager.Instance.CheckUserFeatureAvailable(requiredFeature))
			{
				_visBlockingPanel.SetPanelActiveState(true, "User not licensed for Visualization");
			}
			else
			{
				_visBlockingPanel.SetPanelActiveState(false, "");
			}

			gameObject.SetActive(true);
		}

		/// <summary>
		/// Hide the model overlay
		/// </summary>
		public void Hide()
		{
			// Deactivated first, then state is cleared; any later show goes through Display, which
			// rebuilds all of it.
			gameObject.SetActive(false);

			// Clear the current file
			_currentCADFile = null;
			_modelAdditionalFiles = null;

			_modelNameText.text = "";
			_modelSizeText.text = "";
			_modelDateText.text = "";

			// Set without notify so clearing the search does not fire
			// OnSearchInputFieldValueChanged and rebuild a listing for a null file array.
			_searchInputField.SetTextWithoutNotify("");
			UpdateClearSearchButton();

			// If to be re displayed it always passes through Display(...) so will
			// reactivate the tile button there
			_modelTile.Deactivate();
		}

		#endregion

		#region Unity Inspector Methods

		public void OnCloseButtonPressed()
		{
			Hide();
		}

		public void OnVisualisationButtonPressed()
		{
			// A null experience means load the model for visualization only.
			_linkedSelectModelPanel.LoadModel(_currentCADFile, null);
			Hide();
		}

		public void OnExperienceSelected(Experience selectedExperience)
		{
			// The name is passed as a format argument, so braces in an experience name are
			// written as they are.
			Debug.LogFormat("OnExperienceSelected for experience with name = {0}", selectedExperience.Name);
			_linkedSelectModelPanel.LoadModel(_currentCADFile, selectedExperience);
			Hide();
		}

		public void OnOutputSelected(Output output, CADFile file)
		{
			Debug.LogFormat("OnOutputSelected for output with name = {0}", output.Name);
			_linkedSelectModelPanel.LoadModelOutput(output, file);
			Hide();
		}

		public void OnSortNameButtonPressed()
		{
			_sortNameButton.OnSortButtonPressed();
			_sortDateButton.SetButtonUnselected();

			// The name button has already toggled its own direction, so its SortDescending is read
			// after OnSortButtonPressed.
			_currentSortType = _sortNameButton.SortDescending ? SortType.NameDes : SortType.NameAsc;

			UpdateAdditionalFileListingSort();
		}

		public void OnSortDateButtonPressed()
		{
			_sortDateButton.OnSortButtonPressed();
			_sortNameButton.SetButtonUnselected();

			_currentSortType = _sortDateButton.SortDescending ? SortType.DateDes : SortType.DateAsc;

			UpdateAdditionalFileListingSort();
		}

		public void OnSearchInputFieldValueChanged()
		{
			// Search changes filter without re-sorting; _modelAdditionalFiles keeps the last sort
			// order.
			ResetAdditionalFileScrollBar();
			UpdateAdditionalFileListing();
			UpdateClearSearchButton();
		}

		public void OnClearSeachButtonPressed()
		{
			// Assigning text here, unlike SetTextWithoutNotify, fires the value-changed handler,
			// which rebuilds the listing.
			_searchInputField.text = "";
			UpdateClearSearchButton();
		}

		#endregion

		#region Private Methods
		/// <summary>
		/// Update the current list of displayed experiences
		/// </summary>
		private void UpdateAdditionalFileListing()
		{
			if (_instantiatedAdditionalFileButtons == null)
			{
				_instantiatedAdditionalFileButtons = new List<AdditionalFileSelectionButton>();
			}

			// Buttons are pooled: the first N are reused for the N matching files and the rest are
			// unlinked, never destroyed. For example, 5 buttons and 2 matches reuse buttons 0 and
			// 1 and unlink buttons 2 to 4.
			ModelAdditionalFile[] displayAdditionalFiles = GetFilteredAdditionalFiles(_modelAdditionalFiles);

			// Extensions to 'AdditionalFiles' did not have a modified date. If the 'additionalFile' is an
			// 'AdditionalFileType.Output' then assign the current cad file modified date to it.
			//
			// We could not have added this to the 'Output' class has 'ModelAdditionalFile' already had a
			// modified date property.

			int instantiatedButtonsCount = 0;

			foreach (var additionalFile in displayAdditionalFiles)
			{
				if (additionalFile is Output)
				{
					// Outputs take the CAD file's modified date each time the list is built, so
					// date sorting places them with the model date.
					additionalFile.ModifiedDate = _currentCADFile.ModifiedDate;
				}
                
                PrepareAdditionalFileSelectionButton(instantiatedButtonsCount)
                    .LinkAdditionalFile(additionalFile, _currentCADFile);

                instantiatedButtonsCount++;
			}

			if (displayAdditionalFiles.Length < _instantiatedAdditionalFileButtons.Count)
			{
				// Walks down from the last pooled button to the first unused index, which is the
				// count of displayed files.
				for (int i = (_instantiatedAdditionalFileButtons.Count - 1); i > (displayAdditionalFiles.Length - 1); i--)
				{
					_instantiatedAdditionalFileButtons[i].UnlinkAdditionalFile();
				}
			}

			// The empty message also covers a search that matches nothing, not only a model with
			// no files.
			_noExperiencesMessage.SetActive(instantiatedButtonsCount < 1);
		}

		/// <summary>
		/// Gets a button from the already instantiated buttons, or instantiates a new one
		/// based on the supplied count.
		/// </summary>
		/// <returns>The additional file selection button.</returns>
		/// <param name="count">Count.</param>
		AdditionalFileSelectionButton PrepareAdditionalFileSelectionButton(int count)
		{
            AdditionalFileSelectionButton additionalFileButton;
            
            // The count is the next index to fill, so a new button is created only when the pool
            // has no button at that index.
            if (count + 1 > _instantiatedAdditionalFileButtons.Count)
            {
                additionalFileButton = Instantiate(_additionalFileSelectionButtonPrefab, _additionalFileButtonContainer)
                    .GetComponent<AdditionalFileSelectionButton>();

                additionalFileButton.Initialise(this, _cacheManager, _modelTile);
                _instantiatedAdditionalFileButtons.Add(additionalFileButton);
            }
            else
            {
                additionalFileButton = _instantiatedAdditionalFileButtons[count];
            }

		    return additionalFileButton;
		}

		/// <summary>
		/// Sorts the current displayed list of additional files with the current sort type.
		/// </summary>
		private void UpdateAdditionalFileListingSort()
		{
			if (_modelAdditionalFiles != null)
			{
				// The array is sorted in place, so the filtered listing inherits this order.
				Array.Sort(_modelAdditionalFiles, new AdditionalFileSorter(_currentSortType));
			}

			ResetAdditionalFileScrollBar();
			UpdateAdditionalFileListing();
		}

		/// <summary>
		/// Based on the current search bar text, will filter the passed in experience list 
		/// </summary>
		ModelAdditionalFile[] GetFilteredAdditionalFiles(ModelAdditionalFile[] allDisplayAdditionalFiles)
		{
			// A null array, as after Hide, is treated as empty, so the listing shows no buttons.
			List<ModelAdditionalFile> listOfFiles = new List<ModelAdditionalFile>(allDisplayAdditionalFiles ?? new ModelAdditionalFile[0]);

			// If something has been entered into the search field
			if (!string.IsNullOrEmpty(_searchInputField.text))
			{
				// Remove anything that does not contain the search text
				for (int additionalFileIndex = listOfFiles.Count - 1; additionalFileIndex >= 0; additionalFileIndex--)
				{
					// Case-insensitive substring match on the name; a name that is null here would
					// throw.
					if (listOfFiles[additionalFileIndex].Name.IndexOf(_searchInputField.text, StringComparison.OrdinalIgnoreCase) < 0)
					{
						listOfFiles.RemoveAt(additionalFileIndex);
					}
				}
			}
			
			return listOfFiles.ToArray();			
		}

		/// <summary>
		/// Scroll the experience list back to the top
		/// </summary>
		private void ResetAdditionalFileScrollBar()
		{
			// 1 is the top of the scroll area in Unity's normalized scroll position.
			_experienceScrollRect.verticalNormalizedPosition = 1;
		}

		/// <summary>
		/// Only display the 'X' to clear the search when there is something in the search bar
		/// </summary>
		private void UpdateClearSearchButton()
		{
			_clearSearchButton.gameObject.SetActive(_searchInputField.text.Length > 0);
		}

		/// <summary>
		/// Set the visual states of the sort buttons
		/// </summary>
		void SetSortButtonStates()
		{
			_sortNameButton.SetButtonUnselected();
			_sortDateButton.SetButtonUnselected();

			switch (_currentSortType)
			{
				case SortType.NameAsc:
					_sortNameButton.SetInitialSelectedSortButton(false);
					break;

				case SortType.NameDes:
					_sortNameButton.SetInitialSelectedSortButton(true);
					break;

				case SortType.DateAsc:
					_sortDateButton.SetInitialSelectedSortButton(false);
					break;

				case SortType.DateDes:
					_sortDateButton.SetInitialSelectedSortButton(true);
					break;

				default:
					Debug.LogError("Unsupported sort type");
					break;
			}
		}
		#endregion
	}
}
