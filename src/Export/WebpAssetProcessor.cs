/*
 * Converts PNG files to WebP by running the bundled cwebp executable from StreamingAssets as a
 * child process. Encode converts a whole image and EncodeCropped also passes a crop rectangle, and
 * both can cap the longer side at maxDimension. Each checks that the binary and the input exist,
 * creates the output folder, builds the argument string and waits for the process. Success
 * requires exit code 0 and an output file on disk. ReadPngDimensions supplies the image size for
 * Encode's resize decision.
 */
using System.Diagnostics;
using System.IO;
using MiroRo.Core;
using UnityEngine;

namespace MiroRo.Export
{
    public static class WebpAssetProcessor
    {
        static bool _execEnsured;

        public static string CwebpPath => Path.Combine(Application.streamingAssetsPath, "cwebp.exe");

        static void EnsureExecutable()
        {
            if (_execEnsured) return;
            _execEnsured = true;
        }

        public static bool Encode(string inputPngPath, string outputWebpPath, int quality = 85, int maxDimension = 0)
        {
            if (!File.Exists(CwebpPath))
            {
                UnityEngine.Debug.LogError($"[WebpAssetProcessor] cwebp binary not found at {CwebpPath}");
                return false;
            }
            if (!File.Exists(inputPngPath))
            {
                UnityEngine.Debug.LogError($"[WebpAssetProcessor] input PNG not found: {inputPngPath}");
                return false;
            }

            EnsureExecutable();

            var outDir = Path.GetDirectoryName(outputWebpPath);
            Directory.CreateDirectory(outDir);

            string resizeArg = "";
            // With maxDimension 0 or less, no resize is applied. Otherwise the longer side is
            // scaled down and 0 for the other side lets cwebp keep the aspect ratio: a 4000x3000
            // image with maxDimension 2048 gets "-resize 2048 0", and a square image takes the
            // width branch.
            if (maxDimension > 0)
            {
                var (w, h) = ReadPngDimensions(inputPngPath);
                if (w >= h && w > maxDimension) resizeArg = $" -resize {maxDimension} 0";
                else if (h > w && h > maxDimension) resizeArg = $" -resize 0 {maxDimension}";
            }

            // A null from QuoteArg stops the conversion before any process starts.
            var inArg = SafePath.QuoteArg(inputPngPath);
            var outArg = SafePath.QuoteArg(outputWebpPath);
            if (inArg == null || outArg == null)
            {
                UnityEngine.Debug.LogWarning($"[WebpAssetProcessor] A path holds a double quote; not converted: {inputPngPath}");
                return false;
            }

            var psi = new ProcessStartInfo
            {
                FileName = CwebpPath,
                Arguments =
                    $"-q {quality} -quiet{resizeArg} {inArg} -o {outArg}",
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                CreateNoWindow = true
            };

            try
            {
                // Both output streams are read to the end before waiting, and their text goes into
                // the failure log.
                using var p = Process.Start(psi);
                var err = p.StandardError.ReadToEnd();
                var stdout = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0)
                {
                    UnityEngine.Debug.LogError($"[WebpAssetProcessor] cwebp failed ({p.ExitCode})\n  cmd: \"{psi.FileName}\" {psi.Arguments}\n  stdout: {stdout}\n  stderr: {err}");
                    return false;
                }
                // Exit code 0 alone is not enough; the output file must also exist.
                return File.Exists(outputWebpPath);
            }
            catch (System.Exception ex)
            {
                UnityEngine.Debug.LogError($"[WebpAssetProcessor] exception running cwebp: {ex.Message}");
                return false;
            }
        }

        public static bool EncodeCropped(string inputPngPath, ImageTrimmer.TrimBounds bounds, string outputWebpPath, int quality = 85, int maxDimension = 0)
        {
            // A crop with zero or negative width or height falls back to a full-image Encode.
            if (bounds.width <= 0 || bounds.height <= 0)
                return Encode(inputPngPath, outputWebpPath, quality, maxDimension);

            if (!File.Exists(CwebpPath))
            {
                UnityEngine.Debug.LogError($"[WebpAssetProcessor] cwebp binary not found at {CwebpPath}");
                return false;
            }
            if (!File.Exists(inputPngPath))
            {
                UnityEngine.Debug.LogError($"[WebpAssetProcessor] input PNG not found: {inputPngPath}");
                return false;
            }

            EnsureExecutable();

            var outDir = Path.GetDirectoryName(outputWebpPath);
            Directory.CreateDirectory(outDir);

            string resizeArg = "";
            if (maxDimension > 0)
            {
                // The resize check uses the crop rectangle's size, not the PNG's size, so a
                // 3000x1000 crop with maxDimension 1000 gets "-resize 1000 0".
                int w = bounds.width, h = bounds.height;
                if (w >= h && w > maxDimension) resizeArg = $" -resize {maxDimension} 0";
                else if (h > w && h > maxDimension) resizeArg = $" -resize 0 {maxDimension}";
            }

            var inArg = SafePath.QuoteArg(inputPngPath);
            var outArg = SafePath.QuoteArg(outputWebpPath);
            if (inArg == null || outArg == null)
            {
                UnityEngine.Debug.LogWarning($"[WebpAssetProcessor] A path holds a double quote; not converted: {inputPngPath}");
                return false;
            }

            // The crop is passed to cwebp as x, y, width and height, ahead of any resize option.
            var psi = new ProcessStartInfo
            {
                FileName = CwebpPath,
                Arguments =
                    $"-q {quality} -quiet -crop {bounds.x} {bounds.y} {bounds.width} {bounds.height}{resizeArg} {inArg} -o {outArg}",
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                CreateNoWindow = true
            };

            try
            {
                using var p = Process.Start(psi);
                var err = p.StandardError.ReadToEnd();
                var stdout = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0)
                {
                    UnityEngine.Debug.LogError($"[WebpAssetProcessor] cwebp (cropped) failed ({p.ExitCode})\n  cmd: \"{psi.FileName}\" {psi.Arguments}\n  stdout: {stdout}\n  stderr: {err}");
                    return false;
                }
                return File.Exists(outputWebpPath);
            }
            catch (System.Exception ex)
            {
                UnityEngine.Debug.LogError($"[WebpAssetProcessor] exception running cwebp (cropped): {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Reads width and height from the PNG header. After the 8-byte signature come the IHDR
        /// chunk's length and type, so bytes 16-19 and 20-23 hold the width and height as
        /// big-endian integers; for example, bytes 00 00 07 80 give a width of 1920.
        /// </summary>
        static (int w, int h) ReadPngDimensions(string path)
        {
            using var fs = File.OpenRead(path);
            var header = new byte[24];
            fs.Read(header, 0, 24);
            int w = (header[16] << 24) | (header[17] << 16) | (header[18] << 8) | header[19];
            int h = (header[20] << 24) | (header[21] << 16) | (header[22] << 8) | header[23];
            return (w, h);
        }

    }
}
