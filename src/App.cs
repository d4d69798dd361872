using System;
using System.Configuration;

namespace RendaDex.Media.Constant
{
    #region class->App|程序设置
    /// <summary>
    /// 程序设置: read from the appSettings of the program's App.config, and settable.
    /// </summary>
    public static class App
    {
        public static string AppName { get; set; } = Setting("AppName");
        /// <summary>排队服务器地址</summary>
        public static string CaldeZoIP { get; set; } = Setting("CaldeZoIP");
        /// <summary>排队服务器端口, also the port that the acceptor listens on</summary>
        public static int CaldeZoPort { get; set; } = Convert.ToInt32(Setting("CaldeZoPort"));
        /// <summary>请求超时 (seconds)</summary>
        public static int RequestTimeout { get; set; } = Convert.ToInt32(Setting("RequestTimeout"));
        /// <summary>评价器串口</summary>
        public static string EvaluateSerialPortName { get; set; } = Setting("EvaluateSerialPortName");
        /// <summary>是否使用评价器</summary>
        public static bool IsEvaluateSerialPort { get; set; } = Convert.ToBoolean(Setting("IsEvaluateSerialPort"));
        /// <summary>评价结果提交地址</summary>
        public static string WebUrl { get; set; } = Setting("WebUrl");

        private static string Setting(string key)
        {
            return ConfigurationManager.AppSettings[key];
        }
    }
    #endregion
}
