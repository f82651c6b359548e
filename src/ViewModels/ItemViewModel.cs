using GalaSoft.MvvmLight;

namespace SkyDriveShow.WPF.ViewModels
{
    /// <summary>
    /// An item of the list in the main window: the API item and the window's view model.
    /// </summary>
    public class ItemViewModel<T> : ViewModelBase
    {
        public ItemViewModel(MainWindowViewModel mainWindowViewModel, T item)
        {
            MainWindowViewModel = mainWindowViewModel;
            Item = item;
        }

        public MainWindowViewModel MainWindowViewModel { get; private set; }
        public T Item { get; private set; }
    }
}
