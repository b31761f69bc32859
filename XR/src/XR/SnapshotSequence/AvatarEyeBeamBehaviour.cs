/*
 * Sizes and aims a set of child particle beams relative to the transform two levels up. Awake
 * collects one ParticleSystem per child and caches that grandparent as the container. Update polls
 * the container's x lossy scale and runs SetBeams when the scale changes, and RecalculateBeams
 * runs it on request. SetBeams stops the beams, waits on a rotation condition, then sets each
 * beam's lifetime and angle from the measured distance before playing them again.
 * _isSettingBeamLength keeps two passes from overlapping.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.XR;

namespace XR.SnapshotSequence
{
	public class AvatarEyeBeamBehaviour : MonoBehaviour
	{
		private ParticleSystem[] _beams = new ParticleSystem[0];
		private bool _isSettingBeamLength = false;
		private Transform _container;
		private float _parentScale;
		private float _previousScale;

		public void RecalculateBeams()
		{
			// Coroutines cannot start on an inactive object, and the flag keeps a second SetBeams
			// from starting while one is still running.
			if (gameObject.activeInHierarchy && _isSettingBeamLength == false)
				StartCoroutine(SetBeams());
		}

		public void StartBeams()
		{
			// Does nothing while the component is disabled. This is why SetBeams re-enables the
			// component before it calls StartBeams.
			if (enabled)
			{
				for (int i = 0; i < _beams.Length; i++)
					_beams[i].Play();
			}
		}

		public void StopBeams()
		{
			for (int i = 0; i < _beams.Length; i++)
				_beams[i].Stop();
		}

		private IEnumerator SetBeams()
		{
			_isSettingBeamLength = true;

			try
			{
				// Disabling stops Update from polling the scale during the pass.
				enabled = false;
				StopBeams();

				// wait for the rotation to finish
				while ((XRSettings.enabled && Camera.main.transform.rotation == transform.parent.parent.rotation) || (XRSettings.enabled == false && transform.parent.parent.rotation.eulerAngles == Vector3.zero))
					yield return null;

				float beamLengthMeters;

				Vector3 diffVector = transform.position - _container.position;
				// For example, a distance of 2 m at scale 1 gives 2 + 0.4 + 0.1 = 2.5, so the
				// lifetime and duration become 25.
				beamLengthMeters = diffVector.magnitude + 0.4f + 0.1f * _parentScale;

				for (int i = 0; i < _beams.Length; i++)
				{
					_beams[i].Clear();
					var emission = _beams[i].main;
					emission.startLifetime = beamLengthMeters * 10;
					emission.duration = beamLengthMeters * 10;

					// calculate angle from head and apply rotation
					float angle = Mathf.Sin(-_beams[i].transform.localPosition.x / beamLengthMeters) * Mathf.Rad2Deg;
					// The angle is the sine of the beam's negated local x over the length,
					// converted to degrees. For x = -0.05 and length 2.5, sin(0.02) is about 0.02
					// rad, or roughly 1.15 degrees of yaw.
					_beams[i].transform.localRotation = Quaternion.Euler(0, angle, 0);
				}

				// Re-enabling one frame later fires OnEnable, which also schedules another
				// StartBeams after 0.1 s.
				yield return null;
				enabled = true;
				StartBeams();
			}
			finally
			{
				// Clears the flag whether the iterator completes or exits through an exception.
				_isSettingBeamLength = false;
			}

		}

		private void Awake()
		{
			// One slot per child, in child order.
			_beams = new ParticleSystem[transform.childCount];
			for (int i = 0; i < _beams.Length; i++)
				_beams[i] = transform.GetChild(i).GetComponent<ParticleSystem>();

			_container = transform.parent.parent;
		}

		private void Start()
		{
			// Runs after every Awake, so _container is already set.
			_parentScale = _container.lossyScale.x;
		}

		private void OnEnable()
		{
			Invoke("StartBeams", 0.1f);
			// On first enable, Start has not yet run, so _parentScale is still 0. The first Update
			// then sees a changed scale (unless the real scale is 0) and runs SetBeams.
			_previousScale = _parentScale;
		}

		private void Update()
		{
			if (_isSettingBeamLength == false)
			{
				_parentScale = _container.lossyScale.x;
				if (_previousScale != _parentScale)
				{
					_previousScale = _parentScale;
					StartCoroutine(SetBeams());
				}
			}
		}
	}
}
