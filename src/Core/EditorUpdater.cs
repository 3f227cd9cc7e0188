using System;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using UnityEngine;
using Velopack;
using Velopack.Locators;
using Newtonsoft.Json.Linq;

namespace MiroRo.Core
{
    /// <summary>
    /// Keeps the editor current, without ever interrupting the writing.
    ///
    /// The update is downloaded as soon as the editor opens and installed when
    /// it closes. Restarting mid-work to put a new version on would be worse
    /// than not updating.
    ///
    /// This only serves someone who downloaded the editor over the web. A
    /// copy handed to them by Steam updates through Steam, and this finds out
    /// in a moment that it isn't one of those.
    /// </summary>
    public static class EditorUpdater
    {
        /// <summary>
        /// Where the updates are published.
        /// </summary>
        const string FEED = "https://assets.miriro.game/editor/releases";

        /// <summary>
        /// The public key a release is signed with, and whose signed hash the
        /// editor trusts. The half that signs them is MiriRo's alone; this is
        /// the other half of that, and it is no secret.
        /// </summary>
        const string SIGNING_KEY_MODULUS =
            "v1zcURL/9mKgC5KD45BhrcaxzKn3arlwdn4VOWWJ1QA4V1N+" +
            "H23LdHz5O9scQqEAjasiZCJ15MaYFER+dkuFWlgXFyEQm4BhbW" +
            "sJmRchO5cBSgCtU+E1TH5R4ULio2QVx4chb6OdfYoTsjSOIYcU" +
            "HP1p7Yas9nuo4C+dyhdscLdm19ocI7Ao71pzekzQyANhVbtKwE" +
            "OIXW4RYnU/vDjGPIr2emvlxCfnjy8GWQ4ZgEgri4oZMlM0BE+i" +
            "vBWEU7Lmbi4h6E84WB/aZorvJBWW6kJ/gMMvt21vU82z8Smj7z" +
            "LQ3MFsqq6xQXGqZeN4iZ3XLPvSys2o354ueAHqfyOW+0RA93wV" +
            "7PP9i9k5dygaDJseRoDdAdLK+EhQeGOCKL+ECjCU8ph2siMUmA" +
            "jmjFyipVXfb6k5x3apX6oiMmhNRweGhjHis0qLidQzoDuc9FNp" +
            "zuDFFuH1ZqwF7dH0PdBrr5zO3AoqZsWUlyjOn5bQSQx3p6s7Q2" +
            "XcvM7cwrEn/0Dn";

        /// <summary>
        /// What has been downloaded and is ready to land. null until then.
        /// </summary>
        public static string ReadyVersion { get; private set; }

        /// <summary>
        /// What is on its way down and the share of it that has arrived.
        /// </summary>
        public static string OfferedVersion { get; private set; }
        /// <summary>
        /// Written from the download's progress callback, which can run off the main thread, and
        /// read by UI code; volatile keeps each read current. Holds the last reported share, as a
        /// whole number.
        /// </summary>
        static volatile int _progress;
        public static int DownloadProgress => _progress;

        /// <summary>
        /// The check ended without there being a version to offer: a download
        /// that broke off, a package that would not pass.
        /// </summary>
        public static bool Failed { get; private set; }

        /// <summary>
        /// The installer is to restart the editor when it has put the update on.
        /// For an update the user asked for; the usual ones still land on close.
        /// </summary>
        static volatile bool _restartWanted;
        /// <summary>
        /// Read by the quitting handler when the editor closes, so a request made at any time
        /// before quitting still takes effect.
        /// </summary>
        public static bool RestartWanted => _restartWanted;

        /// <summary>
        /// Apply this update and start the version that comes out on disk once
        /// the editor quits.
        /// </summary>
        public static void RestartWhenReady()
        {
            // Only takes effect if an update has reached ReadyVersion. With nothing downloaded, no
            // quitting handler is registered and the flag does nothing.
            _restartWanted = true;
        }

        /// <summary>Is this a copy of the editor the user downloaded themselves, or one handed to them? Session-cached.</summary>
        public static bool IsDirectDownload
        {
            get
            {
                // The answer is fixed for the session, so the install check runs at most once. A
                // failed check is cached as false too.
                if (_isDirectDownload.HasValue) return _isDirectDownload.Value;
                bool s = false;
                // Inside the Unity editor there is no installed package, so the result stays false
                // without asking Velopack.
                if (!Application.isEditor)
                {
                    try { s = new UpdateManager(FEED).IsInstalled; }
                    catch (Exception ex) { Debug.LogWarning($"[Updater] Install check failed: {ex.Message}"); }
                }
                _isDirectDownload = s;
                return s;
            }
        }

        static bool? _isDirectDownload;

        /// <summary>
        /// Before any scene has loaded.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Boot()
        {
            // In the Unity editor there is no installed app for Velopack to hook, so startup stops
            // here.
            if (Application.isEditor) return;
            try
            {
                // Velopack's startup hook has to run before anything else in the process.
                // Auto-apply stays off so that a pending update never restarts the editor at
                // launch; updates land only on close.
                VelopackApp.Build()
                    .SetAutoApplyOnStartup(false)
                    .Run();
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[Updater] Startup hook failed: {ex.Message}");
                // If the hook fails, no check is made this session.
                return;
            }
            // Fire and forget: scene loading does not wait for the network. CheckAndDownload
            // catches and logs its own exceptions.
            _ = CheckAndDownload();
        }

