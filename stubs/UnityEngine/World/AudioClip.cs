// Stand-in for Unity's AudioClip: float sample data in memory (the microphone fills one, a WAV file decodes to one). Part of the engine stand-in (see README).
using System;

namespace UnityEngine
{
    /// <summary>The formats a clip can be loaded from (Unity's values).</summary>
    public enum AudioType
    {
        UNKNOWN = 0,
        MPEG = 13,
        OGGVORBIS = 14,
        WAV = 20,
    }

    public class AudioClip : Object
    {
        // Null for a clip known only by its length (a compressed file the stand-in doesn't decode): it reads as silence.
        private float[] _data;

        // Set by Microphone so a recording clip catches up with real time before it is read.
        internal Action BeforeRead;

        internal AudioClip(string name, int lengthSamples, int channels, int frequency)
            : this(name, lengthSamples, channels, frequency, new float[(long)lengthSamples * channels])
        {
        }

        internal AudioClip(string name, int lengthSamples, int channels, int frequency, float[] data)
        {
            this.name = name;
            samples = lengthSamples;
            this.channels = channels;
            this.frequency = frequency;
            _data = data;
        }

        /// <summary>Length in sample frames (one frame holds a value per channel).</summary>
        public int samples { get; }
        public int channels { get; }
        public int frequency { get; }

        /// <summary>Duration in seconds.</summary>
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        internal float[] Data => _data ??= new float[(long)samples * channels];

        /// <summary>
        /// Fills all of data from the frame offsetSamples on, wrapping past the end of the clip
        /// to its start, as Unity does.
        /// </summary>
        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null || samples <= 0 || channels <= 0) return false;
            if (_data == null)
            {
                Array.Clear(data, 0, data.Length);
                return true;
            }
            BeforeRead?.Invoke();
            int start = (int)(((long)offsetSamples * channels % _data.Length + _data.Length) % _data.Length);
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = _data[(start + i) % _data.Length];
            }
            return true;
        }
    }
}
