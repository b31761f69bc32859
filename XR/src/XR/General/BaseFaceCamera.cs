using UnityEngine;

namespace XR.General
{
	/// <summary>
	/// Base inner logic to keep special labels always facing the main Camera
	/// </summary>
	public abstract class BaseFaceCamera : MonoBehaviour
	{
		protected Transform _camera;
		protected Vector3 _lookDirection;

		protected virtual void ModifyLookDirection()
		{
		}

		// Start is called before the first frame update
		protected virtual void Start()
		{
			// Camera.main is read once, so a later change of main camera is not followed.
			_camera = UnityEngine.Camera.main.transform;
		}

		// Update is called once per frame
		private void Update()
		{
			_lookDirection = transform.position - _camera.position;
			// Rotation is skipped within about 0.32 units of the camera (0.1 squared distance),
			// where the direction would be unstable.
			if (_lookDirection.sqrMagnitude > 0.1f)
			{
				_lookDirection.Normalize();
				ModifyLookDirection();
				transform.rotation = Quaternion.LookRotation(_lookDirection);
			}
		}
	}
}
