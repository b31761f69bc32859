using TMPro;
using UnityEngine;
using UnityEngine.Serialization;

namespace XR.MetaData
{
    /// <summary>
    /// Logic class to handle meta data category properties
    /// </summary>
    public class CategoryPanelViewModel : MonoBehaviour
    {
        #region variables

        private string _categoryName = string.Empty;

        [FormerlySerializedAs("nameText")]
        [SerializeField]
        private TMP_Text _nameText;

        #endregion

        #region public interface

        /// <summary>
        /// Set and update the meta data category key from a description
        /// </summary>
        /// <param name="text">Key that meta data is stored under</param>
        public void SetCategoryName(string text)
        {
            _categoryName = text;
            _nameText.text = _categoryName;
        }

        /// <summary>
        /// Property to update message text if all category information has been hidden
        /// </summary>
        /// <param name="allRowsHidden">Hide all meta data bool</param>
        public void EnableAllRowsHiddenMessage(bool allRowsHidden)
        {
            // The suffix uses TextMeshPro rich text italics and is rebuilt from the stored name,
            // so repeated calls never stack the suffix.
            _nameText.text = _categoryName + (allRowsHidden ? "<i> - All Data Hidden</i>" : string.Empty);
        }

        #endregion
    }
}
