using System;
using System.IO;
using System.Net;

namespace TelsaVex.Services
{
    #region class->HttpHelper|HTTP请求
    /// <summary>
    /// HTTP请求
    /// </summary>
    public static class HttpHelper
    {
        /// <summary>
        /// Sends a GET to url. True when the server answers 200 OK; message holds the body, or the
        /// error's text.
        /// </summary>
        public static bool GetReponseBool(string url, out string message, int timeout)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "GET";
                request.Timeout = timeout;
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    message = reader.ReadToEnd();
                    return response.StatusCode == HttpStatusCode.OK;
                }
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return false;
            }
        }
    }
    #endregion
}
