// Stand-in for Unity's audio: clips hold real samples, and an AudioSource keeps what it is set to.
// There is no speaker: Play and PlayOneShot each print one line of what would be heard.
using System;
using System.Globalization;
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum AudioRolloffMode
    {
        Logarithmic
    }

    /// <summary>
    /// There are only two presets here and Hallway is 0, so an unset filter reads Hallway, while
    /// Unity's enum has many more presets and Hallway is not its first.
    /// </summary>
    public enum AudioReverbPreset
    {
        Hallway,
        StoneCorridor
    }

    public class AudioClip : Object
    {
        private float[] data;

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }

        public float length
        {
            get { return (float)samples / frequency; }
        }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, this.data, offsetSamples * channels, Math.Min(data.Length, this.data.Length - offsetSamples * channels));
            return true;
        }

        public bool GetData(float[] data, int offsetSamples)
        {
            Array.Copy(this.data, offsetSamples * channels, data, 0, Math.Min(data.Length, this.data.Length - offsetSamples * channels));
            return true;
        }
    }

    public class AudioSource : Component
    {
        public AudioClip clip;
        public bool playOnAwake = true;
        /// <summary>
        /// Kept as given here, while Unity clamps a source's volume to between 0 and 1.
        /// </summary>
        public float volume = 1f;
        public float pitch = 1f;
        public float spatialBlend;
        public AudioRolloffMode rolloffMode;
        public float minDistance = 1f;
        public float maxDistance = 500f;
        public float dopplerLevel = 1f;
        public float spread;
        public AudioMixerGroup outputAudioMixerGroup;

        public void Play()
        {
            Print(clip, volume);
        }

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            Print(clip, volume * volumeScale);
        }

        private void Print(AudioClip played, float loudness)
        {
            AudioLowPassFilter lowPass = GetComponent<AudioLowPassFilter>();
            string cutoff = lowPass != null ? lowPass.cutoffFrequency.ToString("F0", CultureInfo.InvariantCulture) + " Hz" : "none";
            Console.WriteLine(FormattableString.Invariant($"{gameObject.name}: {played?.name} at {transform.position} pitch {pitch:F3} volume {loudness:F2} cutoff {cutoff}"));
        }
    }

    public class AudioReverbFilter : Component
    {
        public AudioReverbPreset reverbPreset;
    }

    public class AudioLowPassFilter : Component
    {
        public float cutoffFrequency = 5000f;
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
    }
}
