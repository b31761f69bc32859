/*
 * Shows one row of the animation lists, with a component's thumbnail and name. Its type decides
 * what a press does: edit rows pick the component for setup and show a delete button, control rows
 * pick it for playback, and view-only rows cannot be pressed. Intialise must be called before any
 * press, since it captures the manager singleton and the component.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Solrelia.PathAnalysis.OrthogonalAnimation {
    public class OrthogonalAnimationObjectDetailsRow : MonoBehaviour
    {
        public enum OrthogonalAnimationDisplayRowType
        {
            ViewOnlyRow = 0,
            EditRow = 1,
            AnimationControlRow = 2
        }

        public Image ComponentThumbnail
        {
            get
            {
                return _componentThumbnail;
            }
        }

        public TextMeshProUGUI ComponentNameText
        {
            get
            {
                return _componentNameText;
            }
        }

        [SerializeField]
        private Image _componentThumbnail;
        [SerializeField]
        private TextMeshProUGUI _componentNameText;
        [SerializeField]
        private Button _rowButton;
        [SerializeField]
        private GameObject _deleteButton;

        private OrthogonalAnimationComponent _linkedComponent;
        private OrthogonalAnimationManager _manager;
        private OrthogonalAnimationDisplayRowType _type;
        
        public void Intialise(OrthogonalAnimationComponent component, OrthogonalAnimationDisplayRowType type)
        {
            _componentThumbnail.sprite = component.LinkedComponentThumbnail;
            _componentNameText.text = component.LinkedComponentName;
            _linkedComponent = component;
            _manager = OrthogonalAnimationManager.Instance;

            _type = type;
            // Only edit rows expose deletion, and only view-only rows are made non-interactable.
            _deleteButton.SetActive(_type == OrthogonalAnimationDisplayRowType.EditRow);
            _rowButton.interactable = _type != OrthogonalAnimationDisplayRowType.ViewOnlyRow;
        }

        public void RowPressed()
        {
            // ViewOnlyRow has no case, so a press on it does nothing.
            switch (_type)
            {
                case OrthogonalAnimationDisplayRowType.EditRow:
                    // The pick comes first because entering SetStartPosition calls into the
                    // current component, which must already be set.
                    _manager.ComponentPartSelected(_linkedComponent.LinkedComponent);
                    _manager.SetCurrentState(OrthogAnimState.SetStartPosition);
                    break;
                case OrthogonalAnimationDisplayRowType.AnimationControlRow:
                    _manager.ComponentToAnimateSelected(_linkedComponent);
                    break;
            }
        }

        public void DeleteComponentButtonPressed()
        {
            _manager.DestroyComponent(_linkedComponent);
        }
    }
}
