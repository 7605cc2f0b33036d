/*
 * Exposes the signed-in account's state and a few account actions, reading and changing the shared
 * session record and calling Save after each lasting change. The plan, device and licence getters
 * answer null or false unless SignedIn holds. Network actions such as ReadDevices take the serial
 * gate, refresh the access token, then send, so they never interleave with another request
 * sequence.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PeldaRo
{
    internal sealed partial class PipCloud
    {
        internal string Profile { get; private set; }
        /// <summary>
        /// This getter and the two below read the session only when SignedIn is true, so values
        /// still held in the record stay hidden after sign-out.
        /// </summary>
        internal bool Unlicensed { get { return SignedIn && session.Unlicensed; } }
        internal string PlanCode { get { return SignedIn ? session.PlanCode : null; } }
        internal string DeviceProblem { get { return SignedIn ? session.DeviceProblem : null; } }
        // A live access token or a refresh token reaches the service without a new code.
        internal bool AccessibleSession
        {
            // A refresh token is enough on its own, since it can get a new access token. An access
            // token counts only while the local Unix time is before AccessUntil; && binds tighter
            // than ||.
            get { return !string.IsNullOrEmpty(session.Refresh) ||
                         !string.IsNullOrEmpty(session.Access) && Utc < session.AccessUntil; }
        }

        // Records the latest wall time seen, so a clock set back later cannot extend the licence.
        internal void Checkpoint()
        {
            long now = Utc;
            // HighWater never moves backwards, and nothing is written when the clock has not
            // passed it: with HighWater 1000 and now 990 this returns without saving.
            if (now <= session.HighWater) return;
            session.HighWater = now; Save();
        }

        internal MarketSnapshot OfflineMarket()
        {
            // The cache is used only when it was stored for the current wallpaper scope and the
            // base licence is current; null means nothing can be shown offline.
            var cached = session.MarketScope == WallpaperScope ? session.Market : null;
            if (cached == null || !BaseLicenseCurrent) return null;
            // A new snapshot is built with offline set, so the cached copy itself is never marked
            // offline.
            return new MarketSnapshot { offline = true, progress = cached.progress, companions = cached.companions,
                                        error = cached.error, catalog = cached.catalog, collection = cached.collection };
        }

        internal Func<byte[]> CachedPrivateRigReader(string sku)
        {
            // Ownership is checked once, when the reader is made. Each call of the returned
            // function runs ReadPrivateRig to completion on the calling thread.
            if (!LeaseOwns(sku)) return null;
            return () => ReadPrivateRig(sku, true).GetAwaiter().GetResult();
        }

        internal bool PresentWinterDay(WinterProgress progress)
        {
            // A day is due once per distinct lastVisitDay, so a repeated day string answers false.
            return SignedIn && progress != null && !string.IsNullOrEmpty(progress.lastVisitDay) &&
                   progress.lastVisitDay != session.LastShownWinterDay;
        }
        internal bool MarkWinterDayShown(WinterProgress progress)
        {
            // The day is recorded and saved only when it was due, so two calls with the same
            // progress return true and then false.
            if (!PresentWinterDay(progress)) return false;
            session.LastShownWinterDay = progress.lastVisitDay; Save();
            return true;
        }

        internal async Task<AccountDevice[]> ReadDevices()
        {
            // The gate is released in finally, even when the refresh or the request throws.
            await serial.WaitAsync();
            try { await RefreshAccess(); return json.ConvertToType<AccountDevice[]>((await Send("devices", null, true))["devices"]); }
            finally { serial.Release(); }
        }

        // The login is dropped locally first; the server logout then runs with the tokens it held.
        internal void SignOut()
        {
            // ForgetLogin nulls these session fields, so they are copied out first.
            string access = session.Access, refresh = session.Refresh;
            long until = session.AccessUntil;
            ForgetLogin();
            SignOutAsync(access, refresh, until);
        }

        // A reply goes to its thread; a new request uploads the shots first and opens a thread.
        internal async Task<string> SendSupport(string topic, string message, string email, string language,
                                                List<byte[]> shots, string thread = null)
        {
            // A reply ignores topic and shots and hands back the same thread id.
            if (thread != null) { await SupportReply(thread, message, null); return thread; }
            var attachments = new List<string>();
            // Shots are uploaded one at a time, so attachment ids keep the order of the shots; a
            // null list sends none.
            foreach (var shot in shots ?? new List<byte[]>()) attachments.Add(await SupportUpload(shot, "image/jpeg"));
            return await SupportCreate(topic, message, attachments.ToArray(),
                                       typeof(PipCloud).Assembly.GetName().Version.ToString(3));
        }
    }
}
