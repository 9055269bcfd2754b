/*
 * Checks that PlayerHealth reports a stalled process or one not responding, each judged from
 * repeated Observe calls with a clock in seconds.
 */
using Xunit;

public class PlayerHealthTests {
  [Fact] public void AStalledPulseIsReportedAfter120SecondsOfTheSameProcess() {
    var health = new PlayerHealth();
    Assert.False(health.Observe(1, "ObvoTra [AP:1]", true, 0));
    Assert.False(health.Observe(1, "ObvoTra [AP:1]", true, 119));
    Assert.True(health.Observe(1, "ObvoTra [AP:1]", true, 120));
    health = new PlayerHealth(); health.Observe(1, "ObvoTra [AP:1]", true, 0);
    // A new process id restarts the stall clock, so nothing is reported at 200 but it is at 320,
    // which is 120 seconds later.
    Assert.False(health.Observe(2, "ObvoTra [AP:1]", true, 200));
    Assert.True(health.Observe(2, "ObvoTra [AP:1]", true, 320));
  }
  [Fact] public void NotRespondingIsReportedAndRecoveryWaitsTenMinutesEvenAcrossReset() {
    var health = new PlayerHealth();
    Assert.False(health.Observe(1, null, false, 0));
    Assert.True(health.Observe(1, null, false, 120));
    // The report came at 120 and recovery is held until 720, ten minutes later, even though Reset
    // came between.
    health.Reset(); health.Observe(2, null, false, 121);
    Assert.False(health.Observe(2, null, false, 719));
    Assert.True(health.Observe(2, null, false, 720));
  }
}
