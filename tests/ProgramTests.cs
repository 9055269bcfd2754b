/*
 * Checks how Program quotes paths, builds and recognises its browser command line, and launches
 * and closes the browser. It also checks that Program signals a stop to a running player through a
 * named event.
 */
extern alias obvotra;
using System; using System.Diagnostics; using System.IO; using System.Linq; using System.Threading; using Xunit;
using StopEvent = obvotra::System.Threading.EventWaitHandle;

public class ProgramTests {
  [Fact] public void QuoteWrapsAPathAndRefusesOneThatBreaksOut() {
    Assert.Equal("\"C:\\A B\\chrome.exe\"", Program.Quote(@"C:\A B\chrome.exe"));
    foreach (string bad in new[] { "bad\"path", "bad\rpath", "bad\npath" }) Assert.Throws<ArgumentException>(() => Program.Quote(bad));
  }
  [Fact] public void IsOwnedTakesOnlyTheTopBrowserOfTheProfile() {
    Assert.True(Program.IsOwned("chrome.exe " + Program.BrowserArgs()));
    Assert.False(Program.IsOwned("chrome.exe --user-data-dir=\"C:\\Other\""));
    // A child process started with the same arguments plus a type flag is not the top browser.
    Assert.False(Program.IsOwned("chrome.exe " + Program.BrowserArgs() + " --type=renderer"));
  }
  [Fact] public void BrowserArgsKeepTheKeyInTheFragmentAndAllowAutoplay() {
    string args = Program.BrowserArgs();
    Assert.Contains("#network_key=" + NetworkReporter.Key + " ", args);
    Assert.Contains(" --autoplay-policy=no-user-gesture-required", args);
  }
  [Fact] public void TheWatchdogFindsTheBrowserItOpenedAndClosesIt() {
    string chrome = Path.Combine(Sandbox.Data, "Google", "Chrome", "Application", "chrome.exe"); Directory.CreateDirectory(Path.GetDirectoryName(chrome));
    // exec -a keeps the script's own path as the process's first argument, which the process
    // search matches by file name.
    File.WriteAllText(chrome, "#!/usr/bin/env bash\nexec -a \"$0\" perl -e 'sleep 600' -- \"$@\"\n"); Process.Start("chmod", "+x " + chrome).WaitForExit();
    Assert.Equal(chrome, Program.Chrome());
    Program.Launch(Program.Chrome(), Program.BrowserArgs());
    // Waits up to five seconds (50 polls of 100 ms) for the launched process to appear.
    for (int i = 0; i < 50 && Program.BrowserPids().Length == 0; i++) Thread.Sleep(100);
    Assert.Single(Program.BrowserPids());
    Program.CloseBrowser();
    Assert.Empty(Program.BrowserPids());
  }
  [Fact] public void SignalStopSetsTheRunningPlayersEventAndIgnoresAMissingOne() {
    // Reset clears any state left by an earlier run, and WaitOne(0) checks whether the event is
    // set without waiting.
    using (var stop = new StopEvent(false, EventResetMode.ManualReset, Program.StopName)) { stop.Reset(); Program.SignalStop(); Assert.True(stop.WaitOne(0)); }
    // Disposing the handle that made the event deletes its file, so here SignalStop finds no event
    // and must not throw.
    Program.SignalStop();
  }
}
