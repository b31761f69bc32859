/*
 * Holds a scene-wide Instance, keeps a duplicate-free list of registered outline components, and
 * gives each caller its own copy of the mask and fill outline materials. Instance is set only in
 * Awake, so any component that reads it in its own Awake relies on this object waking first.
 */
using UnityEngine;
using System.Collections.Generic;

namespace DalvoNia
{
    /// <summary>
    /// Manages every instance of Outline in the current scene, as well as the outline shader materials.
    /// Fetches new material instances whenever an instance of Outline is initalised. 
    /// </summary>
    public class OutlineEffectManager : MonoBehaviour
    {
        [SerializeField]
        private Material _maskMaterial = default;

        [SerializeField]
        private Material _fillMaterial = default;

        private List<OutlineExt> _allOutlines;

        private bool _hasInitialised = false;

        public static OutlineEffectManager Instance { get; private set; }

        private void Awake()
        {
            Initialise();
        }

        private void Initialise()
        {
            if (!_hasInitialised)
            {
                Instance = this;

                _hasInitialised = true;
            }
        }

        /// <summary>
        /// Creates the list on first use. Registering the same outline twice leaves a single entry.
        /// </summary>
        public void TrackNewOutline(OutlineExt outline)
        {
            if (_allOutlines == null)
            { 
                _allOutlines = new List<OutlineExt>();
            }

            if (!_allOutlines.Contains(outline))
            {
                _allOutlines.Add(outline);
            }
        }

        public void OnOutlineEffectDestroyed(OutlineExt outline)
        {
            if (_allOutlines != null && _allOutlines.Contains(outline))
            {
                _allOutlines.Remove(outline);
            }
        }

        /// <summary>
        /// Instantiate returns a new material on each call, so a caller's property changes don't
        /// reach the serialized asset or other callers. OutlineExt destroys its copies in
        /// OnDestroy.
        /// </summary>
        public Material GetMaskMaterialInstance()
        {
            return Instantiate(_maskMaterial);
        }

        public Material GetFillMaterialInstance()
        {
            return Instantiate(_fillMaterial);
        }

    }
}
