/*
 * Wraps an album for display and lets it act as the upload folder for a slideshow through its ID.
 */
using System;
using SkyDriveShow.API.v5;

namespace SkyDriveShow.WPF.ViewModels
{
    public class AlbumViewModel : ItemViewModel<Album>, IFolderItem
    {
        public AlbumViewModel(MainWindowViewModel mainWindowViewModel, Album item)
            : base(mainWindowViewModel, item)
        {
        }
        public Uri PictureUri
        {
            // The thumbnail address is the album id plus "/picture", passed through the client's
            // CombineUri.
            get { return this.MainWindowViewModel.LiveClient.CombineUri(Item.id + "/picture"); }
        }
        public string ID
        {
            get { return Item.id; }
        }
    }
}
