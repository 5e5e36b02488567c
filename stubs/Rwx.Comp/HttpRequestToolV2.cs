// Stand-in for the outside HTTP component Rwx.Comp (no registry serves it): only the members
// that SoftRepairTool calls, doing a real request through HttpWebRequest.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
namespace Rwx.Comp
{
    public class ResponseResult
    {
        internal string ErrorTips = "";
        /// <summary>The body, only when the server answered with a success status.</summary>
        public string ResponseData { get; internal set; }
        /// <summary>The server's status, on an error status too; 0 when no answer came.</summary>
        public HttpStatusCode CurrHttpStatuCode { get; internal set; }
        public string GetFormatErrorTips()
        {
            return ErrorTips;
        }
    }

    public class HttpRequestToolV2
    {
        /// <summary>timeOut in seconds; postData, requestEncoding and the flags are taken and left alone.</summary>
        public ResponseResult SendRequest(string url, int timeOut, string method, string postData, Encoding requestEncoding, Encoding responseEncoding, bool flag1, Dictionary<HttpRequestHeader, string> headers, string accept, string userAgent, bool flag2, bool flag3, bool flag4)
        {
            ResponseResult result = new ResponseResult();
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = method;
                request.Timeout = timeOut * 1000;
                request.Accept = accept;
                request.UserAgent = userAgent;
                foreach (KeyValuePair<HttpRequestHeader, string> header in headers)
                    request.Headers[header.Key] = header.Value;
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), responseEncoding))
                {
                    result.CurrHttpStatuCode = response.StatusCode;
                    result.ResponseData = reader.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                result.ErrorTips = ex.Message;
                HttpWebResponse response = (ex as WebException)?.Response as HttpWebResponse;
                if (response != null)
                {
                    result.CurrHttpStatuCode = response.StatusCode;
                    response.Close();
                }
            }
            return result;
        }
    }
}
