using System;
using System.ComponentModel;
using System.Configuration;
using System.Net;
using System.Runtime.Serialization.Json;

namespace SkyDriveShow.API.v5
{
    /// <summary>
    /// Client for the Live Connect REST API v5.0. Its addresses and the application's client id come
    /// from the appSettings ClientId, SignInAddress and ApiAddress. Calls run in the background and
    /// report through their …Completed event on the caller's synchronization context.
    /// </summary>
    public class LiveClient
    {
        private static readonly Uri signInAddress = new Uri(ConfigurationManager.AppSettings["SignInAddress"]);
        private static readonly Uri redirectUrl = new Uri(signInAddress, "oauth20_desktop.srf");
        private static readonly Uri apiAddress = new Uri(ConfigurationManager.AppSettings["ApiAddress"]);

        public event EventHandler<LiveOperationEventArgs<Album[]>> ListMyAlbumsCompleted;
        public event EventHandler<LiveOperationEventArgs<BaseItem[]>> ListItemsCompleted;

        public LiveSession Session { get; set; }

        /// <summary>
        /// The sign-in page, which ends on the desktop redirect page with the access token in its fragment.
        /// </summary>
        public static Uri SignInUrl
        {
            get
            {
                return new Uri(signInAddress, "oauth20_authorize.srf?client_id=" + Uri.EscapeDataString(ConfigurationManager.AppSettings["ClientId"])
                    + "&scope=wl.signin%20wl.photos%20wl.skydrive_update&response_type=token&redirect_uri=" + Uri.EscapeDataString(redirectUrl.AbsoluteUri));
            }
        }

        /// <summary>
        /// Returns the session carried by the redirect page, or null for any other page.
        /// </summary>
        public static LiveSession ParseLogin(Uri uri)
        {
            if (uri.GetLeftPart(UriPartial.Path) != redirectUrl.AbsoluteUri)
                return null;
            foreach (var parameter in uri.Fragment.TrimStart('#').Split('&'))
            {
                if (parameter.StartsWith("access_token="))
                    return new LiveSession { AccessToken = Uri.UnescapeDataString(parameter.Substring("access_token=".Length)) };
            }
            return null;
        }

        /// <summary>
        /// The API address of the path, with the session's access token.
        /// </summary>
        public Uri CombineUri(string path)
        {
            return new Uri(apiAddress, path + (path.Contains("?") ? "&" : "?") + "access_token=" + Uri.EscapeDataString(Session.AccessToken));
        }

        public void ListMyAlbumsAsync()
        {
            GetAsync<Album>("me/albums", e => ListMyAlbumsCompleted?.Invoke(this, e));
        }

        public void ListItemsAsync(string id, string[] filters)
        {
            GetAsync<BaseItem>(id + "/files?filter=" + string.Join(",", filters), e => ListItemsCompleted?.Invoke(this, e));
        }

        private void GetAsync<T>(string path, Action<LiveOperationEventArgs<T[]>> completed)
        {
            var operation = AsyncOperationManager.CreateOperation(null);
            var request = WebRequest.Create(CombineUri(path));
            request.BeginGetResponse(ar =>
            {
                T[] result = null;
                Exception error = null;
                try
                {
                    using (var response = request.EndGetResponse(ar))
                    using (var stream = response.GetResponseStream())
                    {
                        result = ((ItemList<T>)new DataContractJsonSerializer(typeof(ItemList<T>)).ReadObject(stream)).data;
                    }
                }
                catch (Exception ex)
                {
                    error = ex;
                }
                operation.PostOperationCompleted(s => completed(new LiveOperationEventArgs<T[]>(result, error)), null);
            }, null);
        }

        /// <summary>
        /// The body of a list answer: {"data":[…]}.
        /// </summary>
        public class ItemList<T>
        {
            public T[] data { get; set; }
        }
    }
}
