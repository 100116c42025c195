/*
 * Calls the PayPal REST API through one HttpClient to create a fixed-price 20.00 USD order, build
 * the buyer's checkout link, capture the order and read its status, and records a purchase as
 * license.json under LocalApplicationData\DradaNo. Each of the three API methods first calls
 * GetAccessTokenAsync, which rewrites the client's default Authorization header, so all requests
 * share that one piece of mutable state. The intended sequence is CreateOrderAsync, then
 * GetCheckoutUrl for the buyer, then CaptureOrderAsync or GetPaymentStatusAsync with the returned
 * id. The request methods catch their errors, log them to the console and return null, false or
 * "ERROR" instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace DradaNo.Services
{
    public class PayPalPaymentService
    {
        /// <summary>
        /// Client id and secret are sent as HTTP Basic credentials each time a token is requested.
        /// </summary>
        private readonly string _clientId;
        private readonly string _clientSecret;
        /// <summary>
        /// Chooses sandbox or live hosts for both the API base address and the checkout link,
        /// unless DRADANO_PAYPAL_URL is set.
        /// </summary>
        private readonly bool _isSandbox;
        /// <summary>
        /// One client serves every request, so each request sends whatever Authorization header the
        /// most recent token call left on DefaultRequestHeaders.
        /// </summary>
        private readonly HttpClient _rawHttpClient;

        /// <summary>DRADANO_PAYPAL_URL, when set, replaces the PayPal hosts (e.g. the stand-in in stubs/).</summary>
        private static string OverrideUrl => Environment.GetEnvironmentVariable("DRADANO_PAYPAL_URL");

        /// <summary>
        /// The token request runs synchronously here, so constructing an instance blocks the
        /// calling thread until that network call ends. A failed token call is only logged, so
        /// construction still succeeds.
        /// </summary>
        public PayPalPaymentService(string clientId, string clientSecret, bool isSandbox = true)
        {
            _clientId = clientId;
            _clientSecret = clientSecret;
            _isSandbox = isSandbox;
            _rawHttpClient = new HttpClient();
            
            // Use the PayPal sandbox or live endpoint
            string baseUrl = OverrideUrl ?? (_isSandbox ? "https://api-m.sandbox.paypal.com" : "https://api-m.paypal.com");
            // An override value that is not an absolute URI makes new Uri throw, and the
            // constructor fails.
            _rawHttpClient.BaseAddress = new Uri(baseUrl);
            
            // Setup default headers
            _rawHttpClient.DefaultRequestHeaders.Accept.Clear();
            _rawHttpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            
            // Identify the client
            _rawHttpClient.DefaultRequestHeaders.Add("PayPal-Client-ID", clientId);

            // Get access token for API calls using raw HTTP request
            GetAccessTokenAsync().GetAwaiter().GetResult();
        }

        /// <summary>
        /// Returns the new order's id, which GetCheckoutUrl and CaptureOrderAsync take, or null
        /// when the API rejects the request or any exception occurs.
        /// </summary>
        public async Task<string> CreateOrderAsync()
        {
            try
            {
                // Get access token first
                await GetAccessTokenAsync();

                // Create payment options dictionary
                var orderRequest = new Dictionary<string, object>
                {
                    ["intent"] = "CAPTURE",
                    ["purchase_units"] = new List<Dictionary<string, object>>
                    {
                        new Dictionary<string, object>
                        {
                            // The price is set here as the string "20.00". SaveLicense and
                            // PayPalWebhookHandler.UnlockDradaNo each record 20.00 separately, so
                            // a price change has to touch all three.
                            ["amount"] = new Dictionary<string, object>
                            {
                                ["currency_code"] = "USD",
                                ["value"] = "20.00"
                            },
                            ["description"] = "DradaNo Full Version Unlock - $20",
                            ["custom_id"] = "dradano-unlock-" + Guid.NewGuid().ToString("N").Substring(0, 8)
                        }
                    },
                    ["application_context"] = new Dictionary<string, object>
                    {
                        ["return_url"] = "https://yourdomain.com/dradano/return",
                        ["cancel_url"] = "https://yourdomain.com/dradano/cancel"
                    }
                };

                // Convert to JSON and make API call
                var content = new StringContent(JsonSerializer.Serialize(orderRequest), Encoding.UTF8, "application/json");

                // Because the path starts with a slash, it resolves against the root of
                // BaseAddress, and any path on an override URL is replaced rather than extended.
                var response = await _rawHttpClient.PostAsync("/v2/checkout/orders", content);

                if (response.IsSuccessStatusCode)
                {
                    var responseContent = await response.Content.ReadAsStringAsync();
                    var responseJson = JsonDocument.Parse(responseContent).RootElement;
                    // If the success body has no id property, GetProperty throws and the catch
                    // returns null.
                    return responseJson.GetProperty("id").GetString();
                }
                else
                {
                    var statusCode = response.StatusCode;
                    var errorContent = await response.Content.ReadAsStringAsync();
                    // The full error body is logged so a rejected order can be diagnosed from the
                    // console.
                    Console.WriteLine($"PayPal order creation failed: {statusCode} - {errorContent}");
                    return null;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error creating PayPal order: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Returns true only when the HTTP call succeeds and the response status is exactly
        /// COMPLETED. Any other status, such as PENDING, an HTTP error or an exception, gives
        /// false.
        /// </summary>
        public async Task<bool> CaptureOrderAsync(string orderId)
        {
            try
            {
                // Get access token first
                await GetAccessTokenAsync();

                // Capture the order using raw HTTP request
                var content = new StringContent("", Encoding.UTF8, "application/json");

                // Capturing the order is the step that charges the buyer. PayPalWebhookHandler
                // calls this method when a completion event arrives.
                var response = await _rawHttpClient.PostAsync($"/v2/checkout/orders/{orderId}/capture", content);

                if (response.IsSuccessStatusCode)
                {
                    var captureContent = await response.Content.ReadAsStringAsync();
                    var captureJson = JsonDocument.Parse(captureContent).RootElement;
                    // The comparison is case-sensitive. A body with no status property throws, and
                    // the catch turns that into false.
                    return captureJson.GetProperty("status").GetString() == "COMPLETED";
                }
                else
                {
                    Console.WriteLine($"PayPal capture failed: {response.StatusCode}");
                    return false;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error capturing PayPal order: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Returns the order's status string unchanged. Both an HTTP failure and an exception
        /// return the same sentinel "ERROR", so callers cannot tell those two cases apart.
        /// </summary>
        public async Task<string> GetPaymentStatusAsync(string orderId)
        {
            try
            {
                // Get access token first
                await GetAccessTokenAsync();

                // Get order status using raw HTTP request
                var response = await _rawHttpClient.GetAsync($"/v2/checkout/orders/{orderId}");

                if (response.IsSuccessStatusCode)
                {
                    var responseContent = await response.Content.ReadAsStringAsync();
                    var responseJson = JsonDocument.Parse(responseContent).RootElement;
                    return responseJson.GetProperty("status").GetString();
                }
                else
                {
                    // Non-success responses are not logged here, unlike the failure paths of the
                    // other request methods.
                    return "ERROR";
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error getting payment status: {ex.Message}");
                return "ERROR";
            }
        }

        /// <summary>
        /// Builds the buyer-facing approval link from the order id without any network call. It
        /// uses the www host instead of the api-m host, or the same override as the constructor
        /// when DRADANO_PAYPAL_URL is set.
        /// </summary>
        public string GetCheckoutUrl(string orderId)
        {
            return $"{OverrideUrl ?? (_isSandbox ? "https://www.sandbox.paypal.com" : "https://www.paypal.com")}/checkout?token={orderId}";
        }

        /// <summary>
        /// Writes payer email, transaction id, date, product and amount to license.json and returns
        /// false on any I/O or serialization error. PayPalWebhookHandler.UnlockDradaNo writes the
        /// same file with fewer fields, and both unlock checks read only the unlocked flag.
        /// </summary>
        public bool SaveLicense(string userEmail, string transactionId)
        {
            try
            {
                // Store license information
                var licenseData = new Dictionary<string, object>
                {
                    { "unlocked", true },
                    { "purchase_date", DateTime.UtcNow.ToString("o") },
                    { "payer_email", userEmail },
                    { "transaction_id", transactionId },
                    { "product", "dradano-unlock" },
                    { "amount", 20.00m }
                };

                // Create a license file in the user's profile
                var licensePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DradaNo", "license.json");
                
                // Ensure the directory exists
                var directory = Path.GetDirectoryName(licensePath);
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // Write license data to file
                string json = JsonSerializer.Serialize(licenseData);
                // Replaces any earlier license file. If the file is later unreadable, IsUnlocked
                // reaches its catch and reports false.
                File.WriteAllText(licensePath, json);
                
                Console.WriteLine($"License saved for {userEmail}, transaction: {transactionId}");
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error saving license: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Static, so the check needs no credentials or network call. It returns true only when
        /// license.json exists, parses as JSON and holds the boolean true under unlocked; a missing
        /// file, malformed JSON or a missing property gives false.
        /// </summary>
        public static bool IsUnlocked()
        {
            try
            {
                // Check if license file exists to determine if the app is unlocked
                var licensePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DradaNo", "license.json");
                if (File.Exists(licensePath))
                {
                    var json = File.ReadAllText(licensePath);
                    var licenseData = JsonSerializer.Deserialize<JsonElement>(json);
                    // GetBoolean throws for a non-boolean value such as the string "true", and the
                    // catch turns that into false.
                    return licenseData.GetProperty("unlocked").GetBoolean();
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Requests a client-credentials token on every call, with no caching or expiry tracking,
        /// and installs it as the default Bearer header for the requests that follow.
        /// </summary>
        private async Task GetAccessTokenAsync()
        {
            try
            {
                // Create basic auth header
                var authValue = Convert.ToBase64String(Encoding.ASCII.GetBytes($"{_clientId}:{_clientSecret}"));
                // The Basic header goes on the shared client because the token request itself is
                // sent through that same client.
                _rawHttpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", authValue);

                // Get access token using client credentials
                var content = new StringContent("grant_type=client_credentials", Encoding.UTF8, "application/x-www-form-urlencoded");

                var response = await _rawHttpClient.PostAsync("/v1/oauth2/token", content);

                // On a non-success response the header stays Basic, so the next API call is sent
                // with the client credentials instead of a token.
                if (response.IsSuccessStatusCode)
                {
                    var responseContent = await response.Content.ReadAsStringAsync();
                    var responseJson = JsonDocument.Parse(responseContent).RootElement;
                    // A success body without access_token throws into the catch, which also leaves
                    // the Basic header in place.
                    string accessToken = responseJson.GetProperty("access_token").GetString();

                    _rawHttpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                }
            }
            catch (Exception ex)
            {
                // The error is swallowed so the calling method still sends its own request, and
                // that request reports the failure.
                Console.WriteLine($"Error getting PayPal access token: {ex.Message}");
            }
        }
    }
}
