// Stand-in for the Unity API (UnityEngine): AudioClip, AudioSource and AudioListener; no sound is made, but a clip plays for its length in frame time.
using System.Collections.Generic;

namespace UnityEngine
{
    public class AudioClip : Object
    {
        public float length { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, length = frequency > 0 ? (float)lengthSamples / frequency : 0f };
    }

    public class AudioSource : Behaviour
    {
        // The sources with something playing; each frame moves them on by the real time that passed.
        static readonly List<AudioSource> s_sounding = new List<AudioSource>();
        static float s_clock;

        static AudioSource()
        {
            Engine.FrameStarting += Advance;
            Engine.Resetting += () => s_sounding.Clear();
        }

        bool m_playing;
        float m_position, m_oneShotLeft;

        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public bool mute { get; set; }
        public float volume { get; set; }
        public float pitch { get; set; } = 1f;

        // True from Play until Stop or until the clip has run its length; a looping clip runs until Stop.
        public bool isPlaying => m_playing || m_oneShotLeft > 0f;

        public void Play()
        {
            m_playing = clip != null;
            m_position = 0f;
            Sound();
        }

        public void PlayOneShot(AudioClip clip, float volumeScale = 1f)
        {
            if (clip == null) return;
            m_oneShotLeft = Mathf.Max(m_oneShotLeft, clip.length / Mathf.Max(Mathf.Abs(pitch), 0.01f));
            Sound();
        }

        public void Stop()
        {
            m_playing = false;
            m_oneShotLeft = 0f;
        }

        void Sound()
        {
            if (s_sounding.Count == 0) s_clock = Time.unscaledTime;
            if (!s_sounding.Contains(this)) s_sounding.Add(this);
        }

        // Sound goes on in real time, not while AudioListener.pause holds it, nor on a source switched off.
        static void Advance()
        {
            float step = Time.unscaledTime - s_clock;
            s_clock = Time.unscaledTime;
            if (step < 0f) step = 0f;
            for (int i = s_sounding.Count - 1; i >= 0; i--)
            {
                var source = s_sounding[i];
                if (source == null || !source.isPlaying) { s_sounding.RemoveAt(i); continue; }
                if (AudioListener.pause || !source.isActiveAndEnabled) continue;
                source.m_oneShotLeft = Mathf.Max(0f, source.m_oneShotLeft - step);
                if (!source.m_playing) continue;
                source.m_position += step * Mathf.Abs(source.pitch);
                float length = source.clip != null ? source.clip.length : 0f;
                if (source.m_position < length) continue;
                if (source.loop && length > 0f) source.m_position %= length;
                else if (!source.loop) source.m_playing = false;
            }
        }
    }

    public class AudioListener : Behaviour
    {
        static AudioListener()
        {
            Engine.Resetting += () => { pause = false; volume = 1f; };
        }

        public static bool pause { get; set; }
        public static float volume { get; set; } = 1f;
    }
}
