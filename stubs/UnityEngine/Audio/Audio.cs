// Stand-in for the Unity engine: audio clips hold their samples; audio sources keep their
// settings and play by the clock (isPlaying/time follow real time); nothing is heard.
using System;

namespace UnityEngine
{
    public enum AudioType { UNKNOWN = 0, ACC = 1, AIFF = 2, IT = 10, MOD = 12, MPEG = 13, OGGVORBIS = 14, S3M = 17, WAV = 20, XM = 21, XMA = 22, VAG = 23, AUDIOQUEUE = 24 }
    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1, Custom = 2 }

    public sealed class AudioClip : Object
    {
        float[] m_Data = new float[0];
        int m_Samples;
        int m_Channels = 1;
        int m_Frequency = 44100;

        AudioClip() { }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (channels <= 0) throw new ArgumentException("Number of channels in an AudioClip must be greater than 0.");
            if (frequency <= 0) throw new ArgumentException("Frequency in an AudioClip must be greater than 0.");
            if (lengthSamples <= 0) throw new ArgumentException("Length of an AudioClip must be greater than 0.");
            var c = new AudioClip();
            c.name = name;
            c.m_Samples = lengthSamples;
            c.m_Channels = channels;
            c.m_Frequency = frequency;
            c.m_Data = new float[(long)lengthSamples * channels];
            return c;
        }

        public float length => m_Frequency > 0 ? (float)m_Samples / m_Frequency : 0f;

        // offsetSamples counts sample frames; the data is interleaved by channel
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (offsetSamples < 0 || offsetSamples >= m_Samples) throw new ArgumentException("AudioClip.SetData failed; invalid offsetSamples");
            long start = (long)offsetSamples * m_Channels;
            long n = Math.Min(data.Length, m_Data.Length - start);
            Array.Copy(data, 0, m_Data, start, n);
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        AudioClip m_Clip;
        bool m_Playing;
        double m_StartedAt;     // real time at which position 0 would have been
        float m_PausedPos;      // the position while not playing (set through time)
        double m_OneShotEnd;

        static double Now => Time.realtimeSinceStartupAsDouble;

        public AudioClip clip
        {
            get => m_Clip;
            set { if (value != m_Clip) { m_Clip = value; m_Playing = false; m_PausedPos = 0f; } }
        }

        /// <summary>
        /// Any value is stored here as given, unlike Unity, which clamps the volume to the range 0
        /// to 1.
        /// </summary>
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;
        public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;

        /// <summary>
        /// A negative pitch advances at its absolute rate in this stub, so the position still moves
        /// forward, unlike Unity, where a negative pitch plays the clip in reverse.
        /// </summary>
        float Rate => Mathf.Abs(pitch) < 1e-6f ? 0f : Mathf.Abs(pitch);

        float Position
        {
            get
            {
                if (m_Clip == null) return 0f;
                if (!m_Playing) return m_PausedPos;
                float p = (float)((Now - m_StartedAt) * Rate);
                float len = m_Clip.length;
                if (len <= 0f) return 0f;
                if (loop) return p % len;
                return Mathf.Min(p, len);
            }
        }

        public bool isPlaying
        {
            get
            {
                if (Now < m_OneShotEnd) return true;
                if (!m_Playing || m_Clip == null) return false;
                if (loop) return true;
                return (Now - m_StartedAt) * Rate < m_Clip.length;
            }
        }

        public float time
        {
            get => Position;
            set
            {
                float len = m_Clip != null ? m_Clip.length : 0f;
                float p = Mathf.Clamp(value, 0f, len);
                if (m_Playing) m_StartedAt = Now - (Rate > 0f ? p / Rate : 0f);
                else m_PausedPos = p;
            }
        }

        public void Play()
        {
            if (m_Clip == null) return;
            // from the position set while stopped; a playing source starts over
            float from = m_Playing ? 0f : m_PausedPos;
            m_Playing = true;
            m_StartedAt = Now - (Rate > 0f ? from / Rate : 0f);
        }

        public void Stop()
        {
            m_Playing = false;
            m_PausedPos = 0f;
            m_OneShotEnd = 0;
        }

        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null) return;
            double end = Now + (Rate > 0f ? clip.length / Rate : 0f);
            if (end > m_OneShotEnd) m_OneShotEnd = end;
        }
    }
}
