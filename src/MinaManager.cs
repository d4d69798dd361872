/*
 * Handles the two UDP links with the queue server. AcceptorInit binds a datagram listener on
 * App.CaldeZoPort on all local addresses; each datagram it receives is decoded as GBK, logged and
 * raised as RevMessageEvent. ConnectorInit prepares a datagram connector with a UTF-8 text-line
 * codec. ConnectorSend uses it to open a new session to App.CaldeZoIP, write the request as JSON
 * and wait on a background thread for the reply, which the MessageReceived handler stores on that
 * session. ConnectorInit must run before any ConnectorSend. HasError and CanExit are shared static
 * flags, set by callers and by the acceptor handlers.
 */
using Mina.Core.Buffer;
using Mina.Core.Filterchain;
using Mina.Core.Service;
using Mina.Core.Session;
using Mina.Filter.Codec;
using Mina.Filter.Codec.TextLine;
using Mina.Filter.Logging;
using Mina.Transport.Socket;
using Microsoft.Win32;
using RendaDex.Media.Constant;
using RendaDex.Media.Localization;
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace TelsaVex.Services
{
    /// <summary>
    /// MINA连接管理
    /// </summary>
    public static class MinaManager
    {
        #region field->acceptor|接收器
        /// <summary>
        /// 接收器
        /// </summary>
        private static AsyncDatagramAcceptor acceptor = null;
        #endregion
        #region field->connector|连接器
        /// <summary>
        /// 连接器
        /// </summary>
        private static AsyncDatagramConnector connector = null;
        #endregion
        #region type->MessageSendHander|消息发送句柄.
        /// <summary>
        /// 消息发送句柄
        /// </summary>
        /// <param name="msg">内容</param>
        public delegate void MessageSendHander(string msg);
        #endregion
        #region event->RevMessageEvent|接收消息事件
        /// <summary>
        /// 接收消息事件.
        /// </summary>
        public static event MessageSendHander RevMessageEvent;
        #endregion
        #region property->HasError|异常
        /// <summary>
        /// 异常
        /// </summary>
        public static bool HasError { get; set; }
        #endregion
        #region property->CanExit|可以退出.
        /// <summary>
        /// 可以退出
        /// </summary>
        public static bool CanExit { get; set; }
        #endregion

        #region method->OnRevMessage|引发接收消息事件.
        /// <summary>
        /// 引发接收消息事件
        /// </summary>
        /// <param name="msg">消息</param>
        private static void OnRevMessage(string msg)
        {
            // Handlers run on the thread that delivered the datagram. An exception from a handler
            // reaches acceptor_MessageReceived's catch and is logged.
            if (RevMessageEvent != null)
            {
                RevMessageEvent(msg);
            }
        }
        #endregion

        #region method->AcceptorClose|关闭服务器.
        /// <summary>
        /// 关闭服务器
        /// </summary>
        public static void AcceptorClose()
        {
            try
            {
                // Both flags are reset even when no acceptor exists, and any failure while
                // unbinding is ignored.
                HasError = false;
                CanExit = false;
                if (acceptor == null) { return; }
                acceptor.Unbind();
                acceptor.Dispose();
                acceptor = null;
            }
            catch
            {
            }
        }
        #endregion
        #region method->AcceptorInit|初始化服务端服务.
        /// <summary>
        /// 初始化服务端服务
        /// </summary>
        /// <returns></returns>
        public static bool AcceptorInit()
        {
            try
            {
                // Each call puts a new acceptor in the field. The logger is its only filter, so
                // messages arrive as raw IoBuffer objects, not strings.
                acceptor = new AsyncDatagramAcceptor();
                acceptor.FilterChain.AddLast("logger", new LoggingFilter());
                acceptor.SessionConfig.ReuseAddress = true;
                acceptor.ExceptionCaught += acceptor_ExceptionCaught;
                acceptor.MessageReceived += acceptor_MessageReceived;
                acceptor.SessionIdle += acceptor_SessionIdle;
                acceptor.SessionOpened += acceptor_SessionOpened;
                // A bind failure is logged, and the method returns false instead of throwing.
                acceptor.Bind(new IPEndPoint(IPAddress.Any, App.CaldeZoPort));
                return true;
            }
            catch (Exception ex)
            {
                NTrace.LogError(App.AppName, ex);
                return false;
            }
        }
        /// <summary>
        /// 消息会话打开处理.
        /// </summary>
        /// <param name="sender">发送者</param>
        /// <param name="e">参数</param>
        private static void acceptor_SessionOpened(object sender, IoSessionEventArgs e)
        {
            try
            {
                Console.Write("SessionOpened");
            }
            catch (Exception ex)
            {
                NTrace.LogAppError(App.AppName, ex);
            }
        }

        /// <summary>
        /// 当会话处于空闲状态下的时候执行的
        /// </summary>
        /// <param name="sender">发送者</param>
        /// <param name="e">参数</param>
        private static void acceptor_SessionIdle(object sender, IoSessionIdleEventArgs e)
        {
            try
            {
                // Idle sessions are closed only after a caller sets CanExit, and closing one then
                // sets HasError.
                if (CanExit)
                {
                    e.Session.Close(true);
                    HasError = true;
                }
            }
            catch (Exception ex)
            {
                NTrace.LogAppError(App.AppName, ex);
            }
        }
        /// <summary>
        /// 当服务端接收到消息的时候执行的.
        /// </summary>
        /// <param name="sender">发送者</param>
        /// <param name="e">参数</param>
        private static void acceptor_MessageReceived(object sender, IoSessionMessageEventArgs e)
        {
            try
            {
                // Anything other than an IoBuffer is logged as an empty body and dropped.
                if (!(e.Message is IoBuffer))
                {
                    NTrace.LogAppMessage(App.AppName, LocalizationManager.Get("messagebodyisempty"));
                    return;
                }
                IoBuffer message = e.Message as IoBuffer;
                // Incoming datagrams are decoded as GBK, logged, and handed on to RevMessageEvent.
                string msg = message.GetString(System.Text.Encoding.GetEncoding("gbk"));
                NTrace.LogAppMessage(App.AppName, LocalizationManager.Get("parsedthemessage") +"=>{0}", msg);
                OnRevMessage(msg);
            }
            catch (Exception ex)
            {
                NTrace.LogAppError(App.AppName, ex);
            }
        }
        /// <summary>
        /// 监控到错误的时候执行的
        /// </summary>
        /// <param name="sender">发送者</param>
        /// <param name="e">参数</param>
        private static void acceptor_ExceptionCaught(object sender, IoSessionExceptionEventArgs e)
        {
            try
            {
                // Any session error sets HasError and closes that session before it is logged.
                HasError = true;
                e.Session.Close(true);
                NTrace.LogError(App.AppName, e.Exception);
            }
            catch (Exception ex)
            {
                NTrace.LogAppError(App.AppName, ex);
            }
        }
        #endregion
        #region method->ConnectorClose|关闭客户端.
        /// <summary>
        /// 关闭客户端
        /// </summary>
        public static void ConnectorClose()
        {
            try
            {
                // Does nothing if ConnectorInit never ran. After this call, ConnectorInit must run
                // again before the next send.
                if (connector == null) { return; }
                connector.Dispose();
                connector = null;
            }
            catch
            {
            }
        }
        #endregion
        #region method->ConnectorInit|初始化客户端.
        /// <summary>
        /// 初始化客户端
        /// </summary>
        public static void ConnectorInit()
        {
            // Connect attempts give up after 5000 ms. The text-line codec encodes outgoing strings
            // as UTF-8 lines and turns incoming data into strings, so e.Message below is text,
            // unlike on the acceptor side.
            connector = new AsyncDatagramConnector();
            connector.ConnectTimeoutInMillis = 5000;
            connector.FilterChain.AddLast("codec",
         new ProtocolCodecFilter(
           new TextLineCodecFactory(System.Text.Encoding.UTF8)));
            connector.FilterChain.AddLast("logger", new LoggingFilter());
            connector.SessionOpened += new System.EventHandler<Mina.Core.Session.IoSessionEventArgs>(
            (s, e) =>
            {
            });
            connector.ExceptionCaught += new System.EventHandler<IoSessionExceptionEventArgs>(
                (s, e) =>
                {
                    Console.WriteLine(e.Exception);
                    // A session error closes the session without setting isReceived, so the wait
                    // loop in ConnectorSend keeps going until its timeout and then reports it.
                    e.Session.Close(true);

                });
            connector.MessageReceived += new System.EventHandler<IoSessionMessageEventArgs>(
                (s, e) =>
                {
                    try
                    {
                        if (e.Message != null)
                        {
                            // The reply is kept on its own session, so overlapping requests each
                            // see theirs. Deserialization failures are logged, and the reply stays
                            // null. The finally block still marks the session as received, so
                            // success can be called with null.
                            e.Session.SetAttribute("responseModel", JsonConvert.DeserializeObject<ResponseModel>(e.Message.ToString()));
                            
                        }
                    }
                    catch (Exception ex)
                    {
                        NTrace.LogAppError(App.AppName, ex);
                    }
                    finally
                    {
                        e.Session.SetAttribute("isReceived", true);
                        e.Session.Close(true);//关闭此会话
                    }
                });
        }
        private static void ExceptionCaught(object sender, IoSessionExceptionEventArgs e)
        {
            try
            {
                NTrace.LogError(App.AppName, e.Exception);
            }
            catch (Exception ex)
            {
                NTrace.LogAppError(App.AppName, ex);
            }
        }

        #region 请求服务端
        /// <summary>
        /// Callbacks for ConnectorSend; both are called on its worker thread.
        /// </summary>
        public delegate void SendSuccessHandle(ResponseModel model);
        public delegate void SendErrorHandle(string msg);

        /// <summary>
        /// Connects to the queue server and writes the request. On failure, error gets
        /// Connectionfailed for a SocketException, else the exception's message, and the
        /// result is null.
        /// </summary>
        private static IoSession ConnectAndWrite(RequestModel request, SendErrorHandle error)
        {
            try
            {
                // Await blocks this background thread until the connect finishes. If ConnectorInit
                // has not run, connector is null, and the resulting NullReferenceException is
                // passed to error as its message.
                IoSession session = connector.Connect(new IPEndPoint(IPAddress.Parse(App.CaldeZoIP), App.CaldeZoPort)).Await().Session;
                session.Write(JsonConvert.SerializeObject(request));
                return session;
            }
            catch (Exception ex)
            {
                if (error != null)
                {
                    error(ex is SocketException ? LocalizationManager.Get("Connectionfailed") : ex.Message);
                }
                return null;
            }
        }

        /// <summary>
        /// Returns at once; success or error is called later on a background thread, so WinForms
        /// callers must marshal to the UI thread before touching controls. At most one of the two
        /// callbacks runs for each request.
        /// </summary>
        public static void ConnectorSend(RequestModel request, SendSuccessHandle success, SendErrorHandle error)
        {
            try
            {
                // Connect and Write run on a background thread, so their exceptions are caught
                // there. The catch blocks below only cover starting the thread.
                new Thread(new ParameterizedThreadStart((o) =>
                {
                    IoSession session = ConnectAndWrite(request, error);
                    if (session == null) { return; }
                    // App.RequestTimeout is in seconds here, and the session is checked every 100
                    // ms. With RequestTimeout 3, the budget of 3000 drops by 100 per check and
                    // times out after 30 sleeps, about three seconds. A value of 0 times out at
                    // the first check.
                    int remainingMillis = App.RequestTimeout * 1000;
                    while (true)
                    {
                        if (remainingMillis <= 1)
                        {
                            session.Close(true);
                            if (error != null)
                            {
                                error(LocalizationManager.Get("Requesttimedout"));
                            }
                            break;
                        }
                        // The timeout test runs before this one, so a reply that arrives during
                        // the final sleep is reported as a timeout.
                        if (session.ContainsAttribute("isReceived"))
                        {
                            if (success != null)
                            {
                                success(session.GetAttribute("responseModel") as ResponseModel);
                            }
                            break;
                        }
                        remainingMillis -= 100;
                        Thread.Sleep(100);
                    }
                })) { IsBackground = true }.Start();
            }
            catch (System.Net.Sockets.SocketException)
            {
                if (error != null)
                {
                    error(LocalizationManager.Get("Connectionfailed"));
                }
            }
            catch (Exception ex)
            {
                if (error != null)
                {
                    error(ex.Message);
                }
            }
        }

        /// <summary>
        /// Same flow as the overload above, except that requestTimeout is already in milliseconds
        /// and a timeout reports CallingTimeOut instead of Requesttimedout.
        /// </summary>
        public static void ConnectorSend(RequestModel request, SendSuccessHandle success, SendErrorHandle error,int requestTimeout)
        {
            try
            {
                new Thread(new ParameterizedThreadStart((o) =>
                {
                    IoSession session = ConnectAndWrite(request, error);
                    if (session == null) { return; }
                    // Values that are not a multiple of 100 round up: 250 becomes 150, then 50,
                    // then -50, so the timeout comes after three sleeps, about 300 ms.
                    int remainingMillis = requestTimeout;
                    while (true)
                    {
                        if (remainingMillis <= 1)
                        {
                            session.Close(true);
                            if (error != null)
                            {
                                error(LocalizationManager.Get("CallingTimeOut"));
                            }
                            break;
                        }
                        if (session.ContainsAttribute("isReceived"))
                        {
                            if (success != null)
                            {
                                success(session.GetAttribute("responseModel") as ResponseModel);
                            }
                            break;
                        }
                        remainingMillis -= 100;
                        Thread.Sleep(100);
                    }
                })) { IsBackground = true }.Start();
            }
            catch (System.Net.Sockets.SocketException)
            {
                if (error != null)
                {
                    error(LocalizationManager.Get("Connectionfailed"));
                }
            }
            catch (Exception ex)
            {
                if (error != null)
                {
                    error(ex.Message);
                }
            }
        }

        #endregion
        #endregion
    }
}
