// Stand-in server for the Live service, over a folder of photos, each sub-folder an album. Its
// sign-in is a plain stand-in that signs anyone in at once; its REST part (v5.0/) lists, serves
// and stores the folder's files for real and takes only the access tokens it issued.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace LiveStub
{
    public class LiveServer
    {
        private static readonly string[] photoExtensions = { ".jpg", ".jpeg", ".png", ".gif", ".bmp" };
        private readonly string root;
        private readonly string prefixPath;
        private readonly HttpListener listener = new HttpListener();
        private readonly HashSet<string> tokens = new HashSet<string>();

        /// <summary>
        /// Usage: LiveStub.exe PHOTOS_FOLDER [prefix]; serves until stopped.
        /// </summary>
        public static void Main(string[] args)
        {
            new LiveServer(args[0], args.Length > 1 ? args[1] : "http://127.0.0.1:8731/").Start();
            Thread.Sleep(Timeout.Infinite);
        }

        public LiveServer(string root, string prefix)
        {
            this.root = Path.GetFullPath(root);
            prefixPath = new Uri(prefix).AbsolutePath;
            listener.Prefixes.Add(prefix);
        }

        public void Start()
        {
            listener.Start();
            new Thread(() => { while (true) Handle(listener.GetContext()); }) { IsBackground = true }.Start();
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            var path = request.Url.AbsolutePath.Substring(prefixPath.Length);
            try
            {
                // Unlike the real Live sign-in, which asks the user for credentials and consent,
                // this issues a new token at once for any request and ignores client_id and scope.
                if (path == "oauth20_authorize.srf")
                {
                    var token = Guid.NewGuid().ToString("N");
                    // Tokens stay valid until the process ends; the expires_in=3600 sent with them
                    // is never enforced, unlike real Live tokens, which expire.
                    tokens.Add(token);
                    response.Redirect(request.QueryString["redirect_uri"] + "#access_token=" + token + "&token_type=bearer&expires_in=3600");
                }
                else if (path == "oauth20_desktop.srf")
                    response.StatusCode = 200;
                else if (!path.StartsWith("v5.0/"))
                    response.StatusCode = 404;
                else if (!tokens.Contains(request.QueryString["access_token"] ?? ""))
                    response.StatusCode = 401;
                else
                    HandleApi(request, response, path.Substring(5).Split('/'));
            }
            catch (IOException)
            {
                // Failures answer with a bare status code and no body, unlike the real API, which
                // describes its errors in a JSON body.
                response.StatusCode = 404;
            }
            catch (Exception)
            {
                response.StatusCode = 500;
            }
            response.Close();
        }

        private void HandleApi(HttpListenerRequest request, HttpListenerResponse response, string[] parts)
        {
            if (parts[0] == "me" && parts[1] == "albums")
                WriteJson(response, new ItemList { data = Entries(root).Where(Directory.Exists).Select(d => ToItem(d, "album")).ToArray() });
            else if (parts[1] == "files" && request.HttpMethod == "POST")
            {
                response.StatusCode = 201;
                WriteJson(response, ToItem(Upload(request, ToPath(parts[0])), null));
            }
            else if (parts[1] == "files")
            {
                var filters = (request.QueryString["filter"] ?? "photos,folders,files").Split(',');
                WriteJson(response, new ItemList { data = Entries(ToPath(parts[0])).Select(e => ToItem(e, null)).Where(i => filters.Contains(i.type + "s")).ToArray() });
            }
            else if (parts[1] == "picture")
            {
                var file = ToPath(parts[0]);
                if (Directory.Exists(file))
                    file = Entries(file).First(IsPhoto);
                var bytes = File.ReadAllBytes(file);
                response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            else
                response.StatusCode = 404;
        }

        /// <summary>
        /// Stores the file part of a multipart/form-data body in the folder. The closing delimiter is a
        /// line end, then the boundary; a body without it fails.
        /// </summary>
        private static string Upload(HttpListenerRequest request, string folder)
        {
            var body = new MemoryStream();
            request.InputStream.CopyTo(body);
            var latin1 = Encoding.GetEncoding(28591);
            var text = latin1.GetString(body.ToArray());
            var boundary = "--" + request.ContentType.Substring(request.ContentType.IndexOf("boundary=") + 9);
            var start = text.IndexOf("\r\n\r\n") + 4;
            var end = text.LastIndexOf("\r\n" + boundary + "--");
            var name = Regex.Match(text.Substring(0, start), "filename=\"([^\"]*)\"").Groups[1].Value;
            var file = Path.Combine(folder, Path.GetFileName(name));
            File.WriteAllBytes(file, latin1.GetBytes(text.Substring(start, end - start)));
            return file;
        }

        private static IEnumerable<string> Entries(string folder)
        {
            return Directory.GetFileSystemEntries(folder).OrderBy(e => e, StringComparer.Ordinal);
        }

        private static bool IsPhoto(string file)
        {
            return photoExtensions.Contains(Path.GetExtension(file).ToLowerInvariant());
        }

        /// <summary>
        /// Ids are the hex of the path below the root, so they hold across restarts.
        /// </summary>
        private Item ToItem(string path, string type)
        {
            var folder = Directory.Exists(path);
            var hex = BitConverter.ToString(Encoding.UTF8.GetBytes(path.Substring(root.Length + 1))).Replace("-", "");
            return new Item
            {
                id = (folder ? "folder." : "file.") + hex,
                name = Path.GetFileName(path),
                type = type ?? (folder ? "folder" : IsPhoto(path) ? "photo" : "file")
            };
        }

        private string ToPath(string id)
        {
            var hex = id.Substring(id.IndexOf('.') + 1);
            var bytes = Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
            return Path.Combine(root, Encoding.UTF8.GetString(bytes));
        }

        private static void WriteJson(HttpListenerResponse response, object value)
        {
            response.ContentType = "application/json";
            new DataContractJsonSerializer(value.GetType()).WriteObject(response.OutputStream, value);
        }

        public class Item
        {
            public string id { get; set; }
            public string name { get; set; }
            public string type { get; set; }
        }

        public class ItemList
        {
            public Item[] data { get; set; }
        }
    }
}
