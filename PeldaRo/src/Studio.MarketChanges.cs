/*
 * Runs market requests for the current market account: GET fetches the inventory, PUT equips a SKU
 * in a slot and DELETE clears a slot. A change is shown at once on a copied snapshot, then
 * confirmed by marketClient or by the signed-in PipCloud, and rolled back if the request fails.
 * Each call takes a new marketRequest number, and after every await a result is dropped if a newer
 * call, an account switch or disposal came first. Once a snapshot is accepted, UpdatePrivateRigs
 * loads private rig art and the star pointer art is loaded or cleared. PreloadPrivateRigs fills
 * rigs from cached readers without waiting for the network.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Net.Http;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Win32;

namespace PeldaRo {
    internal sealed partial class Studio : IDisposable {
        /// <summary>
        /// Every path, including the early returns inside the try, reaches the finally block, which
        /// clears busy state only when this call is still the latest request.
        /// </summary>
        private async Task ChangeMarket(string method, string slot, string sku, bool notify) {
            if (marketClient == null || disposed)
                return;
            string account = prefs.MarketAccount;
            // Ignores the call while a PUT or DELETE with a SKU is running for this account and
            // PipCloud and no inventory is held yet, so nothing is stacked on a change that has no
            // snapshot behind it.
            if (marketBusy && changingSku != null && inventoryOwner == account
                && object.ReferenceEquals(changingAccount, pipAccount) && inventory == null)
                return;
            // Token compared after each await: any later call increments marketRequest, which
            // makes this call's results stale.
            int request = ++marketRequest;
            // The changing fields describe an in-flight change for the UI; a GET leaves them null,
            // so the page is rendered normally instead of showing a busy label.
            changingAccount = method == "GET" ? null : pipAccount;
            changingSku = method == "GET" ? null : sku;
            changingAction = method == "GET" ? null
                : method == "DELETE" ? "MarketRemoving" : "MarketApplying";
            // Because && binds tighter than ||, this resets when the owner differs, or when
            // pipConfig is set and the held inventory's scope no longer matches the account's
            // WallpaperScope.
            if (inventoryOwner != account || pipConfig != null
                && inventoryScope != (pipAccount == null ? null : pipAccount.WallpaperScope)) {
                inventory = null;
                inventoryScope = null;
                inventoryOwner = account;
                marketPointerPending = true;
                ClearStarPointer();
                RemovePrivateRigs(new string[0]);
                RestoreCursor();
                ApplyMarketLooks();
            }
            // Equipping a POINTER item switches off the system cursor preference and saves
            // settings so the market pointer can be shown.
            if (slot == "POINTER") {
                marketPointerPending = true;
                if (method == "PUT" && prefs.SystemCursor) {
                    prefs.SystemCursor = false;
                    MarkSettings();
                }
            }
            MarketSnapshot previous = null;
            // Builds the change locally: PUT needs a SKU, while DELETE may pass null. For example,
            // if equipped is {POINTER: a}, then PUT POINTER b gives {POINTER: b} and DELETE
            // POINTER removes the key. Other fields are shared with the previous snapshot, which
            // is kept for rollback.
            if (method != "GET" && slot != null
                && (method == "DELETE" || sku != null)
                && inventory != null && inventory.collection != null
                && inventory.collection.equipped != null
                && inventoryOwner == account) {
                previous = inventory;
                Dictionary<string, string> equipped = new Dictionary<string, string>(
                    previous.collection.equipped);
                if (method == "PUT") equipped[slot] = sku;
                else equipped.Remove(slot);
                inventory = new MarketSnapshot {
                    offline = previous.offline,
                    progress = previous.progress,
                    companions = previous.companions,
                    error = previous.error,
                    catalog = previous.catalog,
                    collection = new MarketCollection {
                        legacyItems = previous.collection.legacyItems,
                        items = previous.collection.items,
                        equipped = equipped
                    }
                };
                // With the change already shown, changingAction is cleared so the page renders the
                // new state instead of a busy label.
                changingAction = null;
                ApplyMarketLooks();
                ApplyPendingPointer();
            }
            marketFeedback = null;
            marketBusy = true;
            // A GET with nothing loaded first shows the offline cache for the same profile, so the
            // page has content while the request runs.
            if (method == "GET" && inventory == null
                && pipAccount != null
                && pipAccount.Profile == account) {
                inventory = pipAccount.OfflineMarket();
                if (inventory != null) {
                    inventoryScope = pipAccount.WallpaperScope;
                }
            }
            if (method == "GET" && inventory != null
                && pipAccount != null
                && pipAccount.Profile == account) {
                // This is an async void call and is not awaited; it runs alongside the request
                // below.
                PreloadPrivateRigs(pipAccount, inventory);
            }
            // Only a change that was not applied locally gets the disabled button and the progress
            // text.
            if (changingAction == null) RenderMarket();
            else {
                Button equip = Find <Button>("MarketEquip");
                equip.IsEnabled = false;
                equip.Content = T(changingAction);
                TextBlock feedback = Find <TextBlock>("MarketFeedback");
                feedback.Text = T(changingAction);
                feedback.Visibility = Visibility.Visible;
                if (Find <ScrollViewer>("ProfilePage").IsVisible)
                    ProfileMessage(changingAction);
            }
            try {
                try {
                    MarketReply result = new MarketReply();
                    PipCloud cloud = pipAccount;
                    if (pipConfig == null) {
                        // Without pipConfig the request goes to marketClient with 0 as its second
                        // argument, and none of the sign-in or license checks of the PipCloud path
                        // apply.
                        result.snapshot = await marketClient.Request(account, 0, method, slot, sku);
                        // A change response may come back without legacyItems. Keep the earlier
                        // ones, filtered through result.StillOwned.
                        if (method != "GET" && inventory != null
                            && inventory.collection.legacyItems != null
                            && result.snapshot.collection.legacyItems == null) {
                            result.snapshot.collection.legacyItems = inventory.collection.legacyItems
                                .Where(result.StillOwned).ToArray();
                        }
                        // Merges legacy items into the catalog and removes duplicates by SKU,
                        // keeping the first. Catalog entries come first, so if both hold SKU x,
                        // the catalog's entry stays.
                        if (result.snapshot.collection.legacyItems != null) {
                            result.snapshot.catalog = result.snapshot.catalog
                                .Concat(result.snapshot.collection.legacyItems)
                                .GroupBy(p => p.sku)
                                .Select(g => g.First())
                                .ToArray();
                        }
                    } else {
                        // Without a signed-in cloud, all market state is cleared and a login
                        // prompt is shown; the return still passes through finally.
                        if (cloud == null || !cloud.SignedIn) {
                            inventory = null;
                            ClearStarPointer();
                            RemovePrivateRigs(new string[0]);
                            marketFeedback = "MarketLogin";
                            ApplyMarketLooks();
                            RestoreCursor();
                            return;
                        }
                        if (!cloud.BaseLicenseCurrent) {
                            inventory = null;
                            ClearStarPointer();
                            RemovePrivateRigs(new string[0]);
                            ApplyMarketLooks();
                            RestoreCursor();
                            // A sync in progress shows loading first, then an unlicensed account
                            // is sent to buy; otherwise the license is still being checked.
                            marketFeedback = pipSyncing ? "MarketLoading"
                                : cloud.Unlicensed ? "MarketBuyApp"
                                : "MarketLicenseCheck";
                            return;
                        }
                        try {
                            result.snapshot = await cloud.RequestMarket(method, slot, sku);
                        } catch (Exception f) {
                            // Only network failures, timeouts and HTTP 5xx fall back to the
                            // offline cache; other errors, such as 4xx, are rethrown. If no cache
                            // exists, the original error is rethrown.
                            if (!(f is HttpRequestException || f is TaskCanceledException
                                || f is PipHttpError p && p.Status >= 500)) throw;
                            result.snapshot = cloud.OfflineMarket();
                            if (result.snapshot == null) throw;
                            if (object.ReferenceEquals(cloud, pipAccount)
                                && request == marketRequest)
                                marketFeedback = "MarketOffline";
                        }
                        // If the PipCloud was replaced during the request, the reply belongs to
                        // another account and is dropped without feedback.
                        if (!object.ReferenceEquals(cloud, pipAccount)) return;
                    }
                    if (disposed || account != prefs.MarketAccount
                        || request != marketRequest) return;
                    // Online replies must confirm the change: after a PUT the slot must hold the
                    // SKU, and after a DELETE the slot must be absent. A mismatch throws, and the
                    // catch then restores the previous snapshot. Offline replies skip the check.
                    if (method != "GET" && !result.snapshot.offline) {
                        string current;
                        bool found = result.snapshot.collection.equipped.TryGetValue(slot, out current);
                        if (method == "PUT" ? !found || current != sku : found)
                            throw new InvalidDataException("Equipment change not confirmed");
                    }
                    inventory = result.snapshot;
                    inventoryScope = cloud == null ? null : cloud.WallpaperScope;
                    // A GET whose items include the star pointer or either of these two SKUs
                    // renders the market before the rig downloads below.
                    if (method == "GET"
                        && result.snapshot.collection.items.Any(id => id == StarPointer
                            || id == "winter.plow.northern-express"
                            || id == "winter.snowman.winter-keeper")) RenderMarket();
                    await UpdatePrivateRigs(cloud, result.snapshot, request);
                    if (disposed || request != marketRequest
                        || account != prefs.MarketAccount
                        || !object.ReferenceEquals(cloud, pipAccount)) return;
                    // Star art is read only when the star pointer is owned and its icon or click
                    // is still missing; a star that is no longer owned is cleared.
                    if (result.snapshot.collection.items.Contains(StarPointer)
                        && cloud != null
                        && (cursorIcons[PointerTrail.StarIndex] == null || starClick == null)) {
                        byte[][] starArt = await cloud.ReadStarArt(result.snapshot.offline);
                        if (disposed || request != marketRequest
                            || account != prefs.MarketAccount
                            || !object.ReferenceEquals(cloud, pipAccount)) return;
                        if (starArt != null) {
                            LoadStarPointer(starArt);
                            marketPointerPending = true;
                        }
                    } else if (!result.snapshot.collection.items.Contains(StarPointer) && cursorIcons[PointerTrail.StarIndex] != null) {
                        ClearStarPointer();
                        marketPointerPending = true;
                    }
                    nextGiftCheck = DateTime.MinValue;
                    ApplyMarketLooks();
                    ApplyPendingPointer();
                    // Success text is shown only when no other message, such as MarketOffline, was
                    // set, and when the user is on the profile page or viewing the changed
                    // product.
                    if (notify && marketFeedback == null && (Find <ScrollViewer>("ProfilePage").IsVisible
                            || SelectedProduct() != null && SelectedProduct().sku == sku))
                        marketFeedback = method == "DELETE" ? "MarketRemoved" : "MarketSaved";
                } catch (Exception k) {
                    // Rollback happens only when a local change was made and this call is still
                    // the latest for the same account.
                    if (previous != null && !disposed && account == prefs.MarketAccount
                        && request == marketRequest) {
                        inventory = previous;
                        ApplyMarketLooks();
                        marketPointerPending = true;
                        ApplyPendingPointer();
                    }
                    if (!disposed && account == prefs.MarketAccount
                        && request == marketRequest) {
                        if (k is PipHttpError denied && (denied.Status == 401 || denied.Status == 403)) {
                            // Access denied on a GET wipes all market state. For PUT and DELETE
                            // the rollback above has already run. In every case the error text is
                            // shown.
                            if (method == "GET") {
                                inventory = null;
                                ClearStarPointer();
                                RemovePrivateRigs(new string[0]);
                                marketPointerPending = true;
                                ApplyMarketLooks();
                                RestoreCursor();
                            }
                        }
                        marketFeedback = "MarketError";
                    }
                }
            } finally {
                // Older calls leave the busy state alone, because the newer call owns it.
                if (!disposed && request == marketRequest) {
                    marketBusy = false;
                    changingAccount = null;
                    changingSku = null;
                    changingAction = null;
                    RenderMarket();
                    // The fetch time is stamped only while the held inventory is online. A GET
                    // that ends with only cached data schedules a retry instead of resetting the
                    // retry count.
                    if (inventory != null && !inventory.offline)
                        marketFetched = DateTime.UtcNow;
                    // An inaccessible cache remains visible but
                    // is not evidence that the cloud is ready.
                    if (method == "GET" && inventory != null && !inventory.offline)
                        marketRetries = 0;
                    else if (method == "GET" && inventory != null) RetryMarketSoon();
                    if (notify && marketFeedback != null && account == prefs.MarketAccount
                        && Find <ScrollViewer>("ProfilePage").IsVisible)
                        ProfileMessage(marketFeedback);
                }
            }
        }

        /// <summary>
        /// Installs rigs from cached bytes for owned, leased SKUs, reading and decoding off the UI
        /// thread. After each await it checks again that the account is current, the lease still
        /// holds and no rig was installed meanwhile, because UpdatePrivateRigs may install the same
        /// SKU. IO and data errors skip only that SKU.
        /// </summary>
        private async void PreloadPrivateRigs(PipCloud account, MarketSnapshot snapshot) {
            if (privateRigs == null || account == null
                || snapshot == null || snapshot.collection == null
                || snapshot.collection.items == null) return;
            foreach (string sku in PrivateLoadOrder()) {
                if (!snapshot.collection.items.Contains(sku)
                    || privateRigs.ContainsKey(sku)
                    || !account.LeaseOwns(sku)) continue;
                Func<byte[]> reader = account.CachedPrivateRigReader(sku);
                if (reader == null) continue;
                try {
                    byte[] bytes = await Task.Run(reader);
                    if (bytes == null || disposed
                        || !object.ReferenceEquals(account, pipAccount)) continue;
                    PrivateRigArt art = await Task.Run(() => new PrivateRigArt(sku, bytes));
                    if (disposed || !object.ReferenceEquals(account, pipAccount)
                        || !account.LeaseOwns(sku) || privateRigs.ContainsKey(sku))
                        continue;
                    InstallPrivateRig(sku, art);
                } catch (IOException) { } catch (InvalidDataException) { }
            }
        }

        /// <summary>
        /// Passes the owned list to RemovePrivateRigs, then loads missing rigs in PrivateLoadOrder.
        /// A superseded request, changed account or lapsed lease stops the whole loop. A null read,
        /// or a network, IO or data error, skips only that SKU.
        /// </summary>
        private async Task UpdatePrivateRigs(PipCloud account, MarketSnapshot snapshot, int request) {
            if (privateRigs == null || account == null) return;
            string[] owned = snapshot.collection.items;
            RemovePrivateRigs(owned);
            foreach (string sku in PrivateLoadOrder()) {
                if (!owned.Contains(sku) || privateRigs.ContainsKey(sku))
                    continue;
                try {
                    byte[] bytes = await account.ReadPrivateRig(sku, snapshot.offline);
                    if (disposed || request != marketRequest
                        || !object.ReferenceEquals(account, pipAccount)) return;
                    if (bytes == null) continue;
                    PrivateRigArt art = await Task.Run(() => new PrivateRigArt(sku, bytes));
                    if (disposed || request != marketRequest
                        || !object.ReferenceEquals(account, pipAccount)
                        || !account.LeaseOwns(sku)) return;
                    // Checked again after the await because PreloadPrivateRigs may have installed
                    // this SKU in the meantime.
                    if (privateRigs.ContainsKey(sku)) continue;
                    InstallPrivateRig(sku, art);
                } catch (InvalidDataException) {
                } catch (IOException) { } catch (HttpRequestException) {
                } catch (TaskCanceledException) { }
            }
        }
    }
}
