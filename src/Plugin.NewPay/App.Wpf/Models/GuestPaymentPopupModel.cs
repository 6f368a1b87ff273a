/*
 * Holds what the guest-facing screen shows for one payment: fixed order details, a QR image
 * rendered from the payment link, and a changeable message with QR visibility. ShowGratitude and
 * ShowCancel end the screen's waiting state by collapsing the QR image and replacing the message
 * through Set.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Plugin.NewPay.App.Wpf.Base;
using QRCoder;

namespace Plugin.NewPay.App.Wpf.Models
{
    public class GuestPaymentPopupModel : BaseModel
    {
        private Visibility _qrCodeVisibility = Visibility.Visible;
        /// <summary>
        /// Initial prompt shown next to the QR code until one of the two Show methods replaces it.
        /// </summary>
        private string _message = "Отсканируйте QR-код для оплаты";

        public GuestPaymentPopupModel(string companyName, int orderNumber, DateTime openTime, decimal price, string qrLink)
        {
            CompanyName = companyName;
            OrderNumber = orderNumber;
            OpenTime = openTime;
            Price = price;

            var qrCode = new BitmapImage();
            qrCode.BeginInit();
            // QRCoder renders the link as PNG bytes at error-correction level M, 20 pixels per
            // module, and the BitmapImage decodes them from this stream.
            qrCode.StreamSource = new MemoryStream(PngByteQRCodeHelper.GetQRCode(qrLink, QRCodeGenerator.ECCLevel.M, 20));
            qrCode.EndInit();
            QrCode = qrCode;
        }

        public string CompanyName { get; }
        public int OrderNumber { get; }
        public DateTime OpenTime { get; }
        public decimal Price { get; }
        public ImageSource QrCode { get; }

        public Visibility QrCodeVisibility
        {
            get => _qrCodeVisibility;
            set => Set(ref _qrCodeVisibility, value);
        }

        public string Message
        {
            get => _message;
            set => Set(ref _message, value);
        }

        /// <summary>
        /// Both outcome methods collapse the QR code so that only the final message remains
        /// visible.
        /// </summary>
        public void ShowGratitude()
        {
            QrCodeVisibility = Visibility.Collapsed;
            Message = "Спасибо! Оплата прошла успешно";
        }

        public void ShowCancel()
        {
            QrCodeVisibility = Visibility.Collapsed;
            Message = "Оплата отменена";
        }
    }
}
