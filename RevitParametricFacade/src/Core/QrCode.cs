using System.Drawing;
using QRCoder;

namespace RevitParametricFacade.Core
{
    /// <summary>
    /// A QR code for a link (the AR page), encoded by QRCoder.
    /// </summary>
    public sealed class QrCode
    {
        /// <summary>
        /// QRCoder's matrix carries a quiet zone of 4 modules on every side.
        /// </summary>
        private const int Quiet = 4;
        private readonly QRCodeData data;

        /// <summary>
        /// Modules across the code itself, without the quiet zone.
        /// </summary>
        public int Size { get { return data.ModuleMatrix.Count - 2 * Quiet; } }

        private QrCode(QRCodeData data) { this.data = data; }

        public static QrCode Encode(string text)
        {
            using (var gen = new QRCodeGenerator())
                return new QrCode(gen.CreateQrCode(text, QRCodeGenerator.ECCLevel.M));
        }

        /// <summary>
        /// Black modules on white, <paramref name="module"/> pixels each, with the quiet zone:
        /// (Size + 8) × module pixels square.
        /// </summary>
        public Bitmap ToBitmap(int module)
        {
            // Not disposed: disposing QRCoder's renderer disposes the code's data with it.
            return new QRCode(data).GetGraphic(module);
        }
    }
}
