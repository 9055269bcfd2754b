/*
 * Checks that StartupCountdown starts once when it reaches fifteen seconds. It also checks that a
 * cancel, or a check that returns false, keeps it from ever starting.
 */
using System; using System.Threading; using System.Threading.Tasks; using Xunit;

public class StartupCountdownTests {
  int starts, cancels;
  /// <summary>
  /// The callback's flag tells a start from a cancel, and each is counted in the fields.
  /// </summary>
  StartupCountdown Countdown(Func<StartupCountdown, Task<bool>> check = null) { return new StartupCountdown(start => { if (start) starts++; else cancels++; }, check); }
  [Fact] public void StartsOnceAtFifteenSeconds() {
    using (var countdown = Countdown()) {
      // At 14.99 seconds nothing starts; at 15 it starts, and 16 doesn't start it again.
      countdown.UpdateCountdown(TimeSpan.FromSeconds(14.99)); Assert.Equal(0, starts);
      countdown.UpdateCountdown(TimeSpan.FromSeconds(15)); countdown.UpdateCountdown(TimeSpan.FromSeconds(16)); Assert.Equal(1, starts);
    }
  }
  [Fact] public void ACancelBeforeOrDuringTheCheckWinsAndAFalseCheckNeverStarts() {
    // With no synchronization context, awaits resume on the thread pool, so blocking on
    // PrepareAsync below can't deadlock.
    SynchronizationContext.SetSynchronizationContext(null);
    using (var countdown = Countdown()) { countdown.CancelStartup(); countdown.UpdateCountdown(TimeSpan.FromSeconds(20)); }
    var gate = new TaskCompletionSource<bool>();
    using (var countdown = Countdown(window => gate.Task)) {
      Task prepare = countdown.PrepareAsync(); countdown.UpdateCountdown(TimeSpan.FromSeconds(99));
      // The check is still pending on the gate when the countdown passes its time. Cancelling
      // before the gate returns true must keep it from starting.
      countdown.CancelStartup(); gate.SetResult(true); prepare.GetAwaiter().GetResult(); countdown.UpdateCountdown(TimeSpan.FromSeconds(99));
    }
    using (var countdown = Countdown(window => Task.FromResult(false))) { countdown.PrepareAsync().GetAwaiter().GetResult(); countdown.UpdateCountdown(TimeSpan.FromSeconds(99)); }
    // None of the three countdowns started, and three cancels were counted across them.
    Assert.Equal(0, starts); Assert.Equal(3, cancels);
  }
}
