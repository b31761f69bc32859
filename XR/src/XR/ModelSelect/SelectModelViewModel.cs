/*
 * Model selection screen. When shown outside the libraries view, it switches the interaction menu
 * to select-model mode and then runs the base Show. When a model finishes loading, the listing
 * entry with that file's id is refreshed. EnableMenu does nothing.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using XR.External;
using XR.Utility;

namespace XR.ModelSelect
{
    public class SelectModelViewModel :
        BaseSelectModelViewModel,
        IModelSelection
    {
        public override void Show()
        {
            if (_dataViewMode != EDataViewMode.Libraries)
            {
                InteractionMenuManager.Instance
                    .SetInteractionMenuMode(InteractionMenuMode.SelectModel);
            }

            base.Show();
        }

        #region IModelSelection implementation

        public void SelectedModelLoaded(CADFile loadedFile)
        {
            UpdateIndividualCADFile(loadedFile.Id);
        }

        public void EnableMenu()
        {
        }
        #endregion
    }
}
