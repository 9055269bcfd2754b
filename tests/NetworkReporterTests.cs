/*
 * Checks that FailureStatus turns a failed report into a short status naming the HTTP code, the
 * WebException status or the exception type, never the message.
 */
using System; using System.Net; using System.Net.Sockets; using Xunit;

public class NetworkReporterTests {
  static string Answer(int code) {
    // Binding to port 0 makes the OS pick a free port. It is read and released so the HttpListener
    // can take it.
    var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start(); int port = ((IPEndPoint)listener.LocalEndpoint).Port; listener.Stop();
    using (var server = new HttpListener()) {
      server.Prefixes.Add("http://127.0.0.1:" + port + "/"); server.Start();
      // The server answers the single request with the given code. GetResponse then throws a
      // WebException, which FailureStatus turns into text.
      server.GetContextAsync().ContinueWith(context => { context.Result.Response.StatusCode = code; context.Result.Response.Close(); });
      try { using (WebRequest.Create("http://127.0.0.1:" + port + "/").GetResponse()) { } return "answered"; }
      catch (Exception error) { return NetworkReporter.FailureStatus(error); }
    }
  }
  [Fact] public void FailureStatusNamesTheCauseButNeverTheMessage() {
    Assert.Equal("Reporter not linked yet (HTTP 401).", Answer(401));
    Assert.Equal("IP report rejected (HTTP 503).", Answer(503));
    Assert.StartsWith("Secure connection failed (TrustFailure).", NetworkReporter.FailureStatus(new WebException("test", WebExceptionStatus.TrustFailure)));
    // Nothing listens on loopback port 1, so the request fails to connect.
    var refused = Assert.Throws<WebException>(() => WebRequest.Create("http://127.0.0.1:1/").GetResponse());
    Assert.Equal("IP report could not connect (ConnectFailure).", NetworkReporter.FailureStatus(refused));
    // The exception's message must not appear; only its type name does.
    Assert.Equal("IP reporting failed (InvalidOperationException).", NetworkReporter.FailureStatus(new InvalidOperationException("private-key-must-not-appear")));
  }
}
