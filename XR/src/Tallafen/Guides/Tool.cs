/*
 * Base class for guide tools: a tool is either equipped into the toolbox or faded in at an
 * activator, then plays a subclass animation against that activator. UseTool places the tool and
 * fades it in; FadeToolIn then calls Activate, which detaches the tool and calls StartAnimation.
 * StartAnimation runs ManageAnimation and polls AnimationPlaying every 100 ms. A subclass ends its
 * animation by fading out, re-parenting and clearing AnimationPlaying, after which StartAnimation
 * calls activator.Activate(true).
 */
using System;
using System.Collections;
using System.Threading.Tasks;
using UnityEngine;
using Tallafen.Guides.UI;

namespace Tallafen.Guides
{
    [Serializable]
    public abstract class Tool : MonoBehaviour
    {
        [Header("Base Attributes")]
        [SerializeField] private GuidesTool _toolType;
        [SerializeField] private Sprite _toolSprite;
        [SerializeField] private GameObject _toolObj;
        [SerializeField] private Transform _rayOrigin;
        [SerializeField] private Material _toolMat;
        protected ToolActivator Activator;  
        /// <summary>
        /// Set by Activate and cleared by subclass animations; it blocks further activation and
        /// keeps StartAnimation waiting.
        /// </summary>
        protected bool AnimationPlaying;

        public GuidesTool ToolType => _toolType;
        public Sprite ToolSprite => _toolSprite;
        protected bool Equipped { get; private set; }
        protected Toolbox ToolBox { get; private set; }

        protected GameObject ToolObj => _toolObj;
        protected Transform RayOrigin => _rayOrigin;

        //text displayed when the wrong action is triggered
        private const string INCORRECT_TOOL_TEXT = "Wrong tool! Try again.";

        public void Activate(ToolActivator activator)
        {
            // Runs only when no animation is playing, the activator is active and it accepts this
            // tool type.
            if (!AnimationPlaying && activator.IsCurrentlyActive && activator.CanBeActivatedBy(ToolType))
            {
                AnimationPlaying = true;
                activator.SetActiveState(false);
                Activator = activator;
                // Unparented so the animation moves the tool in world space, independently of the
                // toolbox.
                ToolObj.transform.parent = null;
                StartAnimation(activator);
            }
            else if (!AnimationPlaying && !activator.CanBeActivatedBy(ToolType))
            {
                // Shown only for a wrong tool type while nothing is playing; the right tool on an
                // inactive activator does nothing.
                GuidesUI.StepPanel.ShowIncorrectActionPanel(INCORRECT_TOOL_TEXT);
            }
        }

        public virtual void SetEquippedState(bool equipped, bool disableHand = false)
        {
            if (equipped)
            {
                // Unequips any other equipped tool first, so only one tool is equipped at a time.
                if (ToolBox.EquippedTool && ToolBox.EquippedTool != this)
                {
                    ToolBox.EquippedTool.SetEquippedState(false, false);
                }
                Equipped = true;
                // Parenting must come before ApplyOffset because the offsets are local to the
                // toolbox transform.
                _toolObj.transform.parent = ToolBox.transform;
                ApplyOffset();
                SetControllerVisualsActiveState(false, disableHand);
                ToolObj.SetActive(true);
                StartCasting();
            }
            else
            {
                _toolObj.SetActive(false);
                SetControllerVisualsActiveState(true);
                Equipped = false;
            }
        }

        public virtual void UseTool(ToolActivator activator)
        {
            Equipped = true;
            _toolObj.transform.position = activator.ActiveTransform.position;
            _toolObj.transform.eulerAngles = activator.ActiveTransform.eulerAngles;
            StartCoroutine(FadeToolIn(activator));
        }

        protected IEnumerator Cast(float radius)
        {
            yield return null;
        }

        protected abstract void StartCasting();
        protected abstract void ApplyOffset();

        /// <summary>
        /// Being async void, it lets Activate return at once. Because the flag is checked every 100
        /// ms, activator.Activate(true) follows the end of the animation by up to about 0.1
        /// seconds.
        /// </summary>
        protected async void StartAnimation(ToolActivator activator)
        {
            StartCoroutine(ManageAnimation(activator));

            while (AnimationPlaying)
            {
                await Task.Delay(100);
            }

            activator.Activate(true);
        }

        protected abstract IEnumerator ManageAnimation(ToolActivator activator);

        protected void MoveTo(Transform transformToMove, Vector3 desiredPosition, 
            Quaternion desiredRotation, float moveSpeed, float rotateSpeed)
        {
            transformToMove.position = Vector3.MoveTowards(transformToMove.position, desiredPosition, Time.deltaTime * moveSpeed);
            // rotateSpeed is a maximum angle in degrees per call and is not scaled by frame time.
            transformToMove.rotation = Quaternion.RotateTowards(transformToMove.rotation, desiredRotation, rotateSpeed);
        }

        protected static bool Approximately(Quaternion quatA, Quaternion value, float acceptableRange)
        {
            // The absolute dot treats q and -q as the same orientation; identical rotations give
            // 0.
            return 1 - Mathf.Abs(Quaternion.Dot(quatA, value)) < acceptableRange;
        }

        private void SetControllerVisualsActiveState(bool active, bool disableHand = false) {}

        protected IEnumerator FadeToolIn(ToolActivator activator, bool onStart = true)
        {
            _toolMat.SetFloat("_Transparency", 0);
            _toolObj.SetActive(true);
            float elapsedTime = 0f;
            float maxTime = 1f;

            do
            {
                // Time advances at 1.5 times real time against maxTime 1, so a fade lasts about
                // 0.67 seconds.
                elapsedTime += Time.deltaTime * 1.5f;
                _toolMat.SetFloat("_Transparency", Mathf.Lerp(0, 1,
                    AnimationCurves.Instance.Tallafen.Evaluate(elapsedTime / maxTime)));
                yield return null;
            }
            while (elapsedTime < maxTime);

            _toolMat.SetFloat("_Transparency", 1);

            // Starts the activation chain once the tool is fully visible.
            if (onStart)
                Activate(activator);
        }

        protected IEnumerator FadeToolOut(bool onEnd = true)
        {
            float elapsedTime = 0f;
            float maxTime = 1f;

            do
            {
                elapsedTime += Time.deltaTime * 1.5f;
                _toolMat.SetFloat("_Transparency", Mathf.Lerp(1, 0,
                    AnimationCurves.Instance.Log.Evaluate(elapsedTime / maxTime)));
                yield return null;
            }
            while (elapsedTime < maxTime);

            // With onEnd, the material stays fully transparent and the toolbox drops the tool;
            // subclasses restore opacity with ResetMaterialTransparency after re-parenting.
            if (onEnd)
            {
                _toolMat.SetFloat("_Transparency", 0);
                Toolbox.Instance.RemoveEquippedTool();
            }
        }

        protected void ResetMaterialTransparency()
        {
            _toolMat.SetFloat("_Transparency", 1);
        }

        private void Start()
        {
            ToolBox = Toolbox.Instance;
            Equipped = false;
            ToolObj.SetActive(false);
        }
    }
}
