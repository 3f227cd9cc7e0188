/*
 * Content-addressed, reference-counted store of gzip-compressed byte blobs used by undo entries.
 * StoreOrRef keys data by the Base64 SHA-1 of its uncompressed bytes, so identical content is
 * compressed and held once, and each call adds one reference. Release drops one reference and
 * frees the blob at the last one, so each StoreOrRef call is balanced by one Release.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;

namespace MiroRo.Data.Undo
{
    public class BlobStore
    {
        private readonly Dictionary<string, byte[]> _blobs = new Dictionary<string, byte[]>();
        private readonly Dictionary<string, int> _refCounts = new Dictionary<string, int>();

        public int BlobCount => _blobs.Count;

        public long TotalCompressedBytes
        {
            get
            {
                long total = 0;
                foreach (var b in _blobs.Values) total += b.Length;
                return total;
            }
        }

        public string StoreOrRef(byte[] uncompressed)
        {
            // Null is stored as the empty blob so it still gets a valid hash.
            if (uncompressed == null) uncompressed = Array.Empty<byte>();

            string hash = ComputeHashBase64(uncompressed);
            if (!_blobs.ContainsKey(hash)) _blobs[hash] = Compress(uncompressed);

            // A missing key leaves count at 0, so the first store records 1; storing the same
            // bytes twice keeps one blob with count 2.
            _refCounts.TryGetValue(hash, out int count);
            _refCounts[hash] = count + 1;
            return hash;
        }

        public byte[] GetCompressed(string hash) => _blobs.TryGetValue(hash, out var b) ? b : null;

        public byte[] GetDecompressed(string hash)
        {
            var c = GetCompressed(hash);
            return c == null ? null : Decompress(c);
        }

        public void Release(string hash)
        {
            if (string.IsNullOrEmpty(hash)) return;

            if (!_refCounts.TryGetValue(hash, out int count)) return;

            // Example: count 2, Release gives 1 and the blob is kept; Release again removes it.
            if (count <= 1)
            {
                _blobs.Remove(hash);
                _refCounts.Remove(hash);
            }
            else
            {
                _refCounts[hash] = count - 1;
            }
        }

        public void Clear()
        {
            _blobs.Clear();
            _refCounts.Clear();
        }

        private static string ComputeHashBase64(byte[] data)
        {
            using (var sha = SHA1.Create()) return Convert.ToBase64String(sha.ComputeHash(data));
        }

        public static byte[] Compress(byte[] raw)
        {
            using (var ms = new MemoryStream())
            {
                // The gzip stream must be disposed before ToArray to flush its final block, and
                // leaveOpen keeps the MemoryStream readable after that.
                using (var gz = new GZipStream(ms, CompressionLevel.Optimal, leaveOpen: true))
                    gz.Write(raw, 0, raw.Length);
                return ms.ToArray();
            }
        }

        public static byte[] Decompress(byte[] compressed)
        {
            using (var ms = new MemoryStream(compressed))
            using (var gz = new GZipStream(ms, CompressionMode.Decompress))
            using (var outStream = new MemoryStream())
            {
                gz.CopyTo(outStream);
                return outStream.ToArray();
            }
        }
    }
}
