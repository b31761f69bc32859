/*
 * Holds the state behind one tag: its type, ID, list ID, name/value property pairs and a
 * three-state visibility, along with the properties panel that selecting the tag opens. Selecting
 * the tag creates the panel the first time and repositions it after that. A visibility change
 * fires OnVisibilityStateChanged, but only when the value actually differs.
 */
using System;
using System.Collections.Generic;

using UnityEngine;

namespace DalriRa
{
    public class CaldedorTagData
    {
        protected CaldedorTagType _tagType = CaldedorTagType.None;
        protected bool _processed = false;

        protected string _id = string.Empty;
        protected string _listID = string.Empty;
        protected List<Tuple<string, string>> _properties = new List<Tuple<string, string>>();

        /// <summary>
        /// Tags start visible; subscribers hear nothing until the state first changes away from On.
        /// </summary>
        protected MixedToggleStateEnum _visibilityState = MixedToggleStateEnum.On;

        private CaldedorTagPropertiesPanel _tagPropertiesPanel = null;

        public System.Action<MixedToggleStateEnum> OnVisibilityStateChanged = null;

        #region Access variables
        public CaldedorTagType TagType { get => _tagType; }
        public string ID { get => _id; }
        public string ListID { get => _listID; }

        public bool ShowingPropertiesPanel { get => (_tagPropertiesPanel != null); }

        public virtual Color TagGroupColor { get => Color.white; }

        public MixedToggleStateEnum VisibilityState { get => _visibilityState; }
        #endregion

        #region Public methods
        /// <summary>
        /// Returns a reference to the field itself, so a caller can replace the whole list as well
        /// as edit its entries.
        /// </summary>
        public virtual ref List<Tuple<string, string>> GetProperties()
        {
            return ref _properties;
        }

        public virtual void ChangeVisibility(MixedToggleStateEnum visibilityState)
        {
            // Setting the current value again is a no-op and raises no event.
            if (_visibilityState == visibilityState)
            {
                return;
            }

            _visibilityState = visibilityState;
            OnVisibilityStateChanged?.Invoke(_visibilityState);
        }

        public void OnTagSelected()
        {
            // The first selection builds the panel; later selections only move the existing one.
            if (_tagPropertiesPanel == null)
            {
                _tagPropertiesPanel = CaldedorHelpers.CreateTagPropertiesPanel(this);
            }
            else
            {
                _tagPropertiesPanel.RepositionPanel();
            }
        }

        public void WorkzoneDisabled()
        {
            // Closing goes through the panel's own close-button handler, so it runs the same
            // shutdown path as a user close.
            if (_tagPropertiesPanel != null)
            {
                _tagPropertiesPanel.ClosePanelButtonPressed();
            }
        }

        //Used to clear the state of tag data
        public virtual void Clear()
        {
            // Only drops event subscribers; the ID, properties and visibility are kept.
            OnVisibilityStateChanged = null;
        }
        #endregion
    }
}
