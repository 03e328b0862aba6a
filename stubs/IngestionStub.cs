// Stand-in for the telemetry ingestion service: prints each item posted to it, and answers
// how many it received.
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;

namespace Telemetry.Stubs
{
    class IngestionStub
    {
        static void Main(string[] args)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(args[0]);
            listener.Start();
            while (true)
            {
                var context = listener.GetContext();
                var body = context.Request.InputStream;
                if (context.Request.Headers["Content-Encoding"] == "gzip")
                {
                    body = new GZipStream(body, CompressionMode.Decompress);
                }
                var items = new StreamReader(body).ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var item in items)
                {
                    Console.WriteLine(item);
                }
                // Every item is reported as accepted with no errors in this stub, unlike the real
                // ingestion service, which rejects malformed items.
                var answer = Encoding.UTF8.GetBytes($"{{\"itemsReceived\":{items.Length},\"itemsAccepted\":{items.Length},\"errors\":[]}}");
                context.Response.OutputStream.Write(answer, 0, answer.Length);
                context.Response.Close();
            }
        }
    }
}
