using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using XR.External;
using XR.Utility;
using System;
using Tallafen.ProductionLayout;

namespace XR.ModelSelect
{
  ///-Model Selection overlay for the ouputs of Models
  ///-Holds Model information and the Outputs for the Model listing of the Model
  ///-CALLED EXTERNALLY
  public class LayoutSelectOutput : MonoBehaviour
  {
    /// <summary>
    /// Buttons are pooled and reused across displays; extras are hidden rather than destroyed.
    /// </summary>
    List<OutputDisplayButton> _instantiatedOutputDisplayButtons = new List<OutputDisplayButton>();

    SortType _currentSortType = SortType.DateDes;

    [SerializeField] TextMeshProUGUI _modelNameText = null;
    [SerializeField] TextMeshProUGUI _modelSizeText = null;
    [SerializeField] TextMeshProUGUI _modelDateText = null;
    [SerializeField] Image _modelThumbnail = null;

    [Header("Outputs Listing")]
    [SerializeField] Transform _outputButtonContainer = null;
    [SerializeField] OutputDisplayButton _outputSelectButtonPrefab = null;
    [SerializeField] GameObject _noOutputsMessage = null;
    [SerializeField] ScrollRect _outputsScrollRect = null;

    [Header("Outputs Sorting")]
    [SerializeField] SortButton _sortNameButton = null;
    [SerializeField] SortButton _sortDateButton = null;

    [Header("Default Load Options")]
    [SerializeField] GameObject _loadDefaultButton = null;
    [SerializeField] FileSelectBlockingPanel _loadDefaultBlockingPanel = null;

    BaseSelectModelViewModel _linkedSelectModelPanel = null;

    CADFile _currentCADFile = null;

    Output[] _modelOutputFiles = null;

    private bool _hasInitialised = false;

    ///-Initialse the panel for display, sets parent SelectModelOverlay, sets Sorting state to Date Descending
    ///-CALLED EXTERNALLY
    public void Initialise(BaseSelectModelViewModel selectModelPanel)
    {
      // Only the first call takes effect, so the panel link and default Date Descending sort
      // survive later calls; a sort chosen by the user persists between displays.
      if (!_hasInitialised)
      {
        _linkedSelectModelPanel = selectModelPanel;
        _currentSortType = SortType.DateDes;
        SetSortButtonStates();

        _hasInitialised = true;
      }
    }

    ///-Displays the panel, taking a file to display the outputs for
    ///-CALLED EXTERNALLY
    public void Display(CADFile file)
    {
      _currentCADFile = file;

      _modelNameText.text = file.Name;
      _modelSizeText.text = file.FileSize.ToSizeString();
      _modelDateText.text = file.ModifiedDate.ToDateTimeText();
      _modelThumbnail.sprite = file.ImageSprite;

      // Only outputs the helper marks user-selectable are listed; the result is sorted in place
      // afterwards.
      _modelOutputFiles = AdditionalFileHelper.GetUserSelectableOutputs(file.Outputs);

      //Sort CAD File list and update listing
      UpdateOutputListingSort();

      _loadDefaultButton.SetActive(true);
      // When this file is already loaded as scenery, loading its default is blocked.
      bool isLayoutLoaded = BaseComponentManager.Instance.IsSceneryAlreadyLoaded(file.Id);
      _loadDefaultBlockingPanel.SetPanelActiveState(isLayoutLoaded, "Loaded as Scenery");
      gameObject.SetActive(true);
    }

    ///-Hides the panel, for closing or opening other file
    ///-CALLED EXTERNALLY
    public void Hide()
    {
      gameObject.SetActive(false);

      _currentCADFile = null;
      _modelOutputFiles = null;
      _modelNameText.text = "";
      _modelSizeText.text = "";
      _modelDateText.text = "";
    }

    ///-On Close button pressed
    ///-CALLED EXTERNALLY
    public void OnCloseButtonPressed()
    {
      Hide();
    }

    ///-On Load Default button pressed, restricted if user has opened layout
    ///-CALLED EXTERNALLY
    public void OnLoadDefaultPressed()
    {
      // A null output means the model is loaded without a specific output.
      _linkedSelectModelPanel.LoadModel(_currentCADFile, null);
      Hide();
    }

    ///-SOn output selected, loads output into ViewMode for user
    ///-CALLED EXTERNALLY
    public void OnOutputSelected(Output output, CADFile file)
    {
      _linkedSelectModelPanel.LoadModelOutput(output, file);
      Hide();
    }

