/*
 * Checks that a Hotkey calls its stop action once per press, whether it comes as a message or from
 * polled key state, and that only one Hotkey may exist at a time.
 */
using System; using Xunit;

public class HotkeyTests {
  [Fact] public void StopsOncePerPressAndOnlyOneHotkeyLivesAtATime() {
    int stops = 0;
    using (var hotkey = new Hotkey(() => stops++)) {
      hotkey.HandleMessage(0x0312, new IntPtr(2)); Assert.Equal(0, stops);
      hotkey.HandleMessage(0x0312, new IntPtr(1)); Assert.Equal(1, stops);
      hotkey.CheckKeys(false, false, false); hotkey.CheckKeys(true, true, false); Assert.Equal(1, stops);
      // Holding all three keys across two polls stops only once; releasing one key rearms it, so
      // the next full press gives the third stop.
      hotkey.CheckKeys(true, true, true); hotkey.CheckKeys(true, true, true); Assert.Equal(2, stops);
      hotkey.CheckKeys(false, true, true); hotkey.CheckKeys(true, true, true); Assert.Equal(3, stops);
      Assert.Throws<InvalidOperationException>(() => new Hotkey(() => { }));
    }
    // Once the first Hotkey is disposed, a new one can be made again.
    using (new Hotkey(() => { })) { }
  }
}
