/*
 * Tests the update path against signed files in the output's data folder. Eligibility and attempt
 * limits are checked with fixed clocks, signatures against a pinned certificate thumbprint, and
 * downloaded packages and feed entries against the policy. The startup entry in the user's Run key
 * is checked too. Each test builds its own policy from Policy, so changes made in one case don't
 * leak into the next.
 */
using System; using System.IO; using System.Linq; using System.Security.Cryptography; using System.Security.Cryptography.X509Certificates; using Microsoft.Win32; using Velopack; using Xunit;

public class NativeUpdatesTests {
  static readonly string Data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
  static readonly byte[] Content = File.ReadAllBytes(Path.Combine(Data, "policy.json")), Signature = File.ReadAllBytes(Path.Combine(Data, "policy.p7s"));
  static readonly string Pin = new X509Certificate2(Path.Combine(Data, "throwaway.pem")).Thumbprint;
  /// <summary>
  /// A baseline that passes every rule: enabled, expiring a day from now, a 64-character lowercase
  /// hash and a full rollout. Each case below breaks exactly one of these.
  /// </summary>
  static UpdatePolicy Policy() { return new UpdatePolicy { enabled = true, version = "0.5.1", sha256 = new string('a', 64), rolloutPercent = 100, expiresUtc = DateTime.UtcNow.AddDays(1).ToString("o") }; }
  static bool Eligible(Action<UpdatePolicy> change, string id = "test-device") { var policy = Policy(); change(policy); return NativeUpdates.Eligible(policy, id, DateTime.UtcNow); }
  [Fact] public void EligibleNeedsAnEnabledUnexpiredPolicyWithALowercaseHashAndTheCohortInTheRollout() {
    // Scans generated ids for one whose cohort is 0 and one whose cohort is not. The asserts show
    // a 1 percent rollout admits cohort 0 but not a non-zero cohort.
    string first = Enumerable.Range(0, 1000).Select(i => "device-" + i).First(id => NativeUpdates.Cohort(id) == 0), other = Enumerable.Range(0, 1000).Select(i => "device-" + i).First(id => NativeUpdates.Cohort(id) != 0);
    Assert.True(Eligible(p => { }));
    Assert.True(Eligible(p => p.rolloutPercent = 1, first)); Assert.False(Eligible(p => p.rolloutPercent = 1, other));
    // Rollouts of 0 and 101 percent are both refused.
    Assert.False(Eligible(p => p.rolloutPercent = 0)); Assert.False(Eligible(p => p.rolloutPercent = 101));
    Assert.False(Eligible(p => p.enabled = false)); Assert.False(Eligible(p => p.expiresUtc = DateTime.UtcNow.AddMinutes(-1).ToString("o")));
    // The hash must be exactly 64 characters and lowercase, so 64 uppercase or 63 lowercase
    // characters are refused.
    Assert.False(Eligible(p => p.sha256 = new string('A', 64))); Assert.False(Eligible(p => p.sha256 = new string('a', 63)));
  }
  [Fact] public void VerifyWithKeyTrustsOnlyThePinnedSignerAndUnchangedContent() {
    Assert.Equal("0.5.1", NativeUpdates.VerifyWithKey(Content, Signature, Pin).version);
    // A thumbprint other than the pinned one is refused before the content is trusted.
    Assert.Throws<InvalidOperationException>(() => NativeUpdates.VerifyWithKey(Content, Signature, new string('0', 40)));
    // Flipping the low bit of one byte makes the signature fail to verify. That is a
    // CryptographicException, distinct from the wrong-signer case.
    byte[] changed = (byte[])Content.Clone(); changed[2] ^= 1;
    Assert.Throws<CryptographicException>(() => NativeUpdates.VerifyWithKey(changed, Signature, Pin));
  }
  [Fact] public void CanAttemptTheSameVersionOnceADay() {
    // The record of the last attempt is JSON holding the version and its time.
    string last = "{\"version\":\"0.5.1\",\"atUtc\":\"" + DateTime.UtcNow.ToString("o") + "\"}";
    Assert.False(NativeUpdates.CanAttempt(last, "0.5.1", DateTime.UtcNow));
    // The same version is refused within the day and allowed 25 hours later. A new version is
    // allowed at once, and a record that can't be parsed blocks nothing.
    Assert.True(NativeUpdates.CanAttempt(last, "0.5.1", DateTime.UtcNow.AddHours(25)));
    Assert.True(NativeUpdates.CanAttempt(last, "0.5.2", DateTime.UtcNow));
    Assert.True(NativeUpdates.CanAttempt("{not json", "0.5.1", DateTime.UtcNow));
  }
  [Fact] public void VerifyPackageComparesTheSha256() {
    string file = Path.Combine(Sandbox.Data, "abc"); File.WriteAllText(file, "abc");
    // Passes only when the digest matches the file's SHA-256; a digest that differs must throw.
    NativeUpdates.VerifyPackage(file, "ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad");
    Assert.Throws<InvalidOperationException>(() => NativeUpdates.VerifyPackage(file, new string('0', 64)));
  }
  [Fact] public void ValidateAssetRefusesAnyFeedEntryThatDiffersFromThePolicy() {
    var policy = Policy();
    Func<VelopackAsset> asset = () => new VelopackAsset { PackageId = "ObvoTraPlayer", Version = SemanticVersion.Parse("0.5.1"), FileName = "ObvoTraPlayer-0.5.1-full.nupkg", Size = 1000, SHA256 = policy.sha256 };
    NativeUpdates.ValidateAsset(asset(), policy);
    // Each change must be refused: another package name, a path that climbs out of its folder, a
    // different hash, a zero size, and a size one byte over 100 MiB (104,857,601).
    foreach (Action<VelopackAsset> change in new Action<VelopackAsset>[] { a => a.FileName = "Other-0.5.1-full.nupkg", a => a.FileName = "../ObvoTraPlayer-0.5.1-full.nupkg", a => a.SHA256 = new string('b', 64), a => a.Size = 0, a => a.Size = 100L * 1024 * 1024 + 1 }) {
      var wrong = asset(); change(wrong); Assert.Throws<InvalidOperationException>(() => NativeUpdates.ValidateAsset(wrong, policy));
    }
  }
  /// <summary>
  /// The data folder's policy is accepted by VerifyWithKey only under the throwaway pin, and
  /// against it FeedTest must return 43.
  /// </summary>
  [Fact] public void FeedTestRefusesAPolicyNotSignedByTheReleaseKey() { Assert.Equal(43, NativeUpdateTests.FeedTest(Data)); }
  /// <summary>
  /// Opens, creating if needed, the product's key under the current user. It applies an optional
  /// change and returns the product's value, or null when none is set.
  /// </summary>
  static object Run(Action<RegistryKey> change = null) { using (RegistryKey run = Registry.CurrentUser.CreateSubKey(Program.RunKey)) { if (change != null) change(run); return run.GetValue(Program.ProductName); } }
  [Fact] public void RemoveStartupDeletesOnlyTheInstalledRunEntry() {
    object saved = Run();
    try {
      // An entry pointing at another executable survives; only the quoted installed path followed
      // by /run is deleted.
      Run(run => run.SetValue(Program.ProductName, "\"/elsewhere/ObvoTra.exe\" /run")); NativeUpdates.RemoveStartup(); Assert.NotNull(Run());
      Run(run => run.SetValue(Program.ProductName, Program.Quote(Program.Installed) + " /run")); NativeUpdates.RemoveStartup(); Assert.Null(Run());
    } finally { if (saved != null) Run(run => run.SetValue(Program.ProductName, saved)); }
  }
}