    ///-On Sort by name button pressed
    ///-CALLED EXTERNALLY
    public void OnSortNameButtonPressed()
    {
      _sortNameButton.OnSortButtonPressed();
      _sortDateButton.SetButtonUnselected();
      // The button toggles its own direction first, and the sort type is then read from it, so
      // press order matters.
      _currentSortType = _sortNameButton.SortDescending ? SortType.NameDes : SortType.NameAsc;
      UpdateOutputListingSort();
    }

    ///-On Sort by date button pressed
    ///-CALLED EXTERNALLY
    public void OnSortDateButtonPressed()
    {
      _sortDateButton.OnSortButtonPressed();
      _sortNameButton.SetButtonUnselected();
      _currentSortType = _sortDateButton.SortDescending ? SortType.DateDes : SortType.DateAsc;
      UpdateOutputListingSort();
    }

    ///-Updates the listing of outputs to display
    ///-Assumes that the output array is already sorted
    ///-CALLED INTERNALLY
    private void UpdateAdditionalFileListing()
    {
      //Create the list if it hasn't already been, this is to initialise the listing only when needed
      if (_instantiatedOutputDisplayButtons == null)
      {
        _instantiatedOutputDisplayButtons = new List<OutputDisplayButton>();
      }

      int displayCount = 0;
      foreach (var output in _modelOutputFiles)
      {
        // Each output takes its parent model's modified date, so date sorting groups nothing by
        // output; this overwrite happens after sorting.
        output.ModifiedDate = _currentCADFile.ModifiedDate;

        //Gets the button setup for display
        PrepareAdditionalOutputDisplayButton(displayCount)
        //Displays the file
        .DisplayOutput(output, _currentCADFile);

        displayCount++;
      }

      // Pooled buttons past the number of outputs are hidden from the end down, e.g. 5 buttons and
      // 3 outputs hides indices 4 and 3.
      if (_modelOutputFiles.Length < _instantiatedOutputDisplayButtons.Count)
      {
        //Hides additional non filled buttons
        for (int i = _instantiatedOutputDisplayButtons.Count - 1; i > _modelOutputFiles.Length - 1; i--)
        {
          _instantiatedOutputDisplayButtons[i].HideAndUnlink();
        }
      }

      // The empty message shows when no output was displayed, including for an empty output array.
      _noOutputsMessage.SetActive(displayCount < 1);
    }

    ///-Called when updating the model display to get the OutputDisplayButton
    ///-If one doesn't exist, creates a new instance of the prefab
    ///-Returns the OutputDisplayButton at the given index
    ///-CALLED INTERNALLY
    private OutputDisplayButton PrepareAdditionalOutputDisplayButton(int count)
    {
      OutputDisplayButton displayButton;
      // A new button is created only when the index is past the pool; indices are requested in
      // order from 0, so the pool grows by one at a time.
      if (count + 1 > _instantiatedOutputDisplayButtons.Count)
      {
        displayButton = Instantiate(_outputSelectButtonPrefab, _outputButtonContainer).GetComponent<OutputDisplayButton>();
        displayButton.Initialise(this);
        _instantiatedOutputDisplayButtons.Add(displayButton);
      }
      else
      {
        displayButton = _instantiatedOutputDisplayButtons[count];
      }

      return displayButton;
    }

    ///-Sorts the listing before displaying
    ///-CALLED INTERNALLY
    private void UpdateOutputListingSort()
    {
      if (_modelOutputFiles != null)
      {
        // The array is sorted in place; a null array skips sorting but UpdateAdditionalFileListing
        // still iterates it.
        Array.Sort(_modelOutputFiles, new AdditionalFileSorter(_currentSortType));
      }

      ResetAdditionalFileScrollBar();
      UpdateAdditionalFileListing();
    }

    ///-Resets the scroll bar of additional files to the default position
    ///-CALLED INTERNALLY
    private void ResetAdditionalFileScrollBar()
    {
      // A normalized position of 1 is the top of a vertical scroll view.
      _outputsScrollRect.verticalNormalizedPosition = 1;
    }

    ///-Sets the sort button states on first open of panel
    ///-CALLED INTERNALLY
    private void SetSortButtonStates()
    {
      // Both are cleared first so only the button matching the current sort shows selected; true
      // marks descending.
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
  }
}
