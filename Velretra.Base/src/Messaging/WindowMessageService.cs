/*
 * Implements control messaging over a named pipe per service name. The service keeps one server
 * pipe waiting, reads one line per connection, parses it as a ControlMessageType name and raises
 * ControlMessageReceived. The client connects, writes the enum name as a single line and closes.
 * The receive loop runs on a thread-pool task started in the constructor. Events are posted to the
 * SynchronizationContext captured at construction, or raised on the pool thread when there was
 * none. The loop and Dispose both touch _pipe and _isDisposed, so both are volatile.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;

namespace Velretra.Messaging
{
    /// <summary>
    /// サービス名の名前付きパイプで制御メッセージを受け取り、作成したスレッドの同期コンテキストでイベントを発生させる
    /// </summary>
    public class WindowMessageService : IWindowMessageService
    {
        private readonly string _serviceName;
        private readonly SynchronizationContext _context;
        private volatile bool _isDisposed;
        /// <summary>
        /// Holds the server instance that is waiting, or about to wait, for the next connection.
        /// Dispose closes this instance to break the wait.
        /// </summary>
        private volatile NamedPipeServerStream _pipe;

        public event EventHandler<ControlMessage> ControlMessageReceived;

        public WindowMessageService(string serviceName)
        {
            _serviceName = serviceName;
            // The context is captured here, so constructing the service on the UI thread makes
            // events arrive on the UI thread.
            _context = SynchronizationContext.Current;
            _pipe = CreatePipe();
            Task.Run(ReceiveLoop);
        }

        private async Task ReceiveLoop()
        {
            while (!_isDisposed)
            {
                // A local copy keeps hold of the connected pipe after _pipe is replaced by a fresh
                // one.
                var connectedPipe = _pipe;
                try
                {
                    await connectedPipe.WaitForConnectionAsync();
                    // 次の接続を待つパイプを先に作る（最後のパイプを閉じると待っている接続が切れるため）
                    _pipe = CreatePipe();
                    string line;
                    using (var reader = new StreamReader(connectedPipe))
                    {
                        line = await reader.ReadLineAsync();
                    }
                    // A client that closes without writing gives a null line, which fails to parse
                    // and is ignored.
                    if (Enum.TryParse(line, out ControlMessageType messageType))
                    {
                        Raise(new ControlMessage(messageType));
                    }
                }
                catch (Exception e) when (e is ObjectDisposedException || e is IOException)
                {
                    // After Dispose, the pending wait fails with one of these exceptions, and the
                    // loop ends quietly.
                    if (_isDisposed)
                    {
                        return;
                    }
                    Console.WriteLine($"WindowMessageService receive failed : {e}");
                    // 接続を待っていたパイプが壊れたら作り直す
                    if (_pipe == connectedPipe)
                    {
                        connectedPipe.Dispose();
                        _pipe = CreatePipe();
                    }
                }
            }
        }

        private NamedPipeServerStream CreatePipe()
        {
            // MaxAllowedServerInstances allows the next instance to be created while the previous
            // one is still being read.
            return new NamedPipeServerStream(_serviceName, PipeDirection.In, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        }

        private void Raise(ControlMessage message)
        {
            if (_context == null)
            {
                ControlMessageReceived?.Invoke(this, message);
            }
            else
            {
                _context.Post(_ => ControlMessageReceived?.Invoke(this, message), null);
            }
        }

        public void Dispose()
        {
            // The flag is set before the pipe is disposed, so the loop sees it when the wait
            // throws.
            _isDisposed = true;
            _pipe.Dispose();
        }
    }

    public class WindowMessageServiceFactory : IWindowMessageServiceFactory
    {
        public IWindowMessageService Create(string serviceName) => new WindowMessageService(serviceName);
    }

    public class WindowMessageClient : IWindowMessageClient
    {
        /// <summary>
        /// Both client calls give up on connecting after half a second.
        /// </summary>
        private const int ConnectTimeoutMilliseconds = 500;

        private readonly string _serviceName;

        public WindowMessageClient(string serviceName)
        {
            _serviceName = serviceName;
        }

        /// <summary>
        /// Connects and closes at once, which the service reads as a null line and ignores. Only
        /// timeouts and IO errors become false; other exceptions propagate.
        /// </summary>
        public bool DoesWindowMessageServiceExist()
        {
            try
            {
                using (var pipe = new NamedPipeClientStream(".", _serviceName, PipeDirection.Out))
                {
                    pipe.Connect(ConnectTimeoutMilliseconds);
                    return true;
                }
            }
            catch (Exception e) when (e is TimeoutException || e is IOException)
            {
                return false;
            }
        }

        /// <summary>
        /// Throws TimeoutException if no service accepts within the timeout. Disposing the writer
        /// flushes the line before the pipe closes.
        /// </summary>
        public void SendControlMessage(ControlMessage message)
        {
            using (var pipe = new NamedPipeClientStream(".", _serviceName, PipeDirection.Out))
            {
                pipe.Connect(ConnectTimeoutMilliseconds);
                using (var writer = new StreamWriter(pipe))
                {
                    writer.WriteLine(message.MessageType.ToString());
                }
            }
        }
    }
}
