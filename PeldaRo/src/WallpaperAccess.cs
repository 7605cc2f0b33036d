using System;
using System.Net.Http;

namespace PeldaRo
{
/// <summary>
/// One account's right to wallpaper downloads. Manifest and ObjectRequest go through the account's
/// PipCloud; Check fails as soon as CanUse no longer holds, and a missing CanUse never passes.
/// </summary>
internal sealed class WallpaperAccess
{
    internal string Account;
    internal Func<bool> CanUse;
    internal Action<int> Denied;
    internal Action<int> DownloadProgress;
    internal Func<byte[]> Manifest;
    internal Func<string, HttpRequestMessage> ObjectRequest;
    internal void Check()
    {
        if (CanUse == null || !CanUse())
            throw new UnauthorizedAccessException("Wallpaper access expired.");
    }
}

/// <summary>
/// Result of one display's install. Failed is the default, so an install that never ran counts
/// as failed.
/// </summary>
internal enum WallpaperOutcome { Failed, Installed, Expired, Unauthorized, RetryNeeded }
}
