/*
 * Talks to the NewPay payment service over HTTP and a WebSocket. Create, CheckPayment and Return
 * all go through Send, which posts camel-case JSON, blocks on the answer and turns network
 * failures and cancellations into null. Cancel aborts requests in flight by swapping the shared
 * cancellation source. SubscribeOnPayCallback blocks until the service pushes one result for a
 * sale token and hands it to the callback. It returns without calling the callback once exitEvent
 * is set.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using Clients.NewPay.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Clients.NewPay
{
    public class NewPayClient
    {
        /// <summary>
        /// Shapes request bodies too: for example, Create sends
        /// {"amount":550,"items":[{"title":"…","amount":2,"price":150}]}.
        /// </summary>
        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver()
        };

        private readonly HttpClient _httpClient;
        /// <summary>
        /// Every Send reads the current source's token. Cancel replaces the source, so requests
        /// already running are cancelled while later ones start with a fresh token.
        /// </summary>
        private CancellationTokenSource _requestsCancellation = new CancellationTokenSource();

        public NewPayClient(string address)
        {
            _httpClient = new HttpClient { BaseAddress = new Uri(address.TrimEnd('/') + "/") };
        }

        public CreatePaymentResponse Create(decimal price, List<OrderItem> items)
        {
            return Send<CreatePaymentResponse>(HttpMethod.Post, "payments", new { amount = price, items });
        }

        public CheckPaymentResponse CheckPayment(string saleToken)
        {
            return Send<CheckPaymentResponse>(HttpMethod.Get, "payments/" + saleToken);
        }

        public CheckPaymentResponse Return(string saleToken)
        {
            return Send<CheckPaymentResponse>(HttpMethod.Post, "payments/" + saleToken + "/return");
        }

        public void Cancel()
        {
            // Swaps in a new source atomically and cancels the old one. Only requests started
            // before this call are aborted, and they return null from Send.
            Interlocked.Exchange(ref _requestsCancellation, new CancellationTokenSource()).Cancel();
        }

        public void SubscribeOnPayCallback(string webSocketServer, string saleToken,
            Action<PayCallbackResponse> callback, ManualResetEvent exitEvent)
        {
            using (var socket = new ClientWebSocket())
            using (var exit = new CancellationTokenSource())
            {
                // Fires on a pool thread once exitEvent is set and cancels whichever connect, send
                // or receive is pending. That ends the method through the
                // OperationCanceledException catch without calling callback.
                var exitWait = ThreadPool.RegisterWaitForSingleObject(exitEvent, (state, timedOut) => exit.Cancel(),
                    null, Timeout.Infinite, true);
                try
                {
                    socket.ConnectAsync(new Uri(webSocketServer), exit.Token).GetAwaiter().GetResult();
                    socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(saleToken)),
                        WebSocketMessageType.Text, true, exit.Token).GetAwaiter().GetResult();

                    // One ReceiveAsync reads at most 4096 bytes, and no further part of the
                    // message is read.
                    var buffer = new byte[4096];
                    var received = socket.ReceiveAsync(new ArraySegment<byte>(buffer), exit.Token).GetAwaiter().GetResult();
                    // A close frame or a binary message ends the method without calling callback.
                    if (received.MessageType == WebSocketMessageType.Text)
                    {
                        callback(JsonConvert.DeserializeObject<PayCallbackResponse>(
                            Encoding.UTF8.GetString(buffer, 0, received.Count), JsonSettings));
                        // Closing uses CancellationToken.None, so a late exit signal cannot
                        // interrupt the close handshake.
                        socket.CloseAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None)
                            .GetAwaiter().GetResult();
                    }
                }
                catch (OperationCanceledException)
                {
                }
                finally
                {
                    // Stops the registered wait before the using blocks dispose exit, so a later
                    // exitEvent cannot cancel a disposed source.
                    exitWait.Unregister(null);
                }
            }
        }

        private T Send<T>(HttpMethod method, string path, object body = null) where T : class
        {
            var request = new HttpRequestMessage(method, path);
            if (body != null)
                request.Content = new StringContent(JsonConvert.SerializeObject(body, JsonSettings), Encoding.UTF8, "application/json");

            try
            {
                // The HTTP status is not checked. An error answer's body is still deserialised, so
                // callers get a T and read its Code rather than null.
                using (var response = _httpClient.SendAsync(request, _requestsCancellation.Token).GetAwaiter().GetResult())
                {
                    return JsonConvert.DeserializeObject<T>(response.Content.ReadAsStringAsync().GetAwaiter().GetResult(), JsonSettings);
                }
            }
            catch (HttpRequestException)
            {
                return null;
            }
            catch (OperationCanceledException)
            {
                // Covers Cancel and the HttpClient timeout, which surfaces as
                // TaskCanceledException.
                return null;
            }
        }
    }
}
