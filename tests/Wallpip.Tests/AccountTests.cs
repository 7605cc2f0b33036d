using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using PeldaRo;
using Xunit;

public class AccountTests
{
    /// <summary>
    /// Encodes the text's UTF-8 bytes as one licence segment, the way the tokens below are built.
    /// </summary>
    static string Part(string text) { return PipLicense.Encode(Encoding.UTF8.GetBytes(text)); }

    /// <summary>
    /// Returns the refusal message; the account, device, thumb and both times are fixed, so only
    /// the token and config decide which check fails.
    /// </summary>
    static string Refusal(string token, PipServiceConfig cfg)
    {
        return Assert.Throws<InvalidDataException>(() => PipLicense.Verify(token, cfg, "account", "device", "thumb", 0, 0)).Message;
    }

    // Answers each request in turn with "status body" from a listener on 127.0.0.1, and returns "METHOD path body" of each,
    // followed by " | " and the Authorization header where there is one. "$root" in an answer stands for the service's address.
    static async Task<List<string>> Serve(Func<PipServiceConfig, string, Task> calls, params string[] answers)
    {
        // Binding to port 0 lets the OS pick a free port, which is released again so HttpListener
        // can claim it.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        string root = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/v1/";
        free.Stop();
        var seen = new List<string>();
        // The folder is only named here; it is deleted afterwards only if the calls created it.
        string dir = Path.Combine(Path.GetTempPath(), "wallpip-account-" + Guid.NewGuid().ToString("N"));
        using (var listener = new HttpListener())
        {
            listener.Prefixes.Add(root);
            listener.Start();
            // Answers exactly answers.Length requests, in order; a request that never comes leaves
            // GetContext blocked, and the Wait below then fails after 5 s.
            var server = Task.Run(() =>
            {
                foreach (string answer in answers)
                {
                    var context = listener.GetContext();
                    using (var body = new StreamReader(context.Request.InputStream))
                        seen.Add(context.Request.HttpMethod + " " + context.Request.Url.PathAndQuery + " " + body.ReadToEnd() +
                            (context.Request.Headers["Authorization"] == null ? "" : " | " + context.Request.Headers["Authorization"]));
                    // An answer is "NNN body": three status digits, one space, then the body, so a
                    // bare "204 " sends an empty body.
                    byte[] bytes = Encoding.UTF8.GetBytes(answer.Substring(4).Replace("$root", root));
                    context.Response.StatusCode = int.Parse(answer.Substring(0, 3));
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            });
            // Shipped settings with only the base address pointed at the local listener.
            var cfg = PipServiceConfig.Load();
            cfg.apiBase = root;
            try { await calls(cfg, dir); }
            finally { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
            // Proves every answer was consumed, and that the server thread is done adding to seen
            // before it is returned.
            Assert.True(server.Wait(5000));
        }
        return seen;
    }

    [Fact]
    public void ShippedSettingsRefuseEveryLicenceToken()
    {
        var cfg = PipServiceConfig.Load();
        // The shipped settings must name an absolute service address and a non-empty issuer and
        // audience.
        Assert.True(Uri.IsWellFormedUriString(cfg.apiBase, UriKind.Absolute) && cfg.issuer.Length > 0 && cfg.audience.Length > 0);
        string claims = Part("{\"iss\":\"" + cfg.issuer + "\",\"aud\":\"" + cfg.audience + "\",\"sub\":\"account\"}");
        // Whatever the kid, even an empty one, the shipped settings refuse the token at the issuer
        // check.
        foreach (string kid in new[] { "", "k1", "default" })
            Assert.Equal("Issuer", Refusal(Part("{\"alg\":\"ES256\",\"typ\":\"offline-license+jwt\",\"kid\":\"" + kid + "\"}") + "." + claims + "." + Part("sig"), cfg));
    }

    [Fact]
    public void LicenceSegmentsAreStrictBase64Url()
    {
        // 0xfb 0xff 0xbf encode to "-_-_", so both URL-safe characters appear; lengths 1 to 5
        // cover every unpadded tail.
        var bytes = new byte[] { 0xfb, 0xff, 0xbf, 1, 2 };
        for (int n = 1; n <= bytes.Length; n++)
            Assert.Equal(bytes.Take(n), PipLicense.Decode(PipLicense.Encode(bytes.Take(n).ToArray())));
        Assert.Equal("-_-_", PipLicense.Encode(new byte[] { 0xfb, 0xff, 0xbf }));
        // Padding, the standard '+' and '/' characters, spaces, non-ASCII, null and empty are all
        // refused with the same message.
        foreach (string bad in new[] { null, "", "AQ==", "+_-_", "-/-_", "AQ B", "AQ\u00e9" })
            Assert.Equal("Base64url", Assert.Throws<InvalidDataException>(() => PipLicense.Decode(bad)).Message);
        // A five-character segment leaves one character over that makes no whole byte; this throws
        // FormatException, not the Base64url refusal.
        Assert.Throws<FormatException>(() => PipLicense.Decode("AAAAA"));
    }

    [Fact]
    public void ForgedOrMalformedTokensAreRefusedBeforeTheSignature()
    {
        var cfg = PipServiceConfig.Load();
        string x = PipLicense.Encode(new byte[32]);
        // The key is declared P-384, so a token that reaches the key check fails there.
        cfg.issuerKeys = new Dictionary<string, PipJwk> { { "k1", new PipJwk { kty = "EC", crv = "P-384", x = x, y = x } } };
        // rest holds the "." separators around an empty claims object, so the signature text
        // follows it directly.
        string good = "{\"alg\":\"ES256\",\"typ\":\"offline-license+jwt\",\"kid\":\"k1\"}", rest = "." + Part("{}") + ".";
        // Null, empty, two segments or four segments are refused as "License".
        foreach (string token in new[] { null, "", "a.b", Part(good) + rest + "AA.AA" })
            Assert.Equal("License", Refusal(token, cfg));
        // alg none or HS256, a wrong typ, a missing kid and a kid differing only in case are all
        // refused as "Issuer", so kid matching is case-sensitive.
        foreach (string head in new[] { "{\"alg\":\"none\",\"typ\":\"offline-license+jwt\",\"kid\":\"k1\"}",
                     "{\"alg\":\"HS256\",\"typ\":\"offline-license+jwt\",\"kid\":\"k1\"}", "{\"alg\":\"ES256\",\"typ\":\"JWT\",\"kid\":\"k1\"}",
                     "{\"alg\":\"ES256\",\"typ\":\"offline-license+jwt\"}", "{\"alg\":\"ES256\",\"typ\":\"offline-license+jwt\",\"kid\":\"K1\"}" })
            Assert.Equal("Issuer", Refusal(Part(head) + rest + "AAAA", cfg));
        // A padded or empty signature fails decoding before any key is looked at.
        Assert.Equal("Base64url", Refusal(Part(good) + rest + "AA==", cfg));
        Assert.Equal("Base64url", Refusal(Part(good) + rest, cfg));
        // The configured key itself must be a P-256 key of 32-byte coordinates.
        Assert.Equal("Issuer key", Refusal(Part(good) + rest + "AAAA", cfg));
        // The right curve with a 31-byte y coordinate is still refused.
        cfg.issuerKeys["k1"] = new PipJwk { kty = "EC", crv = "P-256", x = x, y = PipLicense.Encode(new byte[31]) };
        Assert.Equal("Issuer key", Refusal(Part(good) + rest + "AAAA", cfg));
    }

    [Fact]
    public void LicenceLapsesAtExpiryAndOnAClockSetBack()
    {
        // Valid from nbf 1000 inclusive up to exp 2000 exclusive. The third and fourth arguments
        // are the stored high-water mark and the server clock.
        var claims = new PipClaims { iat = 1000, nbf = 1000, exp = 2000, items = new[] { PipLicense.Sku } };
        Assert.True(PipLicense.Allows(claims, 1000, 0, 0));
        // 1500 is exactly 120 s behind the mark of 1620 and still passes; 1621 below is 121 s
        // behind and fails.
        Assert.True(PipLicense.IsCurrent(claims, 1500, 1620, 0));
        Assert.False(PipLicense.IsCurrent(null, 1500, 0, 0));
        Assert.False(PipLicense.IsCurrent(claims, 999, 0, 0));
        Assert.False(PipLicense.IsCurrent(claims, 2000, 0, 0));
        // At exp the licence has lapsed even though neither other time has reached it.
        Assert.False(PipLicense.IsCurrent(claims, 2000, 1900, 1900));
        // More than 120 s behind the highest time seen, from the stored high-water mark or the server clock.
        Assert.False(PipLicense.IsCurrent(claims, 1500, 1621, 0));
        Assert.False(PipLicense.IsCurrent(claims, 1500, 0, 1621));
        // A clock within 120 s still counts from the later time, so a winding back never reaches behind exp.
        Assert.False(PipLicense.IsCurrent(claims, 1950, 2000, 0));
        // The claims must list PipLicense.Sku; no items, or only other items, are refused.
        Assert.False(PipLicense.Allows(new PipClaims { iat = 1000, nbf = 1000, exp = 2000 }, 1500, 0, 0));
        Assert.False(PipLicense.Allows(new PipClaims { iat = 1000, nbf = 1000, exp = 2000, items = new[] { "winter.cursor.wishing-star" } }, 1500, 0, 0));
    }

    [Fact]
    public async Task SignInCodeRefusalsCarryTheServiceError()
    {
        // The seven answers are consumed in order; a call that throws before sending anything uses
        // none.
        var seen = await Serve(async (cfg, dir) =>
        {
            var account = new PipCloud(cfg, dir, "guest", "pip@example.test");
            var limited = await Assert.ThrowsAsync<PipHttpError>(() => account.RequestCode());
            // A numeric retryAfter is carried through; an empty 503 body still yields a code, and
            // a non-numeric retryAfter reads as 0.
            Assert.Equal(new object[] { 429, "rate_limited", 42 }, new object[] { limited.Status, limited.Code, limited.RetryAfter });
            var down = await Assert.ThrowsAsync<PipHttpError>(() => account.RequestCode());
            Assert.Equal(new object[] { 503, "ServiceUnavailable", 0 }, new object[] { down.Status, down.Code, down.RetryAfter });
            Assert.Equal(0, (await Assert.ThrowsAsync<PipHttpError>(() => account.RequestCode())).RetryAfter);
            // Challenge is set only by a successful request and survives a refused code.
            Assert.Null(account.Challenge);
            await account.RequestCode();
            Assert.Equal("ch-1", account.Challenge);
            Assert.Equal("invalid_code", (await Assert.ThrowsAsync<PipHttpError>(() => account.VerifyCode("000000"))).Code);
            Assert.Equal("ch-1", account.Challenge);
            Assert.False(account.SignedIn);
            // A session answer without a refresh token is refused, and the account stays signed
            // out.
            await Assert.ThrowsAsync<InvalidDataException>(() => account.VerifyCode("123456"));
            Assert.False(account.SignedIn);
        },
        "429 {\"error\":{\"code\":\"rate_limited\",\"details\":{\"retryAfter\":42}}}",
        "503 ",
        "400 {\"error\":{\"code\":\"invalid_email\",\"details\":{\"retryAfter\":\"soon\"}}}",
        "200 {\"challengeId\":\"ch-1\"}",
        "401 {\"error\":{\"code\":\"invalid_code\"}}",
        "200 {\"session\":{\"accessToken\":\"a1\",\"expiresIn\":3600},\"account\":{\"id\":\"acc-1\"}}");
        Assert.StartsWith("POST /v1/auth/otp/request ", seen[0]);
        Assert.Contains("\"email\":\"pip@example.test\"", seen[0]);
        Assert.Contains("\"purpose\":\"login\"", seen[0]);
        Assert.StartsWith("POST /v1/auth/otp/verify ", seen[4]);
        Assert.Contains("\"challengeId\":\"ch-1\"", seen[4]);
    }

    [Fact]
    public async Task OnlyARefused401RefreshDropsTheLogin()
    {
        var seen = await Serve(async (cfg, dir) =>
        {
            var account = new PipCloud(cfg, dir, "guest", "pip@example.test");
            // Before any login, Threads refuses without sending a request.
            await Assert.ThrowsAsync<InvalidDataException>(() => account.Threads());
            // The service refuses the new session, so the access token is spent but the login stays.
            Assert.Equal(401, (await Assert.ThrowsAsync<PipHttpError>(() => account.VerifyCode("123456"))).Status);
            Assert.True(account.SignedIn);
            // Seen order: verify, /me answered 401, then one refresh per Threads call. A failed
            // refresh that is not a 401 keeps the login.
            Assert.Equal(503, (await Assert.ThrowsAsync<PipHttpError>(() => account.Threads())).Status);
            Assert.True(account.SignedIn);
            Assert.Equal("refresh_revoked", (await Assert.ThrowsAsync<PipHttpError>(() => account.Threads())).Code);
            Assert.False(account.SignedIn);
            // Once signed out, Threads again refuses without a request.
            await Assert.ThrowsAsync<InvalidDataException>(() => account.Threads());
        },
        "200 {\"session\":{\"accessToken\":\"a1\",\"refreshToken\":\"r1\",\"expiresIn\":3600},\"account\":{\"id\":\"acc-1\"}}",
        "401 {\"error\":{\"code\":\"unauthorized\"}}",
        "503 {\"error\":{}}",
        "401 {\"error\":{\"code\":\"refresh_revoked\"}}");
        Assert.StartsWith("GET /v1/me?trialMachine=", seen[1]);
        Assert.Equal("POST /v1/auth/refresh {\"refreshToken\":\"r1\"}", seen[2]);
        // Both refreshes send the same refresh token.
        Assert.Equal(seen[2], seen[3]);
    }

    [Fact]
    public async Task PlansAndSupportAnswersAreReadOrRefused()
    {
        var seen = await Serve(async (cfg, dir) =>
        {
            var account = new PipCloud(cfg, dir, "guest", "pip@example.test");
            // An answer without a "plans" list is refused.
            await Assert.ThrowsAsync<InvalidDataException>(() => account.ReadPlans());
            // From three sent plans the result has two, with plan.upgrade dropped and plan.one
            // before plan.three.
            Assert.Equal(new[] { "plan.one", "plan.three" }, (await account.ReadPlans()).Select(p => p.offerId));
            var failed = await Assert.ThrowsAsync<PipHttpError>(() => account.ReadPlans());
            Assert.Equal(new object[] { 500, "storefront_down" }, new object[] { failed.Status, failed.Code });
            // crypto given as the string "true" does not count as available.
            Assert.False(await account.CryptoAvailable());
            Assert.Equal(403, (await Assert.ThrowsAsync<PipHttpError>(() => account.SupportThreads())).Status);
            Assert.Equal("t1", (await account.SupportThreads()).Single().id);
            Assert.Equal("hello", (await account.SupportMessages("t1")).Single().body);
        },
        "200 {\"offers\":[]}",
        "200 {\"plans\":[{\"offerId\":\"plan.three\",\"deviceLimit\":3},{\"offerId\":\"plan.upgrade\",\"deviceLimit\":1},{\"offerId\":\"plan.one\",\"deviceLimit\":1}]}",
        "500 {\"error\":{\"code\":\"storefront_down\"}}",
        "200 {\"paymentMethods\":{\"crypto\":\"true\"}}",
        "403 {\"error\":{\"code\":\"action_forbidden\"}}",
        "200 {\"threads\":[{\"id\":\"t1\",\"unread\":true}]}",
        "200 {\"messages\":[{\"body\":\"hello\"}]}");
        Assert.StartsWith("GET /v1/public/storefront ", seen[0]);
        Assert.StartsWith("GET /v1/support/my-threads ", seen[4]);
    }

    [Fact]
    public async Task GoogleSignInRefusesAStartAddressThatIsNotHttps()
    {
        var seen = await Serve(async (cfg, dir) =>
        {
            // The address is the service's own start page, so only its scheme is wrong; a browser opened for it would wait in vain.
            using (var waiting = new System.Threading.CancellationTokenSource(5000))
                Assert.Equal("Unsigned sign-in bootstrap", (await Assert.ThrowsAsync<InvalidDataException>(() =>
                    PipCloud.GoogleSignIn(cfg, waiting.Token))).Message);
        },
        "200 {\"pendingId\":\"p-1\",\"url\":\"$rootauth/google/start?client=1\"}");
        // The redirect always goes to the fixed loopback port 53338.
        Assert.StartsWith("POST /v1/auth/google/start {\"redirectUri\":\"http://127.0.0.1:53338/wallpip-google\"", seen[0]);
    }

    [Fact]
    public async Task GoogleAccountSendsSupportIsRefusedADeviceAndSignsOut()
    {
        string device = Guid.NewGuid().ToString(), shot = "pip-im-" + new string('a', 32);
        var seen = await Serve(async (cfg, dir) =>
        {
            // A Google sign-in uses the market id passed here as its profile.
            var account = new PipCloud(cfg, dir, "market-guid-1", "pip@example.test");
            await account.AdoptGoogle(new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, object>>(
                "{\"session\":{\"accessToken\":\"a1\",\"refreshToken\":\"r1\",\"expiresIn\":3600},\"account\":{\"id\":\"acc-1\"}}"));
            Assert.True(account.SignedIn);
            Assert.Equal("market-guid-1", account.Profile);
            // A 403 on deactivation returns false instead of throwing.
            Assert.False(await account.RevokeDeviceAsync(device));
            Assert.Equal("t7", await account.SupportCreate("billing", "Pip is stuck", new[] { shot }, "1.2.3"));
            // null attachments are sent as JSON null.
            await account.SupportReply("t7", "Still stuck", null);
            // SignOut returns at once; the Wait in Serve makes sure the logout request still
            // arrives.
            account.SignOut();
            Assert.False(account.SignedIn);
        },
        "200 {\"accountId\":\"acc-1\",\"email\":\"Pip@example.test\",\"license\":{\"status\":\"unlicensed\"}}",
        "403 {\"error\":{\"code\":\"action_forbidden\"}}",
        "200 {\"thread\":\"t7\"}",
        "200 {}",
        "204 ");
        Assert.StartsWith("GET /v1/me?trialMachine=", seen[0]);
        Assert.StartsWith("POST /v1/devices/" + device + "/deactivate ", seen[1]);
        Assert.Equal("POST /v1/support/create-thread {\"topic\":\"billing\",\"message\":\"Pip is stuck\",\"attachments\":[\"" + shot +
            "\"],\"appVersion\":\"1.2.3\"} | Bearer a1", seen[2]);
        Assert.Equal("POST /v1/support/reply {\"thread\":\"t7\",\"message\":\"Still stuck\",\"attachments\":null} | Bearer a1", seen[3]);
        Assert.Equal("POST /v1/auth/logout {} | Bearer a1", seen[4]);
    }
}
