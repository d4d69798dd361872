using System.Collections.Generic;

namespace RendaDex.Media.Localization
{
    #region class->LocalizationManager|本地化文本
    /// <summary>
    /// 本地化文本
    /// </summary>
    public static class LocalizationManager
    {
        private static readonly Dictionary<string, string> Texts = new Dictionary<string, string>
        {
            { "messagebodyisempty", "消息体为空" },
            { "parsedthemessage", "解析到消息" },
            { "Requesttimedout", "请求超时" },
            { "Connectionfailed", "连接失败" },
            { "CallingTimeOut", "呼叫超时" },
        };

        /// <summary>
        /// The text of the key; a key that the table lacks stands for itself.
        /// </summary>
        public static string Get(string key)
        {
            string text;
            return Texts.TryGetValue(key, out text) ? text : key;
        }
    }
    #endregion
}
