/*
 * Settings panel that loads the double-sided and transition-mode toggles from ApplicationManager
 * on Show and writes them back on Apply, which also hides the panel. Show also fills in the cached
 * file count and size, and shows a config-file override toggle when the boot config carries
 * settings overrides. Apply saves that toggle to PlayerPrefs only while it is visible. Subclasses
 * read the toggles through protected properties and can dim the content panel.
 */
using Solrelia.BootFiles;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using XR.External;
using XR.General;

namespace XR.ModelSelect
{
  public class BaseSettingsViewModel : MonoBehaviour
  {
    //---Base Class UI Componets---
    [Header("Base Class UI Elements")]
    [SerializeField] private Button _manageCacheButton = null;
    [SerializeField] private TextMeshProUGUI _cacheFilesText = null;
    [SerializeField] private TextMeshProUGUI _cacheSizeText = null;
    [SerializeField] private Toggle _doubleSidedRenderingToggle = null;
    [SerializeField] private Toggle _transitionModeToggle = null;

    //---Config File Override Options---
    [Header("Config File Override")]
    [SerializeField] private Toggle _configFileOverrideToggle = null;

    [SerializeField] private CanvasGroup _contentPanelCanvasGroup = null;

    protected bool IsDoubleSidedToggleOn
    {
      get
      {
        return _doubleSidedRenderingToggle.isOn;
      }
    }

    protected bool IsTransitionModeToggleOn
    {
      get
      {
        return _transitionModeToggle.isOn;
      }
    }

    public virtual void Show()
    {
      if (BaseBootFilesManager.Instance.ConfigFileFound && BaseBootFilesManager.Instance.ConfigFileContainsSettingsOverrides)
      {
        _configFileOverrideToggle.gameObject.SetActive(true);
        // The stored string is the one Apply writes, "true" or "false"; with nothing stored, the
        // override defaults to on.
        _configFileOverrideToggle.isOn = bool.Parse(PlayerPrefs.GetString(ApplicationManager.Instance.ConfigFileOverride, "true"));
      }

      UpdateCacheSettings();
      SetUIElements();
      gameObject.SetActive(true);
    }

    ///-Sets the basic UI elements common to both panels
    ///-CALLED INTERNALLY
    public virtual void SetUIElements()
    {
      _doubleSidedRenderingToggle.isOn = ApplicationManager.Instance.IsDoubleSided;
      _transitionModeToggle.isOn = ApplicationManager.Instance.IsTransitionMode;
    }

    public virtual void Apply()
    {
      // The toggle is visible only when Show found settings overrides, so the choice is saved only
      // when it was offered.
      if (_configFileOverrideToggle.gameObject.activeSelf)
      {
        if (_configFileOverrideToggle.isOn)
        {
          PlayerPrefs.SetString(ApplicationManager.Instance.ConfigFileOverride, "true");
        }
        else
        {
          PlayerPrefs.SetString(ApplicationManager.Instance.ConfigFileOverride, "false");
        }
      }
      ApplicationManager.Instance.SetDoubleSided(_doubleSidedRenderingToggle.isOn);
      ApplicationManager.Instance.SetTransitionMode(_transitionModeToggle.isOn);
      gameObject.SetActive(false);
    }

    ///-Updates the amount of cached files and size of cache.
    ///-CALLED INTERNALLY
    public void UpdateCacheSettings()
    {
      Managers.Get<FileCacheManager>().GetTotals(out int files, out int size);
      _cacheFilesText.text = files.ToString();
      // Above 9999 the size is divided by 1024 with integer division, so 20480 shows as "20 MB".
      // From 1 to 9999 it is shown as is, for example "512KB". Zero or below shows "0 KB".
      _cacheSizeText.text = size > 9999 ? (size / 1024).ToString() + " MB" : size > 0 ? size.ToString() + "KB" : "0 KB";
    }

    protected void ChangeContentPanelInteractability(bool isInteractable)
    {
      _contentPanelCanvasGroup.interactable = isInteractable;
      // Non-interactable content is also faded to 0.2 alpha, while interactable content is fully
      // opaque.
      _contentPanelCanvasGroup.alpha = isInteractable ? 1.0f : 0.2f;
    }
  }
}
