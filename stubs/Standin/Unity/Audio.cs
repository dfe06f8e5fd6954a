// Stand-in for Unity's audio (AudioClip, AudioSource, AudioMixer, AudioMixerGroup): nothing is
// heard here, so each sound played prints one line: "[audio] <object>: <clip> pitch <p>".
using System;

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }

    // The world has no master mixer (AudioMan.m_masterMixer stays null), so nothing reaches this.
    public class AudioMixer : Object
    {
        public AudioMixerGroup[] FindMatchingGroups(string subPath) => throw new NotSupportedException("the world has no master mixer");
    }
}

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public class AudioClip : Object
    {
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name };

        public void SetData(float[] data, int offsetSamples) { }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public bool playOnAwake = true;
        public float volume = 1f, pitch = 1f, spatialBlend, maxDistance = 500f, minDistance = 1f, reverbZoneMix = 1f, dopplerLevel = 1f;
        public AudioRolloffMode rolloffMode;
        public Audio.AudioMixerGroup outputAudioMixerGroup;

        private void OnEnable() { if (playOnAwake && clip != null) Play(); }

        public void Play() => PlayOneShot(clip);
        public void Stop() { }
        public void PlayOneShot(AudioClip clip)
        {
            if (clip == null) return;
            Console.WriteLine("[audio] " + name + ": " + clip.name + " pitch " + pitch.ToString("F2", System.Globalization.CultureInfo.InvariantCulture));
        }
    }
}
