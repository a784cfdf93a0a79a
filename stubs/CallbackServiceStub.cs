// Stand-in for the callback service (a server that can't be had here): HTTP on 127.0.0.1, where
// POST /callback takes the Worker's JSON {Payload, Token}, prints the body and answers 200;
// anything else answers 404.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace MisaLio.Stubs
{
    public class CallbackServiceStub : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();

        public CallbackServiceStub(int port)
        {
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        /// <summary>
        /// The bodies received, in order.
        /// </summary>
        public BlockingCollection<string> Bodies { get; } = new BlockingCollection<string>();

        public void Start()
        {
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = await listener.GetContextAsync();
                    }
                    catch (Exception)
                    {
                        return; // stopped
                    }
                    Answer(context);
                }
            });
        }

        private void Answer(HttpListenerContext context)
        {
            if (context.Request.HttpMethod == "POST" && context.Request.Url.AbsolutePath == "/callback")
            {
                using (var reader = new StreamReader(context.Request.InputStream, context.Request.ContentEncoding))
                {
                    string body = reader.ReadToEnd();
                    Console.WriteLine(body);
                    Bodies.Add(body);
                }
                context.Response.StatusCode = 200;
            }
            else
            {
                context.Response.StatusCode = 404;
            }
            context.Response.Close();
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
