/*
 * Relays bytes between a local TCP client on the loopback port and a remote WebSocket server
 * derived from remoteHost. Start opens the listener and launches AcceptLoop in the background.
 * AcceptLoop hands each accepted connection to HandleClientAsync, which tries candidate WebSocket
 * URLs in turn and then pumps data in both directions until either side ends. Stop cancels the
 * shared token source and stops the listener, which ends the accept loop and signals running
 * sessions through their linked tokens.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace ZenteLin.Client
{
    public class WebSocketBridge
    {
        private readonly int port;
        private readonly string remoteHost;
        private readonly Action<string> log;
        private TcpListener listener;
        /// <summary>
        /// Created anew on each Start; its token is shared by the accept loop and every session, so
        /// one Cancel reaches all of them.
        /// </summary>
        private CancellationTokenSource cts;

        public bool IsActive { get; private set; }

        public WebSocketBridge(int port, string remoteHost, Action<string> log)
        {
            this.port = port;
            this.remoteHost = remoteHost;
            this.log = log;
        }

        public void Start()
        {
            try
            {
                // Binding to loopback only means the bridge accepts connections from this machine
                // alone.
                listener = new TcpListener(IPAddress.Loopback, port);
                listener.Start();
                cts = new CancellationTokenSource();
                IsActive = true;
                log($"WebSocketBridge listening on 127.0.0.1:{port} -> wss://ws.{remoteHost}/");
                // Fire-and-forget: Start returns as soon as the listener is up, and IsActive is
                // already true by then.
                Task.Run(() => AcceptLoop(cts.Token));
            }
            catch (SocketException ex)
            {
                // A SocketException here usually means the bind failed, so IsActive stays false
                // and no loop runs.
                log($"Port {port} already in use ({ex.Message}). Direct local server mode assumed.");
                IsActive = false;
            }
            catch (Exception ex)
            {
                log($"WebSocketBridge Start exception: {ex.Message}");
                IsActive = false;
            }
        }

        public void Stop()
        {
            try
            {
                // Cancel comes before stopping the listener so that AcceptLoop, when the pending
                // accept fails, sees the token cancelled and exits instead of logging and
                // retrying.
                cts?.Cancel();
                listener?.Stop();
                IsActive = false;
                log("WebSocketBridge stopped.");
            }
            catch { }
        }

        private async Task AcceptLoop(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                TcpClient tcpClient = null;
                bool shouldDelay = false;
                try
                {
                    tcpClient = await listener.AcceptTcpClientAsync();
                    log($"Accepted local Flash TCP connection on port {port}");
                    // Each client runs on its own task so the loop can immediately wait for the
                    // next connection.
                    _ = Task.Run(() => HandleClientAsync(tcpClient, token), token);
                }
                catch (ObjectDisposedException) { break; }
                catch (Exception ex)
                {
                    if (token.IsCancellationRequested) break;
                    log($"AcceptLoop error: {ex.Message}");
                    shouldDelay = true;
                }
                
                if (shouldDelay)
                {
                    // The half-second pause keeps a repeatedly failing accept from spinning the
                    // CPU and flooding the log.
                    await Task.Delay(500);
                }
            }
        }

        private async Task HandleClientAsync(TcpClient tcpClient, CancellationToken token)
        {
            tcpClient.NoDelay = true;
            var netStream = tcpClient.GetStream();
            ClientWebSocket ws = null;
            // Candidates are tried in this order; the first one that reaches Open wins.
            string[] hosts = {
                $"wss://ws.{remoteHost}/",
                $"wss://{remoteHost}/game-ws",
                $"wss://{remoteHost}/"
            };

            foreach (var h in hosts)
            {
                try
                {
                    ws = new ClientWebSocket();
                    ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(15);
                    log($"Connecting WebSocket to {h}");
                    // Each attempt gets its own 5 second timeout, so three failing hosts take at
                    // most about 15 seconds.
                    using (var connectCts = new CancellationTokenSource(TimeSpan.FromSeconds(5)))
                    {
                        await ws.ConnectAsync(new Uri(h), connectCts.Token);
                    }
                    if (ws.State == WebSocketState.Open)
                    {
                        log($"WebSocket connected successfully to {h}");
                        break;
                    }
                }
                catch (Exception ex)
                {
                    log($"Failed connecting to {h}: {ex.Message}");
                    // A failed socket cannot be reused, so it is disposed and cleared before the
                    // next attempt creates a fresh one.
                    ws?.Dispose();
                    ws = null;
                }
            }

            if (ws == null || ws.State != WebSocketState.Open)
            {
                log("ERROR: Could not establish WebSocket bridge connection to server.");
                try { tcpClient.Close(); } catch { }
                return;
            }

            // Disposal here runs once either pump finishes, closing both the WebSocket and the TCP
            // connection.
            using (ws)
            using (tcpClient)
            using (var combinedCts = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                // TCP -> WS Bridge
                var t1 = Task.Run(async () =>
                {
                    byte[] buffer = new byte[8192];
                    try
                    {
                        while (!combinedCts.Token.IsCancellationRequested)
                        {
                            // A read of zero bytes means the local client closed its side, which
                            // ends this direction.
                            int n = await netStream.ReadAsync(buffer, 0, buffer.Length, combinedCts.Token);
                            if (n <= 0) break;
                            // Each TCP read becomes one complete binary message, so message
                            // boundaries follow read sizes, not any application framing.
                            await ws.SendAsync(new ArraySegment<byte>(buffer, 0, n), WebSocketMessageType.Binary, true, combinedCts.Token);
                        }
                    }
                    catch { }
                    finally { combinedCts.Cancel(); }
                });

                // WS -> TCP Bridge
                var t2 = Task.Run(async () =>
                {
                    byte[] buffer = new byte[8192];
                    try
                    {
                        while (!combinedCts.Token.IsCancellationRequested && ws.State == WebSocketState.Open)
                        {
                            // A message larger than 8192 bytes arrives in several receives; each
                            // part is written to TCP as it comes, so the byte stream stays intact.
                            var result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), combinedCts.Token);
                            if (result.MessageType == WebSocketMessageType.Close)
                                break;
                            if (result.Count > 0)
                            {
                                await netStream.WriteAsync(buffer, 0, result.Count, combinedCts.Token);
                                await netStream.FlushAsync(combinedCts.Token);
                            }
                        }
                    }
                    catch { }
                    finally { combinedCts.Cancel(); }
                });

                // Either pump cancels combinedCts in its finally, which also stops the other pump;
                // waiting on the first to finish is therefore enough to end the session.
                await Task.WhenAny(t1, t2);
                log("Session stream ended. Closing connection.");
            }
        }
    }
}
