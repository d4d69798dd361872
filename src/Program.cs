/*
 * Runs a console front end for a queue clerk. Main starts MinaManager's acceptor and connector,
 * prints each pushed message, touches EvaluateManager.Instance so that the rating terminal is
 * opened, and then reads commands until input ends or "exit" is typed. Run turns each command and
 * its argument count into either a MessageManager message, which goes out through Send, or an
 * EvaluateManager call. Send wraps the message in a RequestModel and blocks until MinaManager
 * calls back, so commands run one at a time. StaticHelper.CurrentUser carries the logged-in clerk
 * between commands: a successful login sets it and a successful logout clears it.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TelsaVex.Models;
using TelsaVex.Services;

namespace TelsaVex
{
    #region class->Program|程序入口
    /// <summary>
    /// 程序入口: sets the service layer going, then reads the clerk's commands, one a line.
    /// </summary>
    public static class Program
    {
        private const string Usage = "commands: login <account> <password> | call | recall <ticket> | wait <ticket>"
            + " | process <ticket> | pause | movetype <ticket> <type code> | movewin <ticket> <window> | logout"
            + " | tips <seconds> <text> | evaluate <ticket> | changepwd <old> <new> | exit";

        /// <summary>How long a call waits for the server, in milliseconds.</summary>
        private const int CallTimeout = 3000;

        /// <summary>
        /// Gives null when the key is missing. It is sent with every request and is also passed as
        /// the window to the terminal's evaluate.
        /// </summary>
        private static readonly string WinNumber = ConfigurationManager.AppSettings["WinNumber"];

        /// <summary>This machine's address, sent with each request.</summary>
        private static readonly string Address = LocalAddress();

        public static void Main()
        {
            MinaManager.AcceptorInit();
            MinaManager.ConnectorInit();
            MinaManager.RevMessageEvent += msg => Console.WriteLine("<= " + msg);
            try
            {
                // The first use opens the terminal's port and starts the retry of FailData.xml.
                _ = EvaluateManager.Instance;
            }
            catch (Exception ex)
            {
                // The program goes on without the terminal; only the message is shown.
                Console.WriteLine(ex.Message);
            }
            Console.WriteLine(Usage);
            string line;
            // A line that is exactly "exit" after trimming ends the loop, and so does end of
            // input. "exit now" goes to Run instead, fails there and prints the usage.
            while ((line = Console.ReadLine()) != null && line.Trim() != "exit")
            {
                // RemoveEmptyEntries folds repeated spaces: "  recall   A001 " gives ["recall",
                // "A001"]. A blank line gives no entries and is skipped without a message.
                string[] args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (args.Length > 0 && !Run(args))
                {
                    Console.WriteLine(Usage);
                }
            }
            // Shuts down the connector, then the acceptor, then the terminal.
            MinaManager.ConnectorClose();
            MinaManager.AcceptorClose();
            EvaluateManager.Instance.Close();
        }

        /// <summary>
        /// Runs one command; false when it is unknown or lacks an argument.
        /// </summary>
        private static bool Run(string[] args)
        {
            // The user is read once, before the command runs, so a login's callback does not
            // change the account used by this call.
            UserInfo user = StaticHelper.CurrentUser;
            string account = user == null ? null : user.Account;
            // The switch key is the word plus its argument count. "recall A001" becomes "recall/1"
            // and a bare "call" stays "call", while "call x" becomes "call/1", matches no case and
            // leads to the usage text.
            switch (args.Length == 1 ? args[0] : args[0] + "/" + (args.Length - 1))
            {
                case "login/2":
                    // No one is logged in yet, so the account sent is the one being logged in. On
                    // success, reply.Data must be a JObject; it becomes the current user, and then
                    // the terminal is logged in.
                    Send(MessageManager.GetMsg_Login(args[1], args[2]), args[1], reply =>
                    {
                        StaticHelper.CurrentUser = ((JObject)reply.Data).ToObject<UserInfo>();
                        EvaluateManager.Instance.Login(0);
                    });
                    return true;
                case "call":
                    // Only call passes CallTimeout. That selects the overload with a call timeout,
                    // whose expiry text differs from the plain request timeout.
                    Send(MessageManager.GetMsg_Call(), account, null, CallTimeout);
                    return true;
                case "recall/1":
                    Send(MessageManager.GetMsg_ReCall(args[1]), account, null);
                    return true;
                case "wait/1":
                    Send(MessageManager.GetMsg_Wait(args[1]), account, null);
                    return true;
                case "process/1":
                    Send(MessageManager.GetMsg_Process(args[1]), account, null);
                    return true;
                case "pause":
                    Send(MessageManager.GetMsg_Pause(), account, null);
                    return true;
                case "movetype/2":
                    Send(MessageManager.GetMsg_MoveServerType(args[1], args[2]), account, null);
                    return true;
                case "movewin/2":
                    Send(MessageManager.GetMsg_MoveWin(args[1], args[2]), account, null);
                    return true;
                case "logout":
                    // Without a logged-in clerk, a no-login finish is sent with a null account,
                    // and there is nothing to clear.
                    if (user == null)
                    {
                        Send(MessageManager.GetMsg_NoLoginFinised(), null, null);
                        return true;
                    }
                    // The user is cleared only after a successful reply. After a failed logout,
                    // the clerk stays current.
                    Send(MessageManager.GetMsg_Finised(), account, reply =>
                    {
                        EvaluateManager.Instance.Logout();
                        StaticHelper.CurrentUser = null;
                    });
                    return true;
                case "evaluate/1":
                    // Goes straight to the rating terminal with a fixed prompt; the queue server
                    // is not asked.
                    EvaluateManager.Instance.Evaluate("请对本次服务进行评价", args[1], WinNumber);
                    return true;
                case "changepwd/2":
                    EvaluateManager.Instance.ChangePwd(account, args[1], args[2]);
                    return true;
            }
            int seconds;
            // tips is handled outside the switch because its text may have any number of words.
            // "tips 5 请稍候 片刻" gives 5 seconds and "请稍候 片刻" as both the shown and the spoken text.
            // A non-numeric second word falls through to false.
            if (args[0] == "tips" && args.Length > 2 && int.TryParse(args[1], out seconds))
            {
                string text = string.Join(" ", args.Skip(2));
                EvaluateManager.Instance.Tips(text, text, seconds, user != null);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Sends a queue command and waits until its reply, or the error's text, is printed; a
        /// successful reply then goes to onSuccess. A call timeout in milliseconds picks the
        /// ConnectorSend overload that takes one.
        /// </summary>
        private static void Send(string cmd, string account, Action<ResponseModel> onSuccess, int callTimeout = 0)
        {
            // Each request gets a fresh 32-hex-digit session id (the "N" format) and the local
            // time as its request time.
            RequestModel request = new RequestModel
            {
                Address = Address,
                WinNumber = WinNumber,
                Account = account,
                Cmd = cmd,
                Session = Guid.NewGuid().ToString("N"),
                RequestTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
            };
            // Whichever callback fires sets the event. WaitOne has no limit, so Send returns only
            // once MinaManager has called the success handler or the error handler.
            using (ManualResetEvent done = new ManualResetEvent(false))
            {
                MinaManager.SendSuccessHandle success = reply =>
                {
                    // A null reply is reported, and onSuccess is skipped.
                    if (reply == null)
                    {
                        Console.WriteLine("no readable reply");
                    }
                    else
                    {
                        Console.WriteLine("{0} {1} {2}", reply.Success, reply.Msg, JsonConvert.SerializeObject(reply.Data));
                        // onSuccess runs before done.Set. State it changes, such as CurrentUser,
                        // is therefore in place before the next command reads it.
                        if (reply.Success && onSuccess != null) { onSuccess(reply); }
                    }
                    done.Set();
                };
                MinaManager.SendErrorHandle error = msg =>
                {
                    Console.WriteLine(msg);
                    done.Set();
                };
                if (callTimeout > 0)
                {
                    MinaManager.ConnectorSend(request, success, error, callTimeout);
                }
                else
                {
                    MinaManager.ConnectorSend(request, success, error);
                }
                done.WaitOne();
            }
        }

        private static string LocalAddress()
        {
            IPAddress address = Dns.GetHostAddresses(Dns.GetHostName())
                .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
            return address == null ? IPAddress.Loopback.ToString() : address.ToString();
        }
    }
    #endregion
}
