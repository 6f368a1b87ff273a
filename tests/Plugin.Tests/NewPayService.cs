using System;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Clients.NewPay;

namespace Plugin.Tests
{
    public class NewPayService
    {
        public NewPayService()
        {
            // Port 0 makes the OS pick a free loopback port; the listener is stopped straight away
            // so the server can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Address = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            // Runs the server assembly's entry point on a background task, passing the chosen
            // address as --urls.
            Task.Run(() => Assembly.Load("NewPayServer").EntryPoint.Invoke(null, new object[] { new[] { "--urls", Address } }));
            // Polls until CheckPayment returns non-null or 30 seconds pass; the constructor
            // returns in either case.
            SpinWait.SpinUntil(() => new NewPayClient(Address).CheckPayment("none") != null, TimeSpan.FromSeconds(30));
        }

        public string Address { get; }
    }
}
