using System.Collections;
using UnityEngine;

namespace Tallafen.Guides.Ghosts
{
    [RequireComponent(typeof(GhostLineHandler))]
    [RequireComponent(typeof(GhostMatHandler))]
    public class GhostVisuals : MonoBehaviour
    {
        [SerializeField] private Transform _startTransform, _endTransform;
        //Synchronises the line segments and the mat's colour
        public bool StartPulse
        {
            get; private set;
        }
        public bool VisualsEnabled
        {
            get; private set;
        }

        /// <summary>
        /// Falls back to the transform position when there is no MeshRenderer on this object.
        /// </summary>
        public Vector3 GhostPosition => _renderer != null ? _renderer.bounds.center : transform.position;

        private const float _timeBetweenPulses = 1f;
        //Ensures only one SinTime coroutine active
        private Coroutine _timeRoutine;
        private Coroutine _lineRoutine;
        private Coroutine _matRoutine;
        private GhostLineHandler _lineHandler;
        private GhostMatHandler _matHandler;
        private bool _collidersAcquired;
        private Collider[] _allColliders;

        private MeshRenderer _renderer;

        private float SinTime;

        public void Initialise(Transform startTransform, Transform endTransform, bool useGhostGlowPulse)
        {
            VisualsEnabled = false;
            _startTransform = startTransform;
            _endTransform = endTransform;
            _lineHandler = GetComponent<GhostLineHandler>();
            _lineHandler.Initialise(this, _startTransform, _endTransform);
            _matHandler = GetComponent<GhostMatHandler>();
            _matHandler.Initialise(this, useGhostGlowPulse);
            _renderer = gameObject.GetComponent<MeshRenderer>();
            EnsureCollidersAcquired();
        }

        private void EnsureCollidersAcquired()
        {
            if (_collidersAcquired)
            {
                return;
            }
            _allColliders = GetComponentsInChildren<Collider>(true);
            _collidersAcquired = true;
        }

        //Allows the ghost visuals to be turned on, by re-initialising the line if the start has changed, running the sine time routine,
        //and running the trail routine
        public void EnableVisuals(Transform startTransform, Transform endTransform)
        {
            // Calling this again restarts everything, so two line coroutines never run at once.
            if (VisualsEnabled)
            {
                DisableVisuals();
            }

            // The line is only re-pointed when the start changes; a new end with the same start is
            // ignored.
            if (_startTransform != startTransform)
            {
                _lineHandler.Initialise(this, startTransform, endTransform);
                _startTransform = startTransform;
            }

            EnsureSineTimeCoroutineIsRunning();

            EnableLine();
            VisualsEnabled = true;
        }

        public void EnsureSineTimeCoroutineIsRunning()
        {
            StopSineTimeCoroutine();
            _timeRoutine = StartCoroutine(CalculateSineTime());
        }

        private void StopSineTimeCoroutine()
        {
            if (_timeRoutine != null)
            {
                StopCoroutine(_timeRoutine);
            }
            _timeRoutine = null;
        }

        public void EnableLine()
        {
            _lineRoutine = _lineHandler.StartRoutine();
        }

        public void DisableVisuals()
        {
            VisualsEnabled = false;
            StopSineTimeCoroutine();
            DisableLine();
        }

        public void DisableLine()
        {
            if (_lineRoutine != null)
            {
                // The line coroutine runs on the line handler, so it must be stopped there and not
                // on this component.
                _lineHandler.StopCoroutine(_lineRoutine);
            }
            _lineHandler.PauseTrail();
        }

        public void SetAllCollidersActiveState(bool collidersActive)
        {
            EnsureCollidersAcquired();
            foreach (Collider col in _allColliders)
            {
                col.enabled = collidersActive;
            }
        }

        /// <summary>
        /// Coroutines stop when the object is disabled, so the sine routine is started again on
        /// re-enable.
        /// </summary>
        public void OnEnable()
        {
            EnsureSineTimeCoroutineIsRunning();
        }

        /// <summary>
        /// A sinusoidal wave function, wrapped in a couroutine to allow for gameobject disabling, and tied to framerate.
        /// </summary>
        private IEnumerator CalculateSineTime()
        {
            float elapsedTime = 0f;
            bool hit1 = false, hit2 = false, hit3 = false, restart = false;
            do
            {
                //The first run-through, always yield first, set restart to false - this gives us a chance to get a beginning time for the
                //opactiy function
                if (elapsedTime == 0)
                {
                    StartPulse = true;
                    restart = false;
                    yield return null;
                }
                elapsedTime += Time.deltaTime;
                //A squared sine wave, which is used to pulse multiple times before the line comes back, and also to create the image pulse at standard
                SinTime = Mathf.Sin(elapsedTime) * Mathf.Sin(elapsedTime);
                //When we have moved up to half
                if (!hit1 && (0.5f - SinTime) < 0.0001f)
                {
                    hit1 = true;
                }
                //When we reach the peak - circular, which is why we need it to be squared
                if (hit1 && !hit2 && (1f - SinTime) < 0.0001f)
                {
                    hit2 = true;
                }
                //When we pass half again
                if (hit2 && !hit3 && (0.5f - SinTime) < 0.0001f)
                {
                    hit3 = true;
                }
                //When we reach zero at the very end. We return an interval before the sequence is started again
                //which creates the pulsing affect for subsequent lines
                if (hit3 && !restart && (SinTime < 0.0001f))
                {
                    restart = true;
                    hit1 = false;
                    hit2 = false;
                    hit3 = false;
                    elapsedTime = 0f;
                    SinTime = 0f;
                    // After each full cycle there is a one-second gap before the next StartPulse.
                    yield return new WaitForSeconds(_timeBetweenPulses);
                }
                StartPulse = false;
                yield return null;
            } while (enabled);
            SinTime = 0f;
            _timeRoutine = null;
        }
    }
}
