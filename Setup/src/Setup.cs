/*
 * Installs or removes the app for the current user, with either a small WPF window or the silent
 * /S switch. Main parses the switches and picks uninstall mode when the executable carries no
 * embedded package.zip, then calls Install or Remove directly or from the window's button. Install
 * checks an RSA-signed manifest against the embedded public key, extracts each listed member to a
 * staging folder, checks each file's SHA-256 hash, moves the files into place, and writes
 * shortcuts and registry entries. The static dir, sandbox and silent fields are set once in Main
 * and read by every later step; sandbox redirects registry, desktop and Start menu writes to test
 * locations.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

internal static class Setup
{
    /// <summary>
    /// Files in the package, in the order the manifest's hash lines must list them; Install also
    /// stages and moves them in this order.
    /// </summary>
    private static readonly string[] Members = {"Wallpip.Render.dll", "Wallpip.wallpapers", "LICENSE-Snowhush.txt", "art/fonts/Manrope-LICENSE.txt", "Wallpip.exe"};
    private const string Product = "Wallpip";
    private const string Exe = "Wallpip.exe";
    private const string Uninstaller = "Uninstall Wallpip.exe";
    private const string RunName = "PeldaRoStudio";
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Wallpip";
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    internal const string SignOutMarker = "signed-out-by-uninstall";
    /// <summary>
    /// Install folder, from /dir or defaulted in Main before Install or Remove runs.
    /// </summary>
    private static string dir;
    /// <summary>
    /// Set by /sandbox: a test root that replaces the desktop, Start menu and profile folders, and
    /// moves registry writes under a test key.
    /// </summary>
    private static string sandbox;
    /// <summary>
    /// Set by /S: no UI, no usage report, and WaitForApp fails at once instead of prompting.
    /// </summary>
    private static bool silent;

    // App UI language: ru/uk only if the OS is; everything else English.
    private static string Lang
    {
        get
        {
            string code = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            return code == "ru" || code == "uk" ? code : "en";
        }
    }

    /// <summary>
    /// Picks one of the three strings using Lang, so every user-facing text is written inline in
    /// all three languages.
    /// </summary>
    private static string T(string ru, string uk, string en)
    {
        return Lang == "ru" ? ru : Lang == "uk" ? uk : en;
    }

    /// <summary>
    /// Opens or creates an HKCU subkey. In sandbox mode the leading Software\ is replaced, so
    /// RunKey becomes Software\WallpipSetupTest\Microsoft\Windows\CurrentVersion\Run.
    /// </summary>
    private static RegistryKey Hive(string sub)
    {
        return Registry.CurrentUser.CreateSubKey(sandbox != null ? @"Software\WallpipSetupTest\" + sub.Replace(@"Software\", "") : sub);
    }

    /// <summary>
    /// Target folder for the desktop shortcut, or a Desktop folder under the sandbox root; Main
    /// creates the sandbox folder.
    /// </summary>
    private static string Desktop
    {
        get { return sandbox == null ? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) : Path.Combine(sandbox, "Desktop"); }
    }

    private static string StartMenu
    {
        get { return sandbox == null ? Environment.GetFolderPath(Environment.SpecialFolder.Programs) : Path.Combine(sandbox, "StartMenu"); }
    }

    // Anonymous install/uninstall counters. Once per user (a marker under
    // HKCU), sent on a separate thread with a short timeout, never blocks setup.
    private static void Report(string kind)
    {
        if (silent || sandbox != null) return; // tests must not call the service
        string api = null;
        try
        {
            // The service address comes from an embedded JSON resource; the regex accepts only an
            // https apiBase ending in /v1/. Anything else ends the report quietly.
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("pip-service.json"))
            {
                if (s == null) return;
                var m = System.Text.RegularExpressions.Regex.Match(new StreamReader(s, System.Text.Encoding.UTF8).ReadToEnd(), @"""apiBase""\s*:\s*""(https://[^""]+/v1/)""");
                if (!m.Success) return;
                api = m.Groups[1].Value;
            }
        }
        catch { return; }
        try
        {
            // The marker is written before the request is sent, so a failed send is not retried
            // and each kind is reported at most once per user.
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\Wallpip\Funnel"))
            {
                if (k.GetValue(kind) != null) return;
                k.SetValue(kind, 1);
            }
        }
        catch { return; }
        // A foreground thread keeps the process alive until the request ends or its 4-second
        // timeouts expire, so a report started just before exit can still finish.
        new Thread(() =>
        {
            try
            {
                var req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(api + "public/app-event");
                req.Method = "POST";
                req.ContentType = "application/json";
                req.Timeout = 4000;
                req.ReadWriteTimeout = 4000;
                byte[] body = System.Text.Encoding.UTF8.GetBytes("{\"kind\":\"" + kind + "\",\"platform\":\"windows\"}");
                using (Stream s = req.GetRequestStream()) s.Write(body, 0, body.Length);
                using (req.GetResponse()) { }
            }
            catch { }
        }) { IsBackground = false }.Start();
    }

    /// <summary>
    /// Returns 0 or 1 in silent mode; otherwise returns the WPF application's exit code.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        bool uninstall = false;
        for (int i = 0; i < args.Length; i++)
        {
            string a = args[i].ToLowerInvariant();
            if (a == "/s") silent = true;
            else if (a == "/uninstall") uninstall = true;
            else if (a == "/dir" && i + 1 < args.Length) dir = args[++i];
            else if (a == "/sandbox" && i + 1 < args.Length) sandbox = args[++i];
        }
        // An executable without the embedded package can only uninstall, so the copied uninstaller
        // starts in removal mode without needing /uninstall.
        if (Assembly.GetExecutingAssembly().GetManifestResourceInfo("package.zip") == null)
            uninstall = true;
        if (sandbox != null)
        {
            Directory.CreateDirectory(Desktop);
            Directory.CreateDirectory(StartMenu);
        }
        // When uninstalling, the default folder is this executable's own folder; when installing,
        // it is LocalAppData\Programs plus the product name.
        if (dir == null)
            dir = uninstall
                ? Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", Product);
        // Silent runs skip the window and report failure only as a message on stderr and exit code
        // 1.
        if (silent)
        {
            try
            {
                if (uninstall) Remove();
                else Install(null);
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }
        if (!uninstall) Report("setup_open");
        var app = new Application();
        return app.Run(Window(uninstall));
    }

    // Verifies the package, then installs it to `dir`.
    private static Version Install(Action<int> progress)
    {
        // Blocks (or throws) while the installed exe is running, because its files are about to be
        // replaced.
        WaitForApp();
        byte[] raw;
        using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("package.zip"))
        {
            if (s == null) throw new InvalidDataException("Package missing");
            // Reads the whole embedded package into memory so it can be opened twice, once for
            // verification and once for extraction.
            raw = new byte[s.Length];
            int got = 0;
            while (got < raw.Length)
            {
                int read = s.Read(raw, got, raw.Length - got);
                if (read == 0) break;
                got += read;
            }
        }
        string[] hashes;
        Version version;
        // Verification runs before anything is written to disk; a bad signature or manifest throws
        // here and leaves dir untouched.
        using (var zip = new ZipArchive(new MemoryStream(raw), ZipArchiveMode.Read))
            version = Verify(zip, out hashes);
        Directory.CreateDirectory(dir);
        // The staging folder sits inside dir, so the later File.Move calls stay on one volume; the
        // random GUID name avoids clashing with an earlier run.
        string stage = Path.Combine(dir, ".setup-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(stage);
        try
        {
            using (var zip = new ZipArchive(new MemoryStream(raw), ZipArchiveMode.Read))
            {
                for (int i = 0; i < Members.Length; i++)
                {
                    // Staged files are named by index (0, 1, …), which keeps paths such as
                    // art/fonts/... flat inside the stage.
                    string tmp = Path.Combine(stage, i.ToString(CultureInfo.InvariantCulture));
                    using (Stream r = zip.GetEntry(Members[i]).Open())
                    using (FileStream w = File.Create(tmp))
                    {
                        r.CopyTo(w);
                    }
                    // Each extracted file must match its signed hash before any installed file is
                    // touched; one mismatch aborts the whole install.
                    if (Hash(tmp) != hashes[i]) throw new InvalidDataException("File check failed: " + Members[i]);
                    // Progress runs from 10 to 80 in integer steps: with five members, i = 0 gives
                    // 10 + 70*1/5 = 24 and i = 4 gives 80.
                    if (progress != null) progress(10 + 70 * (i + 1) / Members.Length);
                }
            }
            // Only reached once every member has been extracted and checked; existing files are
            // deleted first because File.Move won't overwrite.
            for (int i = 0; i < Members.Length; i++)
            {
                string target = Path.Combine(dir, Members[i].Replace('/', '\\'));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                if (File.Exists(target)) File.Delete(target);
                File.Move(Path.Combine(stage, i.ToString(CultureInfo.InvariantCulture)), target);
            }
        }
        finally
        {
            // The stage is deleted on success and on failure; an IOException from a locked
            // leftover is ignored so it cannot hide the real result.
            try { Directory.Delete(stage, true); } catch (IOException) { }
        }
        // The uninstaller is copied out of this executable's resources rather than from the
        // package; Main puts it in uninstall mode because it has no package.zip.
        using (Stream u = Assembly.GetExecutingAssembly().GetManifestResourceStream("uninstall.exe"))
        using (FileStream f = File.Create(Path.Combine(dir, Uninstaller)))
        {
            u.CopyTo(f);
        }
        string exe = Path.Combine(dir, Exe);
        Shortcut(Path.Combine(Desktop, "Wallpip.lnk"), exe);
        Shortcut(Path.Combine(StartMenu, "Wallpip.lnk"), exe);
        // Starts the app at logon with --tray; the exe path is quoted in case it contains spaces.
        using (RegistryKey k = Hive(RunKey))
            k.SetValue(RunName, "\"" + exe + "\" --tray");
        using (RegistryKey k = Hive(UninstallKey))
        {
            k.SetValue("DisplayName", Product);
            // Year-style versions get two-digit parts: 2024.1.5 becomes "2024.01.05"; versions
            // below 2000 use Version.ToString as is.
            k.SetValue("DisplayVersion", version.Major >= 2000 ? version.Major + "." + version.Minor.ToString("00") + "." + version.Build.ToString("00") : version.ToString());
            k.SetValue("Publisher", Product);
            k.SetValue("DisplayIcon", exe);
            k.SetValue("InstallLocation", dir);
            k.SetValue("UninstallString", "\"" + Path.Combine(dir, Uninstaller) + "\" /uninstall");
            k.SetValue("QuietUninstallString", "\"" + Path.Combine(dir, Uninstaller) + "\" /uninstall /S");
            k.SetValue("NoModify", 1, RegistryValueKind.DWord);
            k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            // Size in KiB of everything now in dir, counted after all files and the uninstaller
            // are written.
            k.SetValue("EstimatedSize", (int)(System.Linq.Enumerable.Sum(Directory.GetFiles(dir, "*", SearchOption.AllDirectories), (string f) => new FileInfo(f).Length) / 1024), RegistryValueKind.DWord);
        }
        if (progress != null) progress(100);
        return version;
    }

    // Trust comes from the embedded key, so only an authentic package is installed.
    private static Version Verify(ZipArchive zip, out string[] hashes)
    {
        // Size caps (2048 and 512 bytes) are checked before either entry is read, so an oversized
        // entry is rejected first.
        byte[] manifest = Read(zip, "release.txt", 2048);
        byte[] signature = Read(zip, "release.sig", 512);
        // The key is only ever loaded from the embedded update-public.xml, and the manifest must
        // carry a valid SHA-256 signature from it.
        using (var rsa = new RSACryptoServiceProvider(new CspParameters(24) { Flags = CspProviderFlags.CreateEphemeralKey }))
        using (var key = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("update-public.xml")))
        {
            rsa.FromXmlString(key.ReadToEnd());
            if (!rsa.VerifyData(manifest, "SHA256", signature)) throw new InvalidDataException("Signature check failed");
        }
        // The trailing newline is trimmed first, so a manifest ending in \n still splits into
        // exactly six lines for five members.
        string text = System.Text.Encoding.ASCII.GetString(manifest).TrimEnd('\n');
        string[] lines = text.Split('\n');
        Version version;
        if (lines.Length != Members.Length + 1 || !lines[0].StartsWith("PeldaRo/1 ", StringComparison.Ordinal) || !Version.TryParse(lines[0].Substring("PeldaRo/1 ".Length), out version))
            throw new InvalidDataException("Manifest");
        hashes = new string[Members.Length];
        for (int i = 0; i < Members.Length; i++)
        {
            string line = lines[i + 1];
            // Each following line must be exactly 64 hash characters, a space and the member name
            // in Members order, and that entry must exist in the zip; this ties every installed
            // file to the signed text.
            if (line.Length != 64 + 1 + Members[i].Length || line.Substring(64) != " " + Members[i] || zip.GetEntry(Members[i]) == null)
                throw new InvalidDataException("Manifest");
            // Lowercased to match the lowercase hex that Hash returns.
            hashes[i] = line.Substring(0, 64).ToLowerInvariant();
        }
        return version;
    }

    private static byte[] Read(ZipArchive zip, string name, int limit)
    {
        ZipArchiveEntry entry = zip.GetEntry(name);
        // Missing, empty or over-limit entries all throw with the entry name as the message.
        if (entry == null || entry.Length <= 0 || entry.Length > limit) throw new InvalidDataException(name);
        using (Stream s = entry.Open())
        using (var ms = new MemoryStream())
        {
            s.CopyTo(ms);
            return ms.ToArray();
        }
    }

    /// <summary>
    /// Returns 64 lowercase hex characters with no dashes, the same form as the manifest hashes.
    /// </summary>
    private static string Hash(string path)
    {
        using (FileStream f = File.OpenRead(path))
        using (SHA256 sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(f)).Replace("-", "").ToLowerInvariant();
    }

    private static void WaitForApp()
    {
        string exe = Path.Combine(dir, Exe);
        int asked = 0;
        for (;;)
        {
            // Matches by process name and then by full exe path, so only the copy in dir counts; a
            // process whose module can't be read is skipped.
            Process[] running = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(Process.GetProcessesByName(Product), p =>
            {
                try { return string.Equals(p.MainModule.FileName, exe, StringComparison.OrdinalIgnoreCase); }
                catch { return false; }
            }));
            if (running.Length == 0) return;
            // In interactive mode the user is asked once; if the app is still running on the next
            // pass, this throws and the message reaches the window's text.
            if (silent || asked > 0) throw new InvalidOperationException(T("Закройте Wallpip и запустите установку снова.", "Закрийте Wallpip і запустіть установлення знову.", "Close Wallpip and run Setup again."));
            MessageBox.Show(T("Wallpip запущен. Закройте его (значок у часов → Выйти) и нажмите ОК.", "Wallpip запущено. Закрийте його (значок біля годинника → Вийти) і натисніть OK.", "Wallpip is running. Quit it (tray icon → Exit) and press OK."), Product);
            asked++;
        }
    }

    private static void Shortcut(string path, string target)
    {
        // Builds the .lnk through late-bound COM calls on WScript.Shell, with no interop assembly.
        Type t = Type.GetTypeFromProgID("WScript.Shell");
        object shell = Activator.CreateInstance(t);
        object link = t.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { path });
        Type lt = link.GetType();
        lt.InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, link, new object[] { target });
        lt.InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty, null, link, new object[] { Path.GetDirectoryName(target) });
        // ",0" selects the first icon in the target exe.
        lt.InvokeMember("IconLocation", System.Reflection.BindingFlags.SetProperty, null, link, new object[] { target + ",0" });
        lt.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, link, null);
    }

    private static void Remove()
    {
        WaitForApp();
        foreach (string link in new[] { Path.Combine(Desktop, "Wallpip.lnk"), Path.Combine(StartMenu, "Wallpip.lnk") })
            if (File.Exists(link)) File.Delete(link);
        using (RegistryKey k = Hive(RunKey))
        {
            // The Run entry is removed only if it points into this dir, so an entry for an install
            // elsewhere stays.
            if (k.GetValue(RunName) is string run && run.IndexOf(dir, StringComparison.OrdinalIgnoreCase) >= 0)
                k.DeleteValue(RunName, false);
        }
        // Deletes the same key Hive(UninstallKey) writes, including its sandbox form; false makes
        // a missing key a no-op.
        Registry.CurrentUser.DeleteSubKeyTree(sandbox != null ? @"Software\WallpipSetupTest\Microsoft\Windows\CurrentVersion\Uninstall\Wallpip" : UninstallKey, false);
        foreach (string m in Members)
        {
            string p = Path.Combine(dir, m.Replace('/', '\\'));
            if (File.Exists(p)) File.Delete(p);
        }
        // The whole art folder goes, not just the listed font license; if it is locked or denied,
        // it is left behind.
        try { Directory.Delete(Path.Combine(dir, "art"), true); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        // Also clears .peldaro-update-* files or folders and a downloaded Wallpip-Windows-x64.zip,
        // skipping any that are locked.
        foreach (string t in System.Linq.Enumerable.Concat(Directory.GetFileSystemEntries(dir, ".peldaro-update-*"), Directory.GetFiles(dir, "Wallpip-Windows-x64.zip")))
        {
            try { if (Directory.Exists(t)) Directory.Delete(t, true); else File.Delete(t); }
            catch (IOException) { }
        }
        MarkSignOut();
        // When the running uninstaller sits in dir, it can't delete itself; TrimEnd matches a dir
        // given with a trailing backslash.
        string being = Assembly.GetExecutingAssembly().Location;
        if (string.Equals(Path.GetDirectoryName(being), dir.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
        {
            // The ping pauses briefly so this process can exit before cmd deletes the exe and then
            // removes dir; rmdir without /s removes dir only if it is empty.
            var p = new ProcessStartInfo("cmd.exe", "/c ping 127.0.0.1 -n 3 >nul & del /f /q \"" + being + "\" & rmdir \"" + dir + "\"");
            p.CreateNoWindow = true;
            p.UseShellExecute = false;
            Process.Start(p);
        }
    }

    // Uninstalling drops the account session without opening the window, so
    // the next install starts signed out (accounts and purchases stay online).
    // Leaves a marker in each app profile that holds accounts.
    private static void MarkSignOut()
    {
        // In sandbox mode the profiles are looked for directly under the sandbox root.
        string roaming = sandbox != null ? sandbox : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        foreach (string name in new[] { "PeldaRoStudio", "PeldaRoStudio-Staging" })
        {
            string profile = Path.Combine(roaming, name);
            // Only profiles that hold an accounts folder get a marker; the others are skipped.
            if (!Directory.Exists(Path.Combine(profile, "accounts"))) continue;
            // The marker holds the current UTC time in round-trip "o" format; write failures are
            // ignored so uninstall still finishes.
            try { File.WriteAllText(Path.Combine(profile, SignOutMarker), DateTime.UtcNow.ToString("o")); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Parses the button template from XAML at runtime: a rounded border that lightens on hover,
    /// darkens when pressed and fades when disabled.
    /// </summary>
    private static ControlTemplate PrimaryTemplate()
    {
        return (ControlTemplate)System.Windows.Markup.XamlReader.Parse(
            "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='Button'>" +
            "<Border x:Name='face' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' Background='#2F74E0' CornerRadius='12'>" +
            "<ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/></Border>" +
            "<ControlTemplate.Triggers>" +
            "<Trigger Property='IsMouseOver' Value='True'><Setter TargetName='face' Property='Background' Value='#3D84F0'/></Trigger>" +
            "<Trigger Property='IsPressed' Value='True'><Setter TargetName='face' Property='Background' Value='#2560C2'/></Trigger>" +
            "<Trigger Property='IsEnabled' Value='False'><Setter TargetName='face' Property='Opacity' Value='0.55'/></Trigger>" +
            "</ControlTemplate.Triggers></ControlTemplate>");
    }

    /// <summary>
    /// Builds the single window; one button first starts the job, and after success it either opens
    /// the app or closes the window.
    /// </summary>
    private static Window Window(bool uninstall)
    {
        var window = new Window
        {
            Title = uninstall ? T("Удаление Wallpip", "Видалення Wallpip", "Uninstall Wallpip") : T("Установка Wallpip", "Установлення Wallpip", "Install Wallpip"),
            Width = 420,
            SizeToContent = System.Windows.SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            Background = new SolidColorBrush(Color.FromRgb(31, 52, 82)),
            FontFamily = new FontFamily("Segoe UI")
        };
        var panel = new StackPanel { Margin = new Thickness(28, 26, 28, 24) };
        // A missing or unreadable logo resource just leaves the window without an image.
        try
        {
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("wallpip.png"))
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                // OnLoad decodes the image during EndInit, so it stays usable after the using
                // block disposes the stream.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = s;
                bitmap.EndInit();
                panel.Children.Add(new Image { Source = bitmap, Width = 64, Height = 64, HorizontalAlignment = System.Windows.HorizontalAlignment.Center });
            }
        }
        catch { }
        panel.Children.Add(new TextBlock { Text = Product, FontSize = 24, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 10, 0, 4) });
        var text = new TextBlock
        {
            Text = uninstall ? T("Wallpip будет удалён с этого компьютера. При следующей установке нужно будет войти снова — покупки сохранятся в аккаунте.", "Wallpip буде видалено з цього комп’ютера. Під час наступного встановлення потрібно буде увійти знову — покупки збережуться в обліковому записі.", "Wallpip will be removed from this computer. Next time you install it, sign in again — your purchases stay in your account.") : T("Снег, обои и зимние сюрпризы на рабочем столе. Установка займёт несколько секунд.", "Сніг, шпалери й зимові сюрпризи на робочому столі. Установлення займе кілька секунд.", "Snow, wallpapers and winter surprises on your desktop. Setup takes a few seconds."),
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            Foreground = new SolidColorBrush(Color.FromRgb(196, 213, 233)),
            FontSize = 13,
            Margin = new Thickness(0, 0, 0, 18)
        };
        panel.Children.Add(text);
        var bar = new ProgressBar { Height = 6, Maximum = 100, Visibility = System.Windows.Visibility.Collapsed, Margin = new Thickness(0, 0, 0, 16), Foreground = new SolidColorBrush(Color.FromRgb(47, 116, 224)), Background = new SolidColorBrush(Color.FromRgb(48, 73, 99)), BorderThickness = new Thickness(0) };
        panel.Children.Add(bar);
        var go = new Button
        {
            Content = uninstall ? T("Удалить", "Видалити", "Uninstall") : T("Установить", "Установити", "Install"),
            Height = 42,
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            Foreground = Brushes.White,
            Cursor = System.Windows.Input.Cursors.Hand,
            Template = PrimaryTemplate()
        };
        panel.Children.Add(go);
        // Becomes true after a successful run, so the next click launches the app or closes the
        // window instead of repeating the job.
        bool done = false;
        go.Click += async delegate
        {
            if (done)
            {
                if (!uninstall) Process.Start(new ProcessStartInfo(Path.Combine(dir, Exe)) { WorkingDirectory = dir, UseShellExecute = true });
                window.Close();
                return;
            }
            go.IsEnabled = false;
            bar.Visibility = System.Windows.Visibility.Visible;
            try
            {
                if (uninstall)
                {
                    await System.Threading.Tasks.Task.Run(() => Remove());
                    bar.Value = 100;
                    text.Text = T("Wallpip удалён.", "Wallpip видалено.", "Wallpip has been removed.");
                    go.Content = T("Готово", "Готово", "Done");
                }
                else
                {
                    // Install runs on a pool thread; progress values are sent to the UI thread
                    // through Dispatcher.BeginInvoke, because the bar can only be changed there.
                    Version version = await System.Threading.Tasks.Task.Run<Version>(() => Install(p => window.Dispatcher.BeginInvoke(new Action(() => bar.Value = p))));
                    Report("setup_done");
                    text.Text = string.Format(T("Wallpip {0} установлен. Ярлык на рабочем столе и в меню «Пуск».", "Wallpip {0} установлено. Ярлик на робочому столі та в меню «Пуск».", "Wallpip {0} is installed. Shortcuts are on the desktop and in the Start menu."), version);
                    go.Content = T("Запустить Wallpip", "Запустити Wallpip", "Open Wallpip");
                }
                done = true;
            }
            catch (Exception ex)
            {
                // Errors, including the WaitForApp prompt failure and checksum failures, are shown
                // in place of the description; done stays false, so the re-enabled button retries.
                text.Text = ex.Message;
                bar.Visibility = System.Windows.Visibility.Collapsed;
            }
            go.IsEnabled = true;
        };
        window.Content = panel;
        return window;
    }
}
