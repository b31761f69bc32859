/*
 * Captures one image and passes the resulting Texture2D to OnImageRecorded. The image is either a
 * screenshot of the game view or a 360 equirectangular picture from the current gaze camera. Both
 * paths wait for the end of a frame before reading pixels, and each destroys its own GameObject
 * afterwards, so one instance handles one capture.
 */
using System;
using System.Collections;
using Evereal.VideoCapture;
using UnityEngine;
using UnityEngine.Rendering;
using XR.General;
using XR.Utility;

public class ImageCaptureManager : MonoBehaviour
{
	/// <summary>
	/// A shared cached yield instruction, so the 360 path does not allocate a new one per capture.
	/// </summary>
	private static WaitForEndOfFrame frameEnd = new WaitForEndOfFrame();
	
	[SerializeField] private ImageCapture _imageCapture;
	public Action<Texture2D> OnImageRecorded;
	
	public void RecordScreenshot(int superSize, Camera camera = null)
	{
		if (camera != null)
		{
			_imageCapture.regularCamera = camera;
		}
		StartCoroutine(RecordingScreenshot(superSize));
	}

	private IEnumerator RecordingScreenshot(int superSize)
	{
		yield return new WaitForEndOfFrame();
		
		// superSize multiplies the screen resolution; for example, 2 on a 1920x1080 screen yields
		// 3840x2160.
		Texture2D screenshot = ScreenCapture.CaptureScreenshotAsTexture(superSize);
		yield return null;
		screenshot.Apply();
		
		yield return null;
		
		// The PNG round trip replaces the captured texture with one built by LoadImage, which
		// resizes the 1x1 placeholder to the decoded image size.
		byte[] screenShotData = screenshot.EncodeToPNG();
		Destroy(screenshot);
		screenshot = new Texture2D(1, 1);
		screenshot.LoadImage(screenShotData);
		
		OnImageRecorded?.Invoke(screenshot);
		Destroy(this.gameObject);
	}

	public void Record360Screenshot()
	{
		StartCoroutine(Take360Picture());
	}

	private IEnumerator Take360Picture()
	{
		yield return frameEnd;
		
		RenderTexture renderTexture = new RenderTexture(4096, 4096, 32);
		RenderTexture equirectTexture = new RenderTexture(4096, 2048, 32);

		renderTexture.dimension = TextureDimension.Cube;
		renderTexture.hideFlags = HideFlags.HideAndDontSave;

		// The 0b111111 face mask renders all six cube faces.
		BaseGazeManager.Instance.CurrentCamera.RenderToCubemap(renderTexture, 0b111111, Camera.MonoOrStereoscopicEye.Mono);
		// Unwraps the cube into the 4096x2048 texture, a 2:1 equirectangular layout.
		renderTexture.ConvertToEquirect(equirectTexture, Camera.MonoOrStereoscopicEye.Mono);

		var texture = equirectTexture.ToTexture2D();
		Destroy(renderTexture);
		Destroy(equirectTexture);
		OnImageRecorded?.Invoke(texture);
		Destroy(this.gameObject);
	}
}
