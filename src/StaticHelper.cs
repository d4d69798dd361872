using TelsaVex.Models;

namespace TelsaVex.Services
{
    #region class->StaticHelper|全局状态
    /// <summary>
    /// 全局状态
    /// </summary>
    public static class StaticHelper
    {
        /// <summary>
        /// 当前登录用户; null while no clerk is logged in.
        /// </summary>
        public static UserInfo CurrentUser { get; set; }
    }
    #endregion
}
