/*
 * Keeps the object at a fixed world scale. Whenever the parent's lossy x scale changes, local
 * scale on all axes becomes scale divided by it, so scale 1 under a parent at 0.5 gives 2.
 */
using UnityEngine;

namespace XR.SnapshotSequence
{
	// this is a bit dirty but will serve the purpose
	public class FixedScaleBehaviour : MonoBehaviour
	{
		[SerializeField]
		private float scale = 1;
		
		private Transform _parent;
		private float _parentScale;
		private float _previousScale = 0;
		private Vector3 _localScale = Vector3.one;
		
		private void Start()
		{
			_parent = transform.parent;
		}

		private void OnEnable()
		{
			// Zero never matches a nonzero parent scale, so the next Update recomputes after
			// re-enabling.
			_previousScale = 0;
		}

		private void Update()
		{
			_parentScale = _parent.lossyScale.x;
			if (_previousScale != _parentScale) {
				_previousScale = _parentScale;
				if (_parentScale != 0) {
					_localScale.x = scale / _parentScale;
					_localScale.y = _localScale.x;
					_localScale.z = _localScale.x;
					transform.localScale = _localScale;
				}
			}
		}
	}
}
