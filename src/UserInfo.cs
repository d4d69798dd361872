namespace TelsaVex.Models
{
    #region class->UserInfo|登录用户
    /// <summary>
    /// 登录用户: the clerk's record that the queue server answers a login with.
    /// </summary>
    public class UserInfo
    {
        public string Account { get; set; }
        public string UserName { get; set; }
        public string UserID { get; set; }
        public string Job { get; set; }
        public string Sex { get; set; }
        public string Level { get; set; }
        public byte[] Photo { get; set; }
        public string PhotoHash { get; set; }
    }
    #endregion
}
