// Stands in for the Mina.NET package, which no package registry here serves. It holds only what
// TelsaVex.Services.MinaManager calls, and does the work over System.Net.Sockets UDP: one datagram a
// message, a filter chain between the socket and the handlers, and one session per remote endpoint.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Mina.Core.Buffer;
using Mina.Core.Filterchain;
using Mina.Core.Service;
using Mina.Core.Session;
using UdpSocket = System.Net.Sockets.Socket;

namespace Mina.Core.Buffer
{
    /// <summary>The bytes of one datagram.</summary>
    public class IoBuffer
    {
        internal IoBuffer(byte[] bytes)
        {
            Bytes = bytes;
        }

        internal byte[] Bytes { get; }

        public string GetString(Encoding encoding)
        {
            return encoding.GetString(Bytes);
        }
    }
}

namespace Mina.Core.Filterchain
{
    /// <summary>A step between the socket and the service's handlers.</summary>
    public interface IoFilter
    {
        /// <summary>What a received message becomes on its way to MessageReceived.</summary>
        IEnumerable<object> Received(IoSession session, object message);

        /// <summary>What a written message becomes on its way to the socket.</summary>
        object Writing(IoSession session, object message);
    }

    /// <summary>Received messages pass the filters first to last, written ones last to first.</summary>
    public class IoFilterChain
    {
        private readonly List<IoFilter> filters = new List<IoFilter>();

        /// <summary>
        /// The name is not kept in this stub, so a filter is added again under a name already in
        /// the chain; MINA refuses a duplicate name with an exception.
        /// </summary>
        public void AddLast(string name, IoFilter filter)
        {
            filters.Add(filter);
        }

        internal IEnumerable<object> Received(IoSession session, object message)
        {
            IEnumerable<object> messages = new[] { message };
            foreach (IoFilter filter in filters)
            {
                messages = messages.SelectMany(m => filter.Received(session, m)).ToList();
            }
            return messages;
        }

        internal object Writing(IoSession session, object message)
        {
            for (int i = filters.Count - 1; i >= 0; i--)
            {
                message = filters[i].Writing(session, message);
            }
            return message;
        }
    }
}

namespace Mina.Core.Session
{
    /// <summary>The exchange with one remote endpoint.</summary>
    public class IoSession
    {
        private readonly AbstractIoService service;
        private readonly ConcurrentDictionary<object, object> attributes = new ConcurrentDictionary<object, object>();

        internal IoSession(AbstractIoService service, UdpSocket socket, EndPoint remote)
        {
            this.service = service;
            Socket = socket;
            Remote = remote;
            LastIoTime = DateTime.Now;
        }

        internal UdpSocket Socket { get; }
        internal EndPoint Remote { get; }
        internal DateTime LastIoTime { get; set; }
        internal bool Closed { get; private set; }

        /// <summary>Sends the message, once the filters have made it an IoBuffer, as one datagram.</summary>
        public void Write(object message)
        {
            IoBuffer buffer = (IoBuffer)service.FilterChain.Writing(this, message);
            Socket.SendTo(buffer.Bytes, Remote);
        }

        /// <summary>Values kept with this session, by key, for its handlers and its caller.</summary>
        public object GetAttribute(object key)
        {
            object value;
            return attributes.TryGetValue(key, out value) ? value : null;
        }

        public void SetAttribute(object key, object value)
        {
            attributes[key] = value;
        }

        public bool ContainsAttribute(object key)
        {
            return attributes.ContainsKey(key);
        }

        /// <summary>
        /// The immediately flag is ignored here and both values close at once. In MINA, false first
        /// lets queued writes go out; Write here sends synchronously, so nothing is queued.
        /// </summary>
        public void Close(bool immediately)
        {
            if (Closed) { return; }
            Closed = true;
            service.Remove(this);
        }
    }

    public class IoSessionEventArgs : EventArgs
    {
        public IoSessionEventArgs(IoSession session)
        {
            Session = session;
        }

        public IoSession Session { get; }
    }

    public class IoSessionIdleEventArgs : IoSessionEventArgs
    {
        public IoSessionIdleEventArgs(IoSession session) : base(session)
        {
        }
    }

    public class IoSessionMessageEventArgs : IoSessionEventArgs
    {
        public IoSessionMessageEventArgs(IoSession session, object message) : base(session)
        {
            Message = message;
        }

        public object Message { get; }
    }

    public class IoSessionExceptionEventArgs : IoSessionEventArgs
    {
        public IoSessionExceptionEventArgs(IoSession session, Exception exception) : base(session)
        {
            Exception = exception;
        }

