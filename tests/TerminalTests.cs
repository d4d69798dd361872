/*
 * Tests a rating-terminal manager against fake peers: a socat pty pair stands in for the serial
 * terminal, and a local HttpListener stands in for the rating web server. TerminalPeers is built
 * once per test class. It points App's settings at both peers, reads what the manager writes to
 * the pty, and records each HTTP request. The test constructor resets the shared state left by
 * earlier tests: the acceptance rule, the kept-ratings file and the request queue. Terminal
 * replies go in through Reply, which writes the bytes and then fires the manager port's
 * DataReceived handler by reflection.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using RendaDex.Media.Constant;
using TelsaVex.Models;
using TelsaVex.Services;
using Xunit;

namespace TelsaVex.Tests
{
    /// <summary>
    /// The rating terminal's place, a socat pty pair whose other end the tests hold, and an HTTP
    /// listener at WebUrl; EvaluateManager.Instance opens its port once, for the whole run.
    /// </summary>
    public sealed class TerminalPeers : IDisposable
    {
        private static readonly Encoding Gb2312 = Encoding.GetEncoding("GB2312");
        private readonly string folder = Path.Combine(Path.GetTempPath(), "telsavex-" + Guid.NewGuid().ToString("N"));
        private readonly Process socat;
        private readonly SerialPort terminal;
        private readonly HttpListener web = new HttpListener();

        public TerminalPeers()
        {
            Directory.CreateDirectory(folder);
            string program = Path.Combine(folder, "eval"), other = Path.Combine(folder, "terminal");
            // socat links two raw, non-echoing ptys, with symlinks at program and other. Bytes the
            // manager writes to one end can be read from the other, and the reverse.
            socat = Process.Start("socat", string.Format("pty,raw,echo=0,link={0} pty,raw,echo=0,link={1}", program, other));
            // The symlinks appear asynchronously, so opening the terminal before they exist would
            // fail; waits up to 10 seconds.
            Assert.True(SpinWait.SpinUntil(() => File.Exists(program) && File.Exists(other), 10000), "socat made no pty pair");
            // A 10-second ReadTimeout makes Read throw a TimeoutException instead of blocking the
            // test forever when no message comes.
            terminal = new SerialPort(other, 115200) { ReadTimeout = 10000 };
            terminal.Open();

            int port;
            // Binding to port 0 lets the OS pick a free loopback port; disposing the client
            // releases it for the listener.
            using (TcpClient free = new TcpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                port = ((IPEndPoint)free.Client.LocalEndPoint).Port;
            }
            web.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
            web.Start();
            new Thread(Serve) { IsBackground = true }.Start();

            // These settings send the manager's serial traffic to the program pty and its rating
            // posts to the listener. They are set here, before the test constructor first touches
            // EvaluateManager.Instance.
            App.AppName = "TelsaVex";
            App.IsEvaluateSerialPort = true;
            App.EvaluateSerialPortName = program;
            App.WebUrl = string.Format("http://127.0.0.1:{0}/rate", port);
        }

        /// <summary>Whether the web server accepts a rating, by its ticket.</summary>
        public Func<string, bool> Accepts { get; set; }

        /// <summary>The path and query of each request that reached the web server.</summary>
        public BlockingCollection<string> Posted { get; } = new BlockingCollection<string>();

        public void Dispose()
        {
            // The manager's port is closed before socat is killed and the folder holding the pty
            // links is deleted.
            EvaluateManager.Instance.Close();
            terminal.Close();
            // Closing the listener makes GetContext throw, which ends the Serve loop.
            web.Close();
            socat.Kill();
            Directory.Delete(folder, true);
        }

        private void Serve()
        {
            try
            {
                while (true)
                {
                    HttpListenerContext context = web.GetContext();
                    // The URL is queued before the response is sent, so a test taking from Posted
                    // sees every request the server answered.
                    Posted.Add(context.Request.RawUrl);
                    // The status comes from the current Accepts rule applied to the ticket query
                    // value: 200 if accepted, 500 otherwise.
                    context.Response.StatusCode = Accepts(context.Request.QueryString["ticket"]) ? 200 : 500;
                    context.Response.Close();
                }
            }
            catch (Exception)
            {
                // The listener is closed.
            }
        }

        /// <summary>Reads one whole JSON message that arrived at the terminal's end, as GB2312 text.</summary>
        public string Read()
        {
            // Grows the buffer one byte at a time and returns the first prefix that parses as a
            // JSON object. For example, {"command":"logout"} returns at its 20th byte.
            List<byte> bytes = new List<byte>();
            while (true)
            {
                bytes.Add((byte)terminal.ReadByte());
                string text = Gb2312.GetString(bytes.ToArray());
                try
                {
                    JObject.Parse(text);
                    return text;
                }
                catch (Newtonsoft.Json.JsonReaderException)
                {
                }
            }
        }

        /// <summary>
        /// Writes a reply from the terminal, then raises DataReceived as .NET Framework does; Mono's
        /// SerialPort never raises it.
        /// </summary>
        public void Reply(string json)
        {
            byte[] bytes = Gb2312.GetBytes(json);
            terminal.Write(bytes, 0, bytes.Length);
            // Reads the manager's private serialPort field so the event is raised on the port it
            // actually listens to.
            SerialPort port = (SerialPort)typeof(EvaluateManager)
                .GetField("serialPort", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(EvaluateManager.Instance);
            // The bytes are already written when DataReceived is raised, so the handler can read
            // them. SerialData.Chars matches the normal event kind for incoming characters.
            object args = Activator.CreateInstance(typeof(SerialDataReceivedEventArgs),
                BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { SerialData.Chars }, null);
            typeof(SerialPort).GetMethod("OnDataReceived", BindingFlags.NonPublic | BindingFlags.Instance, null,
                new[] { typeof(SerialDataReceivedEventArgs) }, null).Invoke(port, new[] { args });
        }
    }

    public class TerminalTests : IClassFixture<TerminalPeers>
    {
        /// <summary>
        /// Kept ratings are read back from this file, which the constructor deletes before each
        /// test.
        /// </summary>
        private static readonly string FailData = Application.StartupPath + "\\FailData.xml";
        private readonly TerminalPeers peers;
        private readonly EvaluateManager manager;

        public TerminalTests(TerminalPeers peers)
        {
            this.peers = peers;
            // Resets the rule, since a test may leave the server refusing tickets.
            peers.Accepts = ticket => true;
            manager = EvaluateManager.Instance;
            File.Delete(FailData);
            // Drains requests left over from earlier tests so Take sees only this test's posts.
            while (peers.Posted.TryTake(out _))
            {
            }
        }

        private static string UnixMillis(DateTime time)
        {
            // Truncated Unix milliseconds; for example, 1970-01-01 00:00:01 UTC gives "1000".
            return ((long)(time.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds).ToString();
        }

        private static string[] KeptTickets()
        {
            // Tickets come back in the order GetDataFromXml returns them from the kept-ratings
            // file.
            return EvaluateManager.GetDataFromXml(FailData).Select(json => json.ticket).ToArray();
        }

        private static string Rating(string ticket, string clientTime)
        {
            // deviceId holds a space so the URL-encoding assertion can expect it as '+'.
            return "{\"command\":\"evaluateresult\",\"deviceId\":\"d 1\",\"groupId\":\"g\",\"account\":\"1001\",\"counterno\":\"1\",\"ticket\":\""
                + ticket + "\",\"score\":\"5\",\"scoreText\":\"非常满意\",\"clientTime\":\"" + clientTime + "\"}";
        }

        [Fact]
        public void Terminal_commands_arrive_as_gb2312_json_holding_only_the_keys_set()
        {
            manager.Tips("请稍候", "请稍候", 5, true);
            // The expected text fixes key order and output: the bool becomes showphoto "1" or "0",
            // and showtime stays a number.
            Assert.Equal("{\"command\":\"tips\",\"showtext\":\"请稍候\",\"soundtext\":\"请稍候\",\"showtime\":5,\"showphoto\":\"1\"}", peers.Read());
            manager.Tips("暂停服务", "暂停", 3, false);
            Assert.Equal("{\"command\":\"tips\",\"showtext\":\"暂停服务\",\"soundtext\":\"暂停\",\"showtime\":3,\"showphoto\":\"0\"}", peers.Read());
            manager.Evaluate("请评价", "A001", "1");
            Assert.Equal("{\"command\":\"evaluate\",\"soundtext\":\"请评价\",\"ticket\":\"A001\",\"counterno\":\"1\"}", peers.Read());
            manager.ChangePwd("1001", "123456", "654321");
            Assert.Equal("{\"command\":\"changepwd\",\"account\":\"1001\",\"pwd\":\"123456\",\"newPwd\":\"654321\"}", peers.Read());
            StaticHelper.CurrentUser = new UserInfo { Account = "1001", PhotoHash = "h1" };
            manager.Login(0);
            Assert.Equal("{\"command\":\"login\",\"account\":\"1001\",\"photoHash\":\"h1\"}", peers.Read());
            manager.Logout();
            Assert.Equal("{\"command\":\"logout\"}", peers.Read());
        }

        [Fact]
        public void A_login_reply_with_ret_2_sends_the_full_teller_record()
        {
            StaticHelper.CurrentUser = new UserInfo
            {
                Account = "1001", UserName = "张敏", UserID = "7", Job = "柜员", Sex = "女", Level = "5",
                Photo = Encoding.UTF8.GetBytes("照片"), PhotoHash = "h1",
            };
            peers.Reply("{\"command\":\"login\",\"ret\":\"2\"}");
            // The photo bytes are UTF-8 text, so the expected JSON shows them as that text.
            Assert.Equal("{\"command\":\"login\",\"account\":\"1001\",\"photoHash\":\"h1\",\"teller\":{\"code\":\"1001\",\"job\":\"柜员\","
                + "\"photo\":\"照片\",\"sex\":\"女\",\"star\":\"5\",\"id\":\"7\",\"name\":\"张敏\"}}", peers.Read());
        }

        [Fact]
        public void A_rating_is_posted_url_encoded_and_a_refused_one_is_kept_only_when_under_a_day_old()
        {
            string now = UnixMillis(DateTime.Now);
            peers.Reply(Rating("A001", now));
            // ignoreCase allows either hex case in the percent-encoded UTF-8 scoreText.
            // businessTypeCode is empty because the reply carries none.
            Assert.Equal("/rate?responderid=EvaluateResponder&action=evaluate&deviceid=d+1&groupId=g&account=1001&counterno=1&ticket=A001"
                + "&businessTypeCode=&score=5&scoreText=%e9%9d%9e%e5%b8%b8%e6%bb%a1%e6%84%8f&clientTime=" + now, QueueTests.Take(peers.Posted), ignoreCase: true);
            // An accepted rating leaves no kept-ratings file.
            Assert.False(File.Exists(FailData));

            peers.Accepts = ticket => false;
            peers.Reply(Rating("A002", now));
            // Both are refused, but A003 is two days old, so only A002 is expected to be kept.
            peers.Reply(Rating("A003", UnixMillis(DateTime.Now.AddDays(-2))));
            Assert.Equal(new[] { "A002" }, KeptTickets());
        }

        [Fact]
        public void The_retry_resends_each_kept_rating_once_and_keeps_one_refused_again_once()
        {
            foreach (string ticket in new[] { "A001", "A002", "A003" })
            {
                manager.SaveXml(new EvaluateJson
                {
                    deviceId = "d", groupId = "g", account = "1001", counterno = "1", ticket = ticket,
                    score = "5", scoreText = "满意", clientTime = UnixMillis(DateTime.Now),
                });
            }
            peers.Accepts = ticket => ticket != "A002";
            // The manager is expected to resend the three saved ratings in save order.
            manager.ReadXml(null, null);

            string[] posted = Enumerable.Range(0, 3).Select(i => HttpUtility.ParseQueryString(QueueTests.Take(peers.Posted).Split('?')[1])["ticket"]).ToArray();
            Assert.Equal(new[] { "A001", "A002", "A003" }, posted);
            // No fourth request within 500 ms shows that each kept rating is posted only once.
            Assert.False(peers.Posted.TryTake(out _, 500));
            Assert.Equal(new[] { "A002" }, KeptTickets());
        }

        [Fact]
        public void UnHex_reads_hex_pairs_past_separators_and_refuses_an_odd_count()
        {
            // Spaces and commas between hex pairs are skipped; "414" has an odd digit count and is
            // rejected.
            Assert.Equal("ABC", manager.UnHex("41 42,43", "GB2312"));
            Assert.Throws<ArgumentException>(() => manager.UnHex("414", "GB2312"));
        }
    }
}
