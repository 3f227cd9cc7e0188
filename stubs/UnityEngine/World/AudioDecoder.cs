// Stand-in for Unity's audio import: WAV decodes to samples; MP3 and Ogg Vorbis give a silent clip of the file's length. Part of the engine stand-in (see README).
using System;
using System.IO;
using System.Text;

namespace UnityEngine
{
    internal static class AudioDecoder
    {
        private static readonly int[] MPEG1_L3_KBPS = { 0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320 };
        private static readonly int[] MPEG2_L3_KBPS = { 0, 8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160 };
        private static readonly int[] MPEG1_RATES = { 44100, 48000, 32000 };

        /// <summary>
        /// A clip from a file's bytes, or null when they are not audio the stand-in knows. The
        /// content decides the format (as Unity's importer sniffs it); the declared type only
        /// breaks a tie when the bytes say nothing.
        /// </summary>
        internal static AudioClip Decode(string name, byte[] bytes, AudioType declared)
        {
            if (bytes == null || bytes.Length < 12) return null;
            try
            {
                string head = Encoding.ASCII.GetString(bytes, 0, 4);
                if (head == "RIFF") return Wav(name, bytes);
                if (head == "OggS") return Ogg(name, bytes);
                if (head.StartsWith("ID3") || (bytes[0] == 0xFF && (bytes[1] & 0xE0) == 0xE0) || declared == AudioType.MPEG)
                {
                    return Mp3(name, bytes);
                }
            }
            catch (Exception e) when (e is IOException || e is InvalidDataException || e is ArgumentException || e is IndexOutOfRangeException)
            {
                Debug.LogWarning($"[AudioClip] cannot decode {name}: {e.Message}");
            }
            return null;
        }

        /// <summary>PCM 8/16/24/32-bit and 32-bit float WAV, channels kept interleaved.</summary>
        private static AudioClip Wav(string name, byte[] bytes)
        {
            using (var reader = new BinaryReader(new MemoryStream(bytes)))
            {
                reader.ReadBytes(8);
                if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "WAVE") throw new InvalidDataException("not WAVE");
                int format = 0, channels = 0, rate = 0, bits = 0;
                while (reader.BaseStream.Position + 8 <= reader.BaseStream.Length)
                {
                    string id = Encoding.ASCII.GetString(reader.ReadBytes(4));
                    int size = reader.ReadInt32();
                    long next = reader.BaseStream.Position + size + (size & 1);
                    if (id == "fmt ")
                    {
                        format = reader.ReadUInt16();
                        channels = reader.ReadInt16();
                        rate = reader.ReadInt32();
                        reader.ReadInt32();
                        reader.ReadInt16();
                        bits = reader.ReadInt16();
                        // WAVE_FORMAT_EXTENSIBLE names the real format in its sub-format GUID.
                        if (format == 0xFFFE && size >= 26)
                        {
                            reader.ReadBytes(8);
                            format = reader.ReadUInt16();
                        }
                    }
                    else if (id == "data")
                    {
                        if (channels <= 0 || rate <= 0) throw new InvalidDataException("data before fmt");
                        bool pcm = format == 1 && (bits == 8 || bits == 16 || bits == 24 || bits == 32);
                        bool ieee = format == 3 && bits == 32;
                        if (!pcm && !ieee) throw new InvalidDataException($"format {format}, {bits} bits");
                        int width = bits / 8;
                        size = (int)Math.Min(size, reader.BaseStream.Length - reader.BaseStream.Position);
                        int frames = size / (width * channels);
                        var data = new float[(long)frames * channels];
                        for (int i = 0; i < data.Length; i++)
                        {
                            data[i] = ieee ? reader.ReadSingle() : bits switch
                            {
                                8 => (reader.ReadByte() - 128) / 128f,
                                16 => reader.ReadInt16() / 32768f,
                                24 => ((reader.ReadByte() | reader.ReadByte() << 8 | reader.ReadByte() << 16) << 8 >> 8) / 8388608f,
                                _ => reader.ReadInt32() / 2147483648f,
                            };
                        }
                        return new AudioClip(name, frames, channels, rate, data);
                    }
                    reader.BaseStream.Position = next;
                }
                throw new InvalidDataException("no data chunk");
            }
        }

        /// <summary>Length from the first frame's bitrate (exact for constant bitrate files).</summary>
        private static AudioClip Mp3(string name, byte[] bytes)
        {
            int at = 0;
            if (bytes[0] == 'I' && bytes[1] == 'D' && bytes[2] == '3')
            {
                // The ID3v2 size is four 7-bit bytes.
                at = 10 + (bytes[6] << 21 | bytes[7] << 14 | bytes[8] << 7 | bytes[9]);
            }
            for (; at + 4 <= bytes.Length; at++)
            {
                if (bytes[at] != 0xFF || (bytes[at + 1] & 0xE0) != 0xE0) continue;
                int version = (bytes[at + 1] >> 3) & 3;   // 3 = MPEG1, 2 = MPEG2, 0 = MPEG2.5
                int layer = (bytes[at + 1] >> 1) & 3;     // 1 = Layer III
                int bitrateIndex = bytes[at + 2] >> 4;
                int rateIndex = (bytes[at + 2] >> 2) & 3;
                if (version == 1 || layer != 1 || bitrateIndex == 0 || bitrateIndex == 15 || rateIndex == 3) continue;
                int kbps = version == 3 ? MPEG1_L3_KBPS[bitrateIndex] : MPEG2_L3_KBPS[bitrateIndex];
                int rate = MPEG1_RATES[rateIndex] >> (version == 3 ? 0 : version == 2 ? 1 : 2);
                int channels = (bytes[at + 3] >> 6) == 3 ? 1 : 2;
                double seconds = (bytes.Length - at) * 8.0 / (kbps * 1000.0);
                // The clip gets no sample data, so GetData reads it as silence in this stub,
                // unlike Unity, which decodes MP3 audio into real samples; only its length is
                // estimated, from this frame's bitrate applied to the bytes from here to the end.
                return new AudioClip(name, (int)(seconds * rate), channels, rate, null);
            }
            throw new InvalidDataException("no MPEG audio frame");
        }

        /// <summary>Length from the last page's granule position over the Vorbis sample rate.</summary>
        private static AudioClip Ogg(string name, byte[] bytes)
        {
            // The identification header follows the first page's 27-byte header and segment table.
            int id = 27 + bytes[26];
            if (id + 16 > bytes.Length || bytes[id] != 1 || Encoding.ASCII.GetString(bytes, id + 1, 6) != "vorbis")
                throw new InvalidDataException("not Ogg Vorbis");
            int channels = bytes[id + 11];
            int rate = BitConverter.ToInt32(bytes, id + 12);
            for (int at = bytes.Length - 14; at >= 0; at--)
            {
                if (bytes[at] != 'O' || bytes[at + 1] != 'g' || bytes[at + 2] != 'g' || bytes[at + 3] != 'S') continue;
                long granule = BitConverter.ToInt64(bytes, at + 6);
                if (granule < 0 || rate <= 0 || channels <= 0) break;
                // As with MP3, the clip holds no samples and reads as silence in this stub, unlike
                // Unity, which decodes Ogg Vorbis audio; only the length comes from the file.
                return new AudioClip(name, (int)Math.Min(granule, int.MaxValue), channels, rate, null);
            }
            throw new InvalidDataException("no Ogg page with a position");
        }
    }
}
