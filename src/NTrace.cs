/*
 * Logs through NLog under a logger named by the app argument: an exception at Error level, either
 * alone or with the text "application error", or a formatted message at Info.
 */
using System;

namespace TelsaVex.Services
{
    #region class->NTrace|日志
    /// <summary>
    /// 日志: writes through NLog, one logger per application name.
    /// </summary>
    public static class NTrace
    {
        public static void LogError(string app, Exception exception)
        {
            NLog.LogManager.GetLogger(app).Error(exception);
        }

        public static void LogAppError(string app, Exception exception)
        {
            NLog.LogManager.GetLogger(app).Error(exception, "application error");
        }

        public static void LogAppMessage(string app, string format, params object[] args)
        {
            NLog.LogManager.GetLogger(app).Info(format, args);
        }
    }
    #endregion
}
