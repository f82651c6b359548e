/*
 * Wraps any listed item that is not a photo; PictureUri always returns null, so these entries get
 * no picture.
 */
using System;
using SkyDriveShow.API.v5;

namespace SkyDriveShow.WPF.ViewModels
{
    public class FolderViewModel : ItemViewModel<BaseItem>
    {
        public FolderViewModel(MainWindowViewModel mainWindowViewModel, BaseItem item)
            :base(mainWindowViewModel, item)
        {
        }
        public Uri PictureUri
        {
            get { return null; }
        }
    }
}
