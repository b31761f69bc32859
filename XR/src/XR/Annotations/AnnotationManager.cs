/*
 * Keeps one scene-wide instance that spawns annotation objects from snapshot data and destroys
 * them again. Start looks up the first child of the assembly and stores it as the parent for every
 * created annotation, so Create relies on Start having run. Each Create overload instantiates the
 * prefab for an annotation, initialises it and records it. Clear destroys every recorded
 * annotation and empties the list, and it also runs when the manager itself is destroyed.
 */
using System.Collections.Generic;
using UnityEngine;
using XR.CADLoad;
using XR.SnapshotSequence;
using XR.Utility;

namespace XR.Annotations
{
    public class AnnotationManager : MonoBehaviour
    {
        [SerializeField]
        private AnnotationViewModel _annotationPrefab;
        private static AnnotationManager _instance;
        private readonly List<AnnotationViewModel> _annotations = new List<AnnotationViewModel>();
        private Transform _parent;

        public static AnnotationManager Instance
        {
            get
            {
                return _instance;
            }
        }

        /// <summary>
        /// Every annotation in the array is created here, anchored or not, and the distance is
        /// passed on for placing unanchored ones.
        /// </summary>
        public void Create(IMeshNodeLookup manager, SnapshotAnnotation[] annotations, float distance)
        {
            for (int i = 0; i < annotations.Length; i++)
            {
                AnnotationViewModel avm = Instantiate(_annotationPrefab, _parent, false);
                avm.Initialise(manager, annotations[i], distance);
                _annotations.Add(avm);
            }
        }
        public void Create(IMeshNodeLookup manager, SnapshotAnnotation[] annotations, ISnapshotCamera camera)
        {
            // EnsureActive is called on the parent whenever it is not active in the hierarchy,
            // before any annotation is created under it.
            if (!_parent.gameObject.activeInHierarchy)
            {
                _parent.gameObject.EnsureActive();
            }

            for (int i = 0; i < annotations.Length; i++)
            {
                // In this overload, annotations whose anchor position is null or empty are
                // skipped, so only anchored ones are created.
                if (string.IsNullOrEmpty(annotations[i].GetAnchorPositionValue()))
                {
                    continue;
                }
                AnnotationViewModel avm = Instantiate(_annotationPrefab, _parent, false);
                avm.Initialise(manager, annotations[i], camera);
                _annotations.Add(avm);
            }
        }
        public void Clear()
        {
            foreach (AnnotationViewModel avm in _annotations)
            {
                // Unity's overloaded null check skips entries whose objects were already destroyed
                // elsewhere.
                if (avm != null && avm.gameObject != null)
                {
                    Destroy(avm.gameObject);
                }
            }
            _annotations.Clear();
        }

        private void Awake()
        {
            if (_instance == null)
            {
                _instance = this;
            }
            else
            {
                // A second manager removes only this component and leaves its GameObject, so the
                // first instance stays registered.
                Destroy(this);
            }
        }
        private void OnDestroy()
        {
            if (_instance == this)
            {
                _instance = null;
            }
            Clear();
        }
        private void Start()
        {
            // The first child returned after Top() becomes the parent transform for all
            // annotations.
            AssemblyManager.Instance.Top();
            _parent = AssemblyManager.Instance.GetChildren()[0];
        }
    }
}