        public Exception Exception { get; }
    }
}

namespace Mina.Core.Service
{
    /// <summary>The filter chain and the events that the acceptor and the connector share.</summary>
    public abstract class AbstractIoService : IDisposable
    {
        public IoFilterChain FilterChain { get; } = new IoFilterChain();

        public event EventHandler<IoSessionEventArgs> SessionOpened;
        public event EventHandler<IoSessionMessageEventArgs> MessageReceived;
        public event EventHandler<IoSessionIdleEventArgs> SessionIdle;
        public event EventHandler<IoSessionExceptionEventArgs> ExceptionCaught;

        internal abstract void Remove(IoSession session);

        public abstract void Dispose();

        protected void OnOpened(IoSession session)
        {
            SessionOpened?.Invoke(this, new IoSessionEventArgs(session));
        }

        /// <summary>Passes a datagram through the filters to MessageReceived; a throw there goes to ExceptionCaught.</summary>
        protected void OnReceived(IoSession session, byte[] bytes)
        {
            session.LastIoTime = DateTime.Now;
            try
            {
                foreach (object message in FilterChain.Received(session, new IoBuffer(bytes)))
                {
                    MessageReceived?.Invoke(this, new IoSessionMessageEventArgs(session, message));
                }
            }
            catch (Exception ex)
            {
                OnException(session, ex);
            }
        }

        protected void OnIdle(IoSession session)
        {
            SessionIdle?.Invoke(this, new IoSessionIdleEventArgs(session));
        }

        protected void OnException(IoSession session, Exception exception)
        {
            ExceptionCaught?.Invoke(this, new IoSessionExceptionEventArgs(session, exception));
        }

        /// <summary>
        /// Reads datagrams until the socket is closed, calling tick about five times a second and
        /// failed for a socket error.
        /// </summary>
        protected static void ReadLoop(UdpSocket socket, Action<byte[], EndPoint> received, Action tick,
            Action<System.Net.Sockets.SocketException> failed)
        {
            byte[] buffer = new byte[65536];
            while (true)
            {
                try
                {
                    if (socket.Poll(200000, System.Net.Sockets.SelectMode.SelectRead))
                    {
                        EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                        int count = socket.ReceiveFrom(buffer, ref from);
                        received(buffer.Take(count).ToArray(), from);
                    }
                    tick();
                }
                catch (System.Net.Sockets.SocketException ex)
                {
                    failed(ex);
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
            }
        }

        protected static void Start(ThreadStart loop)
        {
            new Thread(loop) { IsBackground = true }.Start();
        }
    }
}

namespace Mina.Filter.Logging
{
    /// <summary>Traces each message that passes.</summary>
    public class LoggingFilter : IoFilter
    {
        public IEnumerable<object> Received(IoSession session, object message)
        {
            Trace.WriteLine("RECEIVED: " + message);
            return new[] { message };
        }

        public object Writing(IoSession session, object message)
        {
            Trace.WriteLine("SENT: " + message);
            return message;
        }
    }
}

namespace Mina.Filter.Codec
{
    /// <summary>Turns messages into bytes and back.</summary>
    public interface IProtocolCodecFactory
    {
        IoBuffer Encode(object message);

        IEnumerable<object> Decode(IoBuffer buffer);
    }

    public class ProtocolCodecFilter : IoFilter
    {
        private readonly IProtocolCodecFactory factory;

        public ProtocolCodecFilter(IProtocolCodecFactory factory)
        {
            this.factory = factory;
        }

        public IEnumerable<object> Received(IoSession session, object message)
        {
            IoBuffer buffer = message as IoBuffer;
            return buffer == null ? new[] { message } : factory.Decode(buffer);
        }

        public object Writing(IoSession session, object message)
        {
            return message is IoBuffer ? message : factory.Encode(message);
        }
    }
}

namespace Mina.Filter.Codec.TextLine
{
    /// <summary>A message is a line of text in the given encoding; a datagram can hold several.</summary>
    public class TextLineCodecFactory : Mina.Filter.Codec.IProtocolCodecFactory
    {
        private readonly Encoding encoding;

        public TextLineCodecFactory(Encoding encoding)
        {
            this.encoding = encoding;
        }

        public IoBuffer Encode(object message)
        {
            return new IoBuffer(encoding.GetBytes(message + "\n"));
        }

