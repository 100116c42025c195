/*
 * Turns a webhook POST received through HttpListener into an unlock. The body is parsed for
 * event_type, resource_id and resource.status, and completion events trigger a capture through the
 * shared PayPalPaymentService. A successful capture then writes license.json under
 * LocalApplicationData\DradaNo, while cancel, deny and void events are only logged.
 * ProcessWebhookAsync returns true only when a completion event's capture succeeded; every other
 * event and any error gives false.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using DradaNo.Models;

namespace DradaNo.Services
{
    /// <summary>
    /// Handles PayPal webhook callbacks. Reads the POST body directly from HttpListener.
    /// </summary>
    public sealed class PayPalWebhookHandler
    {
        /// <summary>
        /// Used only to capture the order named in a completion event.
        /// </summary>
        private readonly PayPalPaymentService _paymentService;
        private readonly AppConfig _config;
        private readonly Func<int> _clearPins;

        public PayPalWebhookHandler(PayPalPaymentService paymentService, AppConfig config, Func<int> clearPins)
        {
            _paymentService = paymentService;
            _config = config;
            _clearPins = clearPins;
        }

        /// <summary>
        /// Reads the whole body in the request's ContentEncoding and dispatches on event_type. A
        /// body that is not JSON, or has non-string values in these properties, throws into the
        /// catch and returns false.
        /// </summary>
        public async Task<bool> ProcessWebhookAsync(HttpListenerRequest request)
        {
            try
            {
                // Read the raw request body
                string requestBody = await new StreamReader(request.InputStream, request.ContentEncoding).ReadToEndAsync();
                
                // Parse the JSON payload
                using (JsonDocument doc = JsonDocument.Parse(requestBody))
                {
                    var root = doc.RootElement;
                    
                    // Get the event type to determine what happened
                    string eventType = root.TryGetProperty("event_type", out var eventTypeEl) ? eventTypeEl.GetString() : "";
                    string resourceId = root.TryGetProperty("resource_id", out var resourceIdEl) ? resourceIdEl.GetString() : "";
                    // A missing event_type, resource_id or status becomes an empty string, so an
                    // event without a type falls to the default branch.
                    string status = root.TryGetProperty("resource", out var resourceEl) ? 
                        (resourceEl.TryGetProperty("status", out var statusEl) ? statusEl.GetString() : "") : "";

                    Console.WriteLine($"PayPal Webhook received: {eventType}, Resource: {resourceId}, Status: {status}");

                    // Handle different payment events
                    switch (eventType)
                    {
                        // Both completion event names take the same path, and the top-level
                        // resource_id is passed on as the order id to capture.
                        case "PAYMENT.CAPTURE.COMPLETED":
                        case "ORDER.CAPTURED":
                            return await HandlePaymentCompletedAsync(resourceId, status);
                            
                        // These events return false just as unknown ones do, so the return value
                        // alone does not separate a cancellation from an unhandled event.
                        case "PAYMENT.CAPTURE.DENIED":
                        case "ORDER.CANCELLED":
                            return HandlePaymentCancelled(resourceId);
                            
                        case "ORDER.VOIDED":
                            return HandlePaymentVoided(resourceId);
                            
                        default:
                            Console.WriteLine($"Unhandled PayPal event type: {eventType}");
                            return false;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error processing PayPal webhook: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// The status taken from the event is only logged; whether to unlock depends solely on
        /// CaptureOrderAsync, which needs a COMPLETED capture.
        /// </summary>
        private async Task<bool> HandlePaymentCompletedAsync(string orderId, string status)
        {
            try
            {
                Console.WriteLine($"Payment completed for order: {orderId}, status: {status}");
                
                // Capture the payment to charge the user
                bool captureSuccess = await _paymentService.CaptureOrderAsync(orderId);
                
                if (captureSuccess)
                {
                    // Unlock the application
                    UnlockDradaNo();
                    // This line runs even if writing the license failed, because UnlockDradaNo
                    // catches its own errors.
                    Console.WriteLine($"DradaNo unlocked for order: {orderId}");
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error handling payment completed: {ex.Message}");
                return false;
            }
        }

        private bool HandlePaymentCancelled(string orderId)
        {
            Console.WriteLine($"Payment cancelled for order: {orderId}");
            return false;
        }

        private bool HandlePaymentVoided(string orderId)
        {
            Console.WriteLine($"Payment voided for order: {orderId}");
            return false;
        }

        /// <summary>
        /// Writes unlocked, purchase_date, product and amount, with no payer email or transaction
        /// id, and overwrites any license that SaveLicense wrote. Errors are logged and swallowed.
        /// </summary>
        private void UnlockDradaNo()
        {
            try
            {
                // Store the unlock status in a persistent file
                var licensePath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "DradaNo", "license.json");
                
                // Anonymous-type members serialize under exactly these names, which is how
                // IsAppUnlocked and IsUnlocked find the unlocked property.
                var licenseData = new
                {
                    unlocked = true,
                    purchase_date = DateTime.UtcNow.ToString("o"),
                    product = "dradano-unlock",
                    amount = 20.00m
                };

                // Ensure the directory exists
                var directory = Path.GetDirectoryName(licensePath);
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // Write the license data
                File.WriteAllText(licensePath, JsonSerializer.Serialize(licenseData));
                Console.WriteLine("DradaNo license file created successfully");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error unlocking DradaNo: {ex.Message}");
            }
        }

        public void ShowCancellationMessage(Microsoft.UI.Xaml.Window parentWindow)
        {
        }

        /// <summary>
        /// Performs the same check as PayPalPaymentService.IsUnlocked: true only when license.json
        /// exists and its unlocked property is the boolean true, and any read or parse problem
        /// gives false.
        /// </summary>
        public bool IsAppUnlocked()
        {
            try
            {
                // Check if license file exists to determine if the app is unlocked
                var licensePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DradaNo", "license.json");
                if (File.Exists(licensePath))
                {
                    var json = File.ReadAllText(licensePath);
                    var licenseData = JsonSerializer.Deserialize<JsonElement>(json);
                    return licenseData.GetProperty("unlocked").GetBoolean();
                }
                return false;
            }
            catch
            {
                return false;
            }
        }
    }
}
