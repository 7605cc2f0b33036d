/*
 * Sends JSON requests to a cloud API and runs login and device flows on top of it: one-time-code
 * login, access token refresh, and device proof by signing a server challenge. Send builds every
 * request and turns failed responses into PipHttpError, carrying the error code and any
 * retryAfter. RequestCode stores Challenge, which VerifyCode then sends with the code, and both
 * hold the serial semaphore while they run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PeldaRo
{
internal sealed partial class PipCloud
{
public async Task<Dictionary<string, object>> Send(string route, object body = null, bool authenticated = true, string idem = null, Dictionary<string, string> headers = null, HttpMethod method = null, CancellationToken cancel = default(CancellationToken), int? expectedStatus = null)
{
// With no explicit method, a null body means GET and any body means POST; the route resolves
// against apiBase by standard Uri rules, so a base without a trailing slash loses its last path
// segment.
using (var request = new HttpRequestMessage(method ?? (body == null ? HttpMethod.Get : HttpMethod.Post), new Uri(new Uri(cfg.apiBase), route)))
{
if (authenticated)
{
request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.Access);
}
if (idem != null)
{
request.Headers.TryAddWithoutValidation("Idempotency-Key", idem);
}
request.Headers.TryAddWithoutValidation("X-Wallpip-Payments", "wayforpay");
if (headers != null)
{
foreach (var pair in headers)
{
// Unlike the TryAddWithoutValidation calls above, Add validates its input and throws on names or
// values it rejects.
request.Headers.Add(pair.Key, pair.Value);
}
}
if (body != null)
{
request.Content = new StringContent(json.Serialize(body), Encoding.UTF8, "application/json");
}
using (var response = await http.SendAsync(request, cancel))
{
string text = await response.Content.ReadAsStringAsync();
// An empty response body gives a null result, so a successful call can still return null.
Dictionary<string, object> result = string.IsNullOrEmpty(text) ? null : json.Deserialize<Dictionary<string, object>>(text);
if (!response.IsSuccessStatusCode)
{
object errorValue;
IDictionary<string, object> error = result != null && result.TryGetValue("error", out errorValue) ? errorValue as IDictionary<string, object> : null;
int retryAfter = 0;
object details;
object retry;
// retryAfter is read only from error.details.retryAfter; if the value is missing or not
// convertible, it stays 0.
if (error != null && error.TryGetValue("details", out details) && details is IDictionary<string, object> && ((IDictionary<string, object>)details).TryGetValue("retryAfter", out retry) && retry != null)
{
try
{
retryAfter = Convert.ToInt32(retry, CultureInfo.InvariantCulture);
}
catch (FormatException)
{
}
catch (InvalidCastException)
{
}
catch (OverflowException)
{
}
}
// Without an error.code, the status enum name is used, for example "TooManyRequests" for a 429
// response.
throw new PipHttpError((int)response.StatusCode, Field(error, "code") ?? response.StatusCode.ToString(), retryAfter);
}
// This check runs only on success status codes, so an expected 201 that comes back as 200 still
// throws.
if (expectedStatus.HasValue && (int)response.StatusCode != expectedStatus.Value)
{
throw new InvalidDataException("Unexpected response status");
}
return result;
}
}
}

public async Task EnsureAccess()
{
if (!SignedIn)
{
throw new InvalidDataException("Login required");
}
// The current token is kept only while more than 60 remains before AccessUntil, in the unit shared
// with Utc.
if (Utc + 60L < session.AccessUntil && !string.IsNullOrEmpty(session.Access))
{
return;
}
try
{
// The refresh call is unauthenticated because the access token may already have expired.
Tokens(await Send("auth/refresh", new { refreshToken = session.Refresh }, false), true);
}
catch (PipHttpError error)
{
// Only a 401 clears the saved login; every failure is rethrown.
if (error.Status == 401)
{
ForgetLogin();
}
throw;
}
}

public async Task RequestCode()
{
await serial.WaitAsync();
try
{
Challenge = Field(await Send("auth/otp/request", new { email = email, purpose = "login", locale = Locale }, false), "challengeId");
}
finally
{
serial.Release();
}
}

public async Task VerifyCode(string code)
{
await serial.WaitAsync();
try
{
Tokens(await Send("auth/otp/verify", new { challengeId = Challenge, code = code }, false), false);
// The challenge is single use, so it is cleared before the session is saved.
Challenge = null;
session.DeviceDetached = false;
Save();
}
finally
{
serial.Release();
}
// Sync runs after the semaphore has been released.
await Sync();
}

public async Task<Dictionary<string, object>> ProveDevice(CngKey key, string purpose)
{
object request;
// Activation identifies the machine by installation and public key, while other purposes use the
// existing deviceId.
if (purpose != "activate")
{
request = new { purpose = purpose, deviceId = session.Device };
}
else
{
request = new { purpose = purpose, installationId = session.Installation, publicKey = PipJwk.From(key) };
}
Dictionary<string, object> challenge = await Send("devices/challenges", request, true);
string challengeId = Field(challenge, "challengeId");
string signature;
using (var signer = new ECDsaCng(key) { HashAlgorithm = CngAlgorithm.Sha256 })
{
// The payload is decoded, signed with ECDSA over SHA-256, and then encoded again.
signature = PipLicense.Encode(signer.SignData(PipLicense.Decode(Field(challenge, "payload"))));
}
if (purpose == "activate")
{
// Each activation call sends a new GUID as its idempotency key.
return await Send("devices/activate", new { installationId = session.Installation, platform = "windows", name = Environment.MachineName, publicKey = PipJwk.From(key), challengeId = challengeId, signature = signature }, true, Guid.NewGuid().ToString());
}
return await Send("licenses/offline", new { deviceId = session.Device, challengeId = challengeId, signature = signature }, true);
}
}
}
