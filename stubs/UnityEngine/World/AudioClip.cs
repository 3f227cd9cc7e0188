// Stand-in for Unity's AudioClip: float sample data in memory (the microphone fills one). Part of the engine stand-in (see README).
using System;

namespace UnityEngine
{
    public class AudioClip : Object
    {
        private readonly float[] _data;

        // Set by Microphone so a recording clip catches up with real time before it is read.
        internal Action BeforeRead;

        internal AudioClip(string name, int lengthSamples, int channels, int frequency)
        {
            this.name = name;
            samples = lengthSamples;
            this.channels = channels;
            this.frequency = frequency;
            _data = new float[lengthSamples * channels];
        }

        /// <summary>Length in sample frames (one frame holds a value per channel).</summary>
        public int samples { get; }
        public int channels { get; }
        public int frequency { get; }

        internal float[] Data => _data;

        /// <summary>
        /// Fills all of data from the frame offsetSamples on, wrapping past the end of the clip
        /// to its start, as Unity does.
        /// </summary>
        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null || _data.Length == 0) return false;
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
