/*
 * Runs the main window. It starts with the login view shown, lists the user's albums once
 * LoginCompleted supplies a session, and lists an album's photos and folders when that album is
 * selected, with both listings replacing Items through LiveClient completion events. Selecting an
 * album also records it as the current folder, which enables CreateShowCommand. That command turns
 * the photos in Items into a video and uploads it to that folder, with IsWorking held true
 * meanwhile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalaSoft.MvvmLight;
using SkyDriveShow.API.v5;
using System.Windows.Input;
using System.Collections;
using GalaSoft.MvvmLight.CommandWpf;

namespace SkyDriveShow.WPF.ViewModels
{
    public class MainWindowViewModel : ViewModelBase
    {
        private LiveClient liveClient;
        private bool isLoginVisible;
        private bool isWorking;
        private IEnumerable items;
        /// <summary>
        /// Set only when an AlbumViewModel is selected, and used both to decide whether a show can
        /// be created and to build the upload address.
        /// </summary>
        private IFolderItem currentFolder;
        private SlideShowCreator slideShowCreator;

        public MainWindowViewModel()
        {
            liveClient = new LiveClient();
            liveClient.ListMyAlbumsCompleted += new EventHandler<LiveOperationEventArgs<Album[]>>(liveClient_ListMyAlbumsCompleted);
            liveClient.ListItemsCompleted += new EventHandler<LiveOperationEventArgs<BaseItem[]>>(liveClient_ListItemsCompleted);
            this.IsLoginVisible = true;

            // CanCreateShow is the command's enable check, so the command stays disabled until an
            // album has been selected.
            CreateShowCommand = new RelayCommand(this.CreateShow, this.CanCreateShow);
        }

        public LiveClient LiveClient { get { return liveClient; } }
        public ICommand CreateShowCommand { get; private set; }
        public bool IsLoginVisible
        {
            get { return isLoginVisible; }
            set
            {
                if (isLoginVisible != value)
                {
                    isLoginVisible = value;
                    RaisePropertyChanged("IsLoginVisible");
                }
            }
        }
        public bool IsWorking
        {
            get { return isWorking; }
            set
            {
                if (isWorking != value)
                {
                    isWorking = value;
                    RaisePropertyChanged("IsWorking");
                    // IsNotWorking has no backing field, so its change must be announced here
                    // alongside IsWorking.
                    RaisePropertyChanged("IsNotWorking");
                }
            }
        }
        public bool IsNotWorking { get { return !IsWorking; } }
        public IEnumerable Items
        {
            get { return items; }
            private set
            {
                if (items != value)
                {
                    items = value;
                    RaisePropertyChanged("Items");
                }
            }
        }
        public object SelectedItem
        {
            // The getter always returns null, so reading the property back never gives the last
            // selection.
            get { return null; }
            set
            {
                if (value == null) return;
                // Only albums are acted on: selecting a photo or folder returns before
                // currentFolder changes, so the last selected album stays the upload target.
                if (value is AlbumViewModel)
                    LiveClient.ListItemsAsync(((AlbumViewModel)value).Item.id, new string[] { "photos", "folders" });
                else
                    return;
                currentFolder = value as IFolderItem;
                RaisePropertyChanged("SelectedItem");
            }
        }
        public void LoginCompleted(LiveSession session)
        {
            this.IsLoginVisible = false;
            this.liveClient.Session = session;
            this.liveClient.ListMyAlbumsAsync();
        }
        bool CanCreateShow()
        {
            return currentFolder != null;
        }
        void CreateShow()
        {
            // Takes the full-size picture of each photo in the current listing, for example an
            // item with id X becomes CombineUri("X/picture?type=full"); OfType skips the folders
            // in Items.
            var photoUris = Items.OfType<PhotoViewModel>().Select(p => LiveClient.CombineUri(p.Item.id + "/picture?type=full"))
                .ToArray();
            // With no photos nothing starts and IsWorking stays false.
            if (photoUris.Length == 0) return;

            var fileUri = LiveClient.CombineUri(currentFolder.ID + "/files/");
            this.IsWorking = true;

            slideShowCreator = new SlideShowCreator();
            slideShowCreator.PrepareCompleted += new System.ComponentModel.AsyncCompletedEventHandler(slideShowCreator_PrepareCompleted);
            slideShowCreator.PrepareAsync(photoUris, fileUri);
        }

        void slideShowCreator_PrepareCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            // Runs on both success and failure; e is not read, so the only visible effect is
            // IsWorking returning to false.
            this.IsWorking = false;
        }
        void liveClient_ListMyAlbumsCompleted(object sender, LiveOperationEventArgs<Album[]> e)
        {
            this.Items = e.Result.Select(a => new AlbumViewModel(this, a)).ToArray();
        }
        void liveClient_ListItemsCompleted(object sender, LiveOperationEventArgs<BaseItem[]> e)
        {
            this.Items =
                e.Result.Select(
                    a =>
                    {
                        // Only items whose type is exactly "photo" become PhotoViewModel; every
                        // other type becomes FolderViewModel.
                        switch (a.type)
                        {
                            case "photo":
                                // The cast gives the lambda one return type,
                                // ItemViewModel<BaseItem>, so photos and folders can share one
                                // array.
                                return (ItemViewModel<BaseItem>)new PhotoViewModel(this, a);
                            default:
                                return new FolderViewModel(this, a);
                        }
                    }).ToArray();
        }
    }
}
