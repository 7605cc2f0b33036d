/*
 * Loads Setup.exe from the test output folder and calls its private static methods by reflection,
 * working on the release package Wallpip-Windows-x64.zip that sits next to the tests. Changed
 * copies the release into memory and lets a test edit that copy as a zip, Replace swaps one
 * entry's bytes inside it, and Verify expects Setup's Verify to return the package version or
 * throw. The class belongs to the "release" collection, whose definition turns off parallel runs.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using Xunit;

[Collection("release")]
public class SetupTests
{
    /// <summary>
    /// CodeBase is the URI the assembly was loaded from; LocalPath turns it into a folder path that
    /// AssetTests also uses to find the source.
    /// </summary>
    internal static readonly string Here = Path.GetDirectoryName(new Uri(typeof(SetupTests).Assembly.CodeBase).LocalPath);

    static MethodInfo Setup(string name)
    {
        return Assembly.LoadFrom(Path.Combine(Here, "Setup.exe")).GetType("Setup").GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static);
    }

    static Version Verify(byte[] package)
    {
        MethodInfo verify = Setup("Verify");
        using (var zip = new ZipArchive(new MemoryStream(package), ZipArchiveMode.Read))
        {
            // Passing null as the second argument is expected to be accepted; the inner exception
            // is rethrown so Assert.Throws sees the real type, such as InvalidDataException.
            try { return (Version)verify.Invoke(null, new object[] { zip, null }); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }
    }

    internal static byte[] Changed(Action<ZipArchive> change)
    {
        var copy = new MemoryStream();
        copy.Write(Release, 0, Release.Length);
        // leaveOpen keeps the MemoryStream usable after the archive is disposed, and disposing it
        // first writes the updated central directory, so ToArray returns a complete zip.
        using (var zip = new ZipArchive(copy, ZipArchiveMode.Update, true)) change(zip);
        return copy.ToArray();
    }

    internal static byte[] Release { get { return File.ReadAllBytes(Path.Combine(Here, "Wallpip-Windows-x64.zip")); } }

    internal static void Replace(ZipArchive zip, string name, Func<byte[], byte[]> edit)
    {
        // An entry is replaced by reading it, deleting it and creating a new one under the same
        // name; GetEntry returns null for a missing name, which makes the Open call throw.
        var entry = zip.GetEntry(name);
        var bytes = new MemoryStream();
        using (var s = entry.Open()) s.CopyTo(bytes);
        entry.Delete();
        byte[] edited = edit(bytes.ToArray());
        using (var s = zip.CreateEntry(name).Open()) s.Write(edited, 0, edited.Length);
    }

    [Fact]
    public void UninstallLeavesTheSignOutMarkerWhereTheAppLooks()
    {
        string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PeldaRoStudio");
        string accounts = Path.Combine(data, "accounts"), marker = Path.Combine(data, PeldaRo.Studio.UninstallSignOutMarker);
        // Only an accounts folder that this test created is removed afterwards, so existing app
        // data is left in place.
        bool made = !Directory.Exists(accounts);
        Directory.CreateDirectory(accounts);
        try
        {
            Setup("MarkSignOut").Invoke(null, null);
            Assert.True(File.Exists(marker));
        }
        finally
        {
            File.Delete(marker);
            if (made) Directory.Delete(accounts);
        }
    }

    [Fact]
    public void InstallerAcceptsTheSignedReleaseWithTheAppsVersion()
    {
        // ToString(3) keeps major, minor and build, the form Verify is expected to report.
        Assert.Equal(typeof(PeldaRo.PipBehavior).Assembly.GetName().Version.ToString(3), Verify(Release).ToString());
    }

    [Fact]
    public void InstallerRefusesAChangedManifestSignatureOrMissingMember()
    {
        // Each package differs from the release in one way: a bit flipped near the end of
        // release.txt, a bit flipped in byte 7 of release.sig, or the Wallpip.wallpapers member
        // removed.
        Assert.Throws<InvalidDataException>(() => Verify(Changed(zip => Replace(zip, "release.txt", b => { b[b.Length - 2] ^= 1; return b; }))));
        Assert.Throws<InvalidDataException>(() => Verify(Changed(zip => Replace(zip, "release.sig", b => { b[7] ^= 1; return b; }))));
        Assert.Throws<InvalidDataException>(() => Verify(Changed(zip => zip.GetEntry("Wallpip.wallpapers").Delete())));
    }
}
