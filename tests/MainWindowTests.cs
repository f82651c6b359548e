/*
 * Runs MainWindowViewModel, LiveClient and SlideShowCreator end to end against a LiveServer that
 * LiveFixture starts once for the class over a temporary folder of drawn photos. Each test signs
 * in through a real HTTP round trip, then polls the view model until the background calls it
 * started have landed. The fixture and its folder are shared by all tests of the class, so files
 * one test writes stay visible to the others.
 */
using System;
using System.ComponentModel;
using System.Configuration;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using LiveStub;
using SkyDriveShow.API.v5;
using SkyDriveShow.WPF.ViewModels;
using Xunit;

namespace SkyDriveShow.Tests
{
    /// <summary>
    /// The stand-in Live server over a folder of photos drawn here: Holiday (two photos and a
    /// sub-folder) and Empty.
    /// </summary>
    public class LiveFixture : IDisposable
    {
        /// <summary>
        /// A random name under the temp folder gives each run its own photo tree, which Dispose
        /// deletes.
        /// </summary>
        public readonly string Photos = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public LiveFixture()
        {
            // Creating Holiday/Extra also creates Holiday, so Holiday ends with two photos and one
            // folder and Empty with no entries.
            Directory.CreateDirectory(Path.Combine(Photos, "Holiday", "Extra"));
            Directory.CreateDirectory(Path.Combine(Photos, "Empty"));
            foreach (var name in new[] { "a.jpg", "b.jpg" })
            {
                using (var bitmap = new Bitmap(64, 48))
                using (var graphics = Graphics.FromImage(bitmap))
                {
                    // Different colours give the two JPEGs different bytes, so the picture tests
                    // can tell a.jpg from b.jpg.
                    graphics.Clear(name == "a.jpg" ? Color.SteelBlue : Color.OrangeRed);
                    graphics.FillEllipse(Brushes.Yellow, 8, 8, 32, 24);
                    bitmap.Save(Path.Combine(Photos, "Holiday", name), ImageFormat.Jpeg);
                }
            }
            // The server listens on the same SignInAddress LiveClient reads, so that setting must
            // end in a slash, as HttpListener prefixes must.
            new LiveServer(Photos, ConfigurationManager.AppSettings["SignInAddress"]).Start();
        }

        public void Dispose()
        {
            Directory.Delete(Photos, true);
        }
    }

    public class MainWindowTests : IClassFixture<LiveFixture>
    {
        private readonly LiveFixture live;

        public MainWindowTests(LiveFixture live)
        {
            this.live = live;
        }

        /// <summary>
        /// Signs in as the browser does: the sign-in page redirects to the page that carries the token.
        /// </summary>
        private static LiveSession SignIn()
        {
            var request = (HttpWebRequest)WebRequest.Create(LiveClient.SignInUrl);
            // With redirects off, the 302 itself comes back and its Location header still carries
            // the token in the fragment, which a followed request would not send.
            request.AllowAutoRedirect = false;
            using (var response = request.GetResponse())
                return LiveClient.ParseLogin(new Uri(response.Headers["Location"]));
        }

        private static void WaitFor(Func<bool> condition)
        {
            // Polls every 100 ms for up to 600 tries, about a minute, then asserts once more so a
            // timeout fails the test.
            for (var i = 0; i < 600 && !condition(); i++)
                Thread.Sleep(100);
            Assert.True(condition());
        }

        private static MainWindowViewModel OpenAlbum(string name)
        {
            var viewModel = new MainWindowViewModel();
            viewModel.LoginCompleted(SignIn());
            WaitFor(() => viewModel.Items != null);
            var albums = viewModel.Items;
            // The wait compares references, so it ends only when Items is replaced by a new
            // collection for the album.
            viewModel.SelectedItem = albums.Cast<AlbumViewModel>().Single(a => a.Item.name == name);
            WaitFor(() => viewModel.Items != albums);
            return viewModel;
        }

        [Fact]
        public void StartSignInAndListMyAlbums()
        {
            var viewModel = new MainWindowViewModel();
            Assert.True(viewModel.IsLoginVisible);
            // The sign-in page is not the redirect page, so it yields no session.
            Assert.Null(LiveClient.ParseLogin(LiveClient.SignInUrl));

            viewModel.LoginCompleted(SignIn());
            WaitFor(() => viewModel.Items != null);

            Assert.False(viewModel.IsLoginVisible);
            var albums = viewModel.Items.Cast<AlbumViewModel>().ToArray();
            // The order follows the server's ordinal sort of entries, Empty before Holiday.
            Assert.Equal(new[] { "Empty", "Holiday" }, albums.Select(a => a.Item.name));
            // The server answers an album's picture with its first photo in ordinal order, which
            // for Holiday is a.jpg.
            Assert.Equal(File.ReadAllBytes(Path.Combine(live.Photos, "Holiday", "a.jpg")), new WebClient().DownloadData(albums[1].PictureUri));
        }

