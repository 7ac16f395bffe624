// Stand-in for the update/registration server that the loader talks to, which is not to be had
// here. It serves the files of a folder over HTTP and reserves coupons listed in that folder.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Serialization;

namespace UpdateServer
{
    /// <summary>
    /// Runs an HttpListener for localhost on a background thread that serves a folder. A GET
    /// returns the bytes of the file at the request's path under that folder. A POST to the reserve
    /// path reads the posted computer XML, looks its coupon up in the coupons file, and returns
    /// school.ini text. Any other request, or a missing file, gets a 404. An exception while
    /// answering gets a 500 with its message.
    /// </summary>
    public class Program
    {
        /// <summary>
        /// The path that the served remote config's reservecoupon key names.
        /// </summary>
        public const String ReserveCouponPath = "/api/coupons/reserve";
        public const String CouponsFile = "coupons.txt";

        /// <summary>
        /// UpdateServer.exe [port] [folder]: port 8080 and the data folder beside the program by default.
        /// </summary>
        private static void Main(String[] args)
        {
            Int32 port = args.Length > 0 ? Int32.Parse(args[0]) : 8080;
            String folder = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
            Start(port, folder);
            Console.WriteLine("Serving '{0}' on http://localhost:{1}/", Path.GetFullPath(folder), port);
            Thread.Sleep(Timeout.Infinite);
        }

        public static HttpListener Start(Int32 port, String folder)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(String.Format("http://localhost:{0}/", port));
            listener.Start();
            new Thread(() => Serve(listener, folder)) { IsBackground = true }.Start();
            return listener;
        }

        private static void Serve(HttpListener listener, String folder)
        {
            while(listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch(Exception)
                {
                    return;
                }
                try
                {
                    Answer(context.Request, context.Response, folder);
                }
                catch(Exception ex)
                {
                    Reply(context.Response, 500, ex.Message, null);
                }
                Console.WriteLine("{0} {1} {2}", context.Request.HttpMethod, context.Request.Url.AbsolutePath, context.Response.StatusCode);
                context.Response.Close();
            }
        }

        private static void Answer(HttpListenerRequest request, HttpListenerResponse response, String folder)
        {
            String path = Uri.UnescapeDataString(request.Url.AbsolutePath);
            if(request.HttpMethod == "POST" && path == ReserveCouponPath)
            {
                ReserveCoupon(request, response, folder);
                return;
            }
            String file = Path.Combine(folder, Path.Combine(path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries)));
            if(request.HttpMethod != "GET" || !File.Exists(file))
                Reply(response, 404, "Not Found", null);
            else
                Reply(response, 200, "OK", File.ReadAllBytes(file));
        }

        /// <summary>
        /// Reads the posted computer XML and answers a school.ini for its coupon, found in the
        /// coupons file as a line COUPON=School name.
        /// </summary>
        private static void ReserveCoupon(HttpListenerRequest request, HttpListenerResponse response, String folder)
        {
            VComputerScheme computer = (VComputerScheme)new XmlSerializer(typeof(VComputerScheme)).Deserialize(request.InputStream);
            String school = File.ReadAllLines(Path.Combine(folder, CouponsFile))
                .Select(line => line.Split(new[] { '=' }, 2))
                .Where(pair => pair.Length == 2 && pair[0].Trim() == computer.Coupon)
                .Select(pair => pair[1].Trim())
                .FirstOrDefault();
            if(school == null)
            {
                Reply(response, 404, "Unknown coupon", null);
                return;
            }
            String ini = String.Format("[school]\r\nname={0}\r\ncoupon={1}\r\nhost={2}\r\nusername={3}\r\n", school, computer.Coupon, computer.Host, computer.Username);
            Reply(response, 200, "OK", Encoding.UTF8.GetBytes(ini));
        }

        private static void Reply(HttpListenerResponse response, Int32 status, String description, Byte[] body)
        {
            response.StatusCode = status;
            response.StatusDescription = description;
            body = body ?? Encoding.UTF8.GetBytes(description);
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
        }
    }
}
