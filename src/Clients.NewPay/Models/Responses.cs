/*
 * Shapes of the payment service's JSON answers, plus the order lines sent when a payment is
 * created. NewPayClient reads and writes them with camel-case keys, so SaleToken pairs with
 * saleToken and Title with title.
 */
using Clients.NewPay.Enums;
using Newtonsoft.Json;

namespace Clients.NewPay.Models
{
    public class OrderItem
    {
        public string Title { get; set; }
        public decimal Amount { get; set; }
        public decimal Price { get; set; }
    }

    public class CreatePaymentResponse
    {
        public ResponseCode Code { get; set; }
        public ResponseCodeError CodeError { get; set; }
        public string Error { get; set; }
        public string SaleToken { get; set; }
        public string QrKey { get; set; }
        public DataSocket DataSocket { get; set; }
    }

    public class DataSocket
    {
        /// <summary>
        /// Pins the key to the exact spelling the service sends. The camel-case resolver alone
        /// would look for webSocketServer.
        /// </summary>
        [JsonProperty("webWocketServer")]
        public string WebSocketServer { get; set; }
    }

    public class CheckPaymentResponse
    {
        public ResponseCode Code { get; set; }
        /// <summary>
        /// The tests expect 0 while a sale waits, 1 once it is paid and 2 after a return.
        /// </summary>
        public int Status { get; set; }
        public bool Result { get; set; }
    }

    public class PayCallbackResponse
    {
        public bool Result { get; set; }
    }
}
