/*
 * Adds support-desk calls to the cloud client: linking sign-in credentials, uploading and
 * downloading image attachments, opening threads, listing threads and their messages, and posting
 * replies. Every public method takes the shared serial semaphore and releases it in a finally
 * block, so these calls never overlap with one another. Each support request first runs
 * RefreshAccess under that lock, then sends the bearer token from session.Access. JSON bodies go
 * through Send, while attachments build raw HttpRequestMessage objects so binary content and media
 * types can be set directly.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;

namespace PeldaRo
{
    sealed partial class PipCloud
    {
        /// <summary>
        /// Stores the tokens, clears any pending Challenge, marks the device attached again and
        /// saves, all under the lock; Sync is awaited only after the lock is released.
        /// </summary>
        public async Task Link(Dictionary<string, object> auth)
        {
            await serial.WaitAsync();
            try
            {
                Tokens(auth, false);
                Challenge = null;
                session.DeviceDetached = false;
                Save();
            }
            finally { serial.Release(); }
            await Sync();
        }

        public async Task<string> PostAttachment(byte[] image, string contentType)
        {
            // The media type is checked before waiting on the lock, so a bad type fails at once
            // without queueing.
            if (contentType != "image/png" && contentType != "image/jpeg") throw new ArgumentException("Image type");
            await serial.WaitAsync();
            try
            {
                await RefreshAccess();
                using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, new Uri(new Uri(cfg.apiBase), "support/attachments")))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.Access);
                    request.Content = new ByteArrayContent(image);
                    request.Content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
                    using (HttpResponseMessage response = await http.SendAsync(request))
                    {
                        string text = await response.Content.ReadAsStringAsync();
                        // An empty response body leaves body null instead of being handed to the
                        // parser.
                        Dictionary<string, object> body = string.IsNullOrEmpty(text) ? null : json.Deserialize<Dictionary<string, object>>(text);
                        if (!response.IsSuccessStatusCode)
                        {
                            object failed;
                            // The error code is read from a nested "error" object; without one,
                            // the status enum name is used, so a 400 reports "BadRequest".
                            IDictionary<string, object> err = body != null && body.TryGetValue("error", out failed) ? failed as IDictionary<string, object> : null;
                            throw new PipHttpError((int)response.StatusCode, Field(err, "code") ?? response.StatusCode.ToString());
                        }
                        return Field(body, "id");
                    }
                }
            }
            finally { serial.Release(); }
        }

        // Opens a support thread, sent with an Idempotency-Key.
        public async Task<string> CreateThread(string topic, string message, string[] attachments, string version)
        {
            await serial.WaitAsync();
            try
            {
                await RefreshAccess();
                // A null attachments array becomes an empty one, so the body always carries a
                // list. Each call makes a fresh key of 32 hex digits with no hyphens.
                Dictionary<string, object> response = await Send("support/threads", new { topic, message, attachments = attachments ?? new string[0], client = "windows", version }, true, Guid.NewGuid().ToString("N"));
                return Field(response, "threadId");
            }
            finally { serial.Release(); }
        }

        // support/threads: all threads of the account.
        public async Task<SupportThread[]> Threads()
        {
            await serial.WaitAsync();
            try { await RefreshAccess(); return json.ConvertToType<SupportThread[]>((await Send("support/threads", null, true, null))["threads"]); }
            finally { serial.Release(); }
        }

        // support/threads/{id}: messages of one thread.
        public async Task<SupportMessage[]> Messages(string thread)
        {
            await serial.WaitAsync();
            // Guid.Parse throws FormatException for a thread id that is not a GUID, before
            // anything is sent. It also rewrites the id in hyphenated form, so the path holds only
            // that value.
            try { await RefreshAccess(); return json.ConvertToType<SupportMessage[]>((await Send("support/threads/" + Guid.Parse(thread).ToString(), null, true, null))["messages"]); }
            finally { serial.Release(); }
        }

        // GET /support/attachments/{id}: PNG or JPEG only, at most 5 MiB.
        public async Task<byte[]> FetchAttachment(string id)
        {
            // The id is parsed before the lock is taken, so a malformed id fails without waiting.
            string fileId = Guid.Parse(id).ToString();
            await serial.WaitAsync();
            try
            {
                await RefreshAccess();
                using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, new Uri(new Uri(cfg.apiBase), "support/attachments/" + fileId)))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.Access);
                    // ResponseHeadersRead returns once the headers arrive, so type and declared
                    // length are checked before the body is buffered.
                    using (HttpResponseMessage response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead))
                    {
                        if (!response.IsSuccessStatusCode) throw new PipHttpError((int)response.StatusCode, response.StatusCode.ToString());
                        string mime = response.Content.Headers.ContentType == null ? null : response.Content.Headers.ContentType.MediaType;
                        long? length = response.Content.Headers.ContentLength;
                        // MaxBytes is the 5 MiB limit. Content-Length may be
                        // missing, so this check can pass without a length.
                        if ((mime != "image/png" && mime != "image/jpeg") || (length != null && length.Value > PipSupportImage.MaxBytes)) throw new InvalidDataException("Image");
                        byte[] image = await response.Content.ReadAsByteArrayAsync();
                        // This check on the bytes actually read covers a missing Content-Length
                        // and also rejects an empty body.
                        if (image.Length == 0 || image.Length > PipSupportImage.MaxBytes) throw new InvalidDataException("Image");
                        return image;
                    }
                }
            }
            finally { serial.Release(); }
        }

        // Posts a reply to a thread, sent with an Idempotency-Key.
        public async Task SendMessage(string thread, string message, string[] attachments)
        {
            await serial.WaitAsync();
            // Unlike CreateThread, the version sent here always comes from Info.Version rather
            // than from a parameter.
            try { await RefreshAccess(); await Send("support/threads/" + Guid.Parse(thread).ToString(), new { message, attachments = attachments ?? new string[0], client = "windows", version = Info.Version }, true, Guid.NewGuid().ToString("N")); }
            finally { serial.Release(); }
        }
    }
}
