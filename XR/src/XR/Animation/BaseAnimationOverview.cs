/*
 * Base for the overview list, keeping one preview row per animation controller in a dictionary.
 * Adding a controller instantiates a row from the prefab under the row parent and links the row to
 * that controller. Removing one destroys the row and reports whether any rows remain. The play,
 * pause and rewind-all buttons act on every controller that is a key in that dictionary, and the
 * container for those buttons is shown only while the manager reports the user is in control.
 */
using System.Collections.Generic;
using UnityEngine;


namespace XR.Animation
{
    public abstract class BaseAnimationOverview : MonoBehaviour,
        IAnimationUI
    {
        [Header("Animations Overview Panel")]
        [SerializeField] private AnimationPreviewRow _animationPreviewRowPrefab = null;
        [SerializeField] private Transform _animationPreviewRowParent = null;
        [SerializeField] private GameObject _controlAllButtonsContainer = null; // base
        /// <summary>
        /// Its keys are the full set of controllers that the all-buttons act on.
        /// </summary>
        protected readonly Dictionary<IAnimationController, AnimationPreviewRow> _instantiatedPreviewRows = new Dictionary<IAnimationController, AnimationPreviewRow>();
        protected               AnimationManager                                _animationManager;

        public abstract void AnimationRowSelected(IAnimationController animation);


#region IAnimationInterface
        public virtual void Initialise(AnimationManager animManager)
        {
            _animationManager = animManager;
            // This removes any row objects already under the parent before real rows are added.
            ClearAnimationPreviewRows();
        }

        public virtual bool AddAnimationExperienceManager(IAnimationController animTallafen)
        {
            // A duplicate add logs an error and returns false, and the existing row is kept.
            if (_instantiatedPreviewRows.ContainsKey(animTallafen))
            {
                Debug.LogError("AnimationInterfacePanel already has a preview row for animTallafen = " + animTallafen.name);
                return false;
            }

            AnimationPreviewRow row = Instantiate(_animationPreviewRowPrefab, _animationPreviewRowParent).GetComponent<AnimationPreviewRow>();
            row.OnInstantiate(animTallafen);

            _instantiatedPreviewRows.Add(animTallafen, row);

            return true;
        }

        public virtual bool RemoveAnimationExperienceManager(IAnimationController animTallafen)
        {
            if (_instantiatedPreviewRows.ContainsKey(animTallafen))
            {
                Destroy(_instantiatedPreviewRows[animTallafen].gameObject);
                _instantiatedPreviewRows.Remove(animTallafen);
            }
            else
            {
                Debug.LogError("AnimationInterfacePanel has no preview row for animTallafen = " + animTallafen.name);
            }

            // The result means that rows remain, not that a row was removed. Removing the last of
            // one row returns false, while removing an unknown controller from two rows logs an
            // error and returns true.
            return _instantiatedPreviewRows.Count > 0;
        }
#endregion

        public AnimationPreviewRow GetPreviewRowForAnimTallafen(IAnimationController animTallafen)
        {
            // Returns null when the controller has no row.
            return _instantiatedPreviewRows.ContainsKey(animTallafen) ? _instantiatedPreviewRows[animTallafen] : null;
        }

        protected void InControlStatusChangedHandler(bool inControl)
        {
            _controlAllButtonsContainer.SetActive(inControl);
        }

        private void ClearAnimationPreviewRows()
        {
            foreach (Transform child in _animationPreviewRowParent)
            {
                // Unity's Destroy is deferred, so the children are removed at the end of the
                // frame.
                Destroy(child.gameObject);
            }
        }

        public void PauseAll()
        {
            foreach (IAnimationController animTallafen in _instantiatedPreviewRows.Keys)
            {
                animTallafen.AnimationVM.Pause();
            }
        }

        public void OnPlayAllButtonPressed()
        {
            foreach (IAnimationController animTallafen in _instantiatedPreviewRows.Keys)
            {
                animTallafen.AnimationVM.Play();
            }
        }

        public void OnPauseAllButtonPressed()
        {
            PauseAll();
        }

        public void OnSetAllToBeginningButtonPressed()
        {
            SetAllToBeginning();
        }

        public void SetAllToBeginning()
        {
            foreach (IAnimationController animTallafen in _instantiatedPreviewRows.Keys)
            {
                animTallafen.AnimationVM.Beginning();
            }
        }

}
}
