using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Effects;
using System.Web.Script.Serialization;

namespace PeldaRo {
    internal sealed partial class Studio : IDisposable {
        private void ShowSupport() {
            // Each render bumps this counter, and every async loader and send handler compares
            // against it after its await, so a result that arrives after the page was rebuilt is
            // dropped instead of drawn into a detached panel.
            var revision = ++supportRevision;
            var body = Find<StackPanel>("SupportBody");
            body.Children.Clear();
            if (supportThread != null) {
                ShowSupportThread(body, revision, supportThread);
                return;
            }
            var panel = new StackPanel();
            body.Children.Add(new Border {
                Style = (Style)Panel.FindResource("SettingsGroup"),
                Padding = new Thickness(18, 0, 18, 16),
                Child = panel
            });
            panel.Children.Add(Garland());
            var heading = new DockPanel { Margin = new Thickness(0, 6, 0, 2) };
            heading.Children.Add(new TextBlock {
                Text = "❄", FontSize = 20, Foreground = supportIce,
                Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center
            });
            heading.Children.Add(new TextBlock {
                Text = T("SupHelp"), FontSize = 19, FontWeight = FontWeights.Bold,
                VerticalAlignment = VerticalAlignment.Center
            });
            panel.Children.Add(heading);
            panel.Children.Add(new TextBlock {
                Text = T("SupReplyTime"), Foreground = supportMuted, FontSize = 13,
                Margin = new Thickness(0, 0, 0, 14), TextWrapping = TextWrapping.Wrap
            });
            // Signed-out users get only the prompt and the help card, and no thread list is
            // requested.
            if (pipAccount == null || !pipAccount.SignedIn) {
                panel.Children.Add(new TextBlock {
                    Text = T("SupSignIn"), TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 10)
                });
                var open = new Button {
                    Content = T("SysProfile"), HorizontalAlignment = HorizontalAlignment.Left,
                    Padding = new Thickness(14, 7, 14, 7), Background = buyAccent
                };
                // This raises Click on the profile nav button so the same handler as a real click
                // runs.
                open.Click += delegate { Find<Button>("ProfileNav").RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); };
                panel.Children.Add(open);
                AddSupportSite(body);
                return;
            }

