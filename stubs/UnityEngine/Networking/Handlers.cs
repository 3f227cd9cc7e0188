// Stand-in for Unity's DownloadHandler(Buffer, AudioClip) and UploadHandler(Raw): the bytes a web request sends and receives. Part of the engine stand-in (see README).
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

    /// <summary>Turns the downloaded file into an AudioClip (see AudioDecoder for the formats).</summary>
    public class DownloadHandlerAudioClip : DownloadHandler
    {
        private readonly string _uri;
        private readonly AudioType _audioType;
        private byte[] _decodedFrom;
        private AudioClip _clip;

        public DownloadHandlerAudioClip(string uri, AudioType audioType)
        {
            _uri = uri;
            _audioType = audioType;
        }

        /// <summary>The clip, or null before the download ends or when the bytes are not audio.</summary>
        public AudioClip audioClip
        {
            get
            {
                if (data == null || data.Length == 0) return null;
                if (_decodedFrom != data)
                {
                    _decodedFrom = data;
                    _clip = AudioDecoder.Decode(System.IO.Path.GetFileNameWithoutExtension(_uri ?? ""), data, _audioType);
                }
                return _clip;
            }
        }

        public static AudioClip GetContent(UnityWebRequest www)
        {
            if (www == null) throw new System.ArgumentNullException(nameof(www));
            if (!(www.downloadHandler is DownloadHandlerAudioClip handler))
                throw new System.InvalidOperationException("The request's download handler is not a DownloadHandlerAudioClip");
            return handler.audioClip;
        }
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
