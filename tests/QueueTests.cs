/*
 * Tests MinaManager and MessageManager against a UDP socket on loopback that answers like the
 * queue server. The constructor binds that socket to a free port, points App's server address and
 * port at it, sets a one-second request timeout, and starts MinaManager's acceptor and connector;
 * Dispose closes them again. Tests run one at a time because App and MinaManager hold static state
 * that each test changes. The Answer thread records each datagram it gets and replies with a
 * ResponseModel that echoes the request's session. Take reads from the recorded requests and
 * replies, with a ten-second limit.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using RendaDex.Media.Constant;
using TelsaVex.Services;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TelsaVex.Tests
{
    /// <summary>
    /// MinaManager and MessageManager against a UDP peer on loopback that stands where the queue
    /// server does and answers each request with a ResponseModel line.
    /// </summary>
    public class QueueTests : IDisposable
    {
        private readonly UdpClient server = new UdpClient();
        private readonly BlockingCollection<string> requests = new BlockingCollection<string>();

        public QueueTests()
        {
            // ReuseAddress is set before Bind so that the port can be shared. AcceptorInit, called
            // below, is given App.CaldeZoPort, which is this same port.
            server.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            server.Client.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            App.AppName = "TelsaVex";
            App.CaldeZoIP = "127.0.0.1";
            App.CaldeZoPort = ((IPEndPoint)server.Client.LocalEndPoint).Port;
            // One second, so that the timeout test does not wait long.
            App.RequestTimeout = 1;
            MinaManager.AcceptorInit();
            MinaManager.ConnectorInit();
            new Thread(Answer) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            MinaManager.ConnectorClose();
            MinaManager.AcceptorClose();
            server.Close();
        }

        /// <summary>
        /// Fails the test with "nothing arrived" after ten seconds, rather than blocking for good
        /// when a reply never comes.
        /// </summary>
        internal static T Take<T>(BlockingCollection<T> items)
        {
            T item;
            Assert.True(items.TryTake(out item, 10000), "nothing arrived");
            return item;
        }

        private void Answer()
        {
            try
            {
                while (true)
                {
                    IPEndPoint from = null;
                    // Receive blocks until a datagram arrives. Closing the socket in Dispose makes
                    // it throw, and the catch below then ends the thread.
                    string text = Encoding.UTF8.GetString(server.Receive(ref from));
                    requests.Add(text);
                    RequestModel request = JsonConvert.DeserializeObject<RequestModel>(text);
                    // The reply's text is "已收到 " plus the command, and its session is the
                    // request's. For the login below, the text is "已收到 Q,1001,密码,".
                    ResponseModel reply = new ResponseModel { Success = true, Msg = "已收到 " + request.Cmd, Session = request.Session };
                    // Ends with a line break, one reply per line as the client's line codec splits
                    // them.
                    byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(reply) + "\n");
                    server.Send(bytes, bytes.Length, from);
                }
            }
            catch (Exception)
            {
                // The peer is closed.
            }
        }

        [Fact]
        public void A_queue_command_goes_as_one_utf8_line_and_its_reply_reaches_success()
        {
            BlockingCollection<ResponseModel> replies = new BlockingCollection<ResponseModel>();
            RequestModel request = new RequestModel { WinNumber = "1", Account = "1001", Cmd = MessageManager.GetMsg_Login("1001", "密码"), Session = "s1" };
            MinaManager.ConnectorSend(request, replies.Add, msg => replies.Add(new ResponseModel { Msg = msg }));

            // The request must reach the peer as its exact JSON plus a line break. The Chinese
            // password checks that the text survives as UTF-8.
            Assert.Equal(JsonConvert.SerializeObject(request) + "\n", Take(requests));
            ResponseModel reply = Take(replies);
            Assert.True(reply.Success);
            Assert.Equal("已收到 Q,1001,密码,", reply.Msg);
            Assert.Equal("s1", reply.Session);

            // Two requests at overlapping times each get their own reply.
            BlockingCollection<string> sessions = new BlockingCollection<string>();
            // s2 is sent, and the test waits until the peer has it before sending s3 through the
            // call overload. Each callback tags the reply it got, so a mixed-up match would show
            // as "s2:s3".
            MinaManager.ConnectorSend(new RequestModel { Cmd = MessageManager.GetMsg_Pause(), Session = "s2" }, r => sessions.Add("s2:" + r.Session), sessions.Add);
            Take(requests);
            MinaManager.ConnectorSend(new RequestModel { Cmd = MessageManager.GetMsg_Call(), Session = "s3" }, r => sessions.Add("s3:" + r.Session), sessions.Add, 3000);
            // Sorted, because the two replies may come back in either order.
            Assert.Equal(new[] { "s2:s2", "s3:s3" }, new[] { Take(sessions), Take(sessions) }.OrderBy(x => x));
        }

        [Fact]
        public void Each_message_has_four_fields_and_B_takes_a_window_third_or_a_business_type_fourth()
        {
            // Each message has four comma-separated fields: a letter, the ticket or account, a
            // window or password, and a business type.
            Assert.Equal("Q,1001,pw,", MessageManager.GetMsg_Login("1001", "pw"));
            Assert.Equal("T,,,", MessageManager.GetMsg_Call());
            Assert.Equal("P,A001,,", MessageManager.GetMsg_ReCall("A001"));
            Assert.Equal("F,A001,,", MessageManager.GetMsg_Wait("A001"));
            Assert.Equal("S,A001,,", MessageManager.GetMsg_Process("A001"));
            Assert.Equal("E,,,", MessageManager.GetMsg_Pause());
            Assert.Equal("L,,,", MessageManager.GetMsg_Finised());
            Assert.Equal("N,,,", MessageManager.GetMsg_NoLoginFinised());
            Assert.Equal("B,A001,2,", MessageManager.GetMsg_MoveWin("A001", "2"));
            Assert.Equal("B,A001,,03", MessageManager.GetMsg_MoveServerType("A001", "03"));
        }

        [Fact]
        public void A_request_without_reply_ends_in_the_timeout_text_of_its_overload()
        {
            // The port comes from a socket that is closed at once, so requests sent there get no
            // answer and every one times out.
            using (UdpClient unused = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                App.CaldeZoPort = ((IPEndPoint)unused.Client.LocalEndPoint).Port;
            }
            BlockingCollection<string> errors = new BlockingCollection<string>();
            // A caller that passes no error callback sees nothing when its request times out.
            MinaManager.ConnectorSend(new RequestModel { Cmd = MessageManager.GetMsg_Pause() }, reply => errors.Add("reply"), null);
            MinaManager.ConnectorSend(new RequestModel { Cmd = MessageManager.GetMsg_Call() }, reply => errors.Add("reply"), null, 500);
            MinaManager.ConnectorSend(new RequestModel { Cmd = MessageManager.GetMsg_Pause() }, reply => errors.Add("reply"), errors.Add);
            // The first two requests have no error callback, so only the third can add text. It
            // gives "请求超时" after the one-second request timeout, even though the 500 ms call timed
            // out earlier.
            Assert.Equal("请求超时", Take(errors));

            MinaManager.ConnectorSend(new RequestModel { Cmd = MessageManager.GetMsg_Call() }, reply => errors.Add("reply"), errors.Add, 500);
            // With a call timeout the expiry text is "呼叫超时", not the plain timeout text.
            Assert.Equal("呼叫超时", Take(errors));

            // A server address that Connect cannot take ends in the error callback, with its text.
            App.CaldeZoIP = "localhost";
            MinaManager.ConnectorSend(new RequestModel { Cmd = MessageManager.GetMsg_Pause() }, reply => errors.Add("reply"), errors.Add);
            // "localhost" is not an IP literal. The error callback must carry the same message
            // that IPAddress.Parse throws for it.
            Assert.Equal(Assert.Throws<FormatException>(() => IPAddress.Parse("localhost")).Message, Take(errors));
        }

        [Fact]
        public void A_pushed_gbk_datagram_reaches_RevMessageEvent_an_idle_session_closes_once_CanExit_is_set_and_closing_down_ends_it()
        {
            BlockingCollection<string> pushed = new BlockingCollection<string>();
            MinaManager.MessageSendHander handler = pushed.Add;
            MinaManager.RevMessageEvent += handler;
            try
            {
                using (UdpClient client = new UdpClient())
                {
                    // Pushed text is GBK-encoded and has no line break.
                    byte[] bytes = Encoding.GetEncoding("gbk").GetBytes("请A001到1号窗口");
                    // The peer holds 127.0.0.1 on this port; the acceptor gets what goes to other addresses.
                    client.Send(bytes, bytes.Length, new IPEndPoint(IPAddress.Parse("127.0.0.2"), App.CaldeZoPort));
                    Assert.Equal("请A001到1号窗口", Take(pushed));
                    Assert.False(MinaManager.HasError);

                    // Once CanExit is set, the silent acceptor session is expected to close and
                    // raise HasError within ten seconds.
                    MinaManager.CanExit = true;
                    Assert.True(SpinWait.SpinUntil(() => MinaManager.HasError, 10000));

                    // Closing down clears the flags, and nothing more is heard.
                    MinaManager.ConnectorClose();
                    MinaManager.AcceptorClose();
                    // Closing both sides resets HasError and CanExit.
                    Assert.False(MinaManager.HasError || MinaManager.CanExit);
                    client.Send(bytes, bytes.Length, new IPEndPoint(IPAddress.Parse("127.0.0.2"), App.CaldeZoPort));
                    // After the close, a new datagram must not reach the handler within one
                    // second.
                    Assert.False(pushed.TryTake(out _, 1000));
                }
            }
            finally
            {
                // RevMessageEvent is static, so the handler is removed even when an assert fails,
                // or it would outlive this test.
                MinaManager.RevMessageEvent -= handler;
            }
        }
    }
}
