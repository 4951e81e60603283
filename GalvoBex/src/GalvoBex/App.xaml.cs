/*
 * Decides which page the app shows by replacing MainPage as the user logs in, opens market,
 * draw-market or admin pages and returns from them. The navigation view model and page are built
 * in SetLoggedIn, and the Navigation property keeps the navigation page while another page is
 * shown so that BackToNavigation can put it back. A "logout" channel subscription made at login
 * sends the user back to the login page. Settings is one lazily created object shared through a
 * static property.
 */
using GalvoBex.Business;
using GalvoBex.Models;
using GalvoBex.ViewModels;
using GalvoBex.Views;
using System;
using System.Linq;
using GalvoBex.AppSettings;
using Syncfusion.Licensing;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using SettingsObject = GalvoBex.AppSettings.Settings;
using System.Threading.Tasks;
using CacheForRedis;

namespace GalvoBex
{
    public partial class App : Application
    {
        public App()
        {
            SyncfusionLicenseProvider.RegisterLicense("YOUR_SYNCFUSION_LICENSE_KEY");
            InitializeComponent();
            // The app always starts at the login page; SetLoggedIn swaps in the navigation page.
            this.MainPage = new LoginPage();
        }

        /// <summary>
        /// Set while a details page is being built; a second Show call during that time returns
        /// without doing anything.
        /// </summary>
        bool isOpeningDetails;
        static SettingsObject settings;
        public static SettingsObject Settings
        {
            get
            {
                // Created on first access and reused by every later caller.
                if (settings == null)
                    settings = new SettingsObject();
                return settings;
            }
        }

        /// <summary>
        /// Holds the page replaced by a details or admin page, for BackToNavigation to restore.
        /// </summary>
        private Page _Navigation;
        Page Navigation { get => _Navigation; set { if (Equals(_Navigation, value)) return; _Navigation = value; OnPropertyChanged(); } }

        private NavigationViewModel _VM;
        NavigationViewModel VM { get => _VM; set { if (Equals(_VM, value)) return; _VM = value; OnPropertyChanged(); } }

        public event EventHandler AppIsResumed;

        /// <summary>
        /// Acts only when the received message equals the current login. The alert, unsubscribe and
        /// page swap run on the main thread because they touch the UI.
        /// </summary>
        private void ForceLogout(string msg)
        {
            if (msg == Settings.Login)
            {
                Business.PelbeNoProvider.Logout();
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await MainPage.DisplayAlert("Warning", "Signed in on other device", "OK");

                    Redis.Unsubscribe(Redis.DefaultCache, "logout");
                    this.MainPage = new LoginPage();
                });
            }
        }

        public void SetLoggedIn()
        {
            VM = new NavigationViewModel();
            // Subscribing runs on a background task, so showing the navigation page does not wait
            // for it.
            Task.Run(() => Redis.SubscribeToString("logout", ForceLogout));
            this.MainPage = new NavPage(VM);
        }

        public void ShowMarketDetails(Market market, string title, bool fromBets = false)
        {
            if (isOpeningDetails) return;
            isOpeningDetails = true;
            
            // Saved only when the current page is a NavPage, so opening details from another
            // details page keeps the original page to return to.
            if (MainPage as NavPage != null) Navigation = MainPage;

            var vm = new ExchangeMarketViewModel(market);

            if (fromBets)
                vm.NavigatedFromBets = true;
            
            this.MainPage = new EventDetailsPage(vm);
            isOpeningDetails = false;
        }

        public void ShowDrawMarketDetails(DrawManager.Models.DrawMarket market, string title)
        {
			if (isOpeningDetails) return;
            isOpeningDetails = true;
			
			if (MainPage as NavPage != null) Navigation = MainPage;

			MainPage = new DrawMarketDetailsPage(new DrawMarketViewModel(market));
			isOpeningDetails = false;
        }

        public void ShowDrawMarketDetails(string marketId)
        {
            if (isOpeningDetails) return;
            isOpeningDetails = true;

            if (MainPage as NavPage != null) Navigation = MainPage;

            // Needs SetLoggedIn to have run first, since VM is read here. A marketId of "42"
            // matches a market whose Id prints as "42"; with no match the current page stays.
            var market = VM.Menu.DrawMarkets.Where(d => d.Id.ToString() == marketId).FirstOrDefault();
            if (market != null)
            {
                MainPage = new DrawMarketDetailsPage(new DrawMarketViewModel(market));
            }
            isOpeningDetails = false;
        }
        
        public void ShowAdministrationPage(bool ToBets = false)
        {
            var page = new AdminTabbedPage();
            // With ToBets the second tab opens and Navigation is left unchanged.
            if (ToBets)
                page.CurrentPage = page.Children[1];
            else
                Navigation = MainPage;
            
            this.MainPage = page;
        }

        public void BackToNavigation(bool ToRoot = false)
        {
            // ToRoot expects Navigation to hold a NavPage, which is then reset to its root page
            // before it is shown.
            if (ToRoot)
            {
                (Navigation as NavPage).GoToRoot();
            }
            if (Navigation as NavPage != null)
                (Navigation as NavPage).DisclaimerIsShown = true;
            this.MainPage = Navigation;
        }

        protected override void OnStart()
        {
        }

        protected override void OnSleep()
        {
        }

        protected override void OnResume()
        {
            // Raised on every resume for any subscribers.
            AppIsResumed?.Invoke(this, EventArgs.Empty);
        }

    }
}
