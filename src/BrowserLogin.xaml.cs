/*
 * Hosts the Live sign-in page in an embedded browser and hands the resulting session to the main
 * view model. Navigation restarts each time the control becomes visible, and every finished page
 * load is checked for a login result.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using SkyDriveShow.WPF.ViewModels;
using SkyDriveShow.API.v5;

namespace SkyDriveShow.WPF
{
    /// <summary>
    /// Interaction logic for BrowserLogin.xaml
    /// </summary>
    public partial class BrowserLogin : UserControl
    {
        public BrowserLogin()
        {
            InitializeComponent();
            this.IsVisibleChanged += new DependencyPropertyChangedEventHandler(BrowserLogin_IsVisibleChanged);
        }
        private void BrowserLogin_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (this.IsVisible)
                browser.Navigate(LiveClient.SignInUrl);
        }
        private void browser_LoadCompleted(object sender, NavigationEventArgs e)
        {
            // The DataContext must be a MainWindowViewModel; any other value makes this cast
            // throw.
            var viewModel = (MainWindowViewModel)this.DataContext;
            var session = LiveClient.ParseLogin(e.Uri);
            // Pages from which ParseLogin gets no session are ignored, and login waits for a later
            // page.
            if (session != null)
            {
                viewModel.LoginCompleted(session);
            }
        }
    }
}
