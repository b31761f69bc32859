/*
 * Serializable option and status enums for video capture: anti-aliasing, capture mode, source and
 * type, cubemap size, encoder presets, resolutions, projection, stereo layout, image format and
 * device kinds, plus error codes for capture and encoder failures. Being Serializable lets Unity
 * store a chosen value in a serialized field.
 */
using System;

namespace Evereal.VideoCapture
{
    [Serializable]
    public enum AntiAliasingSetting
    {
        /// <summary>
        /// Leading underscores make numeric names valid identifiers; the underlying values are
        /// ordinal, so _1 is 0 and _8 is 3, not the sample counts.
        /// </summary>
        _1,
        _2,
        _4,
        _8
    }

    [Serializable]
    public enum CaptureErrorCode
    {
        FFMPEG_NOT_FOUND,
        VIDEO_AUDIO_MUX_START_FAILED,
        CAPTURE_CAMERA_NOT_FOUND,
        CAPTURE_ALREADY_IN_PROGRESS,
        VIDEO_CAPTURE_START_FAILED,
        AUDIO_CAPTURE_START_FAILED,
        INPUT_TEXTURE_NOT_FOUND,
        SCREENSHOT_START_FAILED,
        SCREENSHOT_ALREADY_IN_PROGRESS,
        INVALID_STREAM_URI,
        SEQUENCE_ENCODE_START_FAILED
    }

    [Serializable]
    public enum CaptureMode
    {
        REGULAR,
        /// <summary>
        /// The underscore is needed because an identifier cannot start with a digit.
        /// </summary>
        _360
    }

    [Serializable]
    public enum CaptureSource
    {
        CAMERA,
        SCREEN,
        RENDERTEXTURE
    }

    [Serializable]
    public enum CaptureStatus
    {
        /// <summary>
        /// READY is 0, so a default-initialised status reads as ready.
        /// </summary>
        READY,
        STARTED,
        STOPPED,
        PENDING
    }

    [Serializable]
    public enum CaptureType
    {
        VOD,
        LIVE
    }

    [Serializable]
    public enum CubemapFaceSize
    {
        /// <summary>
        /// Ordinal values: _512 is 0 and _8192 is 4, so a plain cast gives 0–4 rather than a pixel
        /// size.
        /// </summary>
        _512,
        _1024,
        _2048,
        _4096,
        _8192
    }

    [Serializable]
    public enum EncoderCaptureType
    {
        /// <summary>
        /// Adds SCREENSHOT to the VOD and LIVE kinds that CaptureType has, keeping those two at the
        /// same values 0 and 1.
        /// </summary>
        VOD,
        LIVE,
        SCREENSHOT
    }

    [Serializable]
    public enum EncoderErrorCode
    {
        UNSUPPORTED_SPEC,
        VOD_FAILED_TO_START,
        AUD_FAILED_TO_START,
        LIVE_FAILED_TO_START,
        PREVIEW_FAILED_TO_START,
        SCREENSHOT_FAILED_TO_START,
        INVALID_STREAM_URI,
        TEXTURE_ENCODE_FAILED,
        SCREENSHOT_FAILED,
        CAPTURE_ALREADY_IN_PROGRESS,
        MUXING_FAILED_TO_START,
        MUXING_FAILED,
        TRANSCODE_FAILED_TO_START,
        TRANSCODE_FAILED,
        CAMERA_SET_FAILED,
        MIC_DEVICE_NOT_FOUND
    }

    [Serializable]
    public enum EncoderPreset
    {
        H264_MP4,
        H264_NVIDIA_MP4,
        H264_LOSSLESS_MP4,
        H265_MP4,
        H265_NVIDIA_MP4,
        FFV1_MKV,
        VP8_WEBM,
        VP9_WEBM
    }

    [Serializable]
    public enum GraphicsCard
    {
        NVIDIA,
        AMD,
        UNSUPPORTED_DEVICE
    }

    [Serializable]
    public enum ImageFormat
    {
        PNG,
        JPEG
    }

    [Serializable]
    public enum ProjectionType
    {
        /// <summary>
        /// NONE is 0, the value an unset projection field holds.
        /// </summary>
        NONE,
        EQUIRECT,
        CUBEMAP
    }

    [Serializable]
    public enum ResolutionPreset
    {
        /// <summary>
        /// CUSTOM is 0, so a default-initialised field selects a custom resolution rather than a
        /// preset; the other names carry width x height after the underscore.
        /// </summary>
        CUSTOM,
        _720x480,
        _1280x720,
        _1920x1080,
        _2048x1024,
        _2560x1280,
        _2560x1440,
        _3840x1920,
        _3840x2160,
        _4096x2048,
        _4096x2160,
        _7680x3840,
        _7680x4320,
        _15360x8640,
        _16384x8192
    }

    [Serializable]
    public enum StereoMode
    {
        /// <summary>
        /// NONE is 0, meaning a default value selects no stereo layout.
        /// </summary>
        NONE,
        TOP_BOTTOM,
        LEFT_RIGHT
    }

    [Serializable]
    public enum VRDeviceType
    {
        UNKNOWN,
        OCULUS_RIFT,
        HTC_VIVE
    }
}
