/*
 * Drives a drill-down menu page. It builds a root list of four entries, replaces the list with an
 * item's children when one is tapped, and opens market or draw-market details for leaf items. The
 * back button climbs toward the root. The `selected` field, the view model's SelectedItem and its
 * SelectedMode together record where the page is, and each navigation step swaps
 * DisplayList.ItemsSource. On appearing, the page checks the app version against stored settings
 * and shows the disclaimer popup once. The refresh button reloads the view model and rebinds the
 * current level.
 */
using Flurl;
using GalvoBex.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Flurl.Http;
using Flurl.Util;
using Encoding = System.Text.Encoding;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using DrawManager.Models;
using GalvoBex.Models;
using MenuItem = GalvoBex.ViewModels.MenuItem;

namespace GalvoBex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class NavPage
	{
        /// <summary>
        /// Although static, it is reset to true by every constructor, so each new page runs the
        /// version check once, on its first appearance.
        /// </summary>
        private static bool UpdatesIsntChecked;
        private bool _inLiveFilter;
        private string _disclaimer;
        /// <summary>
        /// Raises PropertyChanged only when the value actually changes.
        /// </summary>
        public bool InLiveFilter { get => _inLiveFilter; set { if (_inLiveFilter != value) { _inLiveFilter = value; OnPropertyChanged(nameof(InLiveFilter)); } } }
        public readonly NavigationViewModel VM;

        /// <summary>
        /// The item whose children are on screen, or the one just tapped. RefreshButton_Clicked
        /// uses it to decide what to rebuild.
        /// </summary>
        private MenuItem selected;
        /// <summary>
        /// Uses an ordinal comparison so that only a real text change raises PropertyChanged. It is
        /// used as the disclaimer popup's binding context.
        /// </summary>
        private string Disclaimer { get => _disclaimer; set { if (!String.Equals(_disclaimer, value, StringComparison.Ordinal)) { _disclaimer = value; OnPropertyChanged(nameof(Disclaimer)); } } }
        /// <summary>
        /// Public and not reset by the constructor. Once it is true, OnAppearing no longer shows
        /// the disclaimer.
        /// </summary>
        public bool DisclaimerIsShown;

        /* Main Page Handling*/
        public NavPage(NavigationViewModel vm)
        {
            VM = vm;
            UpdatesIsntChecked = true;

            this.InitializeComponent();
            DisplayList.ItemSelected += DisplayList_ItemSelected;
            // The text is set once here and shown by OnAppearing through DisclaimerPopup.
            Disclaimer = "1 CHEATING WALI BETS DELET KAR DI JAINGI\n\n2 BETFAIR RESULT CHANGE HONA PAY RESULT CHANGE HOJAEGA\n\n3 MATCH TIE HOGAE TO JO SESSION COMPLETE HOGA USKI HARJET LAGU HOGI\n\n4 APNA PASSWORD CHANGE KARAIN\n\n5 RESULT BETFAIR OR SESSION MARKET'S BOOK PA LAGU HONGA";
        }

        private void VM_MarketsUpdated(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Because this is async void, callers continue before the list is bound: ItemsSource is
        /// set only after the draw markets have loaded. The root captions must match the cases in
        /// CheckForRootItem exactly, or tapping them falls through to the generic path.
        /// </summary>
        private async void GenerateRootList()
        {
            var RootList = new List<MenuItem>();
            var sports = new MenuItem("Sports");

            RootList.Add(sports);

            MenuItem LotteryItem = new MenuItem("BARI DRAW");
            await VM.Menu.GetDrawMarkets();
            // The draw entry's children are filled here. Sports and In play events stay empty
            // until CheckForRootItem loads them on tap.
            LotteryItem.SubItems = VM.Menu.DrawMarkets.Select(m => new MenuItem(m)).ToList();

            RootList.Add(LotteryItem);

            var inPlayEvents = new MenuItem("In play events") {  };
            RootList.Add(inPlayEvents);

            RootList.Add(new MenuItem("Administration"));

            Device.BeginInvokeOnMainThread(() =>
            {
                // Clearing the source first makes the list drop its old binding before the new
                // list is attached.
                DisplayList.ItemsSource = null;
                DisplayList.ItemsSource = RootList;
            });

            VM.SelectedMode = NavigationViewModel.SelectedType.RootList;
        }
        /// <summary>
        /// Root captions are handled first by CheckForRootItem. An item with children then replaces
        /// the list and becomes VM.SelectedItem in Item mode. A leaf opens market details, or
        /// draw-market details, or shows an alert when it has neither.
        /// </summary>
        private async void DisplayList_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            // Clearing SelectedItem at the end of this handler raises the event again with null,
            // and this guard ignores that call.
            if (e.SelectedItem == null)
                return;

            selected = (MenuItem)e.SelectedItem;

            // Returns true when the root item was fully handled. For "BARI DRAW" it returns false,
            // so its preloaded children go through the generic branch below.
            if (await CheckForRootItem(selected))
                return;

            Refresh.IsVisible = true;

            if (selected.SubItems.Any())
            {
                Header.Text = selected.Caption;
                DisplayList.ItemsSource = selected.SubItems;
                VM.SelectedItem = selected;
                VM.SelectedMode = NavigationViewModel.SelectedType.Item;
            }
            else if (selected.SubItems.Count == 0)
            {
                // A plain market takes precedence over a draw market when both are set.
                if (selected.Market != null)
                {
                    Busy.IsRunning = true;
                    (Application.Current as App).ShowMarketDetails(selected.Market, selected.Caption, false);
                    Busy.IsRunning = false;
                    // After a detail page opens, selected goes back to the list currently shown,
                    // so Refresh rebuilds that list and not the leaf.
                    selected = VM.SelectedItem;
                }
                else if (selected.DrawMarket != null)
                {
                    Busy.IsRunning = true;
                    (Application.Current as App).ShowDrawMarketDetails(selected.DrawMarket, selected.Caption);
                    Busy.IsRunning = false;
                    selected = VM.SelectedItem;
                }
                else
                    DependencyService.Get<IMessage>().ShortAlert("No events found in this category!");
            }

            // Removes the highlight so the same row can be tapped again.
            DisplayList.SelectedItem = null;
        }

        /// <summary>
        /// "Sports" and "In play events" both call Menu.Update, with false and true, and copy the
        /// resulting items as children. Both return true even when nothing loaded, in which case
        /// the list on screen stays unchanged.
        /// </summary>
        private async Task<bool> CheckForRootItem(MenuItem item)
        {
            switch (item.Caption)
            {
                case "Sports":
                    await VM.Menu.Update(false);
                    item.SubItems = VM.Menu.MenuItems.ToList();

                    if (item.SubItems.Any())
                    {
                        Header.Text = item.Caption;
                        DisplayList.ItemsSource = item.SubItems;
                        VM.SelectedMode = NavigationViewModel.SelectedType.SportList;
                    }
                    return true;
                case "BARI DRAW":
                    Header.Text = item.Caption;
                    return false;
                case "In play events":
                    await VM.Menu.Update(true);
                    item.SubItems = VM.Menu.MenuItems.ToList();

                    if (item.SubItems.Any())
                    {
                        Header.Text = item.Caption;
                        DisplayList.ItemsSource = item.SubItems;
                        VM.SelectedMode = NavigationViewModel.SelectedType.SportList;
                    }
                    return true;
                case "Administration":
                    // Clears the selection before leaving, so the Administration row is not left
                    // highlighted.
                    DisplayList.SelectedItem = null;
                    (Application.Current as App).ShowAdministrationPage(false);
                    return true;
                default:
                    return false;
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Runs the version check at most once per page instance.
            if (UpdatesIsntChecked)
            {
                CheckAppUpdates();
                UpdatesIsntChecked = false;
            }

            // Builds the root list only when nothing is bound, so returning from a detail page
            // keeps the current level.
            if (DisplayList.ItemsSource == null)
                GenerateRootList();

            if (!DisclaimerIsShown)
            {
                DisclaimerPopup.BindingContext = Disclaimer;
                DisclaimerPopup.Show();
                DisclaimerIsShown = true;
            }
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
        }

        /// <summary>
        /// Every path returns true, so the system back button never leaves this page; it only moves
        /// up the menu.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            if (VM.SelectedMode == NavigationViewModel.SelectedType.RootList)
            {
                DependencyService.Get<IMessage>().ShortAlert("First screen is reached.");
                return true;
            }

            MenuItem Parent = VM.GetParentItem(VM.SelectedItem);

            if (Parent == null)
            {
                // Top-level sport captions, matched exactly including their leading space. Backing
                // out of one of these returns to the sports list; any other item without a parent
                // returns to the root.
                if (VM.SelectedItem != null)
                    if (VM.SelectedItem.Caption == " Soccer - Fixtures" || VM.SelectedItem.Caption == " Horse Races - Today Cards" || VM.SelectedItem.Caption == " Tennis" || VM.SelectedItem.Caption == " Cricket" || VM.SelectedItem.Caption == " Football" || VM.SelectedItem.Caption == " Horse Races" || VM.SelectedItem.Caption == " Greyhounds")
                    {
                        Header.Text = "Sports";
                        DisplayList.ItemsSource = VM.Menu.MenuItems;
                        VM.SelectedItem = null;
                        VM.SelectedMode = NavigationViewModel.SelectedType.SportList;
                    }
                    else
                    {
                        Header.Text = string.Empty;
                        GenerateRootList();
                        VM.SelectedMode = NavigationViewModel.SelectedType.RootList;
                    }
                else
                {
                    Header.Text = string.Empty;
                    GenerateRootList();
                    VM.SelectedMode = NavigationViewModel.SelectedType.RootList;
                }
                Refresh.IsVisible = false;
            }
            else
            {
                // When the parent is one of these sports, Item mode steps back to that sport's
                // match list, and MatchList mode steps back to the sports list.
                if (Parent.Caption == " Soccer - Fixtures" || Parent.Caption == " Horse Races - Today Cards" || Parent.Caption == " Tennis" || Parent.Caption == " Cricket" || Parent.Caption == " Football" || Parent.Caption == " Horse Races")
                {
                    if (VM.SelectedMode == NavigationViewModel.SelectedType.Item)
                    {
                        Header.Text = Parent.Caption;
                        DisplayList.ItemsSource = Parent.SubItems;
                        selected = Parent;
                        VM.SelectedMode = NavigationViewModel.SelectedType.MatchList;
                        Refresh.IsVisible = true;
                        return true;
                    }
                    else if (VM.SelectedMode == NavigationViewModel.SelectedType.MatchList)
                    {
                        Header.Text = "Sports";
                        DisplayList.ItemsSource = VM.Menu.MenuItems.ToList();
                        VM.SelectedItem = null;
                        VM.SelectedMode = NavigationViewModel.SelectedType.SportList;
                        Refresh.IsVisible = false;
                        return true;
                    }
                }

                // Otherwise the parent becomes the current level, or its market is opened when it
                // has no children.
                if (Parent.SubItems.Any())
                {
                    Header.Text = Parent.Caption;
                    DisplayList.ItemsSource = Parent.SubItems;
                    selected = VM.SelectedItem = Parent;
                    VM.SelectedMode = NavigationViewModel.SelectedType.Item;
                }
                else if (Parent.SubItems.Count == 0)
                {
                    if (Parent.Market != null)
                    {
                        Busy.IsRunning = true;
                        (Application.Current as App).ShowMarketDetails(Parent.Market, Parent.Caption, false);
                    }
                    else
                        DependencyService.Get<IMessage>().ShortAlert("No matches found in this category!");
                }
            }

            // All paths that did not return early end here, with the busy indicator hidden.
            Busy.IsVisible = false;
            Busy.IsRunning = false;
            return true;
        }

        /// <summary>
        /// Resets the page to the root list. GenerateRootList sets the RootList mode itself once
        /// the draw markets load.
        /// </summary>
        public void GoToRoot()
        {
            Header.Text = string.Empty;
            GenerateRootList();
            Busy.IsVisible = false;
            Busy.IsRunning = false;
            Refresh.IsVisible = false;
        }

        private async void Update_Clicked(object sender, System.EventArgs e)
        {
            // Opens the stored update link only when it is not blank. The popup closes in either
            // case, which raises UpdateInfo_Closed.
            string link = CacheForRedis.RedisSettingsClient.GetUpdateLink();

            if (!string.IsNullOrWhiteSpace(link))
            {
                await Launcher.TryOpenAsync(link);
            }

            UpdateInfo.IsOpen = false;
        }

        private void Cancel_Clicked(object sender, System.EventArgs e)
        {
            UpdateInfo.IsOpen = false;
        }

        /// <summary>
        /// Runs for both buttons. When an update is required, the app closes whether or not the
        /// link was opened.
        /// </summary>
        private void UpdateInfo_Closed(object sender, System.EventArgs e)
        {
            var vm = UpdateInfo.BindingContext as VersionViewModel;

            if (vm.IsUpdateRequired)
            {
                DependencyService.Get<ICloseApp>().Close();
            }
        }
        private void CheckAppUpdates()
        {
            double latest, minimum, current;

            latest = CacheForRedis.RedisSettingsClient.Get("GalvoBex_last_version");
            minimum = CacheForRedis.RedisSettingsClient.Get("GalvoBex_minimum_version");

            string version = DependencyService.Get<IVersionInfo>().Version;

            // A latest version of zero or less is treated as "no version stored", and the check is
            // skipped.
            if (latest <= 0)
                return;

            // Drops anything after the first space, so "2.5 beta" becomes "2.5" and gives 2 + 5 /
            // 100 = 2.05.
            if (version.Contains(" "))
                version = version.Substring(0, version.IndexOf(" "));

            // The major and minor parts give major + minor / 100, the form the settings are stored
            // in (1.10 is 110, 1.9 is 109), so "1.10" is above "1.9"; further parts are ignored.
            var parts = version.Split('.');
            // A non-numeric part makes int.Parse throw.
            current = int.Parse(parts[0]) + (parts.Length > 1 ? int.Parse(parts[1]) : 0) / 100.0;

            // Versions compare as doubles in that form. The popup opens when the
            // app is below either the latest or the minimum version; whether closing it quits the
            // app depends on the view model's IsUpdateRequired.
            if (current < minimum || current < latest)
            {
                UpdateInfo.BindingContext = new VersionViewModel(current, minimum, latest);
                UpdateInfo.Show();
            }
        }

        /// <summary>
        /// Reloads the view model, then looks up the fresh copy of `selected` with GetItem. Draw
        /// markets are rebuilt here instead, because they come from a separate call. When no fresh
        /// item is found, the old one is kept. The list is rebound only when the item has children.
        /// </summary>
        private async void RefreshButton_Clicked(object sender, EventArgs e)
        {
            Busy.IsVisible = true;
            Busy.IsRunning = true;
            await VM.Refresh();

            Busy.IsVisible = false;
            Busy.IsRunning = false;

            MenuItem update = VM.GetItem(selected);

            if (selected.Caption == "BARI DRAW")
            {
                update = new MenuItem("BARI DRAW");
                await VM.Menu.GetDrawMarkets();
                update.SubItems = VM.Menu.DrawMarkets.Select(m => new MenuItem(m)).ToList();
            }
            

            if (update != null)
                selected = update;


            if (selected != null && selected.SubItems.Any())
            {
                Header.Text = selected.Caption;
                DisplayList.ItemsSource = null;
                DisplayList.ItemsSource = selected.SubItems;
                VM.SelectedItem = selected;
                VM.SelectedMode = NavigationViewModel.SelectedType.Item;
            }
        }
    }
}