        [Fact]
        public void ParseLoginTakesOnlyTheRedirectWithAToken()
        {
            var redirect = new Uri(LiveClient.SignInUrl, "oauth20_desktop.srf");
            // The token is unescaped (%2B becomes +, %2F becomes /); a query without a fragment,
            // or another page, gives null.
            Assert.Equal("a+b/c", LiveClient.ParseLogin(new Uri(redirect + "#access_token=a%2Bb%2Fc&token_type=bearer")).AccessToken);
            Assert.Null(LiveClient.ParseLogin(new Uri(redirect + "?error=access_denied")));
            Assert.Null(LiveClient.ParseLogin(new Uri(LiveClient.SignInUrl, "other.srf#access_token=x")));
        }

        [Fact]
        public void ListFailureIsHandedOverInTheEvent()
        {
            // The server accepts only tokens it issued, so this call gets a 401.
            var client = new LiveClient { Session = new LiveSession { AccessToken = "not-issued" } };
            LiveOperationEventArgs<Album[]> completed = null;
            client.ListMyAlbumsCompleted += (s, e) => completed = e;
            client.ListMyAlbumsAsync();
            WaitFor(() => completed != null);

            // The failure arrives as Error instead of being thrown, and reading Result then
            // throws.
            var error = Assert.IsType<WebException>(completed.Error);
            Assert.Equal(HttpStatusCode.Unauthorized, ((HttpWebResponse)error.Response).StatusCode);
            Assert.ThrowsAny<Exception>(() => completed.Result);
        }

        [Fact]
        public void OpenAnAlbum()
        {
            var viewModel = OpenAlbum("Holiday");

            var photos = viewModel.Items.OfType<PhotoViewModel>().ToArray();
            Assert.Equal(new[] { "a.jpg", "b.jpg" }, photos.Select(p => p.Item.name));
            Assert.Equal("Extra", viewModel.Items.OfType<FolderViewModel>().Single().Item.name);
            Assert.Null(viewModel.SelectedItem);
            Assert.True(viewModel.CreateShowCommand.CanExecute(null));
            Assert.Equal(File.ReadAllBytes(Path.Combine(live.Photos, "Holiday", "b.jpg")), new WebClient().DownloadData(photos[1].PictureUri));
        }

        [Fact]
        public void CreateAShow()
        {
            var viewModel = OpenAlbum("Holiday");

            viewModel.CreateShowCommand.Execute(null);
            // The assertion expects IsWorking to be set before Execute returns.
            Assert.True(viewModel.IsWorking);
            WaitFor(() => !viewModel.IsWorking);

            // The show is expected to be stored as video.wmv in the Holiday folder itself, so it
            // is read straight from disk.
            var video = File.ReadAllBytes(Path.Combine(live.Photos, "Holiday", "video.wmv"));
            Assert.True(video.Length > 1000);
            Assert.Equal(new Guid("75B22630-668E-11CF-A6D9-00AA0062CE6C"), new Guid(video.Take(16).ToArray()));
        }

        [Fact]
        public void CreateShowStartsNothingWithoutPhotosAndStopsAtAMissingPhoto()
        {
            var viewModel = OpenAlbum("Empty");
            viewModel.CreateShowCommand.Execute(null);
            Assert.False(viewModel.IsWorking);

            var creator = new SlideShowCreator();
            AsyncCompletedEventArgs completed = null;
            creator.PrepareCompleted += (s, e) => completed = e;
            var empty = Path.Combine(live.Photos, "Empty");
            // This photo id matches no file on the server, so the download gets a 404 and
            // PrepareAsync stops before anything is written to the Empty folder checked below.
            creator.PrepareAsync(new[] { viewModel.LiveClient.CombineUri("file.7A7A/picture?type=full") },
                viewModel.LiveClient.CombineUri("folder.456D707479/files/"));
            WaitFor(() => completed != null);

            Assert.IsType<WebException>(completed.Error);
            Assert.Empty(Directory.GetFiles(empty));
        }
    }
}