        /// <summary>
        /// Find out what can be had, and put it on disk while the editor is open,
        /// so that closing the editor is all it takes to have it.
        /// </summary>
        static async Task CheckAndDownload()
        {
            // The environment variable, when set and not empty, replaces the built-in feed. It may
            // be a URL or a local folder; SignedByMiriRo handles both.
            string feed = Environment.GetEnvironmentVariable("PT_UPDATE_FEED");
            if (string.IsNullOrEmpty(feed)) feed = FEED;
            if (string.IsNullOrEmpty(feed)) return;

            try
            {
                // With downgrades allowed, a feed whose newest release is older than the running
                // one leads back to that release, and IsDowngrade reports it.
                var mgr = new UpdateManager(feed, new UpdateOptions { AllowVersionDowngrade = true });
                // A copy not installed through Velopack, such as a store copy, stops here quietly
                // with no version offered and Failed left false.
                if (!mgr.IsInstalled) return;

                UpdateInfo update = await mgr.CheckForUpdatesAsync().ConfigureAwait(false);
                if (update == null) { Debug.Log($"[Updater] Up to date ({mgr.CurrentVersion})."); return; }

                // OfferedVersion is set before the download starts, so a failure during the
                // download can still mark Failed in the catch below.
                string version = update.TargetFullRelease.Version.ToString();
                Debug.Log($"[Updater] {version} is {(update.IsDowngrade ? "the version rolled back to" : "available")}; downloading.");
                OfferedVersion = version;
                await mgr.DownloadUpdatesAsync(update, p => _progress = p, System.Threading.CancellationToken.None).ConfigureAwait(false);

                // The full package Velopack just saved. This file is the one hashed against the
                // manifest.
                string package = System.IO.Path.Combine(
                    VelopackLocator.Current.PackagesDir,
                    update.TargetFullRelease.FileName);

                // What got here has to be the release MiriRo published, as its
                // signed manifest says. A package that does not match is not applied.
                string signed = await SignedByMiriRo(feed, update.TargetFullRelease.FileName, package)
                    .ConfigureAwait(false);
                // A non-null result is the reason for the rejection. No quitting handler is added,
                // so nothing is applied on close.
                if (signed != null)
                {
                    Debug.LogWarning($"[Updater] {version} was NOT applied: {signed}");
                    Failed = true;
                    return;
                }

                // Land it on close, without asking.
                Application.quitting += () => mgr.WaitExitThenApplyUpdates(
                    update.TargetFullRelease, silent: true,
                    restart: _restartWanted, restartArgs: null);

                // Set only after the signature and hash both pass and the apply-on-close handler
                // is in place.
                ReadyVersion = version;
                Debug.Log($"[Updater] {version} is ready.");
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[Updater] Update check failed: {ex.Message}");
                // A failure before any version was offered, such as being offline or the feed
                // being unreachable, leaves Failed false. Only a failure partway through an
                // offered update counts.
                if (OfferedVersion != null) Failed = true;
            }
        }

        /// <summary>
        /// Confirm the release in the feed is the one MiriRo signed. Returns
        /// null when it is, and a reason when it is not.
        /// </summary>
        static async Task<string> SignedByMiriRo(string feed, string fileName, string package)
        {
            byte[] manifest;
            string signature;
            try
            {
                // An http or https feed fetches the manifest and its signature over the network.
                // Anything else is treated as a local folder holding both files.
                if (feed.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                {
                    using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
                    string root = feed.TrimEnd('/');
                    manifest = await http.GetByteArrayAsync(root + "/manifest.json").ConfigureAwait(false);
                    // The signature is base64 text. Trimming removes a trailing newline that would
                    // otherwise break the decode.
                    signature = (await http.GetStringAsync(root + "/manifest.json.sig").ConfigureAwait(false)).Trim();
                }
                else
                {
                    manifest = System.IO.File.ReadAllBytes(System.IO.Path.Combine(feed, "manifest.json"));
                    signature = System.IO.File.ReadAllText(System.IO.Path.Combine(feed, "manifest.json.sig")).Trim();
                }
            }
            catch (Exception ex) { return "no signed manifest (" + ex.Message + ")"; }

            // RSA with the fixed exponent 65537, the bytes 01 00 01, and the modulus above. The
            // signature covers the manifest bytes exactly as fetched, before any parsing.
            using (var key = RSA.Create())
            {
                key.ImportParameters(new RSAParameters
                {
                    Modulus  = Convert.FromBase64String(SIGNING_KEY_MODULUS),
                    Exponent = new byte[] { 0x01, 0x00, 0x01 },
                });
                bool ok;
                // A malformed base64 signature throws here and is counted as a failed signature.
                try   { ok = key.VerifyData(manifest, Convert.FromBase64String(signature),
                                            HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1); }
                catch { ok = false; }
                if (!ok) return "the manifest's signature is not MiriRo's";
            }

            string expected;
            // The manifest is expected to contain "files": { fileName: sha256-hex }. A missing
            // "files" object or a missing entry gives null instead of throwing.
            try   { expected = JObject.Parse(System.Text.Encoding.UTF8.GetString(manifest))["files"]?[fileName]?.ToString(); }
            catch { return "the manifest could not be read"; }
            if (string.IsNullOrEmpty(expected)) return "the manifest does not list " + fileName;

            string actual;
            // The package is hashed as lowercase hex with no dashes, for example "ab12…", and
            // compared to the manifest ignoring case.
            using (var sha = SHA256.Create())
            using (var f   = System.IO.File.OpenRead(package))
                actual = BitConverter.ToString(sha.ComputeHash(f)).Replace("-", "").ToLowerInvariant();
            return string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase)
                ? null : fileName + " is not the file MiriRo published";
        }
    }
}
