/*
 * Wraps one ClientWebSocket at a time. ConnectAsync replaces any current socket and starts a
 * background receive loop bound to that socket and its own cancellation source; CloseAsync
 * detaches, closes and disposes both. Each loop receives its socket and token as arguments, so an
 * old loop never reads from a newer connection. Fragments are joined into whole messages, and only
 * complete text messages reach OnMessage, on the receive loop. An exception from a handler is
 * logged and does not stop receiving.
 */
using Logging;
using System;
using System.Diagnostics;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace RestaurantApp
{
    /// <summary>
    /// A WebSocket connection that raises OnMessage for every text message received.
    /// </summary>
    public class RestAppWebSocketClient
    {
        private readonly Uri uri;
        private ClientWebSocket socket;
        private CancellationTokenSource receiveCancellation;

        public RestAppWebSocketClient(Uri uri)
        {
            this.uri = uri;
        }

        public event Action<string> OnMessage;

        /// <summary>
        /// False before the first connect, after CloseAsync, and once the connection has closed or
        /// failed.
        /// </summary>
        public bool IsConnected => socket?.State == WebSocketState.Open;

        /// <summary>
        /// Opens a new connection (closing any previous one) and starts receiving.
        /// </summary>
        public async Task ConnectAsync()
        {
            await CloseAsync();

            var newSocket = new ClientWebSocket();
            var cancellation = new CancellationTokenSource();
            // If the connect fails, the new socket and token are disposed and the exception is
            // rethrown. The previous connection is already closed by then, so the client is left
            // unconnected.
            try
            {
                await newSocket.ConnectAsync(uri, cancellation.Token);
            }
            catch
            {
                newSocket.Dispose();
                cancellation.Dispose();
                throw;
            }

            socket = newSocket;
            receiveCancellation = cancellation;
            // The receive task is not awaited; it ends on its own and reports errors only through
            // the log.
            _ = ReceiveAsync(newSocket, cancellation.Token);
        }

        /// <summary>
        /// Closes the connection, if any, and stops receiving.
        /// </summary>
        public async Task CloseAsync()
        {
            var oldSocket = socket;
            var cancellation = receiveCancellation;
            // The fields are cleared before any await, so a later ConnectAsync neither sees nor
            // closes the socket being shut down here.
            socket = null;
            receiveCancellation = null;

            if (oldSocket == null)
                return;

            try
            {
                // A close frame can be sent only in Open or CloseReceived; in any other state the
                // socket is just disposed.
                if (oldSocket.State == WebSocketState.Open || oldSocket.State == WebSocketState.CloseReceived)
                {
                    // Sending the close frame gets 5 seconds. A timeout is logged as a warning,
                    // and disposal follows in any case.
                    using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5)))
                    {
                        await oldSocket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, timeout.Token);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteLine(TraceLevel.Warning, ex.Message, "RestAppWebSocketClient->CloseAsync");
            }
            finally
            {
                // Cancelling ends the loop's pending receive, and the catches in ReceiveAsync
                // swallow the resulting cancellation or disposal exceptions.
                cancellation?.Cancel();
                cancellation?.Dispose();
                oldSocket.Dispose();
            }
        }

        private async Task ReceiveAsync(ClientWebSocket webSocket, CancellationToken token)
        {
            // Example: a 10,000-byte text message takes at least three reads of up to 4096 bytes.
            // The reads collect in message and are decoded once at EndOfMessage, so a UTF-8
            // character split between two reads still decodes correctly.
            var buffer = new byte[4096];
            using (var message = new MemoryStream())
            {
                try
                {
                    while (webSocket.State == WebSocketState.Open && !token.IsCancellationRequested)
                    {
                        WebSocketReceiveResult result = await webSocket.ReceiveAsync(new ArraySegment<byte>(buffer), token);
                        if (result.MessageType == WebSocketMessageType.Close)
                        {
                            // When the server starts the close, a close frame is sent back to
                            // complete the handshake.
                            if (webSocket.State == WebSocketState.CloseReceived)
                                await webSocket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, token);
                            break;
                        }

                        message.Write(buffer, 0, result.Count);
                        if (!result.EndOfMessage)
                            continue;

                        // Binary messages are read in full but discarded.
                        if (result.MessageType == WebSocketMessageType.Text)
                            RaiseMessage(Encoding.UTF8.GetString(message.ToArray()));

                        // The stream is reset rather than recreated, so its buffer is reused for
                        // the next message.
                        message.SetLength(0);
                    }
                }
                catch (OperationCanceledException)
                {
                }
                catch (ObjectDisposedException)
                {
                }
                catch (WebSocketException ex)
                {
                    // A dropped connection ends the loop with only a warning. Nothing reconnects,
                    // so callers watch IsConnected and call ConnectAsync again.
                    Log.WriteLine(TraceLevel.Warning, ex.Message, "RestAppWebSocketClient->ReceiveAsync");
                }
            }
        }

        private void RaiseMessage(string text)
        {
            try
            {
                OnMessage?.Invoke(text);
            }
            catch (Exception ex)
            {
                Log.WriteLine(TraceLevel.Error, ex.Message, "RestAppWebSocketClient->OnMessage");
            }
        }
    }
}
