// Stand-in for Unity's DownloadHandler(Buffer) and UploadHandler(Raw): the bytes a web request sends and receives. Part of the engine stand-in (see README).
using System.Text;

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
        /// <summary>The response body, or null before the request has finished.</summary>
        public byte[] data { get; internal set; }

        /// <summary>The body as UTF-8 text.</summary>
        public string text => data != null ? Encoding.UTF8.GetString(data) : null;
    }

    /// <summary>Keeps the whole response body in memory.</summary>
    public class DownloadHandlerBuffer : DownloadHandler
    {
    }

    public class UploadHandler
    {
        internal byte[] Body { get; set; }
        internal string ContentType { get; set; }
    }

    /// <summary>Sends the given bytes as the request body.</summary>
    public class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data)
        {
            Body = data ?? new byte[0];
        }
    }
}
