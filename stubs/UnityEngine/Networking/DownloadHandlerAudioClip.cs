// Stand-in for the Unity engine: turns a downloaded sound file into an AudioClip. WAV (PCM 8/16
// bit, float) is decoded; for Ogg Vorbis only the header and length are read (there is no
// decoder here), so the clip has the right length, channels and rate and holds silence.
using System;
using System.IO;

namespace UnityEngine.Networking
{
    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        readonly MemoryStream m_Body = new MemoryStream();
        readonly string m_Uri;
        readonly AudioType m_Type;
        AudioClip m_Clip;
        bool m_Made;

        /// <summary>
        /// The audioType argument is stored in m_Type but never read, because Make chooses WAV or
        /// Ogg from the first four bytes, whereas Unity decodes by the AudioType it is given.
        /// Unity's constructor is public, but here only UnityWebRequestMultimedia.GetAudioClip
        /// creates one.
        /// </summary>
        internal DownloadHandlerAudioClip(string url, AudioType audioType) { m_Uri = url; m_Type = audioType; }

        internal override void Begin() { lock (m_Body) m_Body.SetLength(0); }
        internal override void Receive(byte[] buffer, int count) { lock (m_Body) m_Body.Write(buffer, 0, count); }
        protected override byte[] GetData() { lock (m_Body) return m_Body.ToArray(); }

        /// <summary>The clip, made on first use on the calling (main) thread; null if the data is no sound.</summary>
        public AudioClip audioClip
        {
            get
            {
                if (!m_Made) { m_Made = true; m_Clip = Make(GetData()); }
                return m_Clip;
            }
        }

        public static AudioClip GetContent(UnityWebRequest www)
        {
            // Unity throws when the request is not done yet, but this returns audioClip at once,
            // so a call during a transfer builds a clip from the bytes received so far and,
            // through m_Made, keeps that clip.
            if (www == null) throw new ArgumentNullException(nameof(www));
            if (!(www.downloadHandler is DownloadHandlerAudioClip h))
                throw new InvalidOperationException("Can't get content from an unfinished UnityWebRequest object or one without a DownloadHandlerAudioClip");
            return h.audioClip;
        }

        AudioClip Make(byte[] d)
        {
            if (d == null || d.Length < 12) return null;
            string name = Path.GetFileNameWithoutExtension(Uri.UnescapeDataString(m_Uri ?? ""));
            if (d[0] == 'R' && d[1] == 'I' && d[2] == 'F' && d[3] == 'F') return Wav(d, name);
            if (d[0] == 'O' && d[1] == 'g' && d[2] == 'g' && d[3] == 'S') return Ogg(d, name);
            Debug.LogError("Error: Cannot create FMOD::Sound instance for clip \"" + m_Uri + "\" (FMOD error: Unsupported file or audio format. )");
            return null;
        }

        static AudioClip Wav(byte[] d, string name)
        {
            int at = 12, fmt = 0, channels = 0, rate = 0, bits = 0;
            while (at + 8 <= d.Length)
            {
                string id = System.Text.Encoding.ASCII.GetString(d, at, 4);
                int size = BitConverter.ToInt32(d, at + 4);
                int body = at + 8;
                if (size < 0 || body + size > d.Length) size = d.Length - body;
                if (id == "fmt " && size >= 16)
                {
                    fmt = BitConverter.ToInt16(d, body); channels = BitConverter.ToInt16(d, body + 2);
                    rate = BitConverter.ToInt32(d, body + 4); bits = BitConverter.ToInt16(d, body + 14);
                }
                else if (id == "data" && channels > 0 && rate > 0)
                {
                    int bytes = bits / 8;
                    if (bytes <= 0 || (fmt != 1 && fmt != 3)) return null;
                    int frames = size / (bytes * channels);
                    var samples = new float[frames * channels];
                    for (int i = 0; i < samples.Length; i++)
                    {
                        int p = body + i * bytes;
                        samples[i] = fmt == 3 && bits == 32 ? BitConverter.ToSingle(d, p)
                            : bits == 8 ? (d[p] - 128) / 128f
                            : bits == 16 ? BitConverter.ToInt16(d, p) / 32768f
                            : bits == 24 ? ((d[p] | d[p + 1] << 8 | (sbyte)d[p + 2] << 16) / 8388608f)
                            : BitConverter.ToInt32(d, p) / 2147483648f;
                    }
                    var clip = AudioClip.Create(name, Math.Max(frames, 1), channels, rate, false);
                    clip.SetData(samples, 0);
                    return clip;
                }
                at = body + size + (size & 1);
            }
            return null;
        }

        static AudioClip Ogg(byte[] d, string name)
        {
            // First page: the Vorbis identification header carries channels and sample rate.
            int segs = d[26], packet = 27 + segs;
            if (packet + 16 > d.Length || d[packet] != 1 || d[packet + 1] != 'v' || d[packet + 2] != 'o') return null;
            int channels = d[packet + 11];
            int rate = BitConverter.ToInt32(d, packet + 12);
            // The last page's granule position is the length in samples per channel.
            long samples = 0;
            for (int i = d.Length - 27; i >= 0; i--)
                if (d[i] == 'O' && d[i + 1] == 'g' && d[i + 2] == 'g' && d[i + 3] == 'S') { samples = BitConverter.ToInt64(d, i + 6); break; }
            if (channels <= 0 || rate <= 0 || samples <= 0) return null;
            return AudioClip.Create(name, (int)Math.Min(samples, int.MaxValue), channels, rate, false);
        }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
            => new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerAudioClip(uri, audioType) };
    }
}
