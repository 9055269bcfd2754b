/*
 * Decides when a browser process needs restarting, based on a heartbeat token in its window title
 * and on whether the process responds, and allows at most one restart signal per ten minutes.
 */
using System;

internal sealed class PlayerHealth {
  int pid; string pulse; double changedAt, unresponsiveAt = -1, nextRecovery;
  internal void Reset() { pid = 0; pulse = null; unresponsiveAt = -1; }
  internal bool Observe(int processId, string title, bool responding, double now) {
    if (pid != processId) { Reset(); pid = processId; changedAt = now; }
    int token = (title ?? "").IndexOf("[AP:", StringComparison.Ordinal), end = token < 0 ? -1 : title.IndexOf(']', token);
    string beat = end > token ? title.Substring(token, end - token + 1) : null;
    if (beat != null && beat != pulse) { pulse = beat; changedAt = now; }
    if (responding) unresponsiveAt = -1; else if (unresponsiveAt < 0) unresponsiveAt = now;
    // Example: a "[AP:...]" token last changed at 100 s and unchanged at 220 s returns true and
    // blocks another true until 820 s. Reset does not clear that limit.
    if (!((pulse != null && now - changedAt >= 120) || (unresponsiveAt >= 0 && now - unresponsiveAt >= 120)) || now < nextRecovery) return false;
    nextRecovery = now + 600; return true;
  }
}
