/*
 * Reports this computer's local IP address and connection type to the ObvoTra service from a
 * background thread, about once a minute, authenticating with a persistent key of 64 hex digits.
 * Each round finds the address with a UDP route probe, matches it to an active network interface,
 * posts a small JSON body and records a readable status. The Status property combines that status
 * with a freshly probed address. Dispose only sets the event the loop waits on, so the thread ends
 * at its next wait rather than in the middle of a request.
 */
using System; using System.Collections.Generic; using System.IO; using System.Linq; using System.Net; using System.Net.NetworkInformation; using System.Net.Sockets; using System.Text; using System.Text.RegularExpressions; using System.Threading;

sealed class NetworkReporter : IDisposable {
  readonly ManualResetEvent stopped = new ManualResetEvent(false);
  volatile string status = "Waiting for the first network report.";
  internal static readonly string Key = LoadKey();
  public NetworkReporter() { new Thread(Run) { IsBackground = true }.Start(); }
  void SetStatus(string value) { if (status == value) return; status = value; Program.Log("Network: " + value); }
  internal string Status { get { return status + "\nLocal address: " + (LocalAddress() ?? "Not detected"); } }
  /// <summary>
  /// Two GUIDs in "N" format give 64 lowercase hex digits. Test runs get a fresh key and never
  /// touch disk. Otherwise a stored key is reused only if it has exactly that shape, and any file
  /// error leaves the generated key unsaved, so the next start makes another.
  /// </summary>
  internal static string LoadKey() {
    string generated = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
    if (Environment.GetCommandLineArgs().Contains("/self-test") || Environment.GetCommandLineArgs().Contains("/update-feed-test")) return generated;
    try {
      Directory.CreateDirectory(Program.Root); string path = Path.Combine(Program.Root, "network-key");
      if (File.Exists(path)) { string stored = File.ReadAllText(path).Trim(); if (Regex.IsMatch(stored, "^[a-f0-9]{64}$")) return stored; }
      File.WriteAllText(path, generated);
    } catch { }
    return generated;
  }
  internal static string LocalAddress() {
    // Connecting a UDP socket sends nothing; it only makes the OS choose the outgoing route, whose
    // local address is read back. Probes are tried in order (IPv4 then IPv6 by default, or the
    // space-separated environment override), the first success wins, and the IPv6 scope suffix
    // after % is stripped.
    foreach (string target in (Environment.GetEnvironmentVariable("OBVOTRA_PROBE") ?? "8.8.8.8 2001:4860:4860::8888").Split(' ')) try {
      IPAddress address = IPAddress.Parse(target);
      using (Socket socket = new Socket(address.AddressFamily, SocketType.Dgram, ProtocolType.Udp)) {
        socket.Connect(new IPEndPoint(address, 53));
        return ((IPEndPoint)socket.LocalEndPoint).Address.ToString().Split('%')[0];
      }
    } catch { }
    return null;
  }
  internal static string Connection(string address) {
    foreach (NetworkInterface item in NetworkInterface.GetAllNetworkInterfaces()) {
      if (item.OperationalStatus != OperationalStatus.Up || !item.GetIPProperties().UnicastAddresses.Any(value => value.Address.ToString().Split('%')[0] == address)) continue;
      // An up interface that holds the address but has another type does not end the search; if no
      // match is Wi-Fi or Ethernet, the result is "other".
      if (item.NetworkInterfaceType == NetworkInterfaceType.Wireless80211) return "wifi";
      if (item.NetworkInterfaceType == NetworkInterfaceType.Ethernet) return "ethernet";
    }
    return "other";
  }
  void Run() {
    while (!stopped.WaitOne(0)) {
      int delay = 60000;
      try {
        string address = LocalAddress();
        string connection = address == null ? "null" : "\"" + Connection(address) + "\"";
        byte[] body = Encoding.UTF8.GetBytes("{\"ip\":" + (address == null ? "null" : "\"" + address + "\"") + ",\"connection\":" + connection + "}");
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create("https://obvotra.com/api/player/network/report");
        request.Method = "POST"; request.ContentType = "application/json"; request.AllowAutoRedirect = false; request.Timeout = 10000; request.ReadWriteTimeout = 10000;
        request.Headers["Authorization"] = "Bearer " + Key; request.ContentLength = body.Length;
        using (Stream stream = request.GetRequestStream()) stream.Write(body, 0, body.Length);
        using (request.GetResponse()) { }
        SetStatus(address == null ? "Connected to ObvoTra, but Windows could not find a local network address." : "Local IP reporting is working. Last successful check: " + DateTime.Now.ToString("G") + ".");
      } catch (Exception error) {
        SetStatus(FailureStatus(error));
        WebException web = error as WebException; HttpWebResponse response = web == null ? null : web.Response as HttpWebResponse;
        // A 401 retries after 10 seconds instead of 60. The error response is disposed here to
        // release its connection.
        if (response != null) { if (response.StatusCode == HttpStatusCode.Unauthorized) delay = 10000; response.Dispose(); }
      }
      if (stopped.WaitOne(delay)) break;
    }
  }
  internal static string FailureStatus(Exception error) {
    WebException web = error as WebException;
    if (web != null) {
      HttpWebResponse response = web.Response as HttpWebResponse;
      if (response != null) { int code = (int)response.StatusCode; return code == 401 ? "Reporter not linked yet (HTTP 401)." : "IP report rejected (HTTP " + code + ")."; }
      if (web.Status == WebExceptionStatus.TrustFailure || web.Status == WebExceptionStatus.SecureChannelFailure) return "Secure connection failed (" + web.Status + "). Windows may need certificate or TLS updates. Firefox playback uses a separate connection.";
      return "IP report could not connect (" + web.Status + ").";
    }
    return "IP reporting failed (" + error.GetType().Name + ").";
  }
  public void Dispose() { stopped.Set(); }
}
