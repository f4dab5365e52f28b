/*
 * Talks to the licensing server over HTTPS to validate, activate and deactivate a device. Each
 * call builds its own HttpClient with its own certificate callback and reads the base URL from the
 * environment. It then posts the device data that LicenseCrypto builds from the provider's
 * specifications and deserializes an ActivationResponse. On Activated, validate and activate
 * convert the response to a LicenseRecord, load the valid period and store the response in the
 * shared cache; other statuses carry only the status and, when available, plan data. Progress and
 * connection errors go to string observers, kept in a lock-guarded list shared with their
 * subscription objects.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Security;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

/// <summary>
/// Holds the cache and identity provider for its whole lifetime; the observer list is its only
/// changing state and is guarded by locking on the list itself.
/// </summary>
public sealed class ActivationService : IObservable<string>, ActivationClient
{
    private ActivationCache cache;
    private DeviceIdentityProvider deviceIdentityProvider;
    private List<IObserver<string>> observers = new List<IObserver<string>>();

    public ActivationService(ActivationCache cache, DeviceIdentityProvider deviceIdentityProvider)
    {
        this.cache = cache;
        this.deviceIdentityProvider = deviceIdentityProvider;
    }

    /// <summary>
    /// Reads the DRAVEVEL_API_URL environment variable on every call, so a change to it takes
    /// effect on the next request without a restart.
    /// </summary>
    private static Uri GetBaseApiUrl()
    {
        string url = System.Environment.GetEnvironmentVariable("DRAVEVEL_API_URL");
        // A value that is only whitespace counts as unset and falls through to the built-in host.
        if (!string.IsNullOrWhiteSpace(url))
        {
            // Ensure URL has a trailing slash
            if (!url.EndsWith("/"))
            {
                // Without the slash, Uri combination treats the last segment as a file name: a
                // base ending in 'api' joined with 'v1/x' loses 'api', while 'api/' keeps it.
                url += "/";
            }

            DiagnosticLog.LogFormat("Using custom API URL from environment: {0}", new object[] { url });
            // new Uri throws for a value that is not an absolute URI; all three request methods
            // call this before their try block, so that exception reaches their caller.
            return new Uri(url);
        }
        else
        {
            return new Uri("https://recorder-api.example/api/");
        }
    }

    /// <summary>
    /// Debug method to dump the device data sent to the server
    /// Only compiled in DEBUG builds
    /// </summary>
    [System.Diagnostics.Conditional("DEBUG")]
    private static void DebugServerResponse(string endpoint, Guid deviceId, ActivationCodes.DeviceIdentity input)
    {
        Console.WriteLine("🔍 DEBUG: === " + endpoint + " SERVER RESPONSE DATA ===");
        Console.WriteLine(string.Format("🔍 DEBUG: Device ID: {0}", deviceId));
        Console.WriteLine("🔍 DEBUG: CN: " + input.CN);
        Console.WriteLine("🔍 DEBUG: PI: " + input.PI);
        Console.WriteLine("🔍 DEBUG: PR: " + input.PR);
        Console.WriteLine("🔍 DEBUG: h: " + input.h);
        Console.WriteLine("🔍 DEBUG: MID: " + input.MID);
        Console.WriteLine("🔍 DEBUG: JSON Response: " + Newtonsoft.Json.JsonConvert.SerializeObject(input));
        Console.WriteLine("🔍 DEBUG: ============================");
    }

    /// <summary>
    /// Debug method to dump HTTP response data
    /// Only compiled in DEBUG builds
    /// </summary>
    [System.Diagnostics.Conditional("DEBUG")]
    private static void DebugHttpResponse(string endpoint, string responseContent, ActivationCodes.ActivationResponse deserializedResponse)
    {
        // The catch-all prints a conversion or period-loading failure during the dump instead of
        // throwing it into the caller.
        try
        {
            Console.WriteLine("🔍 DEBUG: === " + endpoint + " HTTP RESPONSE DATA ===");
            Console.WriteLine(string.Format("🔍 DEBUG: Status Code: {0}", deserializedResponse.Status));
            Console.WriteLine("🔍 DEBUG: Raw Response: " + responseContent);

            // License details are dumped only for Activated responses, the same branch in which
            // the service methods convert a response.
            if (deserializedResponse.Status == ActivationCodes.ActivationStatus.Activated)
            {
                var license = LicenseCrypto.ConvertToLicense(deserializedResponse);
                Console.WriteLine(string.Format("🔍 DEBUG: License Status: {0}", license.Status));
                Console.WriteLine(string.Format("🔍 DEBUG: License ID: {0}", license.LicenseId));
                Console.WriteLine(string.Format("🔍 DEBUG: Issued At: {0}", license.IssuedAt));
                Console.WriteLine(string.Format("🔍 DEBUG: License Plan: {0}", license.Plan.PM));
                Console.WriteLine(string.Format("🔍 DEBUG: Plan ARn: {0}", license.Plan.ARn));
                Console.WriteLine(string.Format("🔍 DEBUG: Properties Count: {0}", license.Properties?.Count ?? 0));

                // Passes the licence id here, whereas RefreshActivationKeyStatus and ActivateKeyAsync pass the
                // device id, so the printed period can differ from what those methods return.
                DateRange? dateRange = LicenseValidator.TryLoadLicense(deserializedResponse, license.LicenseId);
                Console.WriteLine(dateRange.HasValue
                    ? string.Format("🔍 DEBUG: Valid From: {0} Until: {1}", dateRange.Value.GetStartTime(), dateRange.Value.GetEndTime())
                    : "🔍 DEBUG: No valid license period");
            }
            Console.WriteLine("🔍 DEBUG: ============================");
        }
        catch (Exception ex)
        {
            Console.WriteLine("🔍 DEBUG: Failed to dump response: " + ex.Message);
        }
    }

    /// <summary>
    /// Posts the device data to the validate endpoint and returns a record plus an optional valid
    /// period. The record starts as Error, so a non-success HTTP status returns Error with a null
    /// period and no observer notification. Any exception inside the try block notifies observers
    /// and returns a fresh Error record; this includes a body that deserializes to null.
    /// </summary>
    public async Task<(LicenseRecord license, DateRange? dateRange)> RefreshActivationKeyStatus(Guid deviceId)
    {
        var license = default(LicenseRecord);
        license.Status = ActivationCodes.ActivationStatus.Error;
        DateRange? dateRange = null;
        DiagnosticLog.LogFormat("[REFRESH] Calling POST {0} for device {1}", new object[] { "/api/v1/licenses/validate", deviceId.ToString() });

        // A new handler and client on every call means connections are not reused between calls;
        // disposing the client at the end of the using also disposes the handler.
        var handler = new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (message, cert, chain, sslPolicyErrors) =>
            {
                // Accepts only certificates with no policy errors and applies no issuer or subject
                // checks, unlike ActivateKeyAsync.
                Trace.WriteLine($"[REFRESH] SSL/TLS Certificate validation for {message.RequestUri}. Errors: {sslPolicyErrors}");
                return sslPolicyErrors == SslPolicyErrors.None;
            }
        };

        using (var client = new HttpClient(handler))
        {
            client.BaseAddress = GetBaseApiUrl();
            try
            {
                // Specifications are gathered inside the try here, so a provider failure becomes
                // an Error result rather than an exception.
                var input = deviceIdentityProvider.GetDeviceSpecifications();
                var content = new StringContent(
                    JsonConvert.SerializeObject(
                        LicenseCrypto.GetDeviceDataForRequest(deviceId, input).Value
                    ),
                    Encoding.UTF8,
                    "application/json"
                );

                var response = await client.PostAsync("/api/v1/licenses/validate", content);
                // Logs the bare status code name, e.g. 'OK' for 200.
                DiagnosticLog.LogFormat(response.StatusCode.ToString(), Array.Empty<object>());

                if (response.IsSuccessStatusCode)
                {
                    var responseContent = await response.Content.ReadAsStringAsync();
                    var deserializedResponse = JsonConvert.DeserializeObject<ActivationCodes.ActivationResponse>(responseContent);
                    // Logged before the status branch, so every parsed status shows up in the
                    // diagnostics.
                    DiagnosticLog.LogFormat(string.Format("Server response status: {0}", deserializedResponse.Status), Array.Empty<object>());

                    if (deserializedResponse.Status == ActivationCodes.ActivationStatus.Activated)
                    {
                        license = LicenseCrypto.ConvertToLicense(deserializedResponse);
                        // Set after conversion, so the returned status is Activated whatever
                        // ConvertToLicense put there.
                        license.Status = ActivationCodes.ActivationStatus.Activated;
                        // The period is computed with the device id; a null result still leaves
                        // the record Activated, so callers must check the period on its own.
                        dateRange = LicenseValidator.TryLoadLicense(deserializedResponse, deviceId);
                        // Only Activated responses are stored; other statuses leave the cache
                        // untouched.
                        cache.Store(deserializedResponse);
                    }
                    else
                    {
                        license.Status = deserializedResponse.Status;
                        // The plan and issue time are copied only when TryGetPlan succeeds;
                        // otherwise those fields keep their default values.
                        if (LicenseCrypto.TryGetPlan(deserializedResponse, out DateTime issuedAt, out ActivationCodes.PlanInfo plan))
                        {
                            license.IssuedAt = issuedAt;
                            license.Plan = plan;
                        }
                    }
                }
                return (license, dateRange);
            }
            catch (Exception ex)
            {
                // An exception without an inner one adds nothing after 'Inner Exception:', since
                // concatenating null gives an empty string.
                NotifyObservers("SSL/TLS Connection Error: " + ex.Message + ". Inner Exception: " + ex.InnerException?.Message);
                DiagnosticLog.LogWarning("[ACTIVATION] Exception occurred: {0}", new object[] { ex.Message });
                // The reset throws away any fields set before the failure, e.g. a converted
                // license when cache.Store threw.
                license = default(LicenseRecord);
                license.Status = ActivationCodes.ActivationStatus.Error;
            }
        }
        // Reached only from the catch, since the try returns on every other path.
        return (license, null);
    }

    /// <summary>
    /// Unlike RefreshActivationKeyStatus, this sets Error explicitly and notifies observers when the HTTP status
    /// is not a success.
    /// </summary>
    public async Task<(LicenseRecord license, DateRange? dateRange)> ActivateKeyAsync(Guid deviceId)
    {
        NotifyObservers("[ACTIVATION] Starting ActivateLicense for device " + deviceId.ToString());
        var license = default(LicenseRecord);
        DateRange? dateRange = null;
        DiagnosticLog.LogFormat("[ACTIVATION] Calling POST {0} for device {1}", new object[] { "/api/v1/licenses/activate", deviceId.ToString() });

        var handler = new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (message, cert, chain, sslPolicyErrors) =>
            {
                // A missing certificate or chain is rejected before policy errors are looked at,
                // so each case logs its own reason.
                if (cert == null)
                {
                    Trace.WriteLine("❌ SSL/TLS: No certificate provided by server");
                    return false;
                }

                if (chain == null)
                {
                    Trace.WriteLine("❌ SSL/TLS: No certificate chain provided");
                    return false;
                }

                Trace.WriteLine($"🔐 SSL/TLS: Validating certificate for {message.RequestUri.Host}");
                Trace.WriteLine($"   Certificate Subject: {cert.Subject}");
                Trace.WriteLine($"   Certificate Issuer: {cert.Issuer}");
                Trace.WriteLine($"   Certificate Valid From: {cert.NotBefore:yyyy-MM-dd}");
                Trace.WriteLine($"   Certificate Valid Until: {cert.NotAfter:yyyy-MM-dd}");
                Trace.WriteLine($"   SSL Policy Errors: {sslPolicyErrors}");

                // Only certificates without policy errors reach the host-specific checks; any
                // policy error rejects the connection whatever the host.
                if (sslPolicyErrors == System.Net.Security.SslPolicyErrors.None)
                {
                    // Verify certificate pinning for the licensing host
                    if (message.RequestUri.Host.Equals("recorder-api.example", StringComparison.OrdinalIgnoreCase))
                    {
                        // Verify the certificate issuer and subject match expected patterns
                        bool isValidIssuer = cert.Issuer.Contains("COMODO") ||
                                            cert.Issuer.Contains("DigiCert") ||
                                            cert.Issuer.Contains("Let's Encrypt");

                        bool isValidSubject = cert.Subject.Contains("recorder-api.example") ||
                                             cert.Subject.Contains("*.vercel.app");

                        // Both tests must pass; e.g. an accepted issuer with a subject naming
                        // neither expected host is rejected.
                        if (isValidIssuer && isValidSubject)
                        {
                            Trace.WriteLine($"✅ SSL/TLS: Certificate pinning verified for {message.RequestUri.Host}");
                            return true;
                        }
                        else
                        {
                            Trace.WriteLine($"❌ SSL/TLS: Certificate pinning validation failed for {message.RequestUri.Host}");
                            Trace.WriteLine($"   Expected issuer containing COMODO/DigiCert/Let's Encrypt, got: {cert.Issuer}");
                            Trace.WriteLine($"   Expected subject containing recorder-api.example, got: {cert.Subject}");
                            return false;
                        }
                    }
                    else
                    {
                        // For other hosts, standard SSL validation is sufficient
                        Trace.WriteLine($"✅ SSL/TLS: Standard certificate validation passed for {message.RequestUri.Host}");
                        // Hosts set through DRAVEVEL_API_URL get standard validation only.
                        return true;
                    }
                }
                else
                {
                    Trace.WriteLine($"❌ SSL/TLS: Certificate validation failed for {message.RequestUri.Host}");
                    Trace.WriteLine($"   Errors: {sslPolicyErrors}");
                    return false;
                }
            }
        };

        using (var client = new HttpClient(handler))
        {
            NotifyObservers("🌐 ACTIVATION: Dravevel conducting Device Specification Check...");
            client.BaseAddress = GetBaseApiUrl();
            // Specifications and request JSON are built before the try, so a failure here
            // propagates to the caller instead of becoming an Error result.
            var input = deviceIdentityProvider.GetDeviceSpecifications();
            var json = JsonConvert.SerializeObject(
                LicenseCrypto.GetDeviceDataForRequest(deviceId, input).Value
            );

            try
            {
                var content = new StringContent(json, Encoding.UTF8, "application/json");

                var response = await client.PostAsync("/api/v1/licenses/activate", content);
                DiagnosticLog.LogFormat(response.StatusCode.ToString(), Array.Empty<object>());

                if (response.IsSuccessStatusCode)
                {
                    var responseContent = await response.Content.ReadAsStringAsync();
                    var deserializedResponse = JsonConvert.DeserializeObject<ActivationCodes.ActivationResponse>(responseContent);

                    DiagnosticLog.LogFormat(string.Format("Server response status: {0}", deserializedResponse.Status), Array.Empty<object>());
                    // Observers receive every server status, not only Activated.
                    NotifyObservers(string.Format("🚀 ACTIVATION: Server returned status: {0}", deserializedResponse.Status));

                    if (deserializedResponse.Status == ActivationCodes.ActivationStatus.Activated)
                    {
                        license = LicenseCrypto.ConvertToLicense(deserializedResponse);
                        license.Status = ActivationCodes.ActivationStatus.Activated;
                        dateRange = LicenseValidator.TryLoadLicense(deserializedResponse, deviceId);
                        cache.Store(deserializedResponse);
                    }
                    else
                    {
                        license.Status = deserializedResponse.Status;
                        if (LicenseCrypto.TryGetPlan(deserializedResponse, out DateTime issuedAt, out ActivationCodes.PlanInfo plan))
                        {
                            license.IssuedAt = issuedAt;
                            license.Plan = plan;
                        }
                    }
                }
                else
                {
                    license.Status = ActivationCodes.ActivationStatus.Error;
                    NotifyObservers("[ACTIVATION] Network request failed");
                }
                // After a non-success status the period stays null and the record's other fields
                // keep their defaults.
                return (license, dateRange);
            }
            catch (Exception ex)
            {
                NotifyObservers("SSL/TLS Connection Error: " + ex.Message + ". Inner Exception: " + ex.InnerException?.Message);
                DiagnosticLog.LogWarning("[ACTIVATION] Exception occurred: {0}", new object[] { ex.Message });
                license = default(LicenseRecord);
                license.Status = ActivationCodes.ActivationStatus.Error;
            }
        }
        return (license, null);
    }

    /// <summary>
    /// Returns true only when the HTTP status is a success and the server reports Deactivated. Any
    /// other status, a non-success code or an exception gives false. Failures are logged but never
    /// sent to observers, and the cache is not touched.
    /// </summary>
    public async Task<bool> DeactivateKeyAsync(Guid deviceId)
    {
        DiagnosticLog.LogFormat("[DEACTIVATION] Starting deactivation for device {0}", new object[] { deviceId.ToString() });

        var handler = new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (message, cert, chain, sslPolicyErrors) =>
            {
                Trace.WriteLine($"SSL/TLS Certificate validation for {message.RequestUri}. Errors: {sslPolicyErrors}");
                // Applies the same policy-error-only check as RefreshActivationKeyStatus.
                return sslPolicyErrors == SslPolicyErrors.None;
            }
        };

        using (var client = new HttpClient(handler))
        {
            client.BaseAddress = GetBaseApiUrl();
            try
            {
                var input = deviceIdentityProvider.GetDeviceSpecifications();
                var content = new StringContent(
                    JsonConvert.SerializeObject(
                        LicenseCrypto.GetDeviceDataForRequest(deviceId, input).Value
                    ),
                    Encoding.UTF8,
                    "application/json"
                );

                var response = await client.PostAsync("/api/v1/devices/deactivate", content);
                DiagnosticLog.LogFormat(response.StatusCode.ToString(), Array.Empty<object>());

                if (response.IsSuccessStatusCode)
                {
                    var responseContent = await response.Content.ReadAsStringAsync();
                    var deserializedResponse =
                        JsonConvert.DeserializeObject<ActivationCodes.ActivationResponse>(responseContent);

                    DiagnosticLog.LogFormat(string.Format("***Server Message***\t{0}", deserializedResponse.Status), Array.Empty<object>());
                    // A success response with any other status, e.g. Activated, still returns
                    // false.
                    return deserializedResponse.Status == ActivationCodes.ActivationStatus.Deactivated;
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog.LogWarning("***Dravevel Server Message*** During Deactivation: {0}", new object[] { ex.Message });
            }
        }
        return false;
    }

    private void NotifyObservers(string message)
    {
        // Iterates a copy, so an observer may subscribe or dispose during OnNext or from another
        // thread.
        IObserver<string>[] current;
        // OnNext runs outside the lock, so a slow observer does not hold up Subscribe or Dispose.
        lock (observers) current = observers.ToArray();
        foreach (var observer in current)
        {
            observer.OnNext(message);
        }
    }

    /// <summary>
    /// A duplicate observer is not added again but still gets its own subscription; disposing any
    /// one of those subscriptions removes the single entry, so the observer stops receiving after
    /// the first dispose.
    /// </summary>
    public IDisposable Subscribe(IObserver<string> observer)
    {
        lock (observers)
        {
            if (!observers.Contains(observer))
            {
                observers.Add(observer);
            }
        }
        return new ObserverSubscription(observers, observer);
    }

    /// <summary>
    /// Holds the service's own list, not a copy, and locks on that same object, so a removal cannot
    /// interleave with Subscribe or with NotifyObservers' snapshot. Disposing twice does nothing
    /// more, as removing an absent observer leaves the list unchanged.
    /// </summary>
    public sealed class ObserverSubscription : IDisposable
    {
        private List<IObserver<string>> _observers;
        private IObserver<string> _observer;

        public ObserverSubscription(List<IObserver<string>> observers, IObserver<string> observer)
        {
            this._observers = observers;
            this._observer = observer;
        }

        public void Dispose()
        {
            if (_observer != null)
                lock (_observers) _observers.Remove(_observer);
        }
    }
}
