using System.Drawing;
using System.IO;
using QRCoder;

namespace BRILELIN.Common.Library.Barcode
{
    /// <summary>
    /// 二维码生成
    /// </summary>
    public static class BarcodeHelper
    {
        /// <summary>
        /// QR code image of content; formePainting is the size of one module in pixels (at least 1).
        /// </summary>
        public static Image Create_ImgCode(string content, int formePainting)
        {
            using (var generator = new QRCodeGenerator())
            using (var data = generator.CreateQrCode(content ?? string.Empty, QRCodeGenerator.ECCLevel.M))
            {
                var png = new PngByteQRCode(data).GetGraphic(formePainting < 1 ? 1 : formePainting);
                using (var stream = new MemoryStream(png))
                {
                    return new Bitmap(Image.FromStream(stream));
                }
            }
        }
    }
}
