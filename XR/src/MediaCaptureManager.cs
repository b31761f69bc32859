/*
 * Serves as the single access point for media capture. The first instance registers itself with
 * ApplicationManager. Each Record method instantiates a fresh capture prefab as a child, starts it
 * and returns it, so the caller can subscribe to its callback and read its status. Video managers
 * call the increment and decrement methods, which keeps a count of active video recordings.
 * ClearCurrentMediaCaptureManagers destroys every child capture object.
 */
using UnityEngine;

public class MediaCaptureManager : MonoBehaviour
{
	[SerializeField] private VideoCaptureManager _videoRecorderPrefab;
	[SerializeField] private AudioCaptureManager _audioRecorderPrefab;
	[SerializeField] private ImageCaptureManager _imageRecorderPrefab;

	private static MediaCaptureManager _instance;

	private bool _hasInitialised;
	private int _numberOfActiveVideoRecorders;
	public int NumberOfActiveVideoRecorders
	{
		get { return _numberOfActiveVideoRecorders; }
	}

	private void Start()
	{
		// If an instance is already registered, only this component is removed and registration is
		// skipped.
		if (_instance != null)
		{
			Destroy(this);
			return;
		}

		_instance = this;

		if (!_hasInitialised)
		{
			Initialise();
		}
	}

	private void Initialise()
	{
		ApplicationManager.Instance.MediaCaptureManager = _instance;
		_hasInitialised = true;
	}

	public VideoCaptureManager RecordVideo(double maxTime, double timeoutTime, bool captureAudio, UnityEngine.Camera camera = null)
	{
		// Parenting the recorder to this transform is what lets ClearCurrentMediaCaptureManagers
		// find and destroy it.
		VideoCaptureManager videoRecorderInstance = Instantiate(_videoRecorderPrefab, transform);

		videoRecorderInstance.RecordVideo(maxTime, timeoutTime, captureAudio, camera);

		return videoRecorderInstance;
	}

	public AudioCaptureManager RecordAudio(int maxTime)
	{
		AudioCaptureManager audioRecorderInstance = Instantiate(_audioRecorderPrefab, transform);

		audioRecorderInstance.RecordAudio(maxTime);

		return audioRecorderInstance;
	}

	public ImageCaptureManager RecordImage(int superSize, UnityEngine.Camera camera = null)
	{
		ImageCaptureManager imageRecorderInstance = Instantiate(_imageRecorderPrefab, transform);
		imageRecorderInstance.RecordScreenshot(superSize, camera);

		return imageRecorderInstance;
	}
	
	public ImageCaptureManager Record360Image()
	{
		ImageCaptureManager imageRecorderInstance = Instantiate(_imageRecorderPrefab, transform);
		imageRecorderInstance.Record360Screenshot();

		return imageRecorderInstance;
	}

	public void IncrementNumberOfActiveVideoRecorders()
	{
		// The count is not clamped, so it stays accurate only if every increment is matched by
		// exactly one decrement.
		_numberOfActiveVideoRecorders++;
	}

	public void DecrementNumberOfActiveVideoRecorders()
	{
		_numberOfActiveVideoRecorders--;
	}

	public void ClearCurrentMediaCaptureManagers()
	{
		// Destroy takes effect at the end of the frame, so removing children while iterating the
		// transform is allowed here.
		foreach (Transform item in this.transform)
		{
			Destroy(item.gameObject);
		}
	}
}
