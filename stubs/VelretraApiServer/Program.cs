// Stand-in for Velretra's server (device info, upload) and for Sentry's store address, for trying the program on this machine.
// It listens on 127.0.0.1 only. device_info always answers that the device has not paid (long_video false).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace VelretraApiServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 8765;
            var baseUrl = $"http://127.0.0.1:{port}";
            var folder = Path.Combine(Path.GetTempPath(), "VelretraApiServer");
            Directory.CreateDirectory(folder);

            var listener = new HttpListener();
            listener.Prefixes.Add(baseUrl + "/");
            listener.Start();
            Console.WriteLine("Put these lines into the program's settings.txt:");
            Console.WriteLine($"ApiBaseUrl={baseUrl}");
            Console.WriteLine($"SentryDsn=http://key@127.0.0.1:{port}/1");
            Console.WriteLine($"Uploads are kept in {folder}");

            while (true)
            {
                var context = listener.GetContext();
                try
                {
                    Handle(context, baseUrl, folder);
                }
                catch (Exception e)
                {
                    Console.WriteLine($"{context.Request.Url} failed : {e}");
                    Answer(context, 500, "text/plain", Encoding.UTF8.GetBytes(e.Message));
                }
            }
        }

        private static void Handle(HttpListenerContext context, string baseUrl, string folder)
        {
            var request = context.Request;
            var path = request.Url.AbsolutePath;
            Console.WriteLine($"{request.HttpMethod} {request.Url.PathAndQuery}");

            if (path == "/device_info")
            {
                Answer(context, 200, "application/json", Encoding.UTF8.GetBytes("{\"long_video\": false}"));
            }
            else if (path == "/upload" && request.HttpMethod == "POST")
            {
                var id = Guid.NewGuid().ToString("N");
                foreach (var part in ReadMultipart(request))
                {
                    if (part.FileName != null)
                    {
                        var name = part.Name == "video" ? id + Path.GetExtension(part.FileName) : id + "-" + part.FileName;
                        File.WriteAllBytes(Path.Combine(folder, name), part.Data);
                        Console.WriteLine($"  {part.Name}: {part.FileName}, {part.Data.Length} bytes");
                    }
                    else
                    {
                        Console.WriteLine($"  {part.Name}: {Encoding.UTF8.GetString(part.Data)}");
                    }
                }
                var token = Guid.NewGuid().ToString("N");
                Answer(context, 200, "application/json", Encoding.UTF8.GetBytes($"{{\"url\": \"{baseUrl}/v/{id}\", \"token\": \"{token}\"}}"));
            }
            else if (path.StartsWith("/v/"))
            {
                var file = Directory.GetFiles(folder, path.Substring(3) + ".*").FirstOrDefault();
                if (file == null)
                {
                    Answer(context, 404, "text/plain", Encoding.UTF8.GetBytes("not found"));
                }
                else
                {
                    Answer(context, 200, "video/mp4", File.ReadAllBytes(file));
                }
            }
            else if (path.StartsWith("/api/") && path.EndsWith("/store/"))
            {
                // Any event body is logged and accepted with an empty JSON object, whatever the
                // project or the X-Sentry-Auth key. Sentry itself checks the key and answers with
                // the stored event's id.
                using (var reader = new StreamReader(request.InputStream))
                {
                    Console.WriteLine($"  event: {reader.ReadToEnd()}");
                }
                Answer(context, 200, "application/json", Encoding.UTF8.GetBytes("{}"));
            }
            else
            {
                Answer(context, 404, "text/plain", Encoding.UTF8.GetBytes("not found"));
            }
        }

        private class Part
        {
            public string Name;
            public string FileName;
            public byte[] Data;
        }

        private static IEnumerable<Part> ReadMultipart(HttpListenerRequest request)
        {
            var boundary = Encoding.ASCII.GetBytes("--" + request.ContentType.Split(new[] { "boundary=" }, StringSplitOptions.None)[1].Trim('"'));
            var ms = new MemoryStream();
            request.InputStream.CopyTo(ms);
            var body = ms.ToArray();

            var start = IndexOf(body, boundary, 0) + boundary.Length;
            while (true)
            {
                var end = IndexOf(body, boundary, start);
                if (end < 0)
                {
                    yield break;
                }
                var headerEnd = IndexOf(body, Encoding.ASCII.GetBytes("\r\n\r\n"), start);
                var headers = Encoding.UTF8.GetString(body, start, headerEnd - start);
                var dataStart = headerEnd + 4;
                yield return new Part
                {
                    Name = HeaderValue(headers, "name"),
                    FileName = HeaderValue(headers, "filename"),
                    Data = body.Skip(dataStart).Take(end - 2 - dataStart).ToArray()
                };
                start = end + boundary.Length;
            }
        }

        private static string HeaderValue(string headers, string key)
        {
            foreach (var item in headers.Split(';', '\r', '\n').Select(s => s.Trim()))
            {
                if (item.StartsWith(key + "="))
                {
                    return item.Substring(key.Length + 1).Trim('"');
                }
            }
            return null;
        }

        private static int IndexOf(byte[] data, byte[] pattern, int from)
        {
            for (var i = from; i <= data.Length - pattern.Length; i++)
            {
                var j = 0;
                while (j < pattern.Length && data[i + j] == pattern[j])
                {
                    j++;
                }
                if (j == pattern.Length)
                {
                    return i;
                }
            }
            return -1;
        }

        private static void Answer(HttpListenerContext context, int status, string contentType, byte[] body)
        {
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }
}
