/*
 * Builds the support inbox from `pipAccount` calls: a list of the account's threads, one thread's
 * messages with screenshot thumbnails, and a reply box. Every async render and send takes a
 * revision number and checks it against `supportRevision` after each await, so a slow answer for a
 * view the user has left never touches the current one. Screenshots go through `SupportShotFile`,
 * which keeps a local cache folder swept once of files older than seven days, and
 * `SupportShotAsync` decodes them into their frames. The unread badge is set from the thread list,
 * cleared after a thread loads, and rechecked quietly by `RefreshSupportUnread`. The trial-start
 * handler for the pip+ account closes the file.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;

namespace PeldaRo {
    /// <summary>Support — contact the maker · inbox.</summary>
    internal sealed partial class Studio : IDisposable {
        /// <summary>
        /// Replaces the contents of host with one button per thread; clicking a button stores the
        /// thread id in `supportThread` and calls `ShowSupport` again.
        /// </summary>
        async void RenderSupport(StackPanel host, int revision) {
            SupportThread[] threads;
            try {
                threads = await pipAccount.SupportThreads();
            } catch (Exception e) {
                // An error is shown only if this request still belongs to the current view; a
                // stale failure is dropped silently.
                if (revision == supportRevision) {
                    host.Children.Clear();
                    host.Children.Add(new TextBlock { Text = SupportError(e),
                        Foreground = supportMuted, Margin = new Thickness(2, 0, 0, 12) });
                }
                return;
            }
            // The revision can change while awaiting, so the check is repeated before clearing
            // host.
            if (revision != supportRevision) return;
            host.Children.Clear();
            // The badge follows the list, so an empty list turns it off.
            SetSupportUnread(threads.Any(t => t.unread));
            if (threads.Length == 0) {
                host.Children.Add(new TextBlock { Text = T("SupNone"),
                    Foreground = supportMuted, Margin = new Thickness(2, 0, 0, 12) });
                return;
            }
            foreach (var th in threads) {
                var t = th;
                var row = new DockPanel();
                // The pill colour is green for "answered", slate for "closed" and amber for any
                // other status; its label key is "SupStatus_" plus the status, for example
                // "SupStatus_closed".
                var pill = new Border { CornerRadius = new CornerRadius(10),
                    Padding = new Thickness(9, 2, 9, 3),
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(10, 0, 0, 0),
                    Background = Frozen(t.status == "answered"
                        ? Color.FromRgb(31, 92, 66)
                        : (t.status == "closed" ? Color.FromRgb(52, 66, 86) : Color.FromRgb(96, 74, 26))),
                    Child = new TextBlock { Text = T("SupStatus_" + t.status),
                        FontSize = 11.5, Foreground = Brushes.White } };
                // The pill is docked and added first so the text column, added last, fills the
                // remaining width.
                DockPanel.SetDock(pill, Dock.Right);
                row.Children.Add(pill);
                var side = new StackPanel();
                side.Children.Add(new TextBlock { Text = (t.unread ? "● " : "") + t.subject,
                    FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis,
                    Foreground = t.unread ? supportIce : Panel.Foreground });
                // The preview line is prefixed with the team marker when the last message came
                // from "support"; a null `lastMessage` shows as empty text.
                side.Children.Add(new TextBlock { Text = (t.lastAuthor == "support"
                        ? "❄ " + T("SupTeam") + ": " : "") + (t.lastMessage ?? ""),
                    Foreground = supportMuted, FontSize = 12.5,
                    TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 2, 0, 0) });
                row.Children.Add(side);
                // Unread threads take the `supportMine` background so they stand out in the list.
                var item = new Button { Content = row,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    Padding = new Thickness(14, 10, 14, 10), Margin = new Thickness(0, 0, 0, 8),
                    Background = t.unread ? supportMine : supportTheirs,
                    Cursor = System.Windows.Input.Cursors.Hand };
                AutomationProperties.SetName(item, t.subject);
                item.Click += delegate { supportThread = t.id; ShowSupport(); };
                host.Children.Add(item);
            }
        }

        /// <summary>
        /// Renders each message of one thread as a bubble and clears the unread badge once the
        /// messages have loaded.
        /// </summary>
        async void RenderSupportThread(StackPanel host, int revision, string thread) {
            SupportMessage[] msgs;
            try {
                msgs = await pipAccount.SupportMessages(thread);
            } catch (Exception e) {
                if (revision == supportRevision) {
                    host.Children.Clear();
                    host.Children.Add(new TextBlock { Text = SupportError(e), Foreground = supportMuted });
                }
                return;
            }
            if (revision != supportRevision) return;
            host.Children.Clear();
            foreach (var m in msgs) {
                // A message counts as "mine" when its author is "support": those bubbles sit left
                // with a blue border, and the user's own sit right, each with a 48-unit margin on
                // the far side.
                bool mine = m.author == "support";
                var bubble = new StackPanel();
                bubble.Children.Add(new TextBlock { Text = (mine ? "❄ " + T("SupTeam") : T("SupYou")) + " · "
                        + SupportTime(m.createdAt), FontSize = 11.5, Foreground = supportMuted,
                    Margin = new Thickness(0, 0, 0, 3) });
                // A read-only `TextBox` rather than a `TextBlock` lets the reader select and copy
                // the message text.
                bubble.Children.Add(new TextBox { Text = m.body, IsReadOnly = true, TextWrapping = TextWrapping.Wrap,
                    Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                    Foreground = Panel.Foreground, FontSize = 14, Padding = new Thickness(0) });
                // With attachment ids, up to five thumbnails are built, so seven ids show five;
                // with only a count, a text line reports how many screenshots were sent.
                if (m.attachmentIds != null && m.attachmentIds.Length > 0) {
                    var row = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
                    foreach (var id in m.attachmentIds.Take(5)) row.Children.Add(SupportShot(id, revision));
                    bubble.Children.Add(row);
                } else if (m.attachments > 0) {
                    bubble.Children.Add(new TextBlock {
                        Text = "🖼 " + string.Format(T("SupShotsSent"), m.attachments),
                        FontSize = 12, Foreground = supportMuted, Margin = new Thickness(0, 4, 0, 0) });
                }
                host.Children.Add(new Border { CornerRadius = new CornerRadius(14),
                    Padding = new Thickness(12, 8, 12, 10),
                    Margin = new Thickness(mine ? 0 : 48, 0, mine ? 48 : 0, 8),
                    Background = mine ? supportMine : supportTheirs,
                    BorderBrush = mine ? Frozen(Color.FromRgb(92, 150, 214)) : null, BorderThickness = new Thickness(mine ? 1 : 0),
                    HorizontalAlignment = mine ? HorizontalAlignment.Left : HorizontalAlignment.Right,
                    MaxWidth = 560, Child = bubble });
            }
            // Reached only after a successful load for the current revision, so an error leaves
            // the badge as it was.
            SetSupportUnread(false);
        }

        /// <summary>Downloads a screenshot attachment once and keeps it cached for a week.</summary>
        async Task<string> SupportShotFile(string id) {
            // The 32 hex digits after "pip-im-" parse as a Guid in the "N" form or throw, so only
            // a plain file name reaches the cache folder.
            var key = Guid.ParseExact(id.Substring("pip-im-".Length), "N").ToString("N");
            Directory.CreateDirectory(supportShotFolder);
            // The sweep runs once, guarded by `supportShotsSwept`, and deletes files last written
            // over seven days ago; a file that is locked or denied is left for later.
            if (!supportShotsSwept) {
                supportShotsSwept = true;
                foreach (var f in new DirectoryInfo(supportShotFolder).GetFiles()
                         .Where(f => f.LastWriteTimeUtc < DateTime.UtcNow.AddDays(-7)))
                    try { f.Delete(); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
            // A screenshot may have been stored under either extension, and a hit returns at once
            // without a network call.
            foreach (var ext in new[] { ".jpg", ".png" }) {
                string cached = Path.Combine(supportShotFolder, key + ext);
                if (File.Exists(cached)) return cached;
            }
            var bytes = await pipAccount.SupportImage(id);
            // A first byte of 137 begins the PNG signature; anything else is saved as .jpg.
            string path = Path.Combine(supportShotFolder, key + (bytes[0] == 137 ? ".png" : ".jpg"));
            // Writing to a uniquely named temp file and then moving it means path never holds a
            // partly written image; if the move fails, for example because another download
            // already created path, the temp file is removed and the existing path is returned.
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllBytes(temp, bytes);
            try { File.Move(temp, path); } catch (IOException) { File.Delete(temp); }
            return path;
        }

        /// <summary>
        /// Fills frame with the decoded screenshot and then calls done with its file path; any
        /// failure turns mark into a warning sign, but only while the view is still current.
        /// </summary>
        async void SupportShotAsync(string id, int revision, Border frame, TextBlock mark, Action<string> done) {
            try {
                string path = await SupportShotFile(id);
                if (revision != supportRevision) return;
                // Decoded at display size, so a reply stays cheap in memory.
                var image = new BitmapImage();
                using (var s = File.OpenRead(path)) {
                    image.BeginInit();
                    // `OnLoad` reads the whole stream during `EndInit`, so the file can be closed
                    // right after, and `Freeze` makes the bitmap immutable.
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.DecodePixelWidth = 256;
                    image.StreamSource = s;
                    image.EndInit();
                }
                image.Freeze();
                frame.Child = new Image { Source = image, Stretch = Stretch.UniformToFill,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                done(path);
            } catch (Exception) {
                if (revision == supportRevision) mark.Text = "⚠";
            }
        }

        /// <summary>
        /// An empty or whitespace-only reply just refocuses the box. The send button stays disabled
        /// during the request and, on success, the view is rebuilt through `ShowSupport`; it is
        /// re-enabled only after a failure in the current view.
        /// </summary>
        async void SendSupportReply(string thread, TextBox text, TextBlock status, Button send, int revision) {
            var body = text.Text.Trim();
            if (body.Length == 0) { text.Focus(); return; }
            send.IsEnabled = false;
            status.Text = T("SupSending");
            try {
                await pipAccount.SupportReply(thread, body, null);
                if (revision == supportRevision) ShowSupport();
            } catch (Exception e) {
                if (revision != supportRevision) return;
                send.IsEnabled = true;
                status.Text = SupportError(e);
            }
        }

        /// <summary>
        /// Background badge check: it does nothing when signed out, and any error is ignored so the
        /// badge keeps its last state.
        /// </summary>
        async void RefreshSupportUnread() {
            if (pipAccount == null || !pipAccount.SignedIn) return;
            try {
                var threads = await pipAccount.SupportThreads();
                SetSupportUnread(threads.Any(t => t.unread));
            } catch (Exception) { }
        }

        // ------------------------------------------------ pip+ account

        /// <summary>Starts the free trial for a signed-in account without a licence, then
        /// refreshes the lock notice and the account gate.</summary>
        async void StartTrialClick() {
            // The account is captured so the code can tell after the await whether the signed-in
            // account was replaced meanwhile.
            var pip = pipAccount;
            if (pip == null || trialStarting || !pip.Unlicensed) return;
            // Paint before touching the network and keep the button inert while the request is out.
            trialStarting = true;
            // Clearing the notice and re-rendering the lock before the request gives immediate
            // feedback while `trialStarting` blocks repeat clicks.
            snowLockNotice = null;
            RenderSnowLock();
            try {
                await pip.StartTrial();
                // On success the Snow checkbox is ticked if it was not already.
                if (pip != pipAccount || disposed) return;
                var headline = Find<CheckBox>("Snow");
                if (headline.IsChecked != true) headline.IsChecked = true;
            } catch (PipHttpError e) {
                if (pip != pipAccount) return;
                // "trial_used" shows `TrialUsedNotice`, "license_already_owned" shows no notice,
                // and any other code shows `TrialFailed`; for the first two the account is
                // resynced, since its licence state differs from what was assumed.
                snowLockNotice = e.Code == "trial_used" ? "TrialUsedNotice"
                    : e.Code == "license_already_owned" ? null : "TrialFailed";
                if (e.Code == "trial_used" || e.Code == "license_already_owned") SyncPipAccount();
            } catch (Exception) {
                if (pip == pipAccount) snowLockNotice = "TrialFailed";
            } finally {
                // The flag is cleared and the gate re-rendered on every path, unless the studio
                // was disposed.
                trialStarting = false;
                if (!disposed) RenderAccountGate();
            }
        }
    }
}
