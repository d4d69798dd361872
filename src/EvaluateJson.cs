namespace TelsaVex.Models
{
    #region class->EvaluateJson|评价器报文
    /// <summary>
    /// 评价器报文: one JSON message to or from the rating terminal. Every field is nullable, so
    /// that a message carries only the keys that were set.
    /// </summary>
    public class EvaluateJson
    {
        /// <summary>命令字: login, logon, logout, changepwd, tips, evaluate, evaluateresult</summary>
        public string command { get; set; }
        public string account { get; set; }
        public string photoHash { get; set; }
        /// <summary>柜员资料 (他机登录)</summary>
        public Teller teller { get; set; }
        public string pwd { get; set; }
        public string newPwd { get; set; }
        public string showtext { get; set; }
        public string soundtext { get; set; }
        /// <summary>显示时长 (seconds)</summary>
        public int? showtime { get; set; }
        /// <summary>"1" or "0"</summary>
        public string showphoto { get; set; }
        public string ticket { get; set; }
        public string counterno { get; set; }
        /// <summary>返回码</summary>
        public string ret { get; set; }
        public string deviceId { get; set; }
        public string groupId { get; set; }
        public string score { get; set; }
        public string scoreText { get; set; }
        /// <summary>评价时间: Unix milliseconds</summary>
        public string clientTime { get; set; }
    }
    #endregion
}