        public IEnumerable<object> Decode(IoBuffer buffer)
        {
            // Each datagram is split on its own here, so a last line without a line break is
            // delivered at once. MINA's text-line decoder instead holds such text back until its
            // delimiter arrives.
            return buffer.GetString(encoding).Split('\n')
                .Select(line => line.TrimEnd('\r'))
                .Where(line => line.Length > 0);
        }
    }
}

namespace Mina.Transport.Socket
{
    public class DatagramSessionConfig
    {
        public bool ReuseAddress { get; set; }
    }

    /// <summary>Listens on one UDP endpoint, with one session per sending endpoint.</summary>
    public class AsyncDatagramAcceptor : AbstractIoService
    {
        /// <summary>How long a session stays silent before SessionIdle is raised, again each time.</summary>
        private static readonly TimeSpan IdleTime = TimeSpan.FromSeconds(3);

        private readonly Dictionary<EndPoint, IoSession> sessions = new Dictionary<EndPoint, IoSession>();
        private UdpSocket socket;

        public DatagramSessionConfig SessionConfig { get; } = new DatagramSessionConfig();

        public void Bind(IPEndPoint local)
        {
            UdpSocket bound = new UdpSocket(local.AddressFamily, System.Net.Sockets.SocketType.Dgram, System.Net.Sockets.ProtocolType.Udp);
            bound.SetSocketOption(System.Net.Sockets.SocketOptionLevel.Socket,
                System.Net.Sockets.SocketOptionName.ReuseAddress, SessionConfig.ReuseAddress);
            bound.Bind(local);
            socket = bound;
            Start(() => ReadLoop(bound, Received, RaiseIdle, ex => Trace.WriteLine(ex)));
        }

        public void Unbind()
        {
            socket?.Close();
            socket = null;
            lock (sessions) { sessions.Clear(); }
        }

        public override void Dispose()
        {
            Unbind();
        }

        internal override void Remove(IoSession session)
        {
            lock (sessions) { sessions.Remove(session.Remote); }
        }

        private void Received(byte[] bytes, EndPoint from)
        {
            IoSession session;
            bool opened;
            lock (sessions)
            {
                opened = !sessions.TryGetValue(from, out session);
                if (opened)
                {
                    session = new IoSession(this, socket, from);
                    sessions[from] = session;
                }
            }
            if (opened) { OnOpened(session); }
            OnReceived(session, bytes);
        }

        /// <summary>
        /// Sessions count as idle after a fixed three seconds of silence here, whatever the
        /// configuration says. MINA raises idle events only for an idle time set on the session
        /// configuration, and that is off by default.
        /// </summary>
        private void RaiseIdle()
        {
            List<IoSession> idle;
            lock (sessions)
            {
                idle = sessions.Values.Where(s => DateTime.Now - s.LastIoTime >= IdleTime).ToList();
            }
            foreach (IoSession session in idle)
            {
                session.LastIoTime = DateTime.Now;
                OnIdle(session);
            }
        }
    }

    /// <summary>Opens a UDP socket connected to the remote endpoint for each session.</summary>
    public class AsyncDatagramConnector : AbstractIoService
    {
        private readonly List<IoSession> sessions = new List<IoSession>();

        /// <summary>
        /// Never read in this stub, because Connect finishes at once with no timeout. MINA uses
        /// this value to time out the connect that the future waits on.
        /// </summary>
        public int ConnectTimeoutInMillis { get; set; }

        public ConnectFuture Connect(IPEndPoint remote)
        {
            UdpSocket connected = new UdpSocket(remote.AddressFamily, System.Net.Sockets.SocketType.Dgram, System.Net.Sockets.ProtocolType.Udp);
            connected.Connect(remote);
            IoSession session = new IoSession(this, connected, remote);
            lock (sessions) { sessions.Add(session); }
            OnOpened(session);
            // A refused datagram comes back as a SocketException from the next receive.
            Start(() => ReadLoop(connected, (bytes, from) => OnReceived(session, bytes), () => { },
                ex => { if (!session.Closed) { OnException(session, ex); } }));
            return new ConnectFuture(session);
        }

        public override void Dispose()
        {
            lock (sessions)
            {
                foreach (IoSession session in sessions.ToList()) { session.Close(true); }
            }
        }

        internal override void Remove(IoSession session)
        {
            lock (sessions) { sessions.Remove(session); }
            session.Socket.Close();
        }
    }

    /// <summary>A UDP connect is done at once: Await hands back the session.</summary>
    public class ConnectFuture
    {
        internal ConnectFuture(IoSession session)
        {
            Session = session;
        }

        public IoSession Session { get; }

        public ConnectFuture Await()
        {
            return this;
        }
    }
}
