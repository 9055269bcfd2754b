/*
 * Checks a signed update policy, downloads the matching player update with Velopack and applies it
 * at startup. It also registers or removes the per-user startup entry, shortcuts and uninstall
 * key, and holds self-tests for these checks. PrepareStartupAsync drives the update path: fetch
 * and verify the policy, test rollout eligibility, check the feed, download, hash the package,
 * re-fetch and re-check the policy, then apply. Each failure along that path ends as a logged
 * deferral and a false result. One NativeUpdates instance can run the startup check once, and
 * Dispose cancels any update still in progress.
 */
using System;
using System.IO;
using System.Management;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Globalization;
using System.Drawing;
using System.Drawing.Text;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using Velopack;
using Velopack.Logging;
using Velopack.Sources;

internal static class UpdateTrust { internal static readonly string Thumbprint = "C2710E093492C2D236311009CC4AC170BEAA3554"; }
internal sealed class NativeUpdates: IDisposable {
    const string Feed = "https://obvotra.example/updates/windows/";
    readonly CancellationTokenSource cancel = new CancellationTokenSource();
    readonly UpdateManager manager = new UpdateManager(Feed, new UpdateOptions { MaximumDeltasBeforeFallback = -1 });
    bool checkedStartup;
    string InstallId() {
        // The marker file is created once and then reread, so the ID and its rollout cohort stay
        // the same across runs.
        string marker = Path.Combine(Program.Root, "update-install-id"); Directory.CreateDirectory(Program.Root);
        if (!File.Exists(marker)) File.WriteAllText(marker, Guid.NewGuid().ToString("N"));
        return File.ReadAllText(marker).Trim();
    }
    /// <summary>
    /// The first two hash bytes form a value from 0 to 65535, and modulo 100 turns it into a cohort
    /// from 0 to 99 that depends only on the ID.
    /// </summary>
    internal static int Cohort(string id) { using (var sha = SHA256.Create()) { byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(id)); return ((h[0] << 8) | h[1]) % 100; } }
    /// <summary>
    /// Every condition must hold. With rolloutPercent 30, only cohorts 0 to 29 qualify, and 100
    /// admits every cohort. The hash must be 64 lowercase hex characters, which is the form
    /// VerifyPackage compares against. An expiry with no zone is read as UTC.
    /// </summary>
    internal static bool Eligible(UpdatePolicy p, string id, DateTime utc) { DateTime expiry; Version v; return p != null && p.enabled && p.rolloutPercent >= 1 && p.rolloutPercent <= 100 && Version.TryParse(p.version, out v) && p.sha256 != null && Regex.IsMatch(p.sha256, "^[a-f0-9]{64}$") && DateTime.TryParse(p.expiresUtc, null, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out expiry) && expiry > utc && Cohort(id) < p.rolloutPercent; }
    internal static UpdatePolicy Verify(byte[] content, byte[] signature) { return VerifyWithKey(content, signature, UpdateTrust.Thumbprint); }
    /// <summary>
    /// The signature is detached, so the JSON bytes are passed in separately. It must have exactly
    /// one signer whose certificate thumbprint matches the pin, ignoring case. CheckSignature(true)
    /// then checks the signature without building a chain. The JSON is deserialized only after both
    /// checks pass.
    /// </summary>
    internal static UpdatePolicy VerifyWithKey(byte[] content, byte[] signature, string pin) { if (string.IsNullOrEmpty(pin)) throw new InvalidOperationException("Release signing is not configured"); var cms = new SignedCms(new ContentInfo(content), true); cms.Decode(signature); if (cms.SignerInfos.Count != 1 || cms.SignerInfos[0].Certificate == null || !string.Equals(cms.SignerInfos[0].Certificate.Thumbprint, pin, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Release signer does not match"); cms.CheckSignature(true); return new JavaScriptSerializer().Deserialize<UpdatePolicy>(Encoding.UTF8.GetString(content)); }
    async Task<UpdatePolicy> Policy() {
        // Redirects are disabled, each request times out after 8 seconds and responses are capped
        // at 64 KB. Both files are requested before either status is checked, and a non-success
        // status throws.
        var handler = new HttpClientHandler(); handler.AllowAutoRedirect = false;
        using (var http = new HttpClient(handler)) { http.Timeout = TimeSpan.FromSeconds(8); http.MaxResponseContentBufferSize = 65536;
        using (var response = await http.GetAsync(Feed + "policy.json", cancel.Token)) using (var signedResponse = await http.GetAsync(Feed + "policy.p7s", cancel.Token)) { response.EnsureSuccessStatusCode(); signedResponse.EnsureSuccessStatusCode(); byte[] content = await response.Content.ReadAsByteArrayAsync(); byte[] signature = await signedResponse.Content.ReadAsByteArrayAsync(); return Verify(content, signature); } } }
    /// <summary>
    /// The stream hash is turned into lowercase hex with no dashes and compared exactly. For
    /// example, the three bytes "abc" hash to the test vector used in NativeUpdateTests.
    /// </summary>
    internal static void VerifyPackage(string path, string expected) { using (FileStream stream = File.OpenRead(path)) using (var sha = SHA256.Create())
        if (BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant() != expected) throw new InvalidOperationException("Signed package hash does not match"); }
    /// <summary>
    /// The feed's asset must match the signed policy in package ID, version, exact file name and
    /// hash. Its size must be between 1 byte and 100 MiB (104857600 bytes). Because the file name
    /// must match exactly, names like "../outside.nupkg" are rejected.
    /// </summary>
    internal static void ValidateAsset(VelopackAsset asset, UpdatePolicy policy) { if (asset.PackageId != "ObvoTraPlayer" ||
        asset.Version.ToString() != policy.version || asset.FileName != "ObvoTraPlayer-" + policy.version + "-full.nupkg" ||
        asset.Size <= 0 || asset.Size > 100L * 1024 * 1024 || !string.Equals(asset.SHA256, policy.sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Feed does not match the signed release policy"); }
    /// <summary>
    /// checkedStartup is set before any work, so later calls return false even if this one fails.
    /// </summary>
    public async Task<bool> PrepareStartupAsync(Action<string> status) { if (checkedStartup || cancel.IsCancellationRequested) return false; checkedStartup = true;
        if (!manager.IsInstalled || string.IsNullOrEmpty(UpdateTrust.Thumbprint)) return false;
        // The delay shares the cancellation token, so when CancelAfter fires it ends as canceled.
        // WhenAny then returns it and not the preparation task, so a slow update yields false.
        cancel.CancelAfter(TimeSpan.FromSeconds(90)); Task<bool> preparation = PrepareCoreAsync(status);
        if (await Task.WhenAny(preparation, Task.Delay(TimeSpan.FromSeconds(90), cancel.Token)) != preparation) { cancel.Cancel(); return false; }
        return await preparation; }
    /// <summary>
    /// Every exception in the update path is caught at the end, and only the exception type name is
    /// logged.
    /// </summary>
    async Task<bool> PrepareCoreAsync(Action<string> status) { try { Program.Log("Checking for a player update at startup"); UpdatePolicy policy = await Policy();
        string id = InstallId(); if (!Eligible(policy, id, DateTime.UtcNow)) return false;
        var update = await manager.CheckForUpdatesAsync(); cancel.Token.ThrowIfCancellationRequested();
        // Only a full release whose version equals the signed policy version is accepted.
        if (update == null || update.TargetFullRelease.Version.ToString() != policy.version) return false;
        VelopackAsset asset = update.TargetFullRelease; ValidateAsset(asset, policy);
        status("Downloading player update..."); await manager.DownloadUpdatesAsync(update, null, cancel.Token);
        // The name must have no directory part before it is joined to the packages folder.
        if (Path.GetFileName(asset.FileName) != asset.FileName) throw new InvalidOperationException("Invalid package filename");
        string packagePath = Path.Combine(Velopack.Locators.VelopackLocator.Current.PackagesDir, asset.FileName); VerifyPackage(packagePath, policy.sha256);
        Program.Log("Update downloaded: " + policy.version);
        // The policy is fetched again after the download. It must still be eligible and name the
        // same version and hash, which lets a withdrawn or changed release stop the install.
        UpdatePolicy current = await Policy(); if (!Eligible(current, id, DateTime.UtcNow) || current.version != policy.version || current.sha256 != policy.sha256) return false;
        VerifyPackage(packagePath, current.sha256); if (cancel.IsCancellationRequested) return false;
        string recovery = Path.Combine(Program.Root, "Recovery"); Directory.CreateDirectory(recovery);
        // Every other full package in the packages folder is copied into Recovery, overwriting
        // copies already there.
        foreach (string saved in Directory.GetFiles(Velopack.Locators.VelopackLocator.Current.PackagesDir, "*-full.nupkg")) if (!string.Equals(saved, packagePath, StringComparison.OrdinalIgnoreCase)) File.Copy(saved, Path.Combine(recovery, Path.GetFileName(saved)), true);
        string attemptPath = Path.Combine(Program.Root, "update-attempt.json");
        // The attempt record limits each version to one install attempt per 24 hours. It is
        // written before the update is applied, so a failed install does not retry on every start.
        if (File.Exists(attemptPath) && !CanAttempt(File.ReadAllText(attemptPath), policy.version, DateTime.UtcNow)) return false;
        // Velopack waits for this process to exit, applies the package and restarts with /run. The
        // true result reports that an update is being applied.
        File.WriteAllText(attemptPath, new JavaScriptSerializer().Serialize(new UpdateAttempt { version = policy.version, atUtc = DateTime.UtcNow.ToString("o") })); cancel.Token.ThrowIfCancellationRequested(); status("Installing update. ObvoTra will reopen shortly."); manager.WaitExitThenApplyUpdates(asset, true, true, new[] { "/run" }); return true; } catch (Exception ex) { Program.Log("Automatic update deferred: " + ex.GetType().Name); return false; } }
    internal sealed class UpdateAttempt { public string version { get; set; } public string atUtc { get; set; } }
    /// <summary>
    /// Returns true when there is no record, when it is for another version, when its time cannot
    /// be parsed, or when 24 hours or more have passed. Malformed JSON also returns true. A record
    /// made now allows nothing now but allows an attempt 25 hours later.
    /// </summary>
    internal static bool CanAttempt(string json, string version, DateTime now) { try { var attempt = new JavaScriptSerializer().Deserialize<UpdateAttempt>(json); DateTime last;
        return attempt == null || attempt.version != version || !DateTime.TryParse(attempt.atUtc, null, DateTimeStyles.RoundtripKind, out last) ||
            (now - last.ToUniversalTime()) >= TimeSpan.FromHours(24); } catch { return true; } }
    /// <summary>
    /// After signalling a stop, it waits up to 30 seconds for the per-user run mutex to prove the
    /// running player has exited. An abandoned mutex counts as acquired, and the mutex is released
    /// at once.
    /// </summary>
    public static void ConfigureInstall() { Program.SignalStop(); using (var mutex = new Mutex(false, @"Local\ObvoTra.Run." + Program.Sid)) { bool owned = false;
        try { try { owned = mutex.WaitOne(TimeSpan.FromSeconds(30)); } catch (AbandonedMutexException) { owned = true; } if (!owned) throw new InvalidOperationException("Stop the previous player before upgrading"); } finally { if (owned) mutex.ReleaseMutex(); } }
        Directory.CreateDirectory(Program.Root); using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Program.RunKey)) {
            string current = key.GetValue(Program.ProductName) as string;
            bool installedCopyPresent = File.Exists(Path.Combine(Program.Root, "ObvoTra.exe"));
            // The Run value is written if it already exists or if there is no ObvoTra.exe under
            // Root. If that copy is present and no value exists, the value is left unset.
            if (current != null || !installedCopyPresent) key.SetValue(Program.ProductName, Program.Quote(Program.Installed) + " /run"); }
        // The uninstall key is deleted only when its UninstallString points at ObvoTra.exe under
        // Root.
        bool ownedUninstall = false; using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Program.UninstallKey)) { string command = key == null ? null : key.GetValue("UninstallString") as string; ownedUninstall = command != null && command.IndexOf(Path.Combine(Program.Root, "ObvoTra.exe"), StringComparison.OrdinalIgnoreCase) >= 0; }
        if (ownedUninstall) Registry.CurrentUser.DeleteSubKeyTree(Program.UninstallKey, false);
        string start = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), Program.MenuName); Directory.CreateDirectory(start); Program.Shortcut(Path.Combine(start, "ObvoTra Player.lnk"), "/run"); Program.Shortcut(Path.Combine(start, Program.StopShortcut + ".lnk"), "/stop"); Program.Shortcut(Path.Combine(start, Program.UninstallShortcut + ".lnk"), "/uninstall"); Program.Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "ObvoTra Player.lnk"), "/run"); }
    /// <summary>
    /// The Run value is removed only if it contains the installed path. Shortcuts are deleted only
    /// when their target, read through WScript.Shell, equals that path, ignoring case.
    /// </summary>
    public static void RemoveStartup() { Program.SignalStop(); using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Program.RunKey)) { string value = key.GetValue(Program.ProductName) as string; if (value != null && value.Contains(Program.Installed)) key.DeleteValue(Program.ProductName, false); }
        string start = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), Program.MenuName);
        foreach (string path in new[] { Path.Combine(start, "ObvoTra Player.lnk"), Path.Combine(start, Program.StopShortcut + ".lnk"), Path.Combine(start, Program.UninstallShortcut + ".lnk"), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "ObvoTra Player.lnk") })
            if (File.Exists(path)) { dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")); dynamic shortcut = shell.CreateShortcut(path); if (string.Equals((string)shortcut.TargetPath, Program.Installed, StringComparison.OrdinalIgnoreCase)) File.Delete(path); } }
    /// <summary>
    /// Uninstalling is handed to Velopack's Update.exe with --uninstall.
    /// </summary>
    public static void Uninstall() { Program.Launch(Velopack.Locators.VelopackLocator.Current.UpdateExePath, "--uninstall"); }
    /// <summary>
    /// Cancelling here makes any later PrepareStartupAsync call return false and stops a running
    /// preparation at its next token check.
    /// </summary>
    public void Dispose() { cancel.Cancel(); }
}
internal static class NativeUpdateTests {
    /// <summary>
    /// Returns 0 when every check passes, otherwise a distinct number identifying the first failed
    /// check.
    /// </summary>
    internal static int Run() { var policy = new UpdatePolicy { enabled = true, version = "0.5.1", sha256 = new string('a', 64), rolloutPercent = 100, expiresUtc = DateTime.UtcNow.AddDays(1).ToString("o") };
        if (!NativeUpdates.Eligible(policy, "test-device", DateTime.UtcNow)) return 1;
        policy.rolloutPercent = 0; if (NativeUpdates.Eligible(policy, "test-device", DateTime.UtcNow)) return 2;
        policy.rolloutPercent = 100; policy.enabled = false; if (NativeUpdates.Eligible(policy, "test-device", DateTime.UtcNow)) return 3;
        policy.enabled = true; policy.expiresUtc = DateTime.UtcNow.AddDays(-1).ToString("o"); if (NativeUpdates.Eligible(policy, "test-device", DateTime.UtcNow)) return 4;
        if (NativeUpdates.Cohort("test-device") != NativeUpdates.Cohort("test-device")) return 5;
        // Arbitrary bytes must fail with some exception, whether in decoding or in the signer
        // check.
        try { NativeUpdates.Verify(new byte[] { 1 }, new byte[] { 2 }); return 6; } catch { } // wrong signer/signature is not trusted
        // A throwaway self-signed certificate signs the serialized policy with a SHA-256 digest,
        // so VerifyWithKey can be tested against its own thumbprint.
        using (var key = RSA.Create(2048)) { var request = new CertificateRequest("CN=ObvoTra test only", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            using (var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-1), DateTimeOffset.UtcNow.AddDays(1))) { byte[] content = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(policy));
                var signed = new SignedCms(new ContentInfo(content), true); signed.ComputeSignature(new CmsSigner(certificate) { DigestAlgorithm = new Oid("2.16.840.1.101.3.4.2.1") }); byte[] signature = signed.Encode();
                if (NativeUpdates.VerifyWithKey(content, signature, certificate.Thumbprint).version != policy.version) return 8;
                // An all-zero pin must fail the signer match with InvalidOperationException.
                try { NativeUpdates.VerifyWithKey(content, signature, new string('0', 40)); return 9; } catch (InvalidOperationException) { }
                // Flipping one content bit must fail CheckSignature with CryptographicException.
                content[0] ^= 1; try { NativeUpdates.VerifyWithKey(content, signature, certificate.Thumbprint); return 10; } catch (CryptographicException) { }
            } }
        string last = new JavaScriptSerializer().Serialize(new NativeUpdates.UpdateAttempt { version = "0.5.1", atUtc = DateTime.UtcNow.ToString("o") });
        // A record made just now blocks the same version, allows it 25 hours later and never
        // blocks another version.
        if (NativeUpdates.CanAttempt(last, "0.5.1", DateTime.UtcNow)) return 11;
        if (!NativeUpdates.CanAttempt(last, "0.5.1", DateTime.UtcNow.AddHours(25))) return 12;
        if (!NativeUpdates.CanAttempt(last, "0.5.2", DateTime.UtcNow)) return 13;
        string file = Path.Combine(Path.GetTempPath(), "ObvoTra-hash-test-" + Guid.NewGuid().ToString("N"));
        // "abc" must match its known SHA-256 and fail against zeros. The temporary file is removed
        // in either case.
        try { File.WriteAllText(file, "abc"); NativeUpdates.VerifyPackage(file, "ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad"); try { NativeUpdates.VerifyPackage(file, new string('0', 64)); return 7; } catch (InvalidOperationException) { } }
        finally { File.Delete(file); } return 0; }
    /// <summary>
    /// Runs the whole feed path against a local folder holding policy.json, policy.p7s and the
    /// release files. It returns 0 on success or a number from 41 to 45 for the failing step.
    /// </summary>
    internal static int FeedTest(string source) { string temp = Path.Combine(Path.GetTempPath(), "ObvoTra-feed-test-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(temp);
        try { UpdatePolicy policy = NativeUpdates.Verify(File.ReadAllBytes(Path.Combine(source, "policy.json")), File.ReadAllBytes(Path.Combine(source, "policy.p7s")));
            // The test locator pretends version 0.4.9 is installed and uses the temporary folder
            // as its packages directory, so downloads land there.
            var locator = new Velopack.Locators.TestVelopackLocator("ObvoTraPlayer", "0.4.9", temp, null); var manager = new UpdateManager(new SimpleFileSource(new DirectoryInfo(source)), new UpdateOptions { ExplicitChannel = "win", MaximumDeltasBeforeFallback = -1 }, locator);
            var info = manager.CheckForUpdatesAsync().GetAwaiter().GetResult(); if (info == null || info.TargetFullRelease.Version.ToString() != policy.version) return 41;
            NativeUpdates.ValidateAsset(info.TargetFullRelease, policy);
            // The file name and then the hash are tampered with in turn. Each must be rejected,
            // and the original value is restored before the next check.
            var asset = info.TargetFullRelease; string original = asset.FileName; asset.FileName = "../outside.nupkg"; try { NativeUpdates.ValidateAsset(asset, policy); return 44; } catch (InvalidOperationException) { } asset.FileName = original;
            string oldHash = asset.SHA256; asset.SHA256 = new string('0', 64); try { NativeUpdates.ValidateAsset(asset, policy); return 45; } catch (InvalidOperationException) { } asset.SHA256 = oldHash;
            manager.DownloadUpdatesAsync(info).GetAwaiter().GetResult(); NativeUpdates.VerifyPackage(Path.Combine(temp, info.TargetFullRelease.FileName), policy.sha256);
            // A locator already at the policy version must see no update.
            var newer = new Velopack.Locators.TestVelopackLocator("ObvoTraPlayer", policy.version, temp, null); if (new UpdateManager(new SimpleFileSource(new DirectoryInfo(source)), new UpdateOptions { ExplicitChannel = "win" }, newer).CheckForUpdatesAsync().GetAwaiter().GetResult() != null) return 42; return 0; }
        catch (Exception ex) { Program.Log("Feed self-test failed: " + ex); return 43; } finally { Directory.Delete(temp, true); } }
}
