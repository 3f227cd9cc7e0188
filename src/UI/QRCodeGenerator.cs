using UnityEngine;

namespace MiroRo.UI
{
    /// <summary>
    /// Turns a link into a QR code texture, handing the encoding to the QRCoder package.
    /// </summary>
    public static class QRCodeGenerator
    {
        /// <summary>
        /// A black-on-white code, <paramref name="scale"/> pixels per module, quiet zone
        /// included. Point filtering keeps the modules sharp when the texture is scaled up.
        /// </summary>
        public static Texture2D Generate(string url, int scale)
        {
            using (var generator = new QRCoder.QRCodeGenerator())
            using (var data = generator.CreateQrCode(url, QRCoder.QRCodeGenerator.ECCLevel.M))
            {
                var matrix = data.ModuleMatrix;
                int modules = matrix.Count;
                int size = modules * scale;
                var pixels = new Color32[size * size];
                var black = new Color32(0, 0, 0, 255);
                var white = new Color32(255, 255, 255, 255);
                for (int y = 0; y < size; y++)
                {
                    // Texture row 0 is the bottom row, and the matrix's row 0 is the top.
                    var row = matrix[modules - 1 - y / scale];
                    for (int x = 0; x < size; x++)
                        pixels[y * size + x] = row[x / scale] ? black : white;
                }
                var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
                tex.filterMode = FilterMode.Point;
                tex.SetPixels32(pixels);
                tex.Apply();
                return tex;
            }
        }
    }
}
