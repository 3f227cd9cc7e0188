// Stand-in for Unity's Microphone: one device that "hears" the WAV file named by PT_MIC_WAV. Part of the engine stand-in (see README).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace UnityEngine
{
    /// <summary>
    /// The machine has no microphone. When the environment variable PT_MIC_WAV names a readable
    /// 16-bit PCM WAV file there is one device, "Stand-in microphone (&lt;file name&gt;)". A
    /// recording clip is mono at the asked rate and fills with the file's samples (channels
    /// mixed, resampled) as real time passes, the file repeating from its start when it runs out.
    /// A null or empty device name means that device.
    /// </summary>
    public static class Microphone
    {
        private const string WAV_VARIABLE = "PT_MIC_WAV";

        private sealed class Recording
        {
            public AudioClip Clip;
            public float[] Source;     // the file at the clip's rate
            public bool Loop;
            public long StartTicks;
            public long Written;       // frames written since Start
            public bool Active;
        }

        private static readonly Dictionary<string, Recording> _recordings = new Dictionary<string, Recording>();
        private static string _wavPath;
        private static DateTime _wavWritten;
        private static float[] _wavMono;
        private static int _wavRate;

        public static string[] devices
        {
            get
            {
                string device = DeviceName();
                return device != null ? new[] { device } : new string[0];
            }
        }

        /// <summary>0 and 0: the stand-in takes any rate, which is how Unity reports that.</summary>
        public static void GetDeviceCaps(string deviceName, out int minFreq, out int maxFreq)
        {
            minFreq = 0;
            maxFreq = 0;
        }

        public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency)
        {
            string device = Resolve(deviceName);
            if (device == null)
            {
                Debug.LogError($"[Microphone] no device '{deviceName}' (set {WAV_VARIABLE} to a 16-bit PCM WAV file)");
                return null;
            }
            if (lengthSec <= 0 || frequency <= 0)
            {
                Debug.LogError($"[Microphone] length {lengthSec}s and frequency {frequency}Hz must be positive");
                return null;
            }
            End(device);
            var recording = new Recording
            {
                Clip = new AudioClip("Microphone", lengthSec * frequency, 1, frequency),
                Source = Resample(_wavMono, _wavRate, frequency),
                Loop = loop,
                StartTicks = Stopwatch.GetTimestamp(),
                Active = true,
            };
            recording.Clip.BeforeRead = () => CatchUp(recording);
            _recordings[device] = recording;
            return recording.Clip;
        }

        public static void End(string deviceName)
        {
            string device = Resolve(deviceName);
            if (device == null || !_recordings.TryGetValue(device, out Recording recording)) return;
            CatchUp(recording);
            recording.Active = false;
            _recordings.Remove(device);
        }

        public static bool IsRecording(string deviceName)
        {
            Recording recording = Find(deviceName);
            return recording != null && recording.Active;
        }

        /// <summary>The frame the next sample will be written to; 0 when not recording.</summary>
        public static int GetPosition(string deviceName)
        {
            Recording recording = Find(deviceName);
            if (recording == null || !recording.Active) return 0;
            return (int)(recording.Written % recording.Clip.samples);
        }

        private static Recording Find(string deviceName)
        {
            string device = Resolve(deviceName);
            if (device == null || !_recordings.TryGetValue(device, out Recording recording)) return null;
            CatchUp(recording);
            return recording;
        }

        /// <summary>Writes the frames real time has reached since the last call.</summary>
        private static void CatchUp(Recording recording)
        {
            if (!recording.Active) return;
            AudioClip clip = recording.Clip;
            double seconds = (double)(Stopwatch.GetTimestamp() - recording.StartTicks) / Stopwatch.Frequency;
            long target = (long)(seconds * clip.frequency);
            if (!recording.Loop && target >= clip.samples)
            {
                // A one-shot clip stops recording once full, as Unity's does.
                target = clip.samples;
                recording.Active = false;
            }
            // Frames older than one clip length would be overwritten anyway.
            long from = Math.Max(recording.Written, target - clip.samples);
            float[] data = clip.Data;
            float[] source = recording.Source;
            for (long frame = from; frame < target; frame++)
            {
                data[frame % clip.samples] = source.Length > 0 ? source[frame % source.Length] : 0f;
            }
            recording.Written = target;
        }

        private static string Resolve(string deviceName)
        {
            string device = DeviceName();
            if (device == null) return null;
            return string.IsNullOrEmpty(deviceName) || deviceName == device ? device : null;
        }

        /// <summary>The device name while PT_MIC_WAV names a file that reads as 16-bit PCM.</summary>
        private static string DeviceName()
        {
            string path = Environment.GetEnvironmentVariable(WAV_VARIABLE);
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            DateTime written = File.GetLastWriteTimeUtc(path);
            if (path != _wavPath || written != _wavWritten)
            {
                // Read once per file version; a bad file is reported once, not on every poll.
                _wavPath = path;
                _wavWritten = written;
                try
                {
                    _wavMono = ReadWav(path, out _wavRate);
                }
                catch (Exception e)
                {
                    _wavMono = null;
                    Debug.LogError($"[Microphone] {path} is not a readable 16-bit PCM WAV: {e.Message}");
                }
            }
            if (_wavMono == null) return null;
            return $"Stand-in microphone ({Path.GetFileName(path)})";
        }

        /// <summary>Reads a 16-bit PCM WAV and mixes its channels to mono floats in -1..1.</summary>
        private static float[] ReadWav(string path, out int rate)
        {
            using (var reader = new BinaryReader(File.OpenRead(path)))
            {
                if (Tag(reader) != "RIFF") throw new InvalidDataException("no RIFF header");
                reader.ReadInt32();
                if (Tag(reader) != "WAVE") throw new InvalidDataException("not WAVE");
                int channels = 0;
                int bits = 0;
                rate = 0;
                while (reader.BaseStream.Position + 8 <= reader.BaseStream.Length)
                {
                    string id = Tag(reader);
                    int size = reader.ReadInt32();
                    long next = reader.BaseStream.Position + size + (size & 1);
                    if (id == "fmt ")
                    {
                        short format = reader.ReadInt16();
                        channels = reader.ReadInt16();
                        rate = reader.ReadInt32();
                        reader.ReadInt32();
                        reader.ReadInt16();
                        bits = reader.ReadInt16();
                        // 0xFFFE is WAVE_FORMAT_EXTENSIBLE, which also carries plain PCM.
                        if ((format != 1 && format != unchecked((short)0xFFFE)) || bits != 16)
                            throw new InvalidDataException($"format {format}, {bits} bits");
                    }
                    else if (id == "data")
                    {
                        if (channels <= 0 || rate <= 0) throw new InvalidDataException("data before fmt");
                        size = (int)Math.Min(size, reader.BaseStream.Length - reader.BaseStream.Position);
                        int frames = size / (2 * channels);
                        var mono = new float[frames];
                        for (int i = 0; i < frames; i++)
                        {
                            float sum = 0f;
                            for (int c = 0; c < channels; c++) sum += reader.ReadInt16() / 32768f;
                            mono[i] = sum / channels;
                        }
                        return mono;
                    }
                    reader.BaseStream.Position = next;
                }
                throw new InvalidDataException("no data chunk");
            }
        }

        private static string Tag(BinaryReader reader)
        {
            return Encoding.ASCII.GetString(reader.ReadBytes(4));
        }

        /// <summary>Linear interpolation from one rate to another.</summary>
        private static float[] Resample(float[] input, int fromRate, int toRate)
        {
            if (fromRate == toRate || input.Length == 0) return input;
            int length = (int)Math.Max(1, (long)input.Length * toRate / fromRate);
            var output = new float[length];
            double step = (double)fromRate / toRate;
            for (int i = 0; i < length; i++)
            {
                double at = i * step;
                int left = (int)at;
                int right = Math.Min(left + 1, input.Length - 1);
                float t = (float)(at - left);
                output[i] = input[Math.Min(left, input.Length - 1)] * (1f - t) + input[right] * t;
            }
            return output;
        }
    }
}
