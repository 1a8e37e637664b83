// Stand-in for the producer's update server, which can't be had here. It answers an update check
// from a folder of files named <productId>-<version>.<ext> and serves that folder over HTTP.
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace OBRODOR.Updates
{
    public class UpdateServer : IUpdateService
    {
        private string folder;
        private string address;
        private HttpListener listener = new HttpListener();

        public UpdateServer(string folder, string address)
        {
            this.folder = folder;
            this.address = address;
            listener.Prefixes.Add(address);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public string UpdateCheck(string key, string version, string productId)
        {
            return this.UpdateCheckPity(key, version, productId, null);
        }

        public string UpdateCheckPity(string key, string version, string productId, string krs)
        {
            Version newest = new Version(version);
            string result = "NO_UPDATES";
            foreach (string file in Directory.GetFiles(folder, productId + "-*.*"))
            {
                Version offered;
                if (Version.TryParse(Path.GetFileNameWithoutExtension(file).Substring(productId.Length + 1), out offered) && offered > newest)
                {
                    newest = offered;
                    result = address + Path.GetFileName(file);
                }
            }
            return result;
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                HttpListenerResponse response = context.Response;
                string path = Path.Combine(folder, Path.GetFileName(Uri.UnescapeDataString(context.Request.Url.AbsolutePath)));
                try
                {
                    if (context.Request.HttpMethod == "GET" && File.Exists(path))
                    {
                        byte[] data = File.ReadAllBytes(path);
                        response.ContentLength64 = data.Length;
                        response.OutputStream.Write(data, 0, data.Length);
                    }
                    else
                        response.StatusCode = 404;
                    response.Close();
                }
                catch (Exception)
                {
                    // The client dropped the request.
                }
            }
        }
    }
}
