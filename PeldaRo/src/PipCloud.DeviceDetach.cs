/*
 * Handles account-side operations that share one session: sign-out, downloading paid wallpaper
 * art, and detaching devices with or without a one-time-code step. Most public methods take the
 * `serial` semaphore so that session updates do not interleave, refresh access first, then call
 * the API. Detaching the current device clears `session.Device` and calls `Revoke()`. Downloaded
 * art is checked and then kept in a per-user encrypted cache file.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Web.Script.Serialization;
namespace PeldaRo {
 internal sealed partial class PipCloud {
  /// <summary>
  /// If no refresh token is stored, the local access state is cleared before any network call. All
  /// exceptions are swallowed, so sign-out never reports failure to the caller.
  /// </summary>
  public async void SignOutAsync(string access, string refresh, long until) { await serial.WaitAsync(); try { try { if (session.Refresh == null) { session.Access = session.Token = null; session.AccessUntil = 0; Revoke(); } if (refresh == null) return;
       // The access token is refreshed when missing or expiring within 60 seconds. For example,
       // until=1000 and Utc=950 gives 1010 >= 1000, so it refreshes.
       if (access == null || Utc + 60 >= until) access = Field(await PostPublic(cfg, "auth/refresh", new { refreshToken = refresh }, default(CancellationToken), null), "accessToken");
      if (access != null) await PostPublic(cfg, "auth/logout", new { }, default(CancellationToken), access);
    } catch (Exception) { }
    } finally { serial.Release(); } }
  /// <summary>
  /// The buffer is one byte longer than `length`, so an oversized body fills it and then fails the
  /// total check. Only bytes that match `digest` and a sku the lease owns are returned. They are
  /// encrypted with `DataProtectionScope.CurrentUser`, using the scope as entropy, and written
  /// through a temp file then replace or move. IO and permission errors skip caching, but the bytes
  /// are still returned.
  /// </summary>
  public async Task<byte[]> GetArtAsync(string sku, string filename, string mime, int length, string digest, bool offline) { string scope = WallpaperScope; byte[] scopeBytes = Encoding.UTF8.GetBytes(scope); string cache = path + "." + digest + ".art"; var cached = CachedPrivateFile(scope, length, digest); if (cached != null) return cached; if (offline) return null; await RefreshAccess(); using (var request = new HttpRequestMessage(HttpMethod.Get, new Uri(new Uri(cfg.apiBase), "me/market/assets/" + sku + "/" + filename))) { request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.Access); using (var limiter = new CancellationTokenSource(TimeSpan.FromSeconds(8))) { using (var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, limiter.Token)) { if (!response.IsSuccessStatusCode || response.Content.Headers.ContentType == null || response.Content.Headers.ContentType.MediaType != mime) return null; long? contentLength = response.Content.Headers.ContentLength; if (contentLength != null && contentLength.Value != length) return null; var plain = new byte[length + 1]; int total = 0; using (var stream = await response.Content.ReadAsStreamAsync()) { while (total < plain.Length) { int read = await stream.ReadAsync(plain, total, plain.Length - total, limiter.Token); if (read == 0) break; total += read; } } if (total != length) return null; Array.Resize(ref plain, length); if (!MatchesPrivateArt(plain, length, digest) || !LeaseOwns(sku)) return null; try { byte[] envelope = ProtectedData.Protect(plain, scopeBytes, DataProtectionScope.CurrentUser); string temporary = cache + "." + Guid.NewGuid().ToString("N") + ".tmp"; try { File.WriteAllBytes(temporary, envelope); if (File.Exists(cache)) File.Replace(temporary, cache, null); else File.Move(temporary, cache); } finally { if (File.Exists(temporary)) File.Delete(temporary); } } catch (IOException) { } catch (UnauthorizedAccessException) { } return plain; } } } }
  /// <summary>
  /// Each call sends a fresh GUID key. The three listed error codes return false and any other
  /// error is rethrown. A malformed `device` makes `Guid.Parse` throw.
  /// </summary>
  public async Task<bool> RevokeDeviceAsync(string device) { await serial.WaitAsync(); try { await RefreshAccess(); try { await Send("devices/" + Guid.Parse(device).ToString() + "/deactivate", new { }, true, Guid.NewGuid().ToString("N"), null); } catch (PipHttpError e) { if (e.Code=="reauth_required" || e.Code=="action_forbidden" || e.Code=="invalid_request") return false; throw; } if (device == DeviceId) { session.Device = null; session.DeviceDetached = true; Revoke(); } return true; } finally { serial.Release(); } }
  /// <summary>
  /// The returned challenge id is the input `VerifySensitiveActionAsync` needs, together with the
  /// user's code.
  /// </summary>
  public async Task<string> RequestReauthCodeAsync(string id) { await serial.WaitAsync(); try { await RefreshAccess(); var challenge = await Send("auth/otp/request", new { purpose = "detach", deviceId = id, locale = Locale }, true, null, null); return Field(challenge,"challengeId"); } finally { serial.Release(); } }
  /// <summary>
  /// Both steps run under one semaphore hold. The action token from verification authorizes the
  /// deactivate call.
  /// </summary>
  public async Task VerifySensitiveActionAsync(string device, string challenge, string code) { await serial.WaitAsync(); try { await RefreshAccess(); var authorization=await Send("auth/otp/verify", new { challengeId = challenge, code = code }, true, null, null); await Send("devices/" + Guid.Parse(device).ToString() + "/deactivate", new { actionToken = Field(authorization,"actionToken") }, true, Guid.NewGuid().ToString("N"), null); if (device == DeviceId) { session.Device = null; session.DeviceDetached = true; Revoke(); } } finally { serial.Release(); } }
 }
}
