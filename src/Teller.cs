namespace TelsaVex.Models
{
    #region class->Teller|柜员
    /// <summary>
    /// 柜员: the clerk's record as the rating terminal takes it.
    /// </summary>
    public class Teller
    {
        public string code { get; set; }
        public string job { get; set; }
        public string photo { get; set; }
        public string sex { get; set; }
        public string star { get; set; }
        public string id { get; set; }
        public string name { get; set; }
    }
    #endregion
}
