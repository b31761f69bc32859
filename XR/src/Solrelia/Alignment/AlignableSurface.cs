/*
 * Stands for one selectable face of an alignable object: OnSelect runs the action stored by
 * EstablishCallback and GetAlignableSurfaceSide reports the index given with it, so
 * EstablishCallback must run before any selection.
 */
using UnityEngine;
using XR.General;

namespace Solrelia.Alignment
{
    public class AlignableSurface : MonoBehaviour, ISelectionHandler
    {

        [SerializeField]
        private MeshRenderer _meshRenderer;

        System.Action _selectionAction;

        AlignableSurfaceSide _alignableSurfaceSide;

        private void Selected()
        {
            // With no callback set yet, this call throws.
            _selectionAction();
        }

        public void EstablishCallback(System.Action callback, int index)
        {
            _selectionAction = callback;    // Set the function call
            // The int is cast to the enum without any check that it is a defined value.
            _alignableSurfaceSide = (AlignableSurfaceSide)index;    // Set the index
        }

        // Bundle the index of this relative AlignableSurface up
        public AlignableSurfaceSide GetAlignableSurfaceSide()
        {
            return _alignableSurfaceSide;
        }

        // Getter for thin surface
        public MeshRenderer GetSurfaceRenderer()
        {
            return _meshRenderer;
        }


        public void OnSelect(IGazeRay gazeRay = null)
        {
            Selected();
        }
    }
}
