namespace XR.Credits
{
    using UnityEngine;
    using UnityEngine.UI;
    using TMPro;

    [CreateAssetMenu(fileName = "LibraryCredit", menuName = "Fabrikam/Library Credit")]
    public class LibraryCredit : ScriptableObject
    {
        public string LibraryName;

        [TextArea(5, 20)]
        public string LicenseText;

        /// <summary>
        /// Used if the text on the display element should have a title notably larger than the rest of the text 
        /// </summary>
        [TextArea(1, 20)]
        public string LicenseTextContinued;
    }
}
