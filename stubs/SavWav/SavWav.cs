// Stands in for SavWav, the Unity script that turns an AudioClip into a WAV file: written from its
// callers, it does the real work (16-bit PCM RIFF/WAVE from the clip's samples, silence trimming).
using System;
using System.IO;
using UnityEngine;

public static class SavWav
{
    private const int HEADER_SIZE = 44;

    /// <summary>The clip as a WAV file (16-bit PCM) in a MemoryStream positioned at its start.</summary>
    public static Stream ConvertToWAV(AudioClip clip)
    {
        float[] samples = new float[clip.samples * clip.channels];
        if (samples.Length > 0)
        {
            clip.GetData(samples, 0);
        }

        var stream = new MemoryStream(HEADER_SIZE + samples.Length * 2);
        using (var writer = new BinaryWriter(stream, System.Text.Encoding.ASCII, leaveOpen: true))
        {
            int dataSize = samples.Length * 2;
            writer.Write("RIFF".ToCharArray());
            writer.Write(HEADER_SIZE - 8 + dataSize);
            writer.Write("WAVE".ToCharArray());
            writer.Write("fmt ".ToCharArray());
            writer.Write(16);
            writer.Write((short)1);
            writer.Write((short)clip.channels);
            writer.Write(clip.frequency);
            writer.Write(clip.frequency * clip.channels * 2);
            writer.Write((short)(clip.channels * 2));
            writer.Write((short)16);
            writer.Write("data".ToCharArray());
            writer.Write(dataSize);
            foreach (float sample in samples)
            {
                writer.Write((short)Math.Round(Mathf.Clamp(sample, -1f, 1f) * short.MaxValue));
            }
        }
        stream.Position = 0;
        return stream;
    }

    /// <summary>A copy of the clip without the frames below min amplitude at its start and end.</summary>
    public static AudioClip TrimSilence(AudioClip clip, float min)
    {
        return Trim(clip, min, true);
    }

    /// <summary>A copy of the clip without the frames below min amplitude at its end.</summary>
    public static AudioClip TrimEndSilence(AudioClip clip, float min)
    {
        return Trim(clip, min, false);
    }

    private static AudioClip Trim(AudioClip clip, float min, bool trimStart)
    {
        int channels = clip.channels;
        float[] samples = new float[clip.samples * channels];
        if (samples.Length > 0)
        {
            clip.GetData(samples, 0);
        }

        // First and last frames holding a sample at or above min.
        int first = -1;
        int last = -1;
        for (int i = 0; i < samples.Length; i++)
        {
            if (Mathf.Abs(samples[i]) >= min)
            {
                if (first < 0)
                {
                    first = i / channels;
                }
                last = i / channels;
            }
        }

        int start = trimStart ? Math.Max(first, 0) : 0;
        // A clip that is all silence keeps one frame: the engine makes no empty clip.
        int frames = last < 0 ? 1 : last - start + 1;
        float[] trimmed = new float[frames * channels];
        Array.Copy(samples, start * channels, trimmed, 0, Math.Min(trimmed.Length, samples.Length - start * channels));

        AudioClip result = AudioClip.Create(clip.name, frames, channels, clip.frequency, false);
        result.SetData(trimmed, 0);
        return result;
    }
}
