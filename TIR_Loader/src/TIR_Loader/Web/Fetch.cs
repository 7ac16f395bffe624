/*
 * Downloads a URI into memory with HttpWebRequest. It tries Retries + 1 times, sleeps RetrySleep
 * milliseconds between tries, and applies Timeout to each request. Callers set the three settings,
 * call Load, then read Success and ResponseData. Each failed try is logged through Log.Write; only
 * WebException is caught, so other errors leave Load at once.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using TIR_Loader.Debug;

namespace TIR_Loader.Web
{
    public class Fetch
    {
        public Int32 Retries { get; set; }
        public Int32 RetrySleep { get; set; }
        public Int32 Timeout { get; set; }
        public Boolean Success { get; private set; }
        public Byte[] ResponseData { get; private set; }
        /// <summary>
        /// The last try's response: after a failed try the server's error response, null when no
        /// server answered.
        /// </summary>
        public HttpWebResponse Response { get; private set; }

        public void Load(String uri)
        {
            // Retries counts extra tries: Retries = 2 gives attempts 0, 1 and 2, which is three
            // requests with a sleep before the second and third only.
            for(Int32 attempt = 0; attempt <= Retries; attempt++)
            {
                if(attempt > 0)
                    Thread.Sleep(RetrySleep);
                try
                {
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
                    request.Timeout = Timeout;
                    Response = (HttpWebResponse)request.GetResponse();
                    using(Stream stream = Response.GetResponseStream())
                    using(MemoryStream data = new MemoryStream())
                    {
                        stream.CopyTo(data);
                        ResponseData = data.ToArray();
                    }
                    Response.Close();
                    Success = true;
                    return;
                }
                catch(WebException ex)
                {
                    // A protocol error such as a 404 carries the server's response, while a
                    // refused connection or timeout carries none and leaves Response null.
                    Response = ex.Response as HttpWebResponse;
                    if(Response != null)
                        Response.Close();
                    Log.Write("Fetch '{0}' failed: {1}", uri, ex.Message);
                }
            }
        }
    }
}
