// Hosts PayPalWebhookHandler on an HttpListener bound to 127.0.0.1: each POST is one PayPal event,
// answered 200 when it unlocked the app and 400 otherwise.
// Usage: dotnet run --project examples/WebhookHost -- [port]   (PayPal settings as for the app:
// DRADANO_PAYPAL_URL, DRADANO_PAYPAL_CLIENT_ID, DRADANO_PAYPAL_CLIENT_SECRET)
using System;
using System.Net;
using System.Threading.Tasks;
using DradaNo.Models;
using DradaNo.Services;

var port = args.Length > 0 ? args[0] : "8787";
var payments = new PayPalPaymentService(
    Environment.GetEnvironmentVariable("DRADANO_PAYPAL_CLIENT_ID") ?? string.Empty,
    Environment.GetEnvironmentVariable("DRADANO_PAYPAL_CLIENT_SECRET") ?? string.Empty);
var handler = new PayPalWebhookHandler(payments, new AppConfig(), new PinStore().Clear);

using var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"Listening for PayPal webhooks on http://127.0.0.1:{port}/");
while (true)
    await WebhookEndpoint.RespondAsync(await listener.GetContextAsync(), handler);

public static class WebhookEndpoint
{
    public static async Task RespondAsync(HttpListenerContext context, PayPalWebhookHandler handler)
    {
        var unlocked = context.Request.HttpMethod == "POST" && await handler.ProcessWebhookAsync(context.Request);
        context.Response.StatusCode = unlocked ? 200 : 400;
        context.Response.Close();
    }
}
