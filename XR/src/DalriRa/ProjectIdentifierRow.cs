using Caldedor.Viewer.Project;
using TMPro;
using UnityEngine;


namespace DalriRa
{
    /// <summary>
    /// Holds the project and manager data. Handles the per-UI-row update functionality.
    /// </summary>
    public class ProjectIdentifierRow : MonoBehaviour
    {
        [SerializeField]
        private TextMeshProUGUI _nameText;


        private CaldedorInteractionManager _managedCaldedor;
        private Project _project;


        /// <summary>
        /// Sets the project information.
        /// </summary>
        /// <param name="managedCaldedor"></param>
        /// <param name="project"></param>
        public void SetProject(CaldedorInteractionManager managedCaldedor, Project project)
        {
            _managedCaldedor = managedCaldedor;
            _project = project;
            _nameText.text = _project.name;
        }


        /// <summary>
        /// Opens the selected row's project.
        /// </summary>
        public void OpenProject()
        {
        }
    }
}
