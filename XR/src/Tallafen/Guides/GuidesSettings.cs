/*
 * Holds guide settings for UI scale, label limit, hidden-object visibility, text alignment options
 * and highlight colours, plus a per-renderer material cache. The first instance constructed
 * becomes Instance. Scale and label limit are loaded from PlayerPrefs and written back whenever
 * they are updated.
 */
using Tallafen.Guides.UI;
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using UnityEngine;

namespace Tallafen.Guides
{
    public class GuidesSettings
    { 
        public static GuidesSettings Instance { get; private set; }

        private const string UI_SCALE = "GuidesUIScale";
        private const string MAX_LABELS = "GuidesMaximumLabels";

        public float UIScale { get; private set; }
        public bool HiddenObjectsVisible { get; private set; }
        public bool ShowTextAlignmentOptions { get; private set; }
        public Action<bool> OnShowHiddenChanged;
        public int MaximumLabels { get; private set; }
        public Color HighlightedObjectColor { get; private set; }
        public Color HighlightedGroupColor { get; private set; }
        public Dictionary<MeshRenderer, Material> ObjectMaterials { get; private set; }

        public GuidesSettings()
        {
            // Later instances still initialise but leave Instance pointing at the first.
            if (Instance == null)
            {
                Instance = this;
            }

            ObjectMaterials = new Dictionary<MeshRenderer, Material>();
            // VR reads the saved scale, defaulting to 1.2; other platforms use 2, and this
            // constructor does not save that value.
            UIScale = PlatformHandler.IsVR ? PlayerPrefs.GetFloat(UI_SCALE, 1.2f) : 2;
            MaximumLabels = PlayerPrefs.GetInt(MAX_LABELS, 200);
            ShowTextAlignmentOptions = false;
            HighlightedObjectColor = Color.cyan;
            HighlightedGroupColor = Color.magenta;

            if (PlatformHandler.IsVR)
            {
                UpdateUIScale(UIScale);
            }

            // Writes the loaded value, or the default of 200, straight back to PlayerPrefs.
            UpdateMaximumLabels(MaximumLabels, true);
        }

        public void UpdateUIScale(float scale)
        {
            PlayerPrefs.SetFloat(UI_SCALE, scale);
            UIScale = scale;
        }

        public void ShowHiddenObjects(bool show, bool invokeAction)
        {
            HiddenObjectsVisible = show;

            if (invokeAction)
                OnShowHiddenChanged?.Invoke(true);
        }

        public void SetTextAlignmentOptionsActive(bool active)
        {
            ShowTextAlignmentOptions = active;
            // Rewrites the current step so the step panel reflects the new alignment option
            // setting immediately.
            GuidesUI.StepPanel.WriteCurrentStep(StepTracker.Instance.CurrentStep);
        }

        public void UpdateMaximumLabels(int numberOfLabels, bool onStart = false)
        {
            PlayerPrefs.SetInt(MAX_LABELS, numberOfLabels);
            MaximumLabels = numberOfLabels;
        }

        public void AddMaterialToDictionary(MeshRenderer renderer)
        {
            // Only the first material seen for a renderer is kept, so later calls cannot overwrite
            // the stored original.
            if(!ObjectMaterials.ContainsKey(renderer))
            {
                ObjectMaterials.Add(renderer, renderer.material);
            }
        }

        public Material GetMaterialForRenderer(MeshRenderer renderer)
        {
            if (ObjectMaterials.ContainsKey(renderer))
            {
                return ObjectMaterials[renderer];
            }
            else
            {
                // A renderer that was never added logs an error and returns null, so callers must
                // handle null.
                Debug.LogError($"No material stored for renderer {renderer.name}");
                return null;
            }
        }
    }
}
