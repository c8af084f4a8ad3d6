/*
 * Parses a RIFF WAV byte array into a Unity AudioClip. It walks chunks from offset 12, takes the
 * format, channels, rate and bit depth from fmt, stops at data and converts 8- or 16-bit PCM into
 * floats in about -1..1. Anything else throws, which AmbientSounds.Clip catches and records as
 * missing.
 */
using System;
using UnityEngine;

namespace L2.World.Map
{
    /// <summary>
    /// 自己解 PCM WAV（16 位或 8 位），其他格式直接丢例外。
    /// </summary>
    public static class Wav
    {
        public static AudioClip Load(byte[] b, string name)
        {
            if (b.Length < 44 || b[0] != 'R' || b[1] != 'I' || b[2] != 'F' || b[3] != 'F')
                throw new Exception("不是 WAV");
            // These defaults apply if no fmt chunk comes before data.
            int at = 12, ch = 1, rate = 22050, bits = 16, fmt = 1, dataOff = -1, dataLen = 0;
            while (at + 8 <= b.Length)
            {
                string id = System.Text.Encoding.ASCII.GetString(b, at, 4);
                int len = BitConverter.ToInt32(b, at + 4);
                if (id == "fmt ")
                {
                    fmt = BitConverter.ToInt16(b, at + 8);
                    ch = BitConverter.ToInt16(b, at + 10);
                    rate = BitConverter.ToInt32(b, at + 12);
                    bits = BitConverter.ToInt16(b, at + 22);
                }
                else if (id == "data")
                {
                    dataOff = at + 8;
                    // A data length larger than the bytes actually present is cut down to them.
                    dataLen = Math.Min(len, b.Length - dataOff);
                    break;
                }
                // Chunks are padded to an even length, so an odd len skips one extra byte.
                // Example: len 7 advances the position by 16.
                at += 8 + len + (len & 1);
            }
            if (dataOff < 0) throw new Exception("没有声音资料");
            if (fmt != 1) throw new Exception("不是 PCM（格式 " + fmt + "）");
            if (bits != 8 && bits != 16) throw new Exception("不支持的位数（" + bits + "）");

            int bytes = bits / 8;
            // Samples per channel; a partial trailing frame is dropped. Example: 10 bytes of
            // 16-bit stereo gives 2 samples and 4 floats.
            int samples = dataLen / (bytes * ch);
            float[] a = new float[samples * ch];
            for (int i = 0; i < a.Length; i++)
                a[i] = bits == 16 ? BitConverter.ToInt16(b, dataOff + i * 2) / 32768f
                                  : (b[dataOff + i] - 128) / 128f;

            AudioClip c = AudioClip.Create(name, samples, ch, rate, false);
            c.SetData(a, 0);
            return c;
        }
    }
}
