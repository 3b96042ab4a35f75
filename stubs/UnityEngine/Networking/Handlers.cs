// Stand-in for Unity (UnityEngine.Networking): DownloadHandler, DownloadHandlerBuffer, UploadHandler, UploadHandlerRaw.
using System;
using System.Net.Http.Headers;
using System.Text;

namespace UnityEngine.Networking
{
    public abstract class DownloadHandler : IDisposable
    {
        byte[] m_Data;
        string m_ContentType;
        protected bool m_Disposed;

        public bool isDone { get; private set; }
        public byte[] data { get { CheckDisposed(); return m_Data; } }

        internal void Receive(byte[] body, string contentType)
        {
            m_Data = body;
            m_ContentType = contentType;
            isDone = true;
        }

        void CheckDisposed()
        {
            if (m_Disposed) throw new ArgumentNullException(null, "The object of type 'DownloadHandler' has been destroyed but you are still trying to access it.");
        }

        public virtual void Dispose() { m_Disposed = true; }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
        public DownloadHandlerBuffer() { }
    }

    public abstract class UploadHandler : IDisposable
    {
        public byte[] data { get; protected set; }
        public string contentType { get; set; }
        public virtual void Dispose() { }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { this.data = data; }
    }
}
