/*
 * Lists encoder presets grouped by codec family (H264, HEVC, ProRes, VP8/VP9 and HAP), each family
 * with its own variants.
 */
namespace FFmpegOut
{
    public enum FFmpegPreset
    {
        // H264
        H264Default,
        H264Nvidia,
        H264Lossless420,
        H264Lossless444,

        // H265/HEVC
        HevcDefault,
        HevcNvidia,

        // ProRes
        ProRes422,
        ProRes4444,

        // VP8/VP9
        VP8Default,
        VP9Default,

        // HAP
        Hap,
        HapAlpha,
        HapQ
    }
}
