/*
 * Checks for, downloads and starts updates of the unpackaged app. CheckAsync asks UpdateCheck for
 * a newer release, stores it in Available and raises Changed. DownloadAndRunAsync takes an
 * UpdateInfo, streams its file into the temp folder while reporting whole percents, and compares
 * its SHA-256 with the one the feed gave. Only a matching file is started through the shell.
 * IsInstalling is true for the whole call.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Lorsalio.Core;

namespace Lorsalio.Services
{
    /// <summary>Update check and install for the downloaded (unpackaged) app: reads the feed
    /// through <see cref="UpdateCheck"/>, then downloads, verifies and starts the installer.</summary>
    public sealed class UpdateService
    {
        /// <summary>Windows' ERROR_CANCELLED: the user declined the elevation prompt.</summary>
        const int ErrorCancelled = 1223;

        /// <summary>
        /// The shared client from App; this class never disposes it.
        /// </summary>
        readonly HttpClient _http;
        /// <summary>
        /// Raised after every successful check, even when it found nothing, so listeners can clear
        /// an earlier offer.
        /// </summary>
        public event EventHandler Changed;
        /// <summary>The newer release the last check found, or null.</summary>
        public UpdateInfo Available { get; private set; }
        /// <summary>
        /// Set back to false in the finally block, so a failed download, a bad hash or a declined
        /// prompt does not leave it stuck.
        /// </summary>
        public bool IsInstalling { get; private set; }

        public UpdateService(HttpClient http)
        {
            _http = http;
        }

        /// <summary>The running app's version as "major.minor.build".</summary>
        public static string CurrentVersion
        {
            get
            {
                var v = typeof(UpdateService).Assembly.GetName().Version;
                return v.Major + "." + v.Minor + "." + v.Build;
            }
        }

        /// <summary>One line naming the Windows version and architecture.</summary>
        public static string WindowsDescription()
        {
            return RuntimeInformation.OSDescription + " " + RuntimeInformation.OSArchitecture;
        }

        /// <summary>Errors reach the caller. Changed is raised on the caller's thread.</summary>
        public async Task<UpdateInfo> CheckAsync()
        {
            // No token can cancel this call. An exception leaves Available and Changed untouched.
            var info = await UpdateCheck.FetchAsync(_http, CurrentVersion, CancellationToken.None);
            // A null result replaces an earlier find.
            Available = info;
            var h = Changed; if (h != null) h(this, EventArgs.Empty);
            return info;
        }

        public async Task DownloadAndRunAsync(UpdateInfo info, IProgress<int> progress)
        {
            IsInstalling = true;
            string ext = Path.GetExtension(info.Url.AbsolutePath);
            // Only the URL path gives the extension, so a query string is ignored. A path ending
            // in "setup.msi" for version 2.1.0 gives "Lorsalio-2.1.0.msi", and a path without an
            // extension gives "Lorsalio-2.1.0.exe".
            string path = Path.Combine(Path.GetTempPath(), "Lorsalio-" + info.Version + (ext.Length > 0 ? ext : ".exe"));
            try
            {
                progress.Report(0);
                // ResponseHeadersRead streams the body to disk instead of holding it all in
                // memory.
                using (var resp = await _http.GetAsync(info.Url, HttpCompletionOption.ResponseHeadersRead))
                {
                    resp.EnsureSuccessStatusCode();
                    long? total = resp.Content.Headers.ContentLength;
                    using (var source = await resp.Content.ReadAsStreamAsync())
                    using (var file = File.Create(path))
                    {
                        var buffer = new byte[81920];
                        long done = 0;
                        int percent = 0, read;
                        while ((read = await source.ReadAsync(buffer, 0, buffer.Length)) > 0)
                        {
                            await file.WriteAsync(buffer, 0, read);
                            done += read;
                            // Whole percents, each reported once.
                            int now = total > 0 ? (int)Math.Min(100, done * 100 / total.Value) : 0;
                            if (now != percent) { percent = now; progress.Report(percent); }
                        }
                        // This makes sure completion is reported once, even when no length was
                        // sent.
                        if (percent != 100) progress.Report(100);
                    }
                }

                string hash;
                // The hash is read from a fresh handle after the writing stream has been closed,
                // so it covers every byte written.
                using (var file = File.OpenRead(path)) hash = UpdateCheck.Sha256Hex(file);
                if (!string.Equals(hash, info.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    // A file whose hash does not match is removed before the error, so it cannot
                    // be started later.
                    File.Delete(path);
                    throw new InvalidDataException("The downloaded update does not match its SHA-256.");
                }

                // Shell execution lets the installer raise its own elevation prompt. A declined
                // prompt becomes a cancellation, so callers can tell it apart from a failure.
                try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
                catch (Win32Exception ex) when (ex.NativeErrorCode == ErrorCancelled)
                {
                    throw new OperationCanceledException(ex.Message, ex);
                }
            }
            finally
            {
                IsInstalling = false;
            }
        }
    }
}
