/*
 * Plays short UI feedback sounds (gaze-over, select, fail) through the AudioSource components on
 * the same GameObject, used as a small pool. Public methods pick a clip and volume from the
 * serialized fields and hand them to the protected PlayClip. PlayClip starts the clip on the first
 * idle source. Awake gathers the sources and registers the static instance. Start caches the main
 * camera transform, so the overloads without a position must not be called before Start has run.
 */
using UnityEngine;
using UnityEngine.Serialization;

namespace XR.General
{
    /// <summary>
    /// Feedback for a selected UI button
    /// </summary>
    public abstract class BaseAudioFeedbackManager : MonoBehaviour
    {
        [Header("Gaze Over Sound")]
        [FormerlySerializedAs("gazeOverClip")]
        [SerializeField] private AudioClip _gazeOverClip;
        [FormerlySerializedAs("gazeOverVolume")]
        [SerializeField] private float _gazeOverVolume = 0.2f;

        [Header("Select Sound")]
        [FormerlySerializedAs("selectClip")]
        [SerializeField] private AudioClip _selectClip;
        [FormerlySerializedAs("selectVolume")]
        [SerializeField] private float _selectVolume = 0.8f;

        [Header("Fail Sound")]
        [FormerlySerializedAs("failClip")]
        [SerializeField] private AudioClip _failClip;
        [FormerlySerializedAs("failVolume")]
        [SerializeField] private float _failVolume = 0.8f;

        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still refers to this object, so
        /// destroying an older manager does not wipe a newer one's registration.
        /// </summary>
        protected static BaseAudioFeedbackManager _instance;

        private Transform _cameraTrans;
        private AudioSource[] _audioSources;

        public void GazeOver(Vector3 position)
        {
            PlayClip(_gazeOverClip, _gazeOverVolume, position, false);
        }

        public void Tap(Vector3 position)
        {
            PlayClip(_selectClip, _selectVolume, position, true);
        }

        public void Tap()
        {
            PlayClip(_selectClip, _selectVolume, CameraFront, true);
        }

        public void Fail(Vector3 position)
        {
            PlayClip(_failClip, _failVolume, position, true);
        }

        public void Fail()
        {
            PlayClip(_failClip, _failVolume, CameraFront, true);
        }

        public void PlayClip(AudioClip clip, Vector3 position)
        {
            PlayClip(clip, 1.0f, position, false);
        }

        /// <summary>
        /// Forward is a unit vector, so this is a point 0.25 units straight ahead of the camera.
        /// </summary>
        protected Vector3 CameraFront => _cameraTrans.position + _cameraTrans.forward / 4.0f;

        protected virtual void PlayClip(AudioClip clip, float volume, Vector3 position, bool playOneOnly)
        {
            // Tap and Fail pass true, so while any source is still playing that same clip the call
            // is ignored; gaze-over passes false and can overlap itself.
            if (playOneOnly)
            {
                for (var i = 0; i < _audioSources.Length; i++)
                {
                    if (_audioSources[i].isPlaying && _audioSources[i].clip == clip)
                    {
                        return;
                    }
                }
            }

            // If every source is busy, or the object has no AudioSource at all, the sound is
            // dropped without error.
            for (var i = 0; i < _audioSources.Length; i++)
            {
                if (_audioSources[i].isPlaying == false)
                {
                    _audioSources[i].clip = clip;
                    _audioSources[i].volume = volume;
                    _audioSources[i].Play();
                    return;
                }
            }
        }

        private void Awake()
        {
            _instance = this;

            _audioSources = GetComponents<AudioSource>();
        }

        private void Start()
        {
            // Requires a camera tagged MainCamera when Start runs.
            _cameraTrans = Camera.main.transform;
        }

        private void OnDestroy()
        {
            if (_instance == this)
            {
                _instance = null;
            }
        }
    }
}
