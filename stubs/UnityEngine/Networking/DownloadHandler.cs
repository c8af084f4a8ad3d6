// Stand-in for the Unity engine: download handlers. The request's worker thread feeds them the
// response body; the main thread reads the result once the request is done.
using System;
using System.IO;
using System.Text;

namespace UnityEngine.Networking
{
    public class DownloadHandler : IDisposable
    {
        /// <summary>A response starts (before any body bytes).</summary>
        internal virtual void Begin() { }
        internal virtual void Receive(byte[] buffer, int count) { }
        /// <summary>The request ended; ok is false after an error or an abort.</summary>
        internal virtual void End(bool ok) { }

        protected virtual byte[] GetData() => null;

        public byte[] data => GetData();

        /// <summary>The body as UTF-8 text, or null when the handler keeps no bytes.</summary>
        public string text
        {
            get
            {
                var d = GetData();
                return d == null ? null : Encoding.UTF8.GetString(d);
            }
        }

        public virtual void Dispose() { }
    }

    /// <summary>Keeps the body in memory (what UnityWebRequest.Get uses).</summary>
    internal sealed class DownloadHandlerBuffer : DownloadHandler
    {
        readonly MemoryStream m_Body = new MemoryStream();
        internal override void Begin() { lock (m_Body) m_Body.SetLength(0); }
        internal override void Receive(byte[] buffer, int count) { lock (m_Body) m_Body.Write(buffer, 0, count); }
        protected override byte[] GetData() { lock (m_Body) return m_Body.ToArray(); }
    }

    /// <summary>Streams the body into a file; with append the existing bytes stay in front.</summary>
    public sealed class DownloadHandlerFile : DownloadHandler
    {
        readonly string m_Path;
        readonly bool m_Append;
        FileStream m_File;

        public DownloadHandlerFile(string path, bool append)
        {
            if (string.IsNullOrEmpty(path)) throw new ArgumentException("Path can not be null or empty");
            m_Path = path; m_Append = append;
        }

        /// <summary>Whether the file is deleted when the request is aborted or fails.</summary>
        public bool removeFileOnAbort { get; set; }

        internal override void Begin()
        {
            m_File?.Dispose();
            m_File = new FileStream(m_Path, m_Append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.Read);
        }

        internal override void Receive(byte[] buffer, int count) => m_File.Write(buffer, 0, count);

        internal override void End(bool ok)
        {
            m_File?.Dispose();
            m_File = null;
            if (!ok && removeFileOnAbort)
                try { File.Delete(m_Path); } catch (IOException) { }
        }

        public override void Dispose() { m_File?.Dispose(); m_File = null; }
    }
}
