/*
 * Records one material change so it can be undone and redone. Undo writes each saved shared
 * material back to its renderer if the renderer still exists. Redo does the same with the redo
 * snapshot and, when built by the second constructor, also calls the stored callback with the
 * saved part, selection mode and material. Both end by asking the minimap to render again so that
 * it shows the new materials.
 */
using System;
using System.Collections.Generic;
using Solrelia.Minimap;
using UnityEngine;

namespace Solrelia.SwapMaterial
{
    public class SwapMaterialAction
    {
        /// <summary>
        /// The constructors replace these with the caller's dictionaries by reference, so later
        /// changes the caller makes to those dictionaries also show up here.
        /// </summary>
        private Dictionary<Renderer, Material> _undoRendererStates = new Dictionary<Renderer, Material>();

        private Dictionary<Renderer, Material> _redoRendererStates = new Dictionary<Renderer, Material>();

        /// <summary>
        /// Set only by the second constructor; otherwise it is null and Redo's null-conditional
        /// call skips it.
        /// </summary>
        private Action<string, int, Material> _redoAction;

        private string _redoPart;

        private int _redoSelectionMode;

        private Material _redoMaterial;

        public SwapMaterialAction(Dictionary<Renderer, Material> undoRendererStates,
            Dictionary<Renderer, Material> redoRendererStates)
        {
            _undoRendererStates = undoRendererStates;
            _redoRendererStates = redoRendererStates;
        }

        /// <summary>
        /// This overload leaves the redo dictionary empty and stores the redo arguments, so Redo
        /// here reapplies the change through the stored callback.
        /// </summary>
        public SwapMaterialAction(Dictionary<Renderer, Material> undoRendererStates, string part, int selectionMode, Material material, Action<string, int, Material> redoAction)
        {
            _undoRendererStates = undoRendererStates;
            _redoAction = redoAction;
            _redoPart = part;
            _redoSelectionMode = selectionMode;
            _redoMaterial = material;
        }

        public void Undo()
        {
            foreach (Renderer rend in _undoRendererStates.Keys)
            {
                // A destroyed Unity renderer compares equal to null, so its entry is skipped
                // rather than throwing.
                if (rend != null)
                {
                    rend.sharedMaterial = _undoRendererStates[rend];
                }
            }

            MinimapManager.Instance.UpdateMapRender();
        }

        public void Redo()
        {
            foreach (Renderer rend in _redoRendererStates.Keys)
            {
                if (rend != null)
                {
                    rend.sharedMaterial = _redoRendererStates[rend];
                }
            }

            _redoAction?.Invoke(_redoPart, _redoSelectionMode, _redoMaterial);

            MinimapManager.Instance.UpdateMapRender();
        }

    }
}
