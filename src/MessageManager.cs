/*
 * Builds the short text commands for the queue system. Each command is four comma-separated
 * fields: a one-letter command code, then up to three values, with unused fields left empty. The
 * methods only format strings, and sending them is up to the caller.
 */
namespace TelsaVex.Services
{
    #region class->MessageManager|消息管理器

    /// <summary>
    /// 消息管理器
    /// </summary>
    public static class MessageManager
    {
        #region method->GetMsg_Call|呼叫
        /// <summary>
        /// 呼叫
        /// </summary>
        public static string GetMsg_Call()
        {
            return "T,,,";
        }
        #endregion
        #region method->GetMsg_ReCall|重呼
        /// <summary>
        /// 重呼
        /// </summary>
        public static string GetMsg_ReCall(string queue)
        {
            // Values are inserted without escaping, so a queue number must not contain a comma, or
            // the later fields would shift.
            return string.Format("P,{0},,",
                queue);
        }
        #endregion
        #region method->GetMsg_Wait|挂起.
        /// <summary>
        /// 挂起
        /// </summary>
        public static string GetMsg_Wait(string queue)
        {
            return string.Format("F,{0},,",
                queue);
        }
        #endregion
        #region method->GetMsg_Pause|暂停
        /// <summary>
        /// 暂停
        /// </summary>
        public static string GetMsg_Pause()
        {
            return "E,,,";
        }
        #endregion

        #region method->GetMsg_NoLoginFinised|未登录注销
        /// <summary>
        /// 未登录注销
        /// </summary>
        public static string GetMsg_NoLoginFinised()
        {
            return "N,,,";
        }
        #endregion
        #region method->GetMsg_Process|办理
        /// <summary>
        /// 办理
        /// </summary>
        public static string GetMsg_Process(string queue)
        {
            return string.Format("S,{0},,",
                queue);
        }
        #endregion
        #region method->GetMsg_Finised|注销.
        /// <summary>
        /// 注销
        /// </summary>
        public static string GetMsg_Finised()
        {
            // string.Format with no arguments returns the literal unchanged, "L,,,".
            return string.Format("L,,,");
        }
        #endregion
        #region method->GetMsg_Login|登录.
        /// <summary>
        /// 登录
        /// </summary>
        /// <param name="pwd"></param>
        /// <returns></returns>
        public static string GetMsg_Login(string account, string pwd)
        {
            // The account goes in the second field and the password in the third; ("1001","abc")
            // gives "Q,1001,abc,".
            return string.Format("Q,{0},{1},",
                account, pwd);
        }
        #endregion
        #region method->GetMsg_MoveServerType|转办业务.
        /// <summary>
        /// 转办业务
        /// </summary>
        /// <param name="typeCode">业务类型</param>
        /// <param name="queue">队列号</param>
        /// <returns></returns>
        public static string GetMsg_MoveServerType(string queue, string typeCode)
        {
            // Shares code B with GetMsg_MoveWin, and field position tells the two apart:
            // ("A012","03") gives "B,A012,,03", with the type code in the fourth field.
            return string.Format("B,{0},,{1}",
                queue, typeCode);
        }
        #endregion
        #region method->GetMsg_MoveWin|转办窗口
        /// <summary>
        /// 转办窗口
        /// </summary>
        /// <param name="win">窗口</param>
        /// <param name="queue">队列号</param>
        /// <returns></returns>
        public static string GetMsg_MoveWin(string queue,string win)
        {
            // ("A012","5") gives "B,A012,5,", with the window in the third field and the fourth
            // left empty.
            return string.Format("B,{0},{1},",queue,win);
        }
        #endregion
    }
    #endregion
}
