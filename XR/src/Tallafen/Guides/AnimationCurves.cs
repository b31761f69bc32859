/*
 * Keeps a fixed set of inspector-assigned AnimationCurve assets and exposes them read-only through
 * a static Instance. Other code can then share one set of curves without holding a scene
 * reference. Awake registers the first component that wakes, and later ones leave Instance
 * unchanged. Reads through Instance before any Awake has run get null.
 */
using UnityEngine;

namespace Tallafen.Guides
{
    public class AnimationCurves : MonoBehaviour
    {
        /// <summary>
        /// Assigned only in Awake, and only while still null, so it points at the first
        /// AnimationCurves to wake.
        /// </summary>
        public static AnimationCurves Instance { get; private set; }

        [SerializeField] private AnimationCurve _linearCurve;
        [SerializeField] private AnimationCurve _linearFlat;

        [Space]
        [SerializeField] private AnimationCurve _logCurve;
        [SerializeField] private AnimationCurve _reverseLogCurve;
        [SerializeField] private AnimationCurve _tallafenCurve;
        [SerializeField] private AnimationCurve _reverseTallafenCurve;

        [Space]
        [SerializeField] private AnimationCurve _positiveQuadratic;
        [SerializeField] private AnimationCurve _flatPositiveQuadratic;

        [Space]
        [SerializeField] private AnimationCurve _negativeQuadratic;
        [SerializeField] private AnimationCurve _flatNegativeQuadratic;



        /// <summary>
        /// Each property returns the serialized curve itself, so a caller that edits its keys
        /// changes it for every other user.
        /// </summary>
        public AnimationCurve Linear { get => _linearCurve; }
        public AnimationCurve LinearFlat { get => _linearFlat; }

        public AnimationCurve Log { get => _logCurve; }
        public AnimationCurve ReverseLogCurve { get =>  _reverseLogCurve; }

        public AnimationCurve Tallafen { get => _tallafenCurve; }
        public AnimationCurve ReverseTallafenCurve { get => _reverseTallafenCurve; }

        public AnimationCurve PositiveQuadratic { get => _positiveQuadratic; }
        public AnimationCurve FlatPositiveQuadratic { get => _flatPositiveQuadratic; }

        public AnimationCurve NegativeQuadratic { get => _negativeQuadratic; }
        public AnimationCurve FlatNegativeQuadratic { get => _flatNegativeQuadratic; }


        private void Awake()
        {
            // A second AnimationCurves in the scene is neither registered nor destroyed; it simply
            // goes unused through Instance.
            if (Instance == null)
            {
                Instance = this;
            }
        }
    }
}
