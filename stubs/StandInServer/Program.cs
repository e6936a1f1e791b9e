// Stand-in server host: one HttpListener on this machine that serves the stand-ins of this folder
// (the PowerSchool web API, the Azure sign-in token endpoint, the Graph groups and members endpoints)
// from a JSON data file given at start. Usage: StandInServer.exe data.json [http://127.0.0.1:8085/]
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace StandInServer
{
    /// <summary>
    /// A status code and a JSON body.
    /// </summary>
    public class Reply
    {
        public Reply(int status, JToken body)
        {
            Status = status;
            Body = body;
        }

        public int Status { get; private set; }
        public JToken Body { get; private set; }
    }

    public static class Program
    {
        static void Main(string[] args)
        {
            string strPrefix = args.Length > 1 ? args[1] : "http://127.0.0.1:8085/";
            Start(args[0], strPrefix);
            Console.WriteLine("Stand-in server listening on " + strPrefix);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Starts serving the data file's content on the prefix, one request at a time.
        /// </summary>
        public static HttpListener Start(string dataFile, string prefix)
        {
            JObject data = JObject.Parse(File.ReadAllText(dataFile));
            AzureSignIn signIn = new AzureSignIn((JObject)data["azure"]);
            List<Func<HttpListenerRequest, string[], Reply>> handlers = new List<Func<HttpListenerRequest, string[], Reply>>
            {
                new PowerSchoolApi((JObject)data["powerschool"]).Handle,
                signIn.Handle,
                new GraphApi((JObject)data["azure"], signIn).Handle
            };
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context = listener.GetContext();
                    string[] path = context.Request.Url.AbsolutePath.Trim('/').Split('/');
                    Reply reply;
                    try
                    {
                        reply = handlers.Select(h => h(context.Request, path)).FirstOrDefault(r => r != null) ?? new Reply(404, new JObject { ["error"] = "not found" });
                    }
                    catch (Exception ex)
                    {
                        reply = new Reply(500, new JObject { ["error"] = ex.Message });
                    }
                    byte[] body = Encoding.UTF8.GetBytes(reply.Body.ToString());
                    context.Response.StatusCode = reply.Status;
                    context.Response.ContentType = "application/json";
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        /// <summary>
        /// Whether the request carries one of the tokens as its Bearer header.
        /// </summary>
        public static bool HasBearer(HttpListenerRequest request, HashSet<string> tokens)
        {
            string strHeader = request.Headers["Authorization"] ?? "";
            return strHeader.StartsWith("Bearer ") && tokens.Contains(strHeader.Substring(7));
        }

        /// <summary>
        /// The fields of a form-encoded request body.
        /// </summary>
        public static Dictionary<string, string> ReadForm(HttpListenerRequest request)
        {
            using (StreamReader reader = new StreamReader(request.InputStream))
            {
                return reader.ReadToEnd().Split('&').Where(p => p.Contains("="))
                    .ToDictionary(p => Uri.UnescapeDataString(p.Split('=')[0].Replace('+', ' ')), p => Uri.UnescapeDataString(p.Split('=')[1].Replace('+', ' ')));
            }
        }
    }
}
