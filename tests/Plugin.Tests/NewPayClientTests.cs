/*
 * Runs NewPayClient against a NewPayService fixture that xUnit shares across this class. The tests
 * create real sales, pay them by posting to their QR link, and check creation, status, WebSocket
 * results, returns, exit-event cancellation, refusals, and null results when the service is
 * unreachable. Subscribe runs the blocking SubscribeOnPayCallback on a pool thread and yields what
 * the callback received, or null when it never ran.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Clients.NewPay;
using Clients.NewPay.Enums;
using Clients.NewPay.Models;
using Xunit;

namespace Plugin.Tests
{
    public class NewPayClientTests : IClassFixture<NewPayService>
    {
        private static readonly List<OrderItem> Items = new List<OrderItem>
        {
            new OrderItem { Title = "Чай", Amount = 2, Price = 150 },
            new OrderItem { Title = "Пирог", Amount = 1, Price = 250 }
        };

        private readonly NewPayService _service;
        private readonly NewPayClient _client;

        public NewPayClientTests(NewPayService service)
        {
            _service = service;
            _client = new NewPayClient(service.Address);
        }

        private static async Task PayByQrLink(CreatePaymentResponse sale)
        {
            using (var http = new HttpClient())
                (await http.PostAsync(sale.QrKey, null)).EnsureSuccessStatusCode();
        }

        private Task<PayCallbackResponse> Subscribe(CreatePaymentResponse sale, ManualResetEvent exitEvent)
        {
            return Task.Run(() =>
            {
                // Stays null when the subscription ends without a text message, as after the exit
                // event.
                PayCallbackResponse answer = null;
                _client.SubscribeOnPayCallback(sale.DataSocket.WebSocketServer, sale.SaleToken, resp => answer = resp, exitEvent);
                return answer;
            });
        }

        [Fact]
        public void CreateReturnsTokenQrLinkAndSocket()
        {
            var sale = _client.Create(550, Items);

            Assert.Equal(ResponseCode.Success, sale.Code);
            Assert.Equal(ResponseCodeError.None, sale.CodeError);
            Assert.False(string.IsNullOrEmpty(sale.SaleToken));
            // The QR link is expected to be the service address followed by /qr/ and the token.
            Assert.Equal(_service.Address + "/qr/" + sale.SaleToken, sale.QrKey);
            Assert.StartsWith("ws://", sale.DataSocket.WebSocketServer);
        }

        [Fact]
        public async Task CheckShowsWaitingThenPaid()
        {
            var sale = _client.Create(550, Items);

            var before = _client.CheckPayment(sale.SaleToken);
            await PayByQrLink(sale);
            var after = _client.CheckPayment(sale.SaleToken);

            // Paying moves the sale from status 0 with Result false to status 1 with Result true.
            Assert.Equal((0, false), (before.Status, before.Result));
            Assert.Equal((1, true), (after.Status, after.Result));
        }

        [Fact]
        public async Task SubscriberGetsResultWhenGuestPaysByQrLink()
        {
            var sale = _client.Create(550, Items);
            var callback = Subscribe(sale, new ManualResetEvent(false));

            // The wait lets the subscription connect and send its token, and proves it does not
            // answer before payment.
            await Task.Delay(300);
            Assert.False(callback.IsCompleted);
            await PayByQrLink(sale);

            Assert.True((await callback.WaitAsync(TimeSpan.FromSeconds(5))).Result);
        }

        [Fact]
        public async Task ReturnCancelsWaitingSaleAndRefundsPaidOne()
        {
            var waiting = _client.Create(550, Items);
            var callback = Subscribe(waiting, new ManualResetEvent(false));
            var paid = _client.Create(550, Items);
            await PayByQrLink(paid);

            // Cancel aborts only requests already running. None are, so the Return calls below
            // still go through with the new token.
            _client.Cancel();
            _client.Return(waiting.SaleToken);
            _client.Return(paid.SaleToken);

            // Returning the waiting sale ends its open subscription with Result false.
            Assert.False((await callback.WaitAsync(TimeSpan.FromSeconds(5))).Result);
            var check = _client.CheckPayment(waiting.SaleToken);
            // A returned sale reports status 2 and Result false whether it was waiting or paid. A
            // fresh subscription to the refunded sale also gets false.
            Assert.Equal((2, false), (check.Status, check.Result));
            Assert.Equal(2, _client.CheckPayment(paid.SaleToken).Status);
            Assert.False((await Subscribe(paid, new ManualResetEvent(false))).Result);
        }

        [Fact]
        public async Task ExitEventEndsSubscriptionWithoutCallback()
        {
            var sale = _client.Create(550, Items);
            var exitEvent = new ManualResetEvent(false);
            var callback = Subscribe(sale, exitEvent);

            await Task.Delay(300);
            // Setting the event cancels the pending receive, so the subscription returns without
            // calling back and answer stays null.
            exitEvent.Set();

            Assert.Null(await callback.WaitAsync(TimeSpan.FromSeconds(5)));
        }

        [Fact]
        public void ServiceRefusesAmountNotAboveZero()
        {
            // An amount of 0 is refused with Code Error, a reason code and an error text.
            var sale = _client.Create(0, Items);

            Assert.Equal(ResponseCode.Error, sale.Code);
            Assert.NotEqual(ResponseCodeError.None, sale.CodeError);
            Assert.False(string.IsNullOrEmpty(sale.Error));
        }

        [Fact]
        public void UnknownSaleIsAnError()
        {
            // An unknown token gives Code Error rather than null, because Send deserialises
            // whatever body comes back.
            Assert.Equal(ResponseCode.Error, _client.CheckPayment("unknown").Code);
        }

        [Fact]
        public void UnreachableServiceGivesNull()
        {
            // Port 1 on loopback is expected to refuse the connection, so Send catches
            // HttpRequestException and each call returns null.
            var client = new NewPayClient("http://127.0.0.1:1");

            Assert.Null(client.Create(550, Items));
            Assert.Null(client.CheckPayment("token"));
        }
    }
}
