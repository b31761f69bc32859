// Stand-in for the Unity engine's TextMeshPro package: TMP_InputField. Text with onValueChanged; the label shows it (masked for
// passwords) and the placeholder shows when it is empty. Focus comes from ActivateInputField and select events; ending
// the edit (deselect) raises onEndEdit, a submit raises onSubmit. There is no keyboard: text arrives through text.
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace TMPro
{
    public class TMP_InputField : Selectable, ISubmitHandler
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }

        [Serializable]
        public class SubmitEvent : UnityEvent<string> { }

        [Serializable]
        public class OnChangeEvent : UnityEvent<string> { }

        [SerializeField] protected TMP_Text m_TextComponent;
        [SerializeField] protected Graphic m_Placeholder;
        [SerializeField] private ContentType m_ContentType = ContentType.Standard;
        [SerializeField] private bool m_ReadOnly = false;
        [SerializeField] protected string m_Text = string.Empty;
        [NonSerialized] private SubmitEvent m_OnEndEdit = new SubmitEvent();
        [NonSerialized] private SubmitEvent m_OnSubmit = new SubmitEvent();
        [NonSerialized] private OnChangeEvent m_OnValueChanged = new OnChangeEvent();

        private bool m_HasFocus;

        public TMP_Text textComponent { get { return m_TextComponent; } set { m_TextComponent = value; UpdateLabel(); } }
        public Graphic placeholder { get { return m_Placeholder; } set { m_Placeholder = value; UpdateLabel(); } }
        public ContentType contentType { get { return m_ContentType; } set { m_ContentType = value; UpdateLabel(); } }
        public bool readOnly { get { return m_ReadOnly; } set { m_ReadOnly = value; } }
        public SubmitEvent onEndEdit { get { return m_OnEndEdit; } set { m_OnEndEdit = value; } }
        public SubmitEvent onSubmit { get { return m_OnSubmit; } set { m_OnSubmit = value; } }
        public OnChangeEvent onValueChanged { get { return m_OnValueChanged; } set { m_OnValueChanged = value; } }

        public string text
        {
            get { return m_Text; }
            set { SetText(value, true); }
        }

        public void SetTextWithoutNotify(string input)
        {
            SetText(input, false);
        }

        private void SetText(string value, bool sendCallback)
        {
            value = value ?? string.Empty;
            if (m_Text == value)
                return;
            m_Text = value;
            UpdateLabel();
            if (sendCallback)
                m_OnValueChanged.Invoke(m_Text);
        }

        private void UpdateLabel()
        {
            // The mask here is always '*', one per character, where TextMeshPro uses its
            // configurable asterisk character; every other content type shows the text as stored.
            if (m_TextComponent != null)
                m_TextComponent.text = m_ContentType == ContentType.Password || m_ContentType == ContentType.Pin ? new string('*', m_Text.Length) : m_Text;
            if (m_Placeholder != null)
                m_Placeholder.enabled = string.IsNullOrEmpty(m_Text);
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            UpdateLabel();
        }

        protected override void OnDisable()
        {
            DeactivateInputField();
            base.OnDisable();
        }

        /// <summary>
        /// Focus is taken at once here, whereas TextMeshPro only flags the field and activates it
        /// on its next update, setting up the caret then.
        /// </summary>
        public void ActivateInputField()
        {
            if (!IsActive() || !IsInteractable())
                return;
            m_HasFocus = true;
        }

        /// <summary>Ends the edit: onEndEdit runs with the text when the field had the focus.</summary>
        public void DeactivateInputField()
        {
            if (!m_HasFocus)
                return;
            m_HasFocus = false;
            m_OnEndEdit.Invoke(m_Text);
        }

        public override void OnSelect(BaseEventData eventData)
        {
            base.OnSelect(eventData);
            ActivateInputField();
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            DeactivateInputField();
            base.OnDeselect(eventData);
        }

        /// <summary>Submitting a focused field raises onSubmit and ends the edit; an unfocused one takes the focus.</summary>
        public virtual void OnSubmit(BaseEventData eventData)
        {
            if (!IsActive() || !IsInteractable())
                return;
            if (m_HasFocus)
            {
                m_OnSubmit.Invoke(m_Text);
                DeactivateInputField();
            }
            else
                ActivateInputField();
        }
    }
}
