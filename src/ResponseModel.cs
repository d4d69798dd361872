namespace TelsaVex.Services
{
    #region class->ResponseModel|响应模型
    /// <summary>
    /// 响应模型
    /// </summary>
    public class ResponseModel
    {
        #region property->Success|成功
        /// <summary>
        /// 成功
        /// </summary>
        public bool Success { get; set; }
        #endregion
        #region property->Msg|提示
        /// <summary>
        /// 提示
        /// </summary>
        public string Msg { get; set; }
        #endregion
        #region property->Data|数据
        /// <summary>
        /// 数据
        /// </summary>
        public object Data { get; set; }
        #endregion
        #region property->Session|会话.
        /// <summary>
        /// 会话
        /// </summary>
        public string Session { get; set; }
        #endregion
        #region property->ResponseTime|响应时间.
        /// <summary>
        /// 响应时间
        /// </summary>
        public string ResponseTime { get; set; }
        #endregion
    }
    #endregion
}
