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
        public int samples => m_Samples;
        public int channels => m_Channels;
        public int frequency => m_Frequency;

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

        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (offsetSamples < 0 || offsetSamples >= m_Samples) return false;
            long start = (long)offsetSamples * m_Channels;
            long n = Math.Min(data.Length, m_Data.Length - start);
            Array.Copy(m_Data, start, data, 0, n);
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        AudioClip m_Clip;
        bool m_Playing;
        bool m_Paused;
        double m_StartedAt;     // real time at which position 0 would have been
        float m_PausedPos;
        double m_OneShotEnd;

        static double Now => Time.realtimeSinceStartupAsDouble;

        public AudioClip clip
        {
            get => m_Clip;
            set { if (value != m_Clip) { m_Clip = value; m_Playing = false; m_Paused = false; m_PausedPos = 0f; } }
        }

        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;
        public float spread { get; set; }
        public int priority { get; set; } = 128;
        public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;
        public bool ignoreListenerVolume { get; set; }
        public bool ignoreListenerPause { get; set; }
        public bool bypassEffects { get; set; }

        float Rate => Mathf.Abs(pitch) < 1e-6f ? 0f : Mathf.Abs(pitch);

        float Position
        {
            get
            {
                if (m_Clip == null) return 0f;
                if (!m_Playing || m_Paused) return m_PausedPos;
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
                if (!m_Playing || m_Paused || m_Clip == null) return false;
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
                if (m_Playing && !m_Paused) m_StartedAt = Now - (Rate > 0f ? p / Rate : 0f);
                else m_PausedPos = p;
            }
        }

        public int timeSamples
        {
            get => m_Clip != null ? (int)(Position * m_Clip.frequency) : 0;
            set { if (m_Clip != null) time = (float)value / m_Clip.frequency; }
        }

        public void Play()
        {
            if (m_Clip == null) return;
            float from = m_Paused ? m_PausedPos : 0f;
            m_Playing = true;
            m_Paused = false;
            m_StartedAt = Now - (Rate > 0f ? from / Rate : 0f);
        }

        public void Play(ulong delay) => Play();
        public void PlayDelayed(float delay) => Play();

        public void Stop()
        {
            m_Playing = false;
            m_Paused = false;
            m_PausedPos = 0f;
            m_OneShotEnd = 0;
        }

        public void Pause()
        {
            if (!m_Playing || m_Paused) return;
            m_PausedPos = Position;
            m_Paused = true;
        }

        public void UnPause()
        {
            if (!m_Paused) return;
            m_Paused = false;
            m_StartedAt = Now - (Rate > 0f ? m_PausedPos / Rate : 0f);
        }

        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null) return;
            double end = Now + (Rate > 0f ? clip.length / Rate : 0f);
            if (end > m_OneShotEnd) m_OneShotEnd = end;
        }

        public static void PlayClipAtPoint(AudioClip clip, Vector3 position) { }
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume) { }
    }
}
