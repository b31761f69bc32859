/*
 * Streams the main camera's view into a virtual video device. CreateVideoFeedCapture sizes a
 * render texture to a quarter of the camera's pixels and registers the device once. BeginRecording
 * runs a coroutine that renders, reads back and pushes frames at the set rate. EndRecording stops
 * that loop and restores the camera's saved targets.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Byn.Awrtc.Unity;
using Byn.Awrtc.Native;
using WebRtcCSharp;
using Unity.Profiling;

public class WebRTCVideoFeedManager : MonoBehaviour
{
    [SerializeField]
    private RenderTexture _renderTexture;

    private Camera _camera;
    private Texture2D _texture;
    private RenderTexture _oldRenderTexture;
    private RenderTexture _oldTargetTexture; // backup to restore old config

    private string _deviceName = "VirtualCamera";
    private int _frameRate = 30;
    private NativeVideoInput _videoInput;
    private byte[] _byteBuffer;

    private float _lastSampleTime;
    private float _intervalTime = 1.0f;

    private int _width = 0;
    private int _height = 0;

    private bool _setup = false;
    private bool _working = false;
    private bool _deviceCreated = false;

    public bool GetState()
    {
        return _setup;
    }

    public int GetCameraWidth()
    {
        if (!_setup)
        {
            return 0;
        }
        return _width;
    }

    public int GetCameraHeight()
    {
        if (!_setup)
        {
            return 0;
        }
        return _height;
    }

    public string GetDeviceName()
    {
        return _deviceName;
    }

    public void CreateVideoFeedCapture(int frameRate = 30)
    {
        if (!_setup)
        {
            _camera = Camera.main;
            _frameRate = frameRate;
            _oldRenderTexture = RenderTexture.active;
            _oldTargetTexture = _camera.targetTexture;

            // Integer division truncates: a 1918x1080 camera gives 479x270.
            _width = _camera.pixelWidth / 4;
            _height = _camera.pixelHeight / 4;
            // Released first, because Unity does not allow resizing a RenderTexture that is
            // already created.
            _renderTexture.Release();
            _renderTexture.width = _width;
            _renderTexture.height = _height;

            // Readback buffer of the same size. Its raw bytes are what CameraCapture pushes,
            // tagged as kBGRA.
            _texture = new Texture2D(_width, _height, TextureFormat.ARGB32, false);

            AddVideoDevice(_frameRate);

            _setup = true;
        }
    }

    public void DestroyVideoFeedCapture()
    {
        RemoveVideoDevice();
        _setup = false;
    }

    public void BeginRecording()
    {
        if (!_setup)
        {
            return;
        }
        // At 30 fps the interval is 1/30, about 0.033 s. Zeroing the timer delays the first
        // capture by one interval.
        _intervalTime = 1.0f / _frameRate;
        _lastSampleTime = 0.0f;
        // Keeps a repeat call from starting a second capture coroutine while one is running.
        if (!_working)
        {
            _working = true;
            StartCoroutine(CameraCapture());
        }
    }

    public void EndRecording()
    {
        if (!_setup)
        {
            return;
        }
        if (_camera != null)
        {
            // Restores the saved targets at once. The coroutine sees _working as false at its next
            // loop check and exits.
            _camera.targetTexture = _oldTargetTexture;
            RenderTexture.active = _oldRenderTexture;
        }
        _working = false;
    }

    /// <summary>
    /// Setups a new video source with the given parameters.
    /// The video source will push new frames into the given device
    /// </summary>
    private void AddVideoDevice(int frameRate)
    {
        if (!_deviceCreated)
        {
            _videoInput = UnityCallFactory.Instance.VideoInput;
            _videoInput.AddDevice(_deviceName, _width, _height, frameRate);
            _deviceCreated = true;
        }
    }

    /// <summary>
    /// Removes the video source and destroys the video device.
    /// The video device will no longer be available to the outside.
    /// </summary>
    private void RemoveVideoDevice()
    {
        if (_deviceCreated)
        {
            _videoInput.RemoveDevice(_deviceName);
            _deviceCreated = false;
        }
    }

    private IEnumerator CameraCapture()
    {
        while (_working)
        {
            _lastSampleTime += Time.deltaTime;
            // A capture happens on the first frame where the accumulated time exceeds the
            // interval, so the capture rate can't exceed the game's frame rate.
            if (_lastSampleTime > _intervalTime)
            {
                // Waiting for the end of the frame makes ReadPixels run after the frame's
                // rendering is done.
                yield return new WaitForEndOfFrame();

                _lastSampleTime = 0.0f;

                // Redirects the camera into the render texture for one extra render, then makes it
                // active so ReadPixels copies from it.
                _camera.targetTexture = _renderTexture;
                _camera.Render();
                RenderTexture.active = _renderTexture;

                _texture.ReadPixels(new Rect(0, 0, _width, _height), 0, 0, false);
                _texture.Apply();

                _byteBuffer = _texture.GetRawTextureData();

                _videoInput.UpdateFrame(_deviceName, _byteBuffer, _width, _height, VideoType.kBGRA, 0, true);

                _camera.targetTexture = _oldTargetTexture;
                RenderTexture.active = _oldRenderTexture;
            }
            yield return null;
        }
        yield return null;
    }
}
