using System;
using System.Threading.Tasks;
using Tallafen.Guides.Labels;
using Tallafen.ProductionLayout;
using DalvoNia;
using UnityEngine;

namespace Tallafen.Guides
{
    /// <summary>
    /// Base class for area, arrow, hand and symbol markers that store transform, animation and
    /// label data per step.
    /// </summary>
    public class GuideShape : GuidesObject
    {
        /// <summary>
        /// The shape type of this object - area, arrow, hand or symbol.
        /// </summary>
        public ShapeType Type => _shapeType;
        [SerializeField] private ShapeType _shapeType;

        /// <summary>
        /// The current animation being played by this shape, or ShapeAnimationType.None if not animated.
        /// </summary>
        public ShapeAnimationType CurrentAnimation { get; private set; }
        
        /// <summary>
        /// The current curvature of this object if it's an arrow.
        /// </summary>
        public ArrowCurvature CurrentCurvature { get; protected set; }
        
        /// <summary>
        /// The current hand type of this object if it's a hand.
        /// </summary>
        public HandType HandType { get; protected set; }
        
        /// <summary>
        /// The current color of this object if it's an area.
        /// </summary>
        public Color AreaShapeColor { get; protected set; }
        
        /// <summary>
        /// Returns true if this shape contains label data.
        /// </summary>
        public bool HasLabel => DataManager.ShapeHasLabel(this);
        
        /// <summary>
        /// Returns the label text of this shape if there is any data, else null.
        /// </summary>
        public string Label => DataManager.GetShapeLabel(this);

        // Reference to the shapes manager
        protected ShapesManager _shapeManager;

        // Bool to determine if this shape has been initialised before
        private bool _initialised;

        /// <summary>
        /// This shapes animator component if it has one.
        /// </summary>
        protected Animator Animator { get; private set; }
        
        // The true position of this shapes active transform ignoring animation movement
        protected Vector3 _truePosition;

        // This shape's outline component for highlight and static outlines
        private OutlineExt _outline;

        /// <summary>
        /// This shape's outline component.
        /// </summary>
        public OutlineExt Outline
        {
            // The outline component is added on first access, so reading this property changes the
            // object.
            get
            {
                if (_outline == null)
                {
                    _outline = ActiveTransform.gameObject.AddComponent<OutlineExt>();
                }

                return _outline;
            }
        }

        public override void SetActiveState(bool active)
        {
            ActiveTransform.gameObject.SetActive(active);
            IsCurrentlyActive = active;

            // Labels follow visibility: showing the shape recreates its label and hiding it
            // destroys the label.
            if (HasLabel)
            {
                if (active)
                {
                    SetLabelActiveState(true, Label);
                }
                else
                {
                    LabelManager.Instance.DestroyShapeLabel(this);
                }
            }
        }

        public override void SaveData(Guid stepId)
        {
            if (!_guidesManager.IsAuthorMode)
            {
                return;
            }

            DataManager.SaveGuideObjectDataOnStep(this, stepId, ActiveTransform.position, ActiveTransform.eulerAngles);
        }

        public override void SetName(string name)
        {
            // Unused for guides
        }

        public override void LoadAStep(Guid stepId)
        {
            // Disable the animation
            if (Animator && Animator.enabled)
            {
                Animator.enabled = false;
            }

            // Set transform data
            ActiveTransform.position = DataManager.GetPosition(this, stepId);
            ActiveTransform.eulerAngles = DataManager.GetRotation(this, stepId);
            ActiveTransform.localScale = DataManager.GetScale(this, stepId);
            // The stored position is kept as the rest point that animations start from and return
            // to.
            _truePosition = ActiveTransform.position;

            // Handle previous version without scale
            if (ActiveTransform.localScale == Vector3.zero)
            {
                ActiveTransform.localScale = Vector3.one;
            }

            // Set this shape's active state for this step
            SetActiveState(DataManager.GetActiveState(this, stepId));
            
            // If this shape has an animation state set, set this shape's animation if it's animatable
            if (Animator)
            {
                // The animation type is read without a step id, so every step uses the same
                // animation.
                SetAnimation(DataManager.GetShapeAnimationType(this));
            }
        }

        public override void UnloadAStep(Guid stepId)
        {
            SaveData(stepId);

            if (HasLabel)
            {
                SetLabelActiveState(false);
            }
        }

        public virtual Task InitialiseFromData(string name, int shapeInstancesIndex)
        {
            _shapeManager = ShapesManager.Instance;

            ObjectType = GuideObjectType.Shape;
            // Subclasses expect a child named "ActiveTransform"; without it the later calls here
            // fail on a null transform.
            SetActiveTransform(transform.Find("ActiveTransform"));
            
            OriginalRotation = ActiveTransform.rotation;

            Name = name;

            // Pair with the corresponding shape data
            DataManager.PairWithData(this, 0, shapeInstancesIndex);

            // The name must be a key in the shape library, or this lookup fails.
            Thumbnail = _shapeManager.ShapeLibrary[name].Sprite;

            // Get animator if not area shape
            if (Type != ShapeType.Area)
            {
                Animator = GetComponentInChildren<Animator>();
                // The animator keeps its state while disabled, so hiding and showing a shape does
                // not restart its animation.
                Animator.keepAnimatorStateOnDisable = true;
            }
            
            // Set the shapes name
            gameObject.name = Name;
            
            // Set the shape's component instance
            CompInstance = ComponentInstance.EnsureComponentInstance(ActiveTransform.gameObject, transform);

            // Monitor step changes for this object
            _stepTracker.StartMonitoring(this);

            // Set this shapes active state to false as it has loaded from steps seen in the guide and won't have been saved yet
            SetActiveState(false);

            _initialised = true;
            return Task.CompletedTask;
        }

