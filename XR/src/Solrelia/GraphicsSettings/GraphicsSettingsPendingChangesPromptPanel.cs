/*
 * Shows a list of pending setting changes with Apply, Discard and an optional Back button, reusing
 * entry objects between showings. ShowPendingChanges fills the first entries from the list and
 * creates more only when the list outgrows the pool. It then hides the surplus, rebuilds the
 * layout, stores the three callbacks and activates the panel. Each button deactivates the panel
 * before invoking its stored callback.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Solrelia.GraphicsSettings
{
    public class GraphicsSettingsPendingChangesPromptPanel : MonoBehaviour
    {
        [SerializeField]
        private Transform _pendingChangesContentArea;
        [SerializeField]
        private PendingChangeEntryUI _pendingChangeEntryUI;
        [SerializeField]
        private GameObject _backButton;

        /// <summary>
        /// Pool of entries in creation order. It only grows; entries past the current list's length
        /// are hidden rather than destroyed.
        /// </summary>
        private List<PendingChangeEntryUI> _pendingChangeEntries = new List<PendingChangeEntryUI>();
        private Action _onApply;
        private Action _onDiscard;
        private Action _onBack;
        private bool _panelActiveState;

        public bool PanelActiveState => _panelActiveState;

        public void ShowPendingChanges(List<PendingChangeEntry> pendingChanges, Action onApply, Action onDiscard, Action onBack)
        {
            int previouslyCreatedPendingChanges = _pendingChangeEntries.Count;
            int i = 0;
            // Example: with 3 pooled entries and 5 changes, entries 0 to 2 are refilled and 2 new
            // ones are created. Showing 2 changes afterwards refills entries 0 and 1 and hides
            // entries 2 to 4.
            for (i = 0; i < pendingChanges.Count; i++)
            {
                PendingChangeEntryUI pendingChangeEntryUI = null;

                // confirm the change entry previously exists, otherwise instantiate it
                if (previouslyCreatedPendingChanges <= i)
                {
                    pendingChangeEntryUI = GameObject.Instantiate(_pendingChangeEntryUI, _pendingChangesContentArea);
                    _pendingChangeEntries.Add(pendingChangeEntryUI);
                }
                else
                {
                    pendingChangeEntryUI = _pendingChangeEntries[i];
                }

                pendingChangeEntryUI.SetUI(pendingChanges[i]);
            }

            // hide the remaining previously existing visuals
            if (previouslyCreatedPendingChanges > i)
            {
                for (int j = i; j < previouslyCreatedPendingChanges; j++)
                {
                    _pendingChangeEntries[j].HideUI();
                }
            }

            // need to rebuild the layout as we just disabled the gameObject of the UI containing the layout group
            // https://forum.unity.com/threads/solved-a-layoutgrouop-is-required-to-be-enabled-when-rebuilding.623336/#post-4077958
            UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate(_pendingChangesContentArea.GetComponent<RectTransform>());

            // The callbacks are replaced on every showing, so only the latest caller's actions
            // run.
            _onApply = onApply;
            _onDiscard = onDiscard;
            _onBack = onBack;
            // A null onBack hides the back button, so the prompt can then be left only by applying
            // or discarding.
            _backButton.SetActive(_onBack != null);
            ChangePanelVisualState(true);
        }

        public void OnApplyButtonPressed()
        {
            // The panel is hidden before the callback, so a callback that shows the prompt again
            // leaves it visible.
            ChangePanelVisualState(false);
            _onApply?.Invoke();
        }

        public void OnDiscardButtonPressed()
        {
            ChangePanelVisualState(false);
            _onDiscard?.Invoke();
        }

        public void OnBackButtonPressed()
        {
            ChangePanelVisualState(false);
            _onBack?.Invoke();
        }

        private void ChangePanelVisualState(bool newState)
        {
            _panelActiveState = newState;
            gameObject.SetActive(_panelActiveState);
        }
    }
}
