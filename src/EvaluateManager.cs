/*
 * Relays teller login, logout, password changes, prompts and rating requests to a rating terminal
 * over a serial port as GB2312-encoded JSON, and forwards the ratings the terminal returns to the
 * web server. Each command method fills an EvaluateJson and passes it to Send, which writes it
 * from a pool task. Replies arrive through Received, which either answers a login reply by sending
 * the fuller login or passes a rating to PostEvaluateResult. Ratings the server does not accept
 * are appended to FailData.xml in the startup folder, and a one-minute timer runs ReadXml to empty
 * that file and resend each record. SaveXml and the clearing step in ReadXml share one static
 * lock, so they do not edit the file at the same time.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading.Tasks;
using System.Timers;
using System.Web;
using System.Windows.Forms;
using System.Xml;
using TelsaVex.Models;
using RendaDex.Media.Constant;
using Newtonsoft.Json;
using System.Threading;
using System.IO;

namespace TelsaVex.Services
{
    public class EvaluateManager
    {
        /// <summary>
        /// Created on the first read of Instance, which also calls Open. The instance is stored
        /// before Open runs, so if opening the port throws, later reads return the same instance
        /// and do not call Open again.
        /// </summary>
        private static EvaluateManager instance;
        public static EvaluateManager Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new EvaluateManager();
                    instance.Open();
                }
                return instance;
            }
        }

        NLog.Logger nlog = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Fixed at 115200 baud, no parity, 8 data bits and one stop bit. The port name is read
        /// from App.EvaluateSerialPortName when the manager is constructed.
        /// </summary>
        private SerialPort serialPort = new SerialPort(App.EvaluateSerialPortName, 115200
          , Parity.None, 8, StopBits.One);

        private System.Timers.Timer retryTimer = new System.Timers.Timer();

        public EvaluateManager()
        {
            // Subscribed in the constructor, before Instance calls Open. SerialPort raises this
            // event on a secondary thread, not the UI thread.
            serialPort.DataReceived += new SerialDataReceivedEventHandler(Received);





            // Fires every 60000 ms and runs ReadXml on a timer thread. It starts whether or not
            // the serial link is enabled, so stored ratings are retried either way.
            retryTimer.Interval = 60000;
            retryTimer.Elapsed += ReadXml;
            retryTimer.Start();
           
        }


        /// <summary>
        /// 0=本机登录  1=他机登录
        /// </summary>
        /// <param name="mode"></param>
        public void Login(int mode)
        {

            //如果登录不成功则直接return
            if (StaticHelper.CurrentUser == null) { return; }
            // Mode 0 sends only the account and the photo hash; any other mode also sends a Teller
            // with the full profile. Received calls Login(1) when the terminal answers a login
            // with ret "2", so the usual sequence is Login(0), the reply, then Login(1).
            if (mode == 0)
            {
                //本机登录
                EvaluateJson data = new EvaluateJson();
                data.command = "login";
                data.account = StaticHelper.CurrentUser.Account;
                data.photoHash = StaticHelper.CurrentUser.PhotoHash;
                Send(data);
                return;

            }
            else//他机登录
            {
                // The photo is decoded from its stored bytes as UTF-8 text. A null Photo makes
                // GetString throw, and that exception reaches the caller.
                Teller teller = new Teller();
                teller.code = StaticHelper.CurrentUser.Account;
                teller.job = StaticHelper.CurrentUser.Job;
                teller.photo = System.Text.Encoding.UTF8.GetString(StaticHelper.CurrentUser.Photo);
                teller.sex = StaticHelper.CurrentUser.Sex;
                teller.star = StaticHelper.CurrentUser.Level;
                teller.id = StaticHelper.CurrentUser.UserID;
                teller.name = StaticHelper.CurrentUser.UserName;


                // The fuller login repeats the account and photo hash next to the teller object.
                EvaluateJson data = new EvaluateJson();
                data.command = "login";
                data.account = StaticHelper.CurrentUser.Account;
                data.photoHash = StaticHelper.CurrentUser.PhotoHash;
                data.teller = teller;
                Send(data);
            }
        }

        /// <summary>
        /// 注销
        /// </summary>
        public void Logout()
        {
            // Only the command is set; Send's serializer settings leave out the fields that stay
            // null.
            EvaluateJson data = new EvaluateJson();
            data.command = "logout";
            Send(data);
        }

        /// <summary>
        /// 修改用户密码
        /// </summary>
        /// <param name="account">账号</param>
        /// <param name="pwd">原始密码</param>
        /// <param name="newPwd">新密码</param>
        public void ChangePwd(string account, string pwd, string newPwd)
        {
            EvaluateJson data = new EvaluateJson();
            data.command = "changepwd";
            data.account = account;
            data.pwd = pwd;
            data.newPwd = newPwd;
            Send(data);
        }

        public void Tips(string showText, string soundtext, int showtime, bool showPhoto)
        {
            EvaluateJson data = new EvaluateJson();
            data.command = "tips";
            data.showtext = showText;
            data.soundtext = soundtext;
            data.showtime = showtime;
            // The terminal expects this flag as the string "1" or "0", not as a JSON boolean.
            data.showphoto = showPhoto ? "1" : "0";
            Send(data);
        }

        public void Evaluate(string soundtext, string ticket, string counterno)
        {

            EvaluateJson data = new EvaluateJson();
            // Asks the terminal to collect a rating for this ticket and counter. The result comes
            // back later as an evaluateresult message, which Received handles.
            data.command = "evaluate";
            data.soundtext = soundtext;
            data.ticket = ticket;
            data.counterno = counterno;
            Send(data);

        }

        /// <summary>
        /// Returns false without touching the port when the serial link is disabled in App. Closing
        /// first lets this run on a port that is already open. SerialPort.Open throws if the port
        /// is missing or in use, and that exception reaches the caller.
        /// </summary>
        private bool Open()
        {
            if (!App.IsEvaluateSerialPort) { return false; }
            serialPort.Close();
            serialPort.Open();
            return serialPort.IsOpen;
        }

        /// <summary>
        /// Closes the port only when it is open, so a second call does nothing.
        /// </summary>
        public void Close()
        {
            if (serialPort.IsOpen)
            {
                serialPort.Close();
            }
        }

        /// <summary>
        /// 发送
        /// </summary>
        /// <param name="json"></param>
        private void Send(EvaluateJson json)
        {
            // Returns at once. Serialization and the write run on a pool task, and any failure
            // there is logged, not thrown. Two quick calls start two tasks, and this code does not
            // order their writes.
            Task.Factory.StartNew(() =>
            {
                try
                {
                    //是否使用评价器通信
                    if (!App.IsEvaluateSerialPort) { return; }
                    // NullValueHandling.Ignore drops every field left null, so each command
                    // carries only the values its method set.
                    var setting = new JsonSerializerSettings();
                    setting.NullValueHandling = NullValueHandling.Ignore; //忽略空值
                    string toSendData = Newtonsoft.Json.JsonConvert.SerializeObject(json, setting);//序列化
                    string hexText = string.Empty;
                    // GB2312 is used in both directions on this link; Received decodes replies
                    // with the same encoding.
                    byte[] bytes = System.Text.Encoding.GetEncoding("GB2312").GetBytes(toSendData);
                    serialPort.Write(bytes, 0, bytes.Length);
                    for (int i = 0; i < bytes.Length; i++)
                    {
                        hexText = hexText + bytes[i].ToString("X2") + " ";
                    }
                    UnHex(hexText, "GB2312");
                   
                }
                catch (Exception ee)
                {
                    nlog.Error(ee);
                }
            });
        }


        /// <summary>
        /// 收到评价终端数据
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Received(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
        {

            try
            {
                // Polls in 1 ms steps until at least one byte is waiting. The 100 ms pause after
                // that gives the rest of the message time to arrive.
                while(this.serialPort.BytesToRead == 0)
                {
                    Thread.Sleep(1);
                }
                //等待所有数据的填充
               Thread.Sleep(100);
               
                // Everything buffered at this point is read as one message. A reply that takes
                // longer than about 100 ms to arrive in full, or two replies read together, fails
                // to parse and only reaches the log.
                byte[] array = new byte[this.serialPort.BytesToRead];
                this.serialPort.Read(array, 0, array.Length);
                string MessageInfo = System.Text.Encoding.GetEncoding("GB2312").GetString(array);
                

                nlog.Info("received:" + MessageInfo);

                // An empty read deserializes to null, so the switch throws into the catch below.
                // Commands other than the ones listed are ignored.
                EvaluateJson revData = Newtonsoft.Json.JsonConvert.DeserializeObject<EvaluateJson>(MessageInfo);
                switch (revData.command)
                {
                        //登录返回
                    case "login":
                    // Both spellings of the login reply are handled the same way. Only ret "2"
                    // leads to a second login; other values need no action here.
                    case "logon":
                        if (revData.ret == "2")
                        {
                            //1=他机登录  在没有登录前才需要判断他机登录
                            Login(1);
                        }

                        break;
                        //评价结果返回
                    case "evaluateresult":
                        // The HTTP post runs synchronously inside this receive handler.
                        PostEvaluateResult(revData);
                        break;
                }

            }
            catch (Exception ee)
            {

                nlog.Error(ee);
            }



        }


        /// <summary>
        /// 16进制的字符串转文本  带一定的容错功能
        /// </summary>
        /// <param name="hex">字符串</param>
        /// <param name="charset">字符串编码</param>
        /// <returns>转换后的文本</returns>
        public string UnHex(string hex, string charset)
        {
            // Separators are stripped first, so "7B 22", "7B,22" and "7B22" all give the bytes
            // 0x7B 0x22, which decode as {". An odd number of digits left after stripping throws
            // ArgumentException, and so does any pair that is not hex, such as "G1".
            if (hex == null)
                throw new ArgumentNullException("hex");
            hex = hex.Replace(",", "");
            hex = hex.Replace("\n", "");
            hex = hex.Replace("\\", "");
            hex = hex.Replace(" ", "");
            if (hex.Length % 2 != 0)
            {
                hex += "20";//空格
                throw new ArgumentException("hex is not a valid number!", "hex");
            }
           

            // 需要将 hex 转换成 byte 再进行对照解码
            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                try
                {
                    // 每两个字符是一个 byte。
                    bytes[i] = byte.Parse(hex.Substring(i * 2, 2),
                      System.Globalization.NumberStyles.HexNumber);
                }
                catch
                {
                    // Rethrow an exception with custom message.
                    throw new ArgumentException("hex is not a valid hex number!", "hex");
                }
            }
            // charset must be a name that Encoding.GetEncoding knows; an unknown name throws.
            System.Text.Encoding chs = System.Text.Encoding.GetEncoding(charset);
            return chs.GetString(bytes);
        }





        /// <summary>
        /// Sends one rating as a GET query to App.WebUrl, with every value URL-encoded and
        /// businessTypeCode left empty. If the server call reports failure, the rating is kept for
        /// retry only when clientTime is present and no more than one day old; otherwise it is
        /// dropped.
        /// </summary>
        private void PostEvaluateResult(EvaluateJson json)
        {
            string requestUrl = string.Format(App.WebUrl + "" +
              "?responderid=EvaluateResponder&" +
              "action=evaluate&" +
              "deviceid={0}&" +
              "groupId={1}&" +
              "account={2}&" +
              "counterno={3}&" +
              "ticket={4}&" +
              "businessTypeCode={5}&" +
              "score={6}&" +
              "scoreText={7}&" +
              "clientTime={8}",
              HttpUtility.UrlEncode(json.deviceId),
                HttpUtility.UrlEncode(json.groupId),
              HttpUtility.UrlEncode(json.account),
               HttpUtility.UrlEncode(json.counterno),
              HttpUtility.UrlEncode(json.ticket),
              string.Empty,//重新修正为没有这个参数
              HttpUtility.UrlEncode(json.score),
              HttpUtility.UrlEncode(json.scoreText),
              HttpUtility.UrlEncode(json.clientTime)

                );
            string outMessage = string.Empty;
            if (!HttpHelper.GetReponseBool(requestUrl, out outMessage, 15000))
            {
                // When clientTime is missing, a failed rating is not saved.
                if (!string.IsNullOrEmpty(json.clientTime))
                {
                    //添加时限判断  超过1天的都不用保存了
                    DateTime start = System.TimeZone.CurrentTimeZone.ToLocalTime(new DateTime(1970, 1, 1));
                    DateTime time = start.AddMilliseconds(double.Parse(json.clientTime));
                    if (time.AddDays(1) >= DateTime.Now)
                    {
                        SaveXml(json);
                    }
                }
            }
        }
        /// <summary>
        /// Static, so every instance shares it. It guards every write to FailData.xml shown here.
        /// </summary>
        private static Object objectLock = new Object();
        public void SaveXml(EvaluateJson json)
        {
            lock (objectLock)
            {
                try
                {
                    // Creates the startup folder if it is missing, then builds the file path.
                    string path = Application.StartupPath;
                    if (!Directory.Exists(path)) { Directory.CreateDirectory(path); }
                    path = Application.StartupPath + "\\FailData.xml";
                    XmlDocument doc = new XmlDocument();
                    // With no resolver set, loading does not fetch external DTDs or entities.
                    doc.XmlResolver = null;
                    // The first save writes the declaration, a Data root and one record. Later
                    // saves load the file and append under the existing Data root, so records
                    // build up in the order they arrive. BusinessTypeCode is always written empty.
                    if (!File.Exists(path))
                    {
                        XmlNode xmlnode = doc.CreateXmlDeclaration("1.0", "utf-8", "");
                        doc.AppendChild(xmlnode);
                        XmlNode root = doc.CreateElement("Data");
                        XmlElement record = doc.CreateElement("EvaluateJson");
                        record.SetAttribute("DeviceId", json.deviceId);
                        record.SetAttribute("GroupId", json.groupId);
                        record.SetAttribute("Account", json.account);
                        record.SetAttribute("CounterNo", json.counterno);
                        record.SetAttribute("Ticket", json.ticket);
                        record.SetAttribute("BusinessTypeCode", "");
                        record.SetAttribute("Score", json.score);
                        record.SetAttribute("ScoreText", json.scoreText);
                        record.SetAttribute("ClientTime", json.clientTime);
                        root.AppendChild(record);
                        doc.AppendChild(root);
                        doc.Save(path);
                    }
                    else
                    {
                        // If the file exists but has no Data element, root is null and AppendChild
                        // throws. The catch logs this, and the record is not stored.
                        doc.Load(path);
                        XmlNode root = doc.SelectSingleNode("Data");
                        XmlElement record = doc.CreateElement("EvaluateJson");
                        record.SetAttribute("DeviceId", json.deviceId);
                        record.SetAttribute("GroupId", json.groupId);
                        record.SetAttribute("Account", json.account);
                        record.SetAttribute("CounterNo", json.counterno);
                        record.SetAttribute("Ticket", json.ticket);
                        record.SetAttribute("BusinessTypeCode", "");
                        record.SetAttribute("Score", json.score);
                        record.SetAttribute("ScoreText", json.scoreText);
                        record.SetAttribute("ClientTime", json.clientTime);
                        root.AppendChild(record);
                        doc.Save(path);
                    }
                }
                catch (Exception ee)
                {
                    nlog.Error(ee);
                }
            }
        }

        /// <summary>
        /// Removes every direct child of the first Data element whose name matches nodeTag;
        /// children with other names stay. The change is in memory only, and the caller saves the
        /// document.
        /// </summary>
        public void DeleteXml(string nodeTag, XmlDocument xmlDoc)
        {
            XmlNode node = xmlDoc.SelectSingleNode("Data");
            if (node.HasChildNodes)
            {
                XmlNodeList xList = node.ChildNodes;
                // Removing a child shrinks the live list, so the loop counts down.
                for (int i = xList.Count - 1; i >= 0; i--)
                {
                    if (xList[i].Name == nodeTag)
                        xList[i].ParentNode.RemoveChild(xList[i]);
                }
            }
        }

        /// <summary>
        /// Timer handler that does nothing while the file is absent. A pass loads the records,
        /// clears the file under the lock, then sends each record with the same request
        /// PostEvaluateResult builds. A record that fails again is saved back if it is still within
        /// a day, so it is tried again on the next tick.
        /// </summary>
        public void ReadXml(object source, System.Timers.ElapsedEventArgs e)
        {
            XmlDocument document = new XmlDocument();
            document.XmlResolver = null;
            string path = Application.StartupPath + "\\FailData.xml";
            if (!File.Exists(path))
            {
                return;
            }
            // This first read is outside the lock and only decides whether there is any work to
            // do.
            List<EvaluateJson> json_list = GetDataFromXml(path);
            if (json_list.Count > 0)
            {
                lock (objectLock)
                {
                    // The file is read again under the lock, so a rating saved since the read
                    // above is resent too, not cleared unsent.
                    document.Load(path);
                    json_list = GetDataFromXml(path);
                    DeleteXml("EvaluateJson", document);
                    document.Save(path);
                }
                // The sends run after the lock is released, so SaveXml calls for new failures are
                // not held up by these requests.
                foreach (var item in json_list)
                {
                    string requestUrl = string.Format(App.WebUrl + "" +
                                       "?responderid=EvaluateResponder&" +
                                       "action=evaluate&" +
                                       "deviceid={0}&" +
                                       "groupId={1}&" +
                                       "account={2}&" +
                                       "counterno={3}&" +
                                       "ticket={4}&" +
                                       "businessTypeCode={5}&" +
                                       "score={6}&" +
                                       "scoreText={7}&" +
                                       "clientTime={8}",
                                       HttpUtility.UrlEncode(item.deviceId),
                                         HttpUtility.UrlEncode(item.groupId),
                                       HttpUtility.UrlEncode(item.account),
                                      HttpUtility.UrlEncode(item.counterno),
                                       HttpUtility.UrlEncode(item.ticket),
                                       string.Empty,//重新修正为没有这个参数
                                       HttpUtility.UrlEncode(item.score),
                                       HttpUtility.UrlEncode(item.scoreText),
                                       HttpUtility.UrlEncode(item.clientTime)
                                         );
                    string outMessage = string.Empty;
                    if (!HttpHelper.GetReponseBool(requestUrl, out outMessage, 15000))
                    {
                        // The copy leaves clientTime unchanged, and the same one-day age rule as in
                        // PostEvaluateResult decides whether it is saved again.
                        EvaluateJson retryJson = new EvaluateJson();
                        retryJson.account = item.account;
                        retryJson.clientTime = item.clientTime;
                        retryJson.counterno = item.counterno;
                        retryJson.scoreText = item.scoreText;
                        retryJson.score = item.score;
                        retryJson.ticket = item.ticket;
                        retryJson.deviceId = item.deviceId;
                        retryJson.groupId = item.groupId;
                        DateTime start = System.TimeZone.CurrentTimeZone.ToLocalTime(new DateTime(1970, 1, 1));
                        // A record stamped 25 hours ago is not saved again and is gone after this
                        // pass; a record stamped 23 hours ago goes back into the file.
                        if (start.AddMilliseconds(double.Parse(item.clientTime)).AddDays(1) >= DateTime.Now)
                        {
                            SaveXml(retryJson);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads every EvaluateJson element anywhere in the file into a new list, in document
        /// order; an empty Data root gives an empty list. All eight attributes read here must
        /// exist, because a missing one makes Attributes[...] null and .Value throws.
        /// BusinessTypeCode is stored in the file but not read back.
        /// </summary>
        public static List<EvaluateJson> GetDataFromXml(string xmlpath)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.Load(xmlpath);
            XmlNodeList node_list = doc.GetElementsByTagName("EvaluateJson");
            List<EvaluateJson> list = new List<EvaluateJson>();
            foreach (XmlNode node in node_list)
            {
                EvaluateJson json = new EvaluateJson();
                json.account = node.Attributes["Account"].Value;
                json.clientTime = node.Attributes["ClientTime"].Value;
                json.counterno = node.Attributes["CounterNo"].Value;
                json.scoreText = node.Attributes["ScoreText"].Value;
                json.score = node.Attributes["Score"].Value;
                json.ticket = node.Attributes["Ticket"].Value;
                json.deviceId = node.Attributes["DeviceId"].Value;
                json.groupId = node.Attributes["GroupId"].Value;
                list.Add(json);
            }
            return list;
        }
    }
}//namespace
