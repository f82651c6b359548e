/*
 * Wraps a photo for display using its "normal" size picture. It also declares IFolderItem, whose
 * ID CreateShow joins with "/files/" to build the upload address.
 */
using System;
using SkyDriveShow.API.v5;

namespace SkyDriveShow.WPF.ViewModels
{
    public class PhotoViewModel : ItemViewModel<BaseItem>
    {
        public PhotoViewModel(MainWindowViewModel mainWindowViewModel, BaseItem item)
            : base(mainWindowViewModel, item)
        {
        }
        public Uri PictureUri
        {
            get { return this.MainWindowViewModel.LiveClient.CombineUri(Item.id + "/picture?type=normal"); }
        }
    }

    public interface IFolderItem
    {
        string ID { get; }
    }
}
