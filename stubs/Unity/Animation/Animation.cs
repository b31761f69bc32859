// Stand-in for the Unity engine's animation: the Animator keeps the parameter values set on it and plays nothing; constraints keep their sources as state.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public class AnimatorControllerParameter
    {
        public string name { get; set; }
        public AnimatorControllerParameterType type { get; set; }
    }

    public class Animator : Behaviour
    {
        readonly Dictionary<string, AnimatorControllerParameter> _parameters = new Dictionary<string, AnimatorControllerParameter>();
        readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        [field: SerializeField] public bool keepAnimatorStateOnDisable { get; set; }

        /// <summary>The parameters known to the animator: those set on it so far (no controller asset is loaded).</summary>
        public AnimatorControllerParameter[] parameters => new List<AnimatorControllerParameter>(_parameters.Values).ToArray();

        void Set(string name, AnimatorControllerParameterType type, object value)
        {
            if (!_parameters.ContainsKey(name)) _parameters[name] = new AnimatorControllerParameter { name = name, type = type };
            _values[name] = value;
        }

        public void SetTrigger(string name) => Set(name, AnimatorControllerParameterType.Trigger, true);
        public void ResetTrigger(string name) => Set(name, AnimatorControllerParameterType.Trigger, false);
        public void SetInteger(string name, int value) => Set(name, AnimatorControllerParameterType.Int, value);
    }
}

namespace UnityEngine.Animations
{
    public struct ConstraintSource
    {
        public Transform sourceTransform { get; set; }
        public float weight { get; set; }
    }

    /// <summary>Keeps its sources and rest pose; the stand-in does not move the object each frame.</summary>
    public sealed class ParentConstraint : Behaviour
    {
        readonly List<ConstraintSource> _sources = new List<ConstraintSource>();
        bool _restCaptured;

        public bool constraintActive { get; set; }
        public Vector3 translationAtRest { get; set; }
        public Vector3 rotationAtRest { get; set; }
        public int sourceCount => _sources.Count;

        public int AddSource(ConstraintSource source)
        {
            if (!_restCaptured)
            {
                // The rest pose is the object's pose when the constraint is first given a source.
                translationAtRest = transform.localPosition;
                rotationAtRest = transform.localEulerAngles;
                _restCaptured = true;
            }
            _sources.Add(source);
            return _sources.Count - 1;
        }

        public void SetSource(int index, ConstraintSource source) => _sources[index] = source;
    }
}
