// Stand-in for the update API server, which can't be had here: serves the newest HDE-<version>.zip
// of a releases folder as the worker asks for it. Not the real service.
using HeliosInstaller.Worker;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace UpdateApi
{
    public static class UpdateApiServer
    {
        public static void Main(string[] args)
        {
            Start(args[0], args[1]);
            Console.WriteLine("Update API em " + args[1]);
            Thread.Sleep(Timeout.Infinite);
        }

        public static HttpListener Start(string releasesFolder, string prefix)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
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
                        return;
                    }
                    _ = Task.Run(() => Answer(context, releasesFolder, prefix));
                }
            });
            return listener;
        }

        private static Version ReleaseVersion(string file)
        {
            string name = Path.GetFileName(file);
            Version version = null;
            if (name.StartsWith("HDE-") && name.EndsWith(".zip"))
                Version.TryParse(name.Substring(4, name.Length - 8), out version);
            return version;
        }

        private static void Answer(HttpListenerContext context, string releasesFolder, string prefix)
        {
            using (HttpListenerResponse response = context.Response)
            {
                string path = context.Request.Url.AbsolutePath.Substring(new Uri(prefix).AbsolutePath.Length);
                string newest = path != "public/products/hde/softwares" ? null : Directory.GetFiles(releasesFolder).Where(f => ReleaseVersion(f) != null).OrderBy(ReleaseVersion).LastOrDefault();
                if (newest != null)
                {
                    string name = Path.GetFileName(newest);
                    var software = new HwsProductSoftware { Product = "HDE", VersionLst = ReleaseVersion(newest).ToString(), Url = prefix + name };
                    byte[] json = System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(software));
                    response.ContentType = "application/json";
                    response.OutputStream.Write(json, 0, json.Length);
                }
                else if (ReleaseVersion(path) != null && path == Path.GetFileName(path) && File.Exists(Path.Combine(releasesFolder, path)))
                {
                    using (FileStream file = File.OpenRead(Path.Combine(releasesFolder, path)))
                    {
                        response.ContentLength64 = file.Length;
                        file.CopyTo(response.OutputStream);
                    }
                }
                else
                {
                    response.StatusCode = 404;
                }
            }
        }
    }
}
