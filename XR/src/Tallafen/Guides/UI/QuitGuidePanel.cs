using Tallafen.Guides.Comments;
using System;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using XR.General;

namespace Tallafen.Guides.UI
{
    /// <summary>
    /// Quit guide panel. If in author mode
    /// </summary>
    public class QuitGuidePanel : GuidesBasePanel
    {
        [Header("Panel Object")]
        [SerializeField] private RectTransform[] _layoutRects;
        
        [Header("Error Panel")]
        [SerializeField] private ErrorPanelViewModel _errorPanel;

        [Header("Text elements")]
        [SerializeField] private TextMeshProUGUI _titleText;
        [SerializeField] private TextMeshProUGUI _messageText;

        [Header("Buttons")]
        [SerializeField] private GameObject _yesButton;
        [SerializeField] private GameObject _noButton;
        [SerializeField] private GameObject _saveButton;
        [SerializeField] private GameObject _saveAsNewButton;
        [SerializeField] private GameObject _exitWithoutSavingButton;

        [Header("Save Slider")]
        [SerializeField] private GameObject _sliderObject;
        [SerializeField] private Slider _slider; 
        [SerializeField] private TextMeshProUGUI _sliderText;
        
        private const string AUTHOR_MESSAGE = "Would you like to save the guide?";
        private const string OPERATOR_MESSAGE = "Are you sure you want to quit?";

        /// <summary>
        /// Shows the exit panel, and spawns it in a fixed position if VR. This dynamically alters the panel depending
        /// on whether the guide is in author mode or operator mode.
        /// </summary>
        public override void ShowPanel()
        {
            if (PlatformHandler.IsVR)
            {
                base.transform.position = GuidesUI.Instance.PanelSpawnPosition;
            }

            _titleText.text = "Quit";

            // Reset every time the panel is shown, because SaveGuide clears it while a save is
            // running.
            _canBeClosed = true;

            bool isOperatorMode = GuidesManager.Instance.IsOperatorMode;

            _messageText.text = isOperatorMode ? OPERATOR_MESSAGE : AUTHOR_MESSAGE;

            _yesButton.SetActive(isOperatorMode);

            _noButton.SetActive(isOperatorMode);
            
            // The plain save button is hidden for a protected guide; "save as new" stays
            // available.
            _saveButton.SetActive(!isOperatorMode && !GuidesManager.Instance.DataManager.GuideProtected);
            
            _saveAsNewButton.SetActive(!isOperatorMode);
            
            _exitWithoutSavingButton.SetActive(!isOperatorMode);
            
            // Any error left over from an earlier failed save is cleared when the panel reopens.
            _errorPanel.Close();
            
            GuideSnapCommentManager.Instance.Hide();

            RebuildLayout();
            
            base.ShowPanel();
        }

        /// <summary>
        /// Saves the guide when clicking the save button. If the guide is protected, it overrides an exiting save
        /// </summary>
        public async Task SaveProtectedGuide()
        {
            // onProtect skips the protected-guide check, so this overwrites an existing protected
            // guide instead of saving as new.
            await SaveGuide(false, false, onProtect: true);
        }

        /// <summary>
        /// Saves the guide when clicking the save button. If the guide is protected
        /// </summary>
        public async void SaveClicked()
        {
            await SaveGuide(false, false);
        }

        /// <summary>
        /// Saves the guide as new when clicking the save as new button
        /// </summary>
        public async void SaveAsNewClicked()
        {
            await SaveGuide(true, false);
        }
        
        /// <summary>
        /// Saves the guide when exiting through the save button
        /// </summary>
        public async void SaveClickedOnExit()
        {
            await SaveGuide(false, true);
        }

        /// <summary>
        /// Saves the guide as new when exiting through the save as new button
        /// </summary>
        public async void SaveAsNewClickedOnExit()
        {
            await SaveGuide(true, true);
        }

        /// <summary>
        /// When clicking yes, the guide manager's ExitGUides method is called
        /// </summary>
        public async void ExitYesClicked()
        {
            if (!GuidesManager.Instance.IsAuthorMode && GuidesCommentsManager.Instance.CommentsAddedThisSession)
            {
                // Operators who added comments have the guide saved on exit; commentSaving also
                // skips the protected-guide check and SaveGuide then exits through onExit.
                await SaveGuide(false, true, commentSaving: true);
            }

            // In the comment-saving path SaveGuide has already exited, so these calls run a second
            // time.
            ClosePanel();
            
            GuidesManager.Instance.ExitGuides();
        }
        

        /// <summary>
        /// Shows the error panel. Allows for a callback action.
        /// </summary>
        /// <param name="title">The title of the error</param>
        /// <param name="message">The message on the error panel</param>
        /// <param name="onClose">The callback function for when the error panel closes</param>
        public void ShowErrorPanel(string title, string message, Action onClose = null)
        {
            _errorPanel.ShowError(title, message, true);
            
            if(onClose != null)
            {
                _errorPanel.SetCloseAction(() => { onClose(); });
            }
        }

