using XR.External;
using XR.General;
using XR.ManageCache;
using XR.Utility;

namespace XR.ModelSelect
{
  /// <summary>
  /// One row in the additional file list of a model: an experience is shown and gated as by
  /// ExperienceSelectionButton; an output is shown by name and date and is blocked offline when
  /// it is not cached.
  /// </summary>
  public class AdditionalFileSelectionButton : ExperienceSelectionButton
  {
    private Output _linkedOutput;
    private CADFile _linkedCADFile;

    ///-Sets the file being displayed with this button
    ///-CALLED EXTERNALLY
    public void LinkAdditionalFile(ModelAdditionalFile additionalFile, CADFile linkedCADFile)
    {
      _linkedOutput = additionalFile as Output;
      _linkedCADFile = linkedCADFile;
      if (_linkedOutput == null)
      {
        LinkExperience(additionalFile as Experience, linkedCADFile);
        return;
      }

      _experienceIcon.sprite = AdditionalFileHelper.Instance.GetSpriteForOutput(_linkedOutput);
      _experienceNameText.text = _linkedOutput.Name;
      _experienceDateText.text = _linkedOutput.ModifiedDate.ToDateTimeText();
      bool available = WebClientManager.Instance.IsEnabled
        || Managers.Get<FileCacheManager>().GetCachedStatus(CachedFile.CachedFileType.Output, _linkedOutput.Id);
      _blockingPanel.SetPanelActiveState(!available, "Output not available in Cache");
      gameObject.SetActive(true);
    }

    ///-Removes file being displayed with this button
    ///-CALLED EXTERNALLY
    public void UnlinkAdditionalFile()
    {
      _linkedOutput = null;
      _linkedCADFile = null;
      UnlinkExperience();
    }

    ///-On button pressed, opens the experience or output shown
    ///-CALLED EXTERNALLY
    public void OnAdditionalFileSelectionButtonPressed()
    {
      if (_linkedOutput != null)
      {
        _selectedModelOverlay.OnOutputSelected(_linkedOutput, _linkedCADFile);
        return;
      }
      OnExperienceSelectionButtonPressed();
    }
  }
}