            panel.Children.Add(Label(T("SupEmail")));
            var email = new TextBox {
                Text = pipAccount.AccountEmail ?? "", IsReadOnly = true,
                Style = (Style)Panel.FindResource("GateField"), Height = 42, Foreground = supportMuted
            };
            AutomationProperties.SetName(email, T("SupEmail"));
            panel.Children.Add(email);
            panel.Children.Add(Label(T("SupTopic")));
            var topic = new ComboBox { Height = 34, MinWidth = 220, HorizontalAlignment = HorizontalAlignment.Left };
            foreach (var code in supportTopics) {
                topic.Items.Add(new ComboBoxItem { Content = T("SupTopic_" + code), Tag = code });
            }
            topic.SelectedIndex = 0;
            AutomationProperties.SetName(topic, T("SupTopic"));
            panel.Children.Add(topic);
            panel.Children.Add(Label(T("SupWhat")));
            var text = Area(T("SupWhatHint"), 130);
            panel.Children.Add(text.Key);
            var shots = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
            var add = new Button {
                Content = T("SupAddShots"), Padding = new Thickness(14, 7, 14, 7),
                Margin = new Thickness(0, 0, 10, 0)
            };
            var limit = new TextBlock {
                Text = T("SupShotsLimit"), Foreground = supportMuted, FontSize = 12.5,
                VerticalAlignment = VerticalAlignment.Center
            };
            var row = new StackPanel {
                Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0)
            };
            row.Children.Add(add);
            row.Children.Add(limit);
            panel.Children.Add(row);
            panel.Children.Add(shots);
            Action redrawShots = null;
            // The delegate is declared as null first so the body can call itself after a chip is
            // removed. The list is rebuilt from supportShots on every change, so chip indices
            // always match list positions.
            redrawShots = delegate {
                shots.Children.Clear();
                for (var i = 0; i < supportShots.Count; i++) {
                    // This copies the loop variable because a for loop shares one variable across
                    // iterations. Without the copy, every remove button would use the final count.
                    var removeAt = i;
                    var chip = new Border {
                        CornerRadius = new CornerRadius(8), Padding = new Thickness(8, 3, 2, 3),
                        Margin = new Thickness(0, 0, 6, 6), Background = supportField,
                        BorderBrush = supportFieldLine, BorderThickness = new Thickness(1),
                        ToolTip = supportShots[i].Key
                    };
                    var stack = new StackPanel { Orientation = Orientation.Horizontal };
                    stack.Children.Add(new TextBlock {
                        Text = supportShots[i].Key, MaxWidth = 200, Foreground = supportMuted,
                        TextTrimming = TextTrimming.CharacterEllipsis,
                        VerticalAlignment = VerticalAlignment.Center
                    });
                    var remove = new Button {
                        Content = "×", Foreground = supportMuted,
                        ToolTip = T("SupRemoveShot"), Padding = new Thickness(6, 0, 6, 0),
                        Margin = new Thickness(6, 0, 0, 0)
                    };
                    AutomationProperties.SetName(remove, T("SupRemoveShot"));
                    remove.Click += delegate {
                        supportShots.RemoveAt(removeAt);
                        redrawShots();
                    };
                    stack.Children.Add(remove);
                    chip.Child = stack;
                    shots.Children.Add(chip);
                }
                // Adding is disabled at five shots. PickShots enforces the same cap for
                // multiselects.
                add.IsEnabled = supportShots.Count < SupportMaxShots;
            };
            redrawShots();
            var status = new TextBlock {
                Foreground = supportMuted, FontSize = 12.5, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 8, 0, 0), Text = supportStatus ?? ""
            };
            supportStatus = null;
            add.Click += delegate {
                var refusal = PickShots();
                // Files picked before a refusal are already in supportShots, so the chips are
                // redrawn even when a message is shown.
                redrawShots();
                if (refusal != null) {
                    status.Text = refusal;
                }
            };
            var send = new Button {
                Content = T("SupSend"), Padding = new Thickness(18, 8, 18, 8),
                Margin = new Thickness(0, 14, 0, 0), HorizontalAlignment = HorizontalAlignment.Left,
                Background = buyAccent
            };
            AutomationProperties.SetAutomationId(send, "SupportSend");
            send.Click += async delegate {
                // The counter is read at click time. Any redraw during the await (section switch,
                // thread opened) makes the result stale, and then the typed text and shots are
                // left untouched.
                var revisionAtSend = supportRevision;
                status.Text = "";
                try {
                    // With no topics, SelectedItem is null and the Tag access throws. The catch
                    // below then shows the generic failure text.
                    var reference = await pipAccount.SendSupport((string)((ComboBoxItem)topic.SelectedItem).Tag,
                        text.Value.Text, pipAccount.AccountEmail, prefs.Language,
                        supportShots.ConvertAll(s => s.Value));
                    if (supportRevision != revisionAtSend) {
                        return;
                    }
                    supportShots.Clear();
                    text.Value.Text = "";
                    supportThread = reference;
                    // Re-entering the page needs neither a tray restart nor a second mail read.
                    SetSupportUnread(false);
                    // An empty SupportThread makes CheckSupportAnswers return at once, so clearing
                    // these stops answer checks for the previous thread.
                    prefs.SupportMail = "";
                    prefs.SupportThread = "";
                    prefs.SupportAt = "";
                    prefs.SupportSeen = "";
                    prefs.SupportPresented = "";
                    prefs.Save(data);
                    // supportThread now holds the new reference, so this redraw opens that
                    // conversation instead of the form.
                    ShowSupport();
                } catch (Exception e) {
                    if (supportRevision != revisionAtSend) {
                        return;
                    }
                    status.Text = SupportError(e);
                }
            };
            panel.Children.Add(send);
            panel.Children.Add(status);

            // The asker's own threads, newest first; each opens into the conversation.
            var mine = new StackPanel();
            body.Children.Add(new TextBlock {
                Text = T("SupMine"), FontSize = 15, FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(2, 4, 0, 8)
            });
            body.Children.Add(mine);
            mine.Children.Add(new TextBlock {
                Text = T("SupLoading"), Foreground = supportMuted, Margin = new Thickness(2, 0, 0, 12)
            });
            RenderSupport(mine, revision);
            AddSupportSite(body);
        }

        private void ShowSupportThread(StackPanel body, int revision, string thread) {
            var back = new Button {
                Content = "← " + T("SupBack"), HorizontalAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(12, 6, 12, 6), Margin = new Thickness(0, 0, 0, 12)
            };
            // Clearing the thread sends ShowSupport back to the form and list.
            back.Click += delegate { supportThread = null; ShowSupport(); };
            body.Children.Add(back);

            // The conversation, oldest first, in the same card as the rest of the studio.
            var panel = new StackPanel();
            body.Children.Add(new Border {
                Style = (Style)Panel.FindResource("SettingsGroup"),
                Padding = new Thickness(16, 0, 16, 14), Child = panel
            });
            panel.Children.Add(Garland());
            var stack = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
            panel.Children.Add(stack);
            stack.Children.Add(new TextBlock { Text = T("SupLoading"), Foreground = supportMuted });
            RenderSupportThread(stack, revision, thread);

            panel.Children.Add(Label(T("SupAnswer")));
            var text = Area(T("SupAnswerHint"), 90);
            panel.Children.Add(text.Key);
            var status = new TextBlock {
                Foreground = supportMuted, FontSize = 12.5, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 8, 0, 0)
            };
            var send = new Button {
                Content = T("SupSend"), Padding = new Thickness(18, 8, 18, 8),
                Margin = new Thickness(0, 12, 0, 0), HorizontalAlignment = HorizontalAlignment.Left,
                Background = buyAccent
            };
            send.Click += async delegate {
                status.Text = "";
                try {
                    // A reply sends only the text and the thread id. Topic, email, language and
                    // shots stay null.
                    await pipAccount.SendSupport(null, text.Value.Text, null, null, null, thread);
                    if (supportRevision != revision) {
                        return;
                    }
                    text.Value.Text = "";
                    status.Text = T("SupReplyOk");
                    // supportThread still names this thread, so the redraw reloads the
                    // conversation including the new reply.
                    ShowSupport();
                } catch (Exception e) {
                    if (supportRevision != revision) {
                        return;
                    }
                    status.Text = SupportError(e);
                }
            };
            panel.Children.Add(send);
            panel.Children.Add(status);
        }

        // The delivered shot behind one thumbnail; a miss stays a quiet box.
        private FrameworkElement SupportShot(string id, int revision) {
            var missing = new TextBlock {
                Text = "🖼", FontSize = 18, Foreground = supportMuted,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
            };
            var frame = new Border {
                Width = SupportShotWidth, Height = SupportShotHeight, CornerRadius = new CornerRadius(8), ClipToBounds = true,
                Background = supportField, BorderBrush = supportFieldLine, BorderThickness = new Thickness(1),
                Child = missing
            };
            var button = new Button {
                Content = frame, Padding = new Thickness(0), Margin = new Thickness(0, 0, 6, 6),
                Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand, ToolTip = T("SupShotOpen")
            };
            AutomationProperties.SetName(button, T("SupShotOpen"));
            // This stays null until the download finishes, so clicks before that, or after a
            // failed download, do nothing.
            string ready = null;
            button.Click += delegate {
                if (ready == null) {
                    return;
                }
                try {
                    // The cached file opens in the shell's default viewer. A Win32Exception, such
                    // as no viewer being registered, is ignored.
                    Process.Start(new ProcessStartInfo(ready) { UseShellExecute = true });
                } catch (Win32Exception) {
                }
            };
            LoadSupportShot(id, revision, frame, missing, delegate(string file) { ready = file; });
            return button;
        }

        private async void LoadSupportShot(string id, int revision, Border frame, TextBlock mark, Action<string> done) {
            try {
                var file = await SupportShotFile(id);
                // On a stale revision, the image is not attached and done is not called.
                if (supportRevision != revision) {
                    return;
                }
                var image = new Image {
                    Source = new BitmapImage(new Uri(file)), Stretch = Stretch.UniformToFill
                };
                frame.Child = image;
                done(file);
            } catch (Exception) {
                if (supportRevision == revision) {
                    // On failure, the placeholder icon turns into a cross and the thumbnail stays
                    // unclickable.
                    mark.Text = "✕";
                }
            }
        }

        private static FrameworkElement Garland() {
            // Hit testing is off so the decoration never takes clicks from the card under it.
            var strip = new StackPanel {
                Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 4, 0, 0), IsHitTestVisible = false
            };
            var tones = new[] {
                Color.FromRgb(255, 90, 95), Color.FromRgb(255, 209, 102), Color.FromRgb(90, 209, 160),
                Color.FromRgb(88, 166, 255), Color.FromRgb(255, 143, 208)
            };
            // The bulbs cycle through the five tones, so bulb 7 gets tones[2]. Even bulbs sit 4
            // pixels higher than odd ones, which gives the zigzag.
            for (var i = 0; i < GiftCalendarDays; i++) {
                var tone = tones[i % tones.Length];
                strip.Children.Add(
                    new Border {
                        Width = 7, Height = 10, CornerRadius = new CornerRadius(4), Background = Frozen(tone),
                        Margin = new Thickness(7, i % 2 == 0 ? 0 : 4, 7, 0),
                        Effect = new DropShadowEffect {
                            Color = tone, BlurRadius = 8, ShadowDepth = 0, Opacity = 0.8
                        }
                    });
            }
            return strip;
        }

        private TextBlock Label(string text) {
            return new TextBlock {
                Text = text, FontSize = 13, FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 12, 0, 6)
            };
        }

        // A multiline field with its hint shown as a placeholder inside.
        // The box is borderless so the accent frame can travel with the keyboard focus.
        private KeyValuePair<FrameworkElement, TextBox> Area(string hint, double height) {
            var box = new TextBox {
                AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MaxLength = 5000,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                Foreground = Brushes.White, CaretBrush = supportIce, FontSize = 14,
                Padding = new Thickness(10, 8, 10, 8), MinHeight = height
            };
            var placeholder = new TextBlock {
                Text = hint, Foreground = Frozen(Color.FromRgb(110, 136, 166)),
                Margin = new Thickness(14, 9, 14, 0), IsHitTestVisible = false,
                TextWrapping = TextWrapping.Wrap
            };
            // The placeholder shows only while the box is empty, so clearing the text after a send
            // brings it back.
            box.TextChanged += delegate {
                placeholder.Visibility = box.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            };
            AutomationProperties.SetName(box, hint);
            var grid = new Grid();
            grid.Children.Add(box);
            grid.Children.Add(placeholder);
            var frame = new Border {
                CornerRadius = new CornerRadius(12), Background = supportField,
                BorderBrush = supportFieldLine, BorderThickness = new Thickness(1), Child = grid
            };
            box.GotKeyboardFocus += delegate { frame.BorderBrush = Frozen(Color.FromRgb(140, 200, 255)); };
            box.LostKeyboardFocus += delegate { frame.BorderBrush = supportFieldLine; };
            return new KeyValuePair<FrameworkElement, TextBox>(frame, box);
        }

        private void AddSupportSite(StackPanel body) {
            // Help stays reachable next to the support page it points back to.
            var help = new DockPanel();
            var helpOpen = new Button {
                Content = T("SysHelpOpen"), Padding = new Thickness(13, 6, 13, 6),
                Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center
            };
            DockPanel.SetDock(helpOpen, Dock.Right);
            help.Children.Add(helpOpen);
            var helpText = new TextBlock {
                Text = T("SysHelp"), VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            };
            help.Children.Add(helpText);
            helpOpen.Click += delegate {
                try {
                    Process.Start(new ProcessStartInfo(
                        "https://fendemex.app/" + prefs.Language + "/support/") { UseShellExecute = true });
                } catch (Win32Exception) {
                    // When no browser can be started, the address is shown in place of the help
                    // text so it can still be copied.
                    helpText.Text = "https://fendemex.app/" + prefs.Language + "/support/";
                }
            };
            body.Children.Add(new Border {
                Style = (Style)Panel.FindResource("SettingsGroup"),
                Padding = new Thickness(16, 12, 16, 12), Margin = new Thickness(0, 8, 0, 14),
                Child = help
            });
        }

        private string PickShots() {
            var dialog = new Microsoft.Win32.OpenFileDialog {
                Title = T("SupAddShots"), Filter = "PNG, JPEG|*.png;*.jpg;*.jpeg", Multiselect = true
            };
            if (dialog.ShowDialog(Panel) != true) {
                return null;
            }
            foreach (var chosen in dialog.FileNames) {
                // The cap is checked before each file. With 3 shots present and 4 chosen, two are
                // added and then the limit message returns, keeping those two.
                if (supportShots.Count >= SupportMaxShots) {
                    return T("SupShotsLimit");
                }
                try {
                    var info = new FileInfo(chosen);
                    // The raw file is refused above 40 MiB (41943040 bytes) before it is read into
                    // memory or decoded.
                    if (info.Length > 41943040) {
                        return T("SupShotTooBig");
                    }
                    var bytes = ShrinkShot(File.ReadAllBytes(chosen));
                    // After shrinking, the JPEG must be at most 5 MiB (PipSupportImage.MaxBytes).
                    if (bytes.Length > PipSupportImage.MaxBytes) {
                        return T("SupShotTooBig");
                    }
                    supportShots.Add(new KeyValuePair<string, byte[]>(Path.GetFileName(chosen), bytes));
                } catch (Exception e) {
                    // Read and decode failures become the "bad shot" message and stop processing
                    // the rest of the selection. Any other exception propagates.
                    if (e is IOException || e is NotSupportedException || e is UnauthorizedAccessException
                        || e is ArgumentException || e is FileFormatException) {
                        return T("SupShotBad");
                    }
                    throw;
                }
            }
            return null;
        }

        // One screenshot fits the server cap. Everything decodable is shrunk to a
        // normal picture JPEG first, so the actual bound does not depend on the
        // chosen file being PNG or JPEG in the first place.
        internal static byte[] ShrinkShot(byte[] source) {
            BitmapSource image;
            using (var stream = new MemoryStream(source)) {
                // OnLoad decodes fully here, so the image stays usable after the stream is
                // disposed.
                image = BitmapFrame.Create(stream, BitmapCreateOptions.PreservePixelFormat,
                    BitmapCacheOption.OnLoad);
            }
            // The longer side is capped at 1920 pixels. For example, 3840×2160 gives a scale of
            // 0.5, so 1920×1080, while 1000×800 gives 1.0 and is not resampled.
            var scale = Math.Min(1.0, 1920.0 / Math.Max(image.PixelWidth, image.PixelHeight));
            if (scale < 1.0) {
                image = new TransformedBitmap(image, new ScaleTransform(scale, scale));
            }
            // The JPEG is written from a 24- or 32-bit BGR source. Other formats, including ones
            // with alpha, are converted to Bgr24 first.
            if (image.Format != System.Windows.Media.PixelFormats.Bgr24
                && image.Format != System.Windows.Media.PixelFormats.Bgr32) {
                image = new FormatConvertedBitmap(image, System.Windows.Media.PixelFormats.Bgr24, null, 0);
            }
            var encoder = new JpegBitmapEncoder { QualityLevel = 88 };
            encoder.Frames.Add(BitmapFrame.Create(image));
            using (var output = new MemoryStream()) {
                encoder.Save(output);
                return output.ToArray();
            }
        }

        private string SupportError(Exception e) {
            var detail = e as PipHttpError;
            // HTTP 429 gets the rate-limit message. The two codes below get the screenshot
            // message, and every other error, HTTP or not, gets the generic text.
            if (detail != null && detail.Status == 429) {
                return T("SupTooMany");
            }
            if (detail != null && (detail.Code == "request_too_large" || detail.Code == "image_required")) {
                return T("SupShotBad");
            }
            return T("SupFailed");
        }

        private string SupportTime(string iso) {
            DateTime at;
            // A timestamp without an offset is read as UTC, then shown in local time. Unparseable
            // or empty input shows nothing.
            if (!DateTime.TryParse(iso, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out at)) {
                return "";
            }
            CultureInfo culture;
            try {
                // An empty or unknown language falls back to English month names. The result is
                // day, short month name and 24-hour time.
                culture = CultureInfo.GetCultureInfo(string.IsNullOrEmpty(prefs.Language) ? "en" : prefs.Language);
            } catch (CultureNotFoundException) {
                culture = CultureInfo.GetCultureInfo("en");
            }
            return at.ToLocalTime().ToString("d MMM, HH:mm", culture);
        }

        private void SetSupportUnread(bool unread) {
            supportUnread = unread;
            var tab = Find<Button>("TabSupport");
            if (tab != null) {
                // The dot is added to the freshly translated label, so calling this again with the
                // same flag is harmless.
                tab.Content = T("SysSupport") + (unread ? "  ●" : "");
            }
        }

        // An answer received after uninstall rides the next mail; this reads one mail per
        // start at most, only while the last known thread is still unanswered locally.
        private async void CheckSupportAnswers() {
            // With no remembered thread there is nothing to watch, and no request is made.
            if (pipAccount == null || !pipAccount.SignedIn || prefs.SupportThread.Length == 0) {
                return;
            }
            try {
                var doc = await pipAccount.SupportThreads();
                foreach (var thread in doc) {
                    if (thread.id != prefs.SupportThread) {
                        continue;
                    }
                    // The mark is not set when the thread is still unanswered or its "updated"
                    // stamp equals the one already seen. This way the same answer raises it only
                    // once.
                    if (thread.status != "answered"
                        || thread.updated == prefs.SupportSeen) {
                        return;
                    }
                    SetSupportUnread(true);
                    // A mail already pending keeps its original key, time and seen stamp. Only the
                    // first detection fills them.
                    if (prefs.SupportMail.Length == 0) {
                        prefs.SupportMail = "supportanswer:" + prefs.SupportThread;
                        prefs.SupportAt = DateTime.UtcNow.ToString("o");
                        prefs.SupportSeen = thread.updated;
                        prefs.Save(data);
                    }
                    ShowSupportMail();
                    return;
                }
            } catch (Exception) {
                // No thread list, no attention card — try again on a later start.
            }
        }
        private void InitSystemSections() {
            InitMeasurement();
            foreach (var section in systemSections) {
                Find<Button>("Tab" + section).Click += delegate { SelectSystemSection(section); };
            }
            Find<Button>("SettingsProfile").Click += delegate {
                Find<Button>("ProfileNav").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            };
            Find<Button>("OpenSupportSite").Click += delegate {
                try {
                    Process.Start(new ProcessStartInfo("https://fendemex.app/" + prefs.Language + "/support/") { UseShellExecute = true });
                } catch (Win32Exception) {
                    // This is the same fallback as the support card, but written into the settings
                    // help line.
                    Find<TextBlock>("SettingsHelp").Text = "https://fendemex.app/" + prefs.Language + "/support/";
                }
            };
        }
        private void SelectSystemSection(string section) {
            // This is set before ShowSupport, which draws the section it names.
            settingsSection = section;
            RefreshMeasurement();
            foreach (var item in systemSections) {
                var tab = Find<Button>("Tab" + item);
                // Rewriting every tab label removes the unread dot, which is put back by the
                // SetSupportUnread call below.
                tab.Content = T("Sys" + item);
                tab.Background = item == section ? selectedNav : Brushes.Transparent;
                Find<StackPanel>(item + "Body").Visibility = item == section ? Visibility.Visible : Visibility.Collapsed;
            }
            Find<TextBlock>("SettingSection").Text = T("Sys" + section);
            Find<TextBlock>("SettingsAccountEmail").Text = prefs.CurrentProfile() == null ? T("AddEmail") : prefs.CurrentProfile().Email;
            Find<Button>("SettingsProfile").Content = T("SysProfile");
            Find<TextBlock>("SettingsHelp").Text = T("SysHelp");
            Find<Button>("OpenSupportSite").Content = T("SysHelpOpen");
            if (section == "Monitors") {
                ShowMonitorSettings();
            }
            // Everything the tab says is glossary-backed, Support included — no bookmark.
            SetSupportUnread(supportUnread);
            if (section == "Support") {
                // Entering Support always starts at the form and list, never at a previously open
                // thread.
                supportThread = null;
                ShowSupport();
            } else {
                // Any other section triggers an answer check, so each switch may fetch the thread
                // list once.
                CheckSupportAnswers();
            }
        }
        private List<Native.Display> ActiveEffectDisplays(List<Native.Display> displays) {
            // When every display is disabled, an empty list is returned and no primary is chosen.
            var effect = displays.Where(s => !prefs.DisabledEffectDisplays.Contains(s.EffectId)).ToList();
            if (effect.Count == 0) {
                return effect;
            }
            // The stored primary id wins if that display is still enabled. Otherwise the display
            // flagged Primary is used, and with neither, index 0 is.
            var primaryIndex = effect.FindIndex(s => s.EffectId == prefs.PrimaryEffectDisplay);
            if (primaryIndex < 0) {
                // FindIndex gives -1 when nothing is flagged, and Math.Max turns that into the
                // first display.
                primaryIndex = Math.Max(0, effect.FindIndex(s => s.Primary));
            }
            // Exactly one returned display ends up Primary. For example, with A, B and C, B
            // disabled and C stored as primary, the result is [A, C] with only C marked.
            for (var i = 0; i < effect.Count; i++) {
                var item = effect[i];
                item.Primary = i == primaryIndex;
                // The modified element is written back so the flag change is kept in the list.
                effect[i] = item;
            }
            return effect;
        }
    }
}
