using UnityEngine;
using UnityEngine.SceneManagement;
using XR.External;
using XR.General;

namespace NorleRo
{
    /// <summary>
    /// A manager class which manages loading the shrinkwrap scene after initialising the UI etc. Note that
    /// we follow a verbose naming methodology to match the components scenes we're loading all of which end in
    /// ExperienceManager.
    /// </summary>
    public class ShrinkwrapExperienceManager : MonoBehaviour
    {
        [SerializeField]
        [Tooltip("The View Model for the shrinkwrap panel.")]
        private ShrinkwrapViewModel shrinkwrapVM;


        [SerializeField]
        [Tooltip("The View Model for showing a progress bar.")]
        private ProgressPanelViewModel progressPanelVM;
        
        [SerializeField]
        [Tooltip("The View Model for showing an error panel.")]
        private ErrorPanelViewModel errorPanelVM;


        private LoadShrinkwrapFile         _shrinkwrapLoader;
        private ExperienceFileLoaded       _loader;

        public bool Exit()
        {

            // Load the scene
            SceneManager.LoadScene("ModelSelection");

            return true;
        }

        private void UpdateShrinkwrapMode(bool isOn)
        {
            //pass on the shrinkwrap mode request to the shrinkwrap view model
            shrinkwrapVM.ToggleShrinkwrapVisibility();
        }

        private void Start()
        {
            // Routes the application's shrinkwrap-mode requests to this scene. OnDestroy clears
            // the route again.
            ApplicationManager.Instance.OnChangeShrinkwrapMode = UpdateShrinkwrapMode;

            // Kick off loading the shrinkwrap file in the background.
            _shrinkwrapLoader = new LoadShrinkwrapFile();
            // The definition is read back from _shrinkwrapLoader after loading, so both references
            // are kept.
            _loader           = new ExperienceFileLoaded(_shrinkwrapLoader, false, "");
            _loader.LoadInBackground();
            
            // Show the progress bar
            progressPanelVM.ShowProgress("Processing Shrinkwrap Experience...", null, true);
            // Closing the error panel returns to model selection, which is the only way out after
            // a failed load.
            errorPanelVM.SetCloseAction(() => SceneManager.LoadScene("ModelSelection"));
        }

        private void OnDestroy()
        {
            ApplicationManager.Instance.OnChangeShrinkwrapMode = null;

            if (shrinkwrapVM != null)
            {
                Destroy(shrinkwrapVM.gameObject);
            }
        }

        private void Update()
        {
            // Anything to do as we wait for the model to load in the background?
            if (_loader != null)
            {
                // Load results are handled once: _loader is set to null in the finally block,
                // which stops further Update passes.
                if (_loader.IsComplete)
                {
                    try
                    {
                        if (_loader.WasCancelled)
                        {
                            // Back out to the model selection screen (the cancel button should be hidden so shouldn't really
                            // get here).
                            SceneManager.LoadScene("ModelSelection");
                        }
                        else if (_loader.IsError)
                        {
                            // Load failed, show an error to the user before exiting/going back to the model selection screen
                            errorPanelVM.ShowError("Shrinkwrap Experience", _loader.Error, true);
                        }
                        else
                        {
                            shrinkwrapVM.ShowShrinkwrapView(_loader.ZipFileName, _shrinkwrapLoader.ShrinkwrapDefinition);
                        }
                    }
                    finally
                    {
                        _loader = null;

                        // Stop the progress bar in any case
                        progressPanelVM.SetProgress(1, true);
                        // The shrinkwrap UI is hidden unless an error is showing, because the
                        // error panel must stay visible for the user to close it.
                        if (!errorPanelVM.gameObject.activeInHierarchy)
                        {
                            //Hide the whole shrinkwrap UI
                            shrinkwrapVM.gameObject.SetActive(false);
                        }
                    }
                }
                else
                {
                    // While loading, the bar tracks the loader's reported progress.
                    progressPanelVM.SetProgress(_loader.Progress, true);
                }
            }
        }
    }
}
