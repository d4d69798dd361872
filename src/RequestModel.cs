namespace TelsaVex.Services
{
    #region class->RequestModel|请求模型.
    /// <summary>
    /// 请求模型
    /// </summary>
    public class RequestModel
    {
        #region property->Address|地址.
        /// <summary>
        /// 地址
        /// </summary>
        public string Address { get; set; }
        #endregion
        #region property->WinNumber|窗口号
        /// <summary>
        /// 窗口号
        /// </summary>
        public string WinNumber { get; set; }
        #endregion
        #region property->Account|账号
        /// <summary>
        /// 账号
        /// </summary>
        public string Account { get; set; }
        #endregion
        #region property->Cmd|命令字
        /// <summary>
        /// 命令字
        /// </summary>
        public string Cmd { get; set; }
        #endregion
        #region property->Session|会话.
        /// <summary>
        /// 会话
        /// </summary>
        public string Session { get; set; }
        #endregion
        #region property->RequestTime|请求时间.
        /// <summary>
        /// 请求时间
        /// </summary>
        public string RequestTime { get; set; }
        #endregion
    }
    #endregion
}