        public virtual Task InitialiseAsNew(string name, Shape shape)
        {
            _shapeManager = ShapesManager.Instance;
            
            ObjectType = GuideObjectType.Shape;
            SetActiveTransform(transform.Find("ActiveTransform"));
            
            OriginalRotation = ActiveTransform.rotation;
            
            Name = name;
            DataManager.CreateNewShapeData(this, shape);
            Thumbnail = _shapeManager.ShapeLibrary[name].Sprite;

            if (Type != ShapeType.Area)
            {
                Animator = GetComponentInChildren<Animator>();
                Animator.keepAnimatorStateOnDisable = true;
            }
            
            gameObject.name = Name;
            CompInstance = ComponentInstance.EnsureComponentInstance(ActiveTransform.gameObject, transform);

            // A shape type is added to the guide data only the first time a shape of that name is
            // used.
            if (_guidesManager.DataManager.GetShapeByName(name) == null)
            {
                ShapesManager.Instance.AddShapeToData(this, shape);
            }

            SetActiveState(false);
            
            DisableAnimation();

            // A new shape appears one unit in front of the camera and one tenth of a unit below
            // its forward line.
            ActiveTransform.position = Camera.main.transform.position + (Camera.main.transform.forward * 1f) - (Camera.main.transform.up * 0.1f);
            
            SetActiveState(true);

            // Monitor step changes for this object
            _stepTracker.StartMonitoring(this);

            _initialised = true;
            return Task.CompletedTask;
        }

        public virtual void SetAnimation(ShapeAnimationType animation)
        {
            // Only arrows and symbols are animated here; hands and areas ignore this call.
            if (Type is ShapeType.Arrow or ShapeType.Symbol)
            {
                // A zero rest position counts as unset, so a shape truly at the origin is not
                // snapped back.
                if (_truePosition != Vector3.zero)
                {
                    ActiveTransform.position = _truePosition;
                    Animator.transform.position = _truePosition;
                }

                _truePosition = ActiveTransform.position;

                DataManager.SetShapeAnimationType(this, animation);

                Animator.enabled = true;

                // Every trigger is cleared first so an earlier queued trigger cannot fire
                // alongside the new one.
                foreach (AnimatorControllerParameter parameter in Animator.parameters)
                {
                    if (parameter.type == AnimatorControllerParameterType.Trigger)
                    {
                        Animator.ResetTrigger(parameter.name);
                    }
                }

                if (animation != ShapeAnimationType.None)
                {
                    // The trigger name is "Start" followed by the enum name, so animator triggers
                    // must match those names.
                    Animator.SetTrigger("Start" + animation);
                }
                else
                {
                    Animator.enabled = false;
                }

                CurrentAnimation = animation;
            }
        }

        public void DisableAnimation()
        {
            if (Animator == null)
            {
                return;
            }

            switch (Type)
            {
                case ShapeType.Arrow:
                case ShapeType.Hand:
                case ShapeType.Symbol:
                    CurrentAnimation = ShapeAnimationType.None;
                    DataManager.SetShapeAnimationType(this, CurrentAnimation);
                    Animator.enabled = false;
                    ActiveTransform.position = _truePosition;
                    break;
            }
        }

        /// <summary>
        /// An empty text keeps the stored label and only shows it again.
        /// </summary>
        public void SetLabelActiveState(bool active, string text = "")
        {
            if (active)
            {
                if (!String.IsNullOrEmpty(text))
                {
                    DataManager.SetShapeLabel(this, text);
                }

                LabelManager.Instance.AddShapeLabel(this);
            }
            else
            {
                LabelManager.Instance.DestroyShapeLabel(this);
            }
        }

        public void SetScale(Vector3 scale)
        {
            ActiveTransform.localScale = scale;
        }

        public void SetLabelText(string text)
        {
            DataManager.SetShapeLabel(this, text);
        }

        private void Awake()
        {
            _shapeManager = ShapesManager.Instance;
        }

        protected override void OnDestroy()
        {
            // The label is touched only after initialisation, since HasLabel reads data that
            // exists only after pairing.
            if (_initialised && HasLabel)
            {
                LabelManager.Instance.DestroyShapeLabel(this);
            }

            _stepTracker.StopMonitoring(this);

            base.OnDestroy();
        }

        /// <summary>
        /// Reactivating a shape rebuilds its label, because disabling it destroyed the label.
        /// </summary>
        private void OnEnable()
        {
            if (_initialised && HasLabel)
            {
                SetLabelActiveState(true, Label);
            }
        }

        private void OnDisable()
        {
            if (HasLabel)
            {
                LabelManager.Instance.DestroyShapeLabel(this);
            }
        }
    }
}
