/*
 * Shows one exchange market's details: runner rows with best back and lay prices, fancy run lines,
 * an optional dutch row, the account's funds and, for soccer, the score and half-time progress.
 * The constructor binds the page to the view model, builds the popup templates, subscribes to
 * view-model and event-update changes and starts a one-minute funds timer. Change notifications
 * can arrive off the UI thread, so each handler posts its control updates through
 * Device.BeginInvokeOnMainThread. Row controls are kept in RunnersUI, FancyRunnersUI and
 * DutchRunnerUI and found again by the runner's name, so price ticks rewrite label text in place
 * instead of rebuilding rows. OnAppearing refreshes funds and bets before laying out the lists,
 * and OnDisappearing stops the timer and drops the runner rows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using GalvoBex.ViewModels;
using GalvoBex.Business;
using GalvoBex.Models;
using System.ComponentModel;
using System.Timers;

namespace GalvoBex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class EventDetailsPage : ContentPage
    {
        readonly ExchangeMarketViewModel VM;
        /// <summary>
        /// Runner row controls, matched to a Runner by comparing the row's Name label text with
        /// Runner.Name; emptied by OnDisappearing.
        /// </summary>
        List<RunnerUI> RunnersUI = new List<RunnerUI>();
        /// <summary>
        /// Fancy row controls, matched to a FancyMarket by name in FancyRunnerUpdated.
        /// </summary>
        List<RunnerUI> FancyRunnersUI = new List<RunnerUI>();
        /// <summary>
        /// Holds the labels GenerateDutchRunner creates, so later updates can set their text
        /// directly; its Name, BackPrice and LayPrice stay unset until that method runs.
        /// </summary>
        RunnerUI DutchRunnerUI = new RunnerUI();
        /// <summary>
        /// One entry per fancy market, keyed "{market id}-{fancy id}", filled in the background by
        /// CacheRunPositions.
        /// </summary>
        List<RunnerPositions> RunnerPositionsCache = new List<RunnerPositions>();
        private bool backTapIsBusy;
        private bool layTapIsBusy;
        private bool dutchBackTapIsBusy;
        private bool dutchLayTapIsBusy;
        private bool fancyBackTapIsBusy;
        private bool fancyLayTapIsBusy;
        /// <summary>
        /// Periodic funds refresh, stopped while the page is hidden.
        /// </summary>
        Timer FundsUpdateTimer;

        /// <summary>
        /// Each busy flag raises a page property change only when its value really changes, so
        /// bindings on the page see one notification per transition and none for repeated writes.
        /// </summary>
        bool BackTapIsBusy
        {
            get { return backTapIsBusy; }
            set
            {
                if (backTapIsBusy == value)
                    return;

                backTapIsBusy = value;
                OnPropertyChanged(nameof(BackTapIsBusy));
            }
        }

        bool LayTapIsBusy
        {
            get { return layTapIsBusy; }
            set
            {
                if (layTapIsBusy == value)
                    return;

                layTapIsBusy = value;
                OnPropertyChanged(nameof(LayTapIsBusy));
            }
        }

        bool DutchBackTapIsBusy
        {
            get { return dutchBackTapIsBusy; }
            set
            {
                if (dutchBackTapIsBusy == value)
                    return;

                dutchBackTapIsBusy = value;
                OnPropertyChanged(nameof(DutchBackTapIsBusy));
            }
        }

        bool DutchLayTapIsBusy
        {
            get { return dutchLayTapIsBusy; }
            set
            {
                if (dutchLayTapIsBusy == value)
                    return;

                dutchLayTapIsBusy = value;
                OnPropertyChanged(nameof(DutchLayTapIsBusy));
            }
        }

        bool FancyBackTapIsBusy
        {
            get { return fancyBackTapIsBusy; }
            set
            {
                if (fancyBackTapIsBusy == value)
                    return;

                fancyBackTapIsBusy = value;
                OnPropertyChanged(nameof(FancyBackTapIsBusy));
            }
        }

        bool FancyLayTapIsBusy
        {
            get { return fancyLayTapIsBusy; }
            set
            {
                if (fancyLayTapIsBusy == value)
                    return;

                fancyLayTapIsBusy = value;
                OnPropertyChanged(nameof(FancyLayTapIsBusy));
            }
        }

        public EventDetailsPage(ExchangeMarketViewModel vm)
        {
            VM = vm;
            // The binding context is set before InitializeComponent so the XAML bindings resolve
            // against the view model as they are created.
            this.BindingContext = VM;
            InitializeComponent();
            // The slips and the bets list are built in code; the XAML gives the dutch slip and the
            // fancy book their bodies.
            NewBet.PopupView.ContentTemplate = CreateBetTemplate();
            NewFancyBet.PopupView.ContentTemplate = CreateFancyBetTemplate();
            // The bets-list template needs the page (root) and, once assigned, its own
            // ContentTemplate and the popup (parentValues); parentValues is set only after the
            // template exists because it refers to it.
            var betsListTemplate = new BetsListTemplate { root = this };
            BetsList.PopupView.ContentTemplate = new DataTemplate(betsListTemplate.LoadDataTemplate);
            betsListTemplate.parentValues = new object[] { BetsList.PopupView.ContentTemplate, BetsList };
            BackTapIsBusy = false;
            LayTapIsBusy = false;
            VM.PropertyChanged += VM_PropertyChanged;
            // Not awaited: the position cache fills after the constructor returns, one fancy
            // market at a time.
            CacheRunPositions();

            // 60000 ms is one minute, and AutoReset makes the timer fire repeatedly while the page
            // is shown (OnDisappearing stops it, OnAppearing starts it again). System.Timers
            // raises Elapsed on a thread-pool thread, not on the UI thread.
            FundsUpdateTimer = new System.Timers.Timer();
            FundsUpdateTimer.Interval = 60000;
            FundsUpdateTimer.AutoReset = true;
            FundsUpdateTimer.Elapsed += FundsUpdateTimer_Elapsed;
            FundsUpdateTimer.Start();

            // Score details and half-time progress are only wired for soccer; later additions come
            // through UpdateDetails_CollectionChanged.
            if (VM.Market.Event.TypeId == EventType.Soccer)
            {
                VM.EventUpdates.Details.CollectionChanged += UpdateDetails_CollectionChanged;
                // The view model may have the score already (its channel was subscribed before):
                // what it has is drawn now.
                AddDetails(VM.EventUpdates.Details.ToList());
                FirstHalfTimeProgress.SetProgress(VM.EventUpdates.FirstHalfTimeProgress, 0);
                SecondHalfTimeProgress.SetProgress(VM.EventUpdates.SecondHalfTimeProgress, 0);
            }

            // The progress-property handler is attached for every event type whenever EventUpdates
            // exists.
            if (VM.EventUpdates != null)
                VM.EventUpdates.PropertyChanged += EventUpdates_PropertyChanged;
        }

        /// <summary>
        /// Event names are compared as strings, so a renamed view-model property would silently
        /// stop these updates; each update is posted to the UI thread before the bar is touched.
        /// </summary>
        private void EventUpdates_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "FirstHalfTimeProgress")
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    FirstHalfTimeProgress.SetProgress(VM.EventUpdates.FirstHalfTimeProgress, 0);
                });
            }

            if(e.PropertyName == "SecondHalfTimeProgress")
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    SecondHalfTimeProgress.SetProgress(VM.EventUpdates.SecondHalfTimeProgress, 0);
                });
            }
        }

        /// <summary>
        /// Clears the cache, then for each fancy runner awaits its run positions in turn and stores
        /// them under a composite key; for example market id "M1" and fancy id "7" give "M1-7".
        /// Because each call is awaited before the next starts, entries end up in the same order as
        /// VM.FancyRunners.
        /// </summary>
        private async void CacheRunPositions()
        {
            RunnerPositionsCache.Clear();
            for (int i = 0; i < VM.FancyRunners.Count; i++)
            {
                FancyMarket fancyMarket = VM.FancyRunners[i];
                var name = $"{VM.Market.Id}-{fancyMarket.Id}";
                var points = await PelbeNoProvider.GetRunPositions(name);
                RunnerPositionsCache.Add(new RunnerPositions(name, points));
            }
        }

        /// <summary>
        /// Raised by a Runner when its prices or profit change; only the top of each book (index 0)
        /// is shown.
        /// </summary>
        void Runner_RunnerUpdated(object sender, EventArgs e)
        {
            Runner runner = sender as Runner;
            if (runner == null) return;

            // Looping over a copy keeps the loop valid if RunnersUI is cleared or rebuilt while it
            // runs; string.Compare returns 0 only for equal names, case-sensitively.
            foreach (var ui in RunnersUI.ToList())
            {
                if (string.Compare(ui.Name.Text, runner.Name) == 0)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        ui.Profit.Text = runner.IfWin.ToString();
                        ui.Profit.TextColor = runner.IfWinColor;
                        ui.BackPrice.Text = runner.BackPrices[0].Price.ToString(CultureInfo.InvariantCulture);
                        ui.BackSize.Text = runner.BackPrices[0].SizeString;
                        ui.LayPrice.Text = runner.LayPrices[0].Price.ToString(CultureInfo.InvariantCulture);
                        ui.LaySize.Text = runner.LayPrices[0].SizeString;
                    });
                }
            }
            // The dutch row is refreshed on every runner tick while dutching is in use, since its
            // prices can move with any runner; the row hides itself when the dutch runner has no
            // name.
            if (VM.IsDutchUsed)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    DutchRunnerGrid.IsVisible = !string.IsNullOrEmpty(VM.DutchRunner.Name);
                    DutchRunnerUI.Name.Text = VM.DutchRunner.Name;
                    DutchRunnerUI.BackPrice.Text = VM.DutchRunner.BackPrices[0].Price.ToString();
                    DutchRunnerUI.LayPrice.Text = VM.DutchRunner.LayPrices[0].Price.ToString();
                });
            }
        }

        /// <summary>
        /// Same in-place update as for runners, but showing runs instead of prices for each fancy
        /// line.
        /// </summary>
        void FancyRunnerUpdated(object sender, EventArgs e)
        {
            FancyMarket runner = sender as FancyMarket;
            if (runner == null) return;

            foreach (var ui in FancyRunnersUI)
            {
                if (string.Compare(ui.Name.Text, runner.Name) == 0)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        ui.BackPrice.Text = runner.BackRuns.ToString(CultureInfo.InvariantCulture);
                        ui.BackSize.Text = runner.BackSizeString;
                        ui.LayPrice.Text = runner.LayRuns.ToString(CultureInfo.InvariantCulture);
                        ui.LaySize.Text = runner.LaySizeString;
                    });
                }
            }
        }

        /// <summary>
        /// Dispatches on the name of the view-model property that changed; each branch touches
        /// controls only inside a main-thread post.
        /// </summary>
        void VM_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "TotalMatched")
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    MatchedAmount.Text = "Mach: " + VM.TotalMatched;
                });
            }

            if (e.PropertyName == "Runners")
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    // Removing before adding keeps exactly one subscription per runner even when
                    // "Runners" is raised repeatedly; removing a handler that is not attached does
                    // nothing.
                    foreach (var runner in VM.Runners)
                    {
                        runner.RunnerUpdated -= Runner_RunnerUpdated;
                        runner.RunnerUpdated += Runner_RunnerUpdated;
                    }

                    // The list is built only when no rows exist (first load, or after
                    // OnDisappearing cleared them); otherwise the per-runner events update the
                    // rows in place.
                    if (RunnersUI.Count == 0)
                        GenerateRunnersList();
                });
            }

            if (e.PropertyName == "FancyRunners")
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    // Any exception from attaching a handler is swallowed so one failing runner
                    // does not stop the rest; the fancy list is then rebuilt every time.
                    foreach (var runner in VM.FancyRunners)
                    {
                        try
                        {
                            runner.FancyRunnerUpdated -= FancyRunnerUpdated;
                            runner.FancyRunnerUpdated += FancyRunnerUpdated;
                        }
                        catch (Exception)
                        {
                        }
                    }
                    GenerateFancyRunnersList();
                });
            }

            if (e.PropertyName == "DutchRunner")
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    DutchRunnerGrid.IsVisible = !string.IsNullOrEmpty(VM.DutchRunner.Name);
                    DutchRunnerUI.Name.Text = VM.DutchRunner.Name;
                    DutchRunnerUI.BackPrice.Text = VM.DutchRunner.BackPrices[0].Price.ToString();
                    DutchRunnerUI.LayPrice.Text = VM.DutchRunner.LayPrices[0].Price.ToString();
                });
            }

            if (e.PropertyName == "MatchedCounter")
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    BetsCounterLabel.Text = "Bets: " + VM.MatchedCounter;
                });
            }

            // For a cricket "Match Odds" market the fancy book is shown from fifteen minutes
            // before the start, including after it has begun, because the difference then goes
            // negative. For example, a start 10 minutes away gives 10 < 15 and shows the grid,
            // while 20 minutes away hides it. Visibility is checked first so a main-thread post is
            // queued only on an actual change.
            if (e.PropertyName == nameof(VM.Countdown))
            {
                if (VM.Market.Event.TypeId == EventType.Cricket && VM.Market.Name == "Match Odds")
                {
                    if ((VM.Market.Event.StartTime - DateTime.Now).TotalMinutes < 15)
                    {
                        if (!FancyGrid.IsVisible)
                        {
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                FancyGrid.IsVisible = true;
                            });
                        }
                    }
                    else
                    {
                        if (FancyGrid.IsVisible)
                        {
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                FancyGrid.IsVisible = false;
                            });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Funds are awaited before they are read for display, and current bets are awaited before
        /// runner property handlers are attached and the runner list is rebuilt.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();
            // Restarts the timer stopped by OnDisappearing; on the first appearance it is already
            // running from the constructor.
            FundsUpdateTimer.Start();
            await PelbeNoProvider.UpdateFundsAsync();
            if (VM.Runners != null)
            {

                await VM.UpdateCurrentBets();
                foreach (var runner in VM.Runners)
                {
                    // The same remove-then-add pattern keeps a single handler per runner across
                    // repeated appearances.
                    runner.PropertyChanged -= Runner_PropertyChanged;
                    runner.PropertyChanged += Runner_PropertyChanged;
                }
            }

            Balance.Text = PelbeNoProvider.Funds.Balance.ToString();
            // A positive exposure is shown with a leading minus, so 25 becomes "-25"; zero or a
            // negative value is printed as is.
            if (PelbeNoProvider.Funds.Exposure > 0)
            {
                Spent.Text = "-" + PelbeNoProvider.Funds.Exposure.ToString();
            }
            else
            {
                Spent.Text = PelbeNoProvider.Funds.Exposure.ToString();
            }
            Funds.Text = PelbeNoProvider.Funds.AvailableFundsDisplay;
            MatchedAmount.Text = "Mach: " + VM.TotalMatched;
            BetsCounterLabel.Text = "Bets: " + VM.MatchedCounter;

            GenerateRunnersList();

            // Row 1 of the details grid is opened to a fixed height to hold the soccer progress
            // view.
            if (VM.Market.Event.TypeId == EventType.Soccer)
            {
                MarketDetailsGrid.RowDefinitions[1].Height = new GridLength(110);
                GameProgress.IsVisible = true;
            }

            // Without dutching, row 2 is shrunk to a single unit rather than removed, so the other
            // row indexes used here stay valid.
            if (!VM.Market.AllowDutching)
                MarketDetailsGrid.RowDefinitions[2].Height = new GridLength(1);

            // Row 4 takes three star shares of the remaining height for the fancy book.
            if (VM.ShowFancy)
            {
                MarketDetailsGrid.RowDefinitions[4].Height = new GridLength(3, GridUnitType.Star);
                GenerateFancyRunnersList();
            }
        }

        /// <summary>
        /// A change of IfWin or Status on any runner rebuilds the whole runner list on the UI
        /// thread instead of patching a single row.
        /// </summary>
        void Runner_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IfWin" || e.PropertyName == "Status")
            {
                Device.BeginInvokeOnMainThread(() => { GenerateRunnersList(); });
            }
        }

        /// <summary>
        /// Returning true tells Xamarin.Forms the back press is handled, so the default pop is
        /// skipped and navigation goes to the administration page or back to navigation depending
        /// on where the page was opened from.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            if (VM.NavigatedFromBets)
                ((App)Application.Current).ShowAdministrationPage(true);
            else
                ((App)Application.Current).BackToNavigation(false);

            return true;
        }

        /// <summary>
        /// Clearing RunnersUI means runner ticks find no rows while the page is hidden, and the
        /// next "Runners" change rebuilds the list.
        /// </summary>
        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            FundsUpdateTimer.Stop();
            RunnersUI.Clear();
        }

        /// <summary>
        /// Rebuilds the dutch row from scratch: a name cell and a two-column price area, with back
        /// on the left and lay on the right. The created labels are stored in DutchRunnerUI so
        /// Runner_RunnerUpdated and VM_PropertyChanged can overwrite their text later.
        /// </summary>
        void GenerateDutchRunner()
        {
            DutchRunnerGrid.Children.Clear();
            DutchRunnerGrid.IsVisible = VM.IsDutchUsed;
            DutchRunnerGrid.BindingContext = VM.DutchRunner;
            var runnerName = new Label
            {
                FontSize = 14,
                Margin = new Thickness(20, 0, 0, 0),
                TextColor = Color.Black,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                VerticalOptions = LayoutOptions.Center,
                FontAttributes = FontAttributes.Bold
            };
            DutchRunnerUI.Name = runnerName;
            Frame frame = new Frame
            {
                BackgroundColor = Color.Transparent,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Padding = 0,
                Content = runnerName
            };
            DutchRunnerGrid.Children.Add(frame);

            var dutchRunner = VM.DutchRunner;
            Grid pricesGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitionCollection
                {
                    new ColumnDefinition { Width = new GridLength(5) },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(55) }
                },
                RowDefinitions = new RowDefinitionCollection
                {
                    new RowDefinition {Height = new GridLength(50)}
                },
            };

            Grid resultsGrid = new Grid()
            {
                RowDefinitions = new RowDefinitionCollection
                {
                   new RowDefinition { Height = new GridLength(25) }
                },
                ColumnDefinitions = new ColumnDefinitionCollection
                {
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                },
                Padding = 0,
            };

            StackLayout backLayout = new StackLayout()
            {
                Padding = 0,
                BackgroundColor = Color.FromHex("#77BBEF"),
                BindingContext = dutchRunner
            };
            Grid.SetRowSpan(backLayout, 2);
            // The initial text comes from the current top price; the binding set on the next line
            // then keeps it tied to BackPrices[0].Price on the dutch runner.
            var back = new Label { BindingContext = dutchRunner, Text = dutchRunner.BackPrices[0]?.Price.ToString(CultureInfo.InvariantCulture) };
            back.SetBinding(Label.TextProperty, "BackPrices[0].Price");
            back.FontSize = 20;
            back.FontAttributes = FontAttributes.Bold;
            back.HorizontalOptions = LayoutOptions.Center;
            backLayout.Children.Add(back);
            DutchRunnerUI.BackPrice = back;
            resultsGrid.Children.Add(backLayout);

            DutchRunnerGrid.Children.Add(resultsGrid);
            // The price area sits in column 1 of the dutch grid, next to the name frame, which
            // stays in the default column 0.
            Grid.SetColumn(resultsGrid, 1);

            StackLayout layLayout = new StackLayout()
            {
                Padding = 0,
                BackgroundColor = Color.FromHex("#FAA9BA"),
                BindingContext = dutchRunner
            };
            Grid.SetRowSpan(layLayout, 2);
            var lay = new Label { BindingContext = dutchRunner, Text = dutchRunner.LayPrices[0]?.Price.ToString(CultureInfo.InvariantCulture) };
            // Bound to the dutch runner's top lay price, the same way as the back label.
            lay.SetBinding(Label.TextProperty, "LayPrices[0].Price");
            lay.FontSize = 20;
            lay.FontAttributes = FontAttributes.Bold;
            lay.HorizontalOptions = LayoutOptions.Center;
            layLayout.Children.Add(lay);
            DutchRunnerUI.LayPrice = lay;
            resultsGrid.Children.Add(layLayout);
            // Back stays in the default column 0 of resultsGrid and lay goes into column 1, so
            // each gets one star-width half.
            Grid.SetColumn(layLayout, 1);

            // Taps on the whole coloured cell, not only the price label, start a dutch back or
            // lay.
            var backGesture = new TapGestureRecognizer();
            backGesture.Tapped += DutchBack_Tapped;
            backLayout.GestureRecognizers.Add(backGesture);

            var layGesture = new TapGestureRecognizer();
            layGesture.Tapped += DutchLay_Tapped;
            layLayout.GestureRecognizers.Add(layGesture);
        }
    }
}