        /// <summary>
        /// Saves the guide, and shuts down the application if closing the app through the yes button
        /// </summary>
        /// <param name="asNew">Whether the save is new or an update</param>
        /// <param name="onExit">Whether to quit the guide or not</param>
        private async Task SaveGuide(bool asNew, bool onExit, bool onProtect = false, bool commentSaving = false)
        {
            GuideSnapCommentManager.Instance.Hide();
            
            // The panel cannot be closed while saving, and every action button is hidden until it
            // is shown again.
            _canBeClosed = false;
            _titleText.text = "Save";
            _messageText.text = commentSaving ? "Saving comments..." : "Saving...";
            _yesButton.SetActive(false);
            _saveButton.SetActive(false);
            _saveAsNewButton.SetActive(false);

            _noButton.SetActive(false);
            _exitWithoutSavingButton.SetActive(false);
            
            _errorPanel.Close();
            
            gameObject.SetActive(true);

            RebuildLayout();

            if (!commentSaving && !onProtect)
            {
                // An overwrite of a protected guide becomes a save as new, unless onProtect or
                // commentSaving is set.
                if (!asNew && GuidesManager.Instance.DataManager.GuideProtected)
                {
                    Debug.LogError("Can't overwrite guide. Saving as new...");
                    asNew = true;
                }
            }

            // SaveGuide is not awaited; its outcome is read from SaveInProgress and LastSaveResult
            // after the slider finishes.
            GuidesManager.Instance.SaveGuide(asNew);
            
            bool success = await MonitorSaveSlider();
            
            if (success)
            {
                string message;
                if (asNew)
                {
                    // The name is built from the current clock for display, so it may not match
                    // the name the save produced.
                    message = $"Guide saved as:\n\n{GuidesManager.Instance.DataManager.GuideName}_{System.DateTime.Now:ddMMMyy-HHmmss}";
                }
                else if (commentSaving)
                {
                    message = $"Comments saved.";
                }
                else
                {
                    message = $"Guide saved.";
                }

                _messageText.text = message;

                RebuildLayout();
                
                await Task.Delay(1500);

                if (onExit)
                {
                    _messageText.text = $"Exiting...";
                    
                    await Task.Delay(900);
                    
                    ClosePanel();
                    
                    GuidesManager.Instance.ExitGuides();
                }

                // ClosePanel also runs after the exit path, so ExitGuides is followed by a second
                // close.
                ClosePanel();
            }
            else
            {
                // On failure the panel can be closed again, and closing the error restores the
                // panel's buttons so the user can retry or leave.
                _canBeClosed = true;
                // The close action is cleared first, because ShowPanel closes the error panel
                // again.
                ShowErrorPanel("Error!", GuidesManager.Instance.LastSaveResult, () =>
                {
                    _errorPanel.SetCloseAction(null);
                    ShowPanel();
                });
            }
        }
        
       /// <summary>
       /// Monitors the save slider
       /// </summary>
       /// <returns>Whether the saving was successful</returns>
        private async Task<bool> MonitorSaveSlider()
        {
            _sliderObject.SetActive(true);
            _slider.value = 0;
            _sliderText.text = "Saving...";
            RebuildLayout();

            float time = 0;
            // The slider fills over about 2 seconds of frame time. From 1.8 it stops advancing
            // while a save is still running, so it holds at about 90% until the save ends.
            while (time < 2)
            {
                if (time >= 1.8f && GuidesManager.Instance.SaveInProgress)
                {
                    time += 0;
                }
                else
                {
                    time += Time.deltaTime;
                }
                // Lerp clamps t to 0 to 1, so the last pass, when time goes past 2, still sets the
                // slider to 1.
                _slider.value = Mathf.Lerp(0, 1, time);
                await Task.Delay(5);
            }
            
            // A save counts as failed only when the result text begins with "Error"; any other
            // text, including an empty string, counts as success.
            if(!GuidesManager.Instance.LastSaveResult.StartsWith("Error"))
            {
                _sliderText.text = "Save Complete!";
                await Task.Delay(600);
                _sliderObject.SetActive(false);
                RebuildLayout();
                return true;
            }
            else
            {
                _sliderObject.SetActive(false);
                return false;
            }
        }

        private void RebuildLayout()
        {
            foreach(RectTransform rect in _layoutRects)
            {
                LayoutRebuilder.ForceRebuildLayoutImmediate(rect); 
            }
        }

        #region unity methods

        private void Start()
        {
            _slider.minValue = 0;
            _slider.maxValue = 1;
            _sliderObject.SetActive(false);
            // Start closes the panel, so it begins hidden until ShowPanel or a save opens it.
            ClosePanel(); 
        }
                
        #endregion
    }
}
