/*
 * Stand-in for NAudio.Extras, which no package registry serves for NAudio 1.10.0: a sound file
 * decoded once into memory, and one output device playing a mixer that always runs, so that
 * cached sounds added to it play at once and may overlap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace NAudio.Extras
{
    public class CachedSound
    {
        public float[] AudioData { get; }
        public WaveFormat WaveFormat { get; }

        public CachedSound(string path)
        {
            using (var reader = new AudioFileReader(path))
            {
                WaveFormat = reader.WaveFormat;
                var samples = new List<float>();
                var buffer = new float[reader.WaveFormat.SampleRate * reader.WaveFormat.Channels];
                int read;
                while ((read = reader.Read(buffer, 0, buffer.Length)) > 0)
                {
                    samples.AddRange(buffer.Take(read));
                }
                AudioData = samples.ToArray();
            }
        }
    }

    public class AudioPlaybackEngine
    {
        private readonly IWavePlayer output = new WaveOutEvent();
        private readonly MixingSampleProvider mixer;

        public AudioPlaybackEngine(int sampleRate, int channelCount)
        {
            mixer = new MixingSampleProvider(WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, channelCount)) { ReadFully = true };
            output.Init(mixer);
            output.Play();
        }

        public void PlaySound(CachedSound sound)
        {
            ISampleProvider input = new CachedSoundSampleProvider(sound);
            if (input.WaveFormat.Channels == 1 && mixer.WaveFormat.Channels == 2)
            {
                input = new MonoToStereoSampleProvider(input);
            }
            mixer.AddMixerInput(input);
        }

        /// <summary>
        /// Reads one cached sound once from its start; the mixer drops it when it runs out.
        /// </summary>
        private class CachedSoundSampleProvider : ISampleProvider
        {
            private readonly CachedSound sound;
            private long position;

            public CachedSoundSampleProvider(CachedSound sound)
            {
                this.sound = sound;
            }

            public WaveFormat WaveFormat => sound.WaveFormat;

            public int Read(float[] buffer, int offset, int count)
            {
                var available = (int)Math.Min(count, sound.AudioData.Length - position);
                Array.Copy(sound.AudioData, position, buffer, offset, available);
                position += available;
                return available;
            }
        }
    }
}
