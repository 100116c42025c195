using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using DradaNo.Models;
using DradaNo.Services;
using Xunit;

namespace DradaNo.Tests
{
    /// <summary>The billing stand-in of stubs/, started for these tests and named by DRADANO_PAYPAL_URL.</summary>
    public sealed class StandInFixture : IDisposable
    {
        private readonly Process _process;
        public string Url { get; }

        public StandInFixture()
        {
            var port = TestHome.FreePort();
            // The script path climbs four folders from the build output to reach the repository's
            // stubs folder.
            var script = Path.Combine(AppContext.BaseDirectory, "../../../../stubs/paypal_standin.py");
            _process = TestHome.Start("/usr/bin/python3", script, port.ToString());
            TestHome.WaitForPort(port);
            Url = $"http://127.0.0.1:{port}";
            // Set only after WaitForPort returns. The tests compare the service's checkout URL
            // against this same Url, so the two must agree.
            Environment.SetEnvironmentVariable("DRADANO_PAYPAL_URL", Url);
        }

        /// <summary>What the buyer does on the checkout page; only a test may do it.</summary>
        public async Task ApproveAsync(string orderId)
        {
            // The POST has no body. EnsureSuccessStatusCode turns any non-2xx reply into an
            // exception, so a failed approval stops the test here instead of showing up later as a
            // failed capture.
            using var http = new HttpClient();
            (await http.PostAsync($"{Url}/test/orders/{orderId}/approve", null)).EnsureSuccessStatusCode();
        }

        public void Dispose()
        {
            // Clears the variable before the process dies, so it no longer names a port that
            // nothing serves.
            Environment.SetEnvironmentVariable("DRADANO_PAYPAL_URL", null);
            _process.Kill();
            _process.Dispose();
        }
    }

    public class PaymentTests : IClassFixture<StandInFixture>, IDisposable
    {
        private readonly StandInFixture _standIn;
        private readonly PayPalPaymentService _payments = new("client-id", "secret");
        /// <summary>
        /// Resolved on each access under LocalApplicationData, which TestHome.Init points into a
        /// throwaway HOME.
        /// </summary>
        private static string LicensePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DradaNo", "license.json");

        public PaymentTests(StandInFixture standIn)
        {
            _standIn = standIn;
            // File.Delete throws when the folder is missing but does nothing for a missing file,
            // so the folder is created first.
            Directory.CreateDirectory(Path.GetDirectoryName(LicensePath));
            File.Delete(LicensePath);
        }

        /// <summary>
        /// xUnit makes a new instance for each test and disposes it afterwards, so the licence is
        /// removed after every test as well as before it.
        /// </summary>
        public void Dispose() => File.Delete(LicensePath);

        [Fact]
        public async Task An_unapproved_order_is_not_captured_and_nothing_unlocks()
        {
            var orderId = await _payments.CreateOrderAsync();
            Assert.NotNull(orderId);
            Assert.Equal($"{_standIn.Url}/checkout?token={orderId}", _payments.GetCheckoutUrl(orderId));
            Assert.Equal("CREATED", await _payments.GetPaymentStatusAsync(orderId));

            // Without approval the capture returns false, and IsUnlocked stays false. An unknown
            // order id reports ERROR rather than throwing.
            Assert.False(await _payments.CaptureOrderAsync(orderId));
            Assert.False(PayPalPaymentService.IsUnlocked());
            Assert.Equal("ERROR", await _payments.GetPaymentStatusAsync("no-such-order"));
        }

        [Fact]
        public async Task An_approved_order_captures_and_its_licence_unlocks()
        {
            var orderId = await _payments.CreateOrderAsync();
            await _standIn.ApproveAsync(orderId);

            Assert.True(await _payments.CaptureOrderAsync(orderId));
            Assert.Equal("COMPLETED", await _payments.GetPaymentStatusAsync(orderId));
            // The test expects IsUnlocked to turn true only after SaveLicense has succeeded for
            // the captured order.
            Assert.True(_payments.SaveLicense(string.Empty, orderId));
            Assert.True(PayPalPaymentService.IsUnlocked());
        }

        [Fact]
        public async Task Webhook_events_unlock_only_on_a_completed_capture()
        {
            var handler = new PayPalWebhookHandler(_payments, new AppConfig(), new PinStore().Clear);
            using var listener = new HttpListener();
            var url = $"http://127.0.0.1:{TestHome.FreePort()}/";
            listener.Prefixes.Add(url);
            listener.Start();
            using var http = new HttpClient();
            // Starts the request without awaiting it, then serves exactly one context through
            // WebhookEndpoint.RespondAsync, and only then awaits the reply. Awaiting the send
            // first would hang until HttpClient's timeout, because nothing would accept the
            // request.
            async Task<HttpStatusCode> Post(string eventType, string orderId)
            {
                // Every event claims the resource status APPROVED, so only event_type and the
                // order's real state differ between calls.
                var sent = http.PostAsync(url, new StringContent($"{{\"event_type\":\"{eventType}\",\"resource_id\":\"{orderId}\",\"resource\":{{\"status\":\"APPROVED\"}}}}", Encoding.UTF8, "application/json"));
                await WebhookEndpoint.RespondAsync(await listener.GetContextAsync(), handler);
                return (await sent).StatusCode;
            }

            var unapproved = await _payments.CreateOrderAsync();
            // An unapproved order gets 400 for each event type, including ORDER.CAPTURED, so the
            // APPROVED status in the payload is not enough on its own.
            Assert.Equal(HttpStatusCode.BadRequest, await Post("ORDER.CAPTURED", unapproved));
            Assert.Equal(HttpStatusCode.BadRequest, await Post("ORDER.CANCELLED", unapproved));
            Assert.Equal(HttpStatusCode.BadRequest, await Post("SOMETHING.ELSE", unapproved));
            Assert.False(PayPalPaymentService.IsUnlocked());

            var approved = await _payments.CreateOrderAsync();
            await _standIn.ApproveAsync(approved);
            Assert.Equal(HttpStatusCode.OK, await Post("PAYMENT.CAPTURE.COMPLETED", approved));
            Assert.True(PayPalPaymentService.IsUnlocked());
        }
    }
}
