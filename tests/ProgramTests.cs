using System; using Xunit;

public class ProgramTests {
  [Fact] public void QuoteWrapsAPathAndRefusesOneThatBreaksOut() {
    Assert.Equal("\"C:\\A B\\chrome.exe\"", Program.Quote(@"C:\A B\chrome.exe"));
    foreach (string bad in new[] { "bad\"path", "bad\rpath", "bad\npath" }) Assert.Throws<ArgumentException>(() => Program.Quote(bad));
  }
  [Fact] public void IsOwnedTakesOnlyTheTopBrowserOfTheProfile() {
    Assert.True(Program.IsOwned("chrome.exe " + Program.BrowserArgs()));
    Assert.False(Program.IsOwned("chrome.exe --user-data-dir=\"C:\\Other\""));
    Assert.False(Program.IsOwned("chrome.exe " + Program.BrowserArgs() + " --type=renderer"));
  }
  [Fact] public void BrowserArgsKeepTheKeyInTheFragmentAndAllowAutoplay() {
    string args = Program.BrowserArgs();
    Assert.Contains("#network_key=" + NetworkReporter.Key + " ", args);
    Assert.Contains(" --autoplay-policy=no-user-gesture-required", args);
  }
}
