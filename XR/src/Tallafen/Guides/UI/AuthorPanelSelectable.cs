/*
 * Makes an author-panel UI control react to the highlighted object and forward its input to a
 * handler method named in _methodToCall. Start caches the Selectable and any ButtonBehaviour,
 * copies the visibility and interactability switches, and finds AuthorMenuButtonHandlers in a
 * parent. It then looks the method up by reflection and hooks Button clicks or Toggle changes to
 * it. On each highlight the control is shown only when the object's type matches _visibleFor, and
 * enabled only when it matches _interactableFor.
 */
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Tallafen.Guides.UI
{
    [RequireComponent(typeof(Selectable))]
    public class AuthorPanelSelectable : MonoBehaviour, IAuthorPanelElement
    {
        public enum SelectableType
        {
            Button,
            Toggle,
            Slider,
            Misc
        }

        public SelectableType Type;

        public bool _useVisibility;
        /// <summary>
        /// _visibleFor and _interactableFor are tested with HasFlag against the object's type, so
        /// one value can combine several types.
        /// </summary>
        public GuideObjectType _visibleFor;

        public bool _useInteractability;
        public GuideObjectType _interactableFor;

        public string _methodToCall;

        public bool IsVisible => _isVisible;

        protected ButtonBehaviour _buttonBehaviour;

        protected Selectable _selectable;

        protected bool _isVisible = true;
        /// <summary>
        /// These copies are set in Start; before then highlights change nothing.
        /// </summary>
        protected bool _useVisibilityOn;

        protected bool _isInteractable;
        protected bool _useInteractabilityOn;

        protected AuthorMenuButtonHandlers _buttonHandlers;
        protected MethodInfo _onButtonPress;

        public virtual void NewObjectHighlighted(GuidesObject guidesObject, CADNode cadNode)
        {
            if (_useVisibilityOn) SetVisibilityState(guidesObject, cadNode);
            if (_useInteractabilityOn) SetInteractabilityState(guidesObject, cadNode);
        }

        public virtual void LateNewObjectHighlighted(GuidesObject guidesObject, CADNode cadNode)
        {

        }

        protected virtual void SetVisibilityState(GuidesObject guidesObject, CADNode node)
        {
            _isVisible = _visibleFor.HasFlag(guidesObject.ObjectType);
            gameObject.SetActive(_isVisible);
        }

        protected void SetInteractabilityState(GuidesObject guidesObject, CADNode node)
        {
            _isInteractable = _interactableFor.HasFlag(guidesObject.ObjectType);

            // A ButtonBehaviour, when present, takes the interactable state instead of the plain
            // Selectable.
            if (_buttonBehaviour != null)
            {
                _buttonBehaviour.interactable = _isInteractable;
            }
            else
            {
                _selectable.interactable = _isInteractable;
            }
        }

        protected virtual void OnClick()
        {
            // Buttons invoke the handler with no arguments, and toggles pass their new value as
            // the only argument, so the named method must match that signature.
            _onButtonPress.Invoke(_buttonHandlers, null);
        }

        protected void OnToggled(bool isOn)
        {
            _onButtonPress.Invoke(_buttonHandlers, new object[] { isOn });
        }

        protected virtual void Start()
        {
            _selectable = GetComponent<Selectable>();
            _buttonBehaviour = GetComponent<ButtonBehaviour>();

            _useInteractabilityOn = _useInteractability;
            _useVisibilityOn = _useVisibility;

            _buttonHandlers = GetComponentInParent<AuthorMenuButtonHandlers>();
            _onButtonPress = _buttonHandlers.GetType().GetMethod(_methodToCall);

            // Slider and Misc types get no listener here.
            switch (Type)
            {
                case SelectableType.Button:
                    if (GetComponent<Button>() == null) Debug.LogError(gameObject.name);
                    GetComponent<Button>().onClick.AddListener(() => OnClick());
                    break;
                case SelectableType.Toggle:
                    GetComponent<Toggle>().onValueChanged.AddListener((value) => OnToggled(value));
                    break;
            }
        }
    }
}
