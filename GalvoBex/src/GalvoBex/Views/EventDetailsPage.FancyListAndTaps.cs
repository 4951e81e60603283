/*
 * Builds the fancy-market section of the event page and handles the taps and clicks that lead to
 * placing bets. GenerateFancyRunnersList rebuilds FancyGrid from VM.FancyRunners, binding each
 * row's labels to its FancyMarket and recording them in a RunnerUI added to FancyRunnersUI. It
 * also wires the over and under panels to FancyOver_Tapped and FancyUnder_Tapped, and the details
 * image to RunPositions_Tapped. The tap handlers fill a NewBetViewModel and open the NewBet,
 * NewDutchBet or NewFancyBet modal. PlaceBet_Clicked and PlaceDutchBet_Clicked read that view
 * model back from the modal's BindingContext, so a modal must be opened by a tap before its place
 * button is used.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Globalization;
using Xamarin.Forms;
using GalvoBex.Models;
using GalvoBex.ViewModels;
using GalvoBex.Business;

namespace GalvoBex.Views
{
    public partial class EventDetailsPage : ContentPage
    {
        /// <summary>
        /// Rebuilds the whole fancy table from scratch on each call: a header row at row 0, then
        /// one row per fancy at row i + 1, with the name and details image in column 0 and the
        /// price panels in column 1.
        /// </summary>
        private void GenerateFancyRunnersList()
        {
            // Clearing the grid first keeps repeated calls from stacking duplicate rows. It
            // happens before the null check, so a null list leaves an empty grid.
            FancyGrid.Children.Clear();

            if(VM.FancyRunners == null) { return; }

            // FancyRunnersUI is rebuilt in step with the grid, so its index i matches
            // VM.FancyRunners[i].
            FancyRunnersUI.Clear();

            // Creating Column headers
            Label FancyNameLabel = new Label() { Text = "FANCY", TextColor = Color.White, FontAttributes = FontAttributes.Bold, FontSize = 14, Margin = new Thickness(20, 0, 0, 0), VerticalOptions = LayoutOptions.Center };
            // The name header frame goes into column 0 of row 0, since no column is set for it
            // when it is added.
            Frame FancyNameFrame = new Frame() { BackgroundColor = Color.Black, HorizontalOptions = LayoutOptions.FillAndExpand, Padding = 0, Content = FancyNameLabel };
            Grid FancyButtonYesNoGrid = new Grid() { RowDefinitions = { new RowDefinition { Height = new GridLength(25, GridUnitType.Absolute) } }, ColumnDefinitions = { new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }, new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) } }, Padding = 0 };
            StackLayout YesLayout = new StackLayout { Padding = 0 };
            YesLayout.Children.Add(new Frame { BackgroundColor = Color.Black, HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.FillAndExpand, Padding = 0, Content = new Label { Text = "YES", TextColor = Color.White, FontSize = 14, FontAttributes = FontAttributes.Bold, HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center } });
            StackLayout NoLayout = new StackLayout { Padding = 0 };
            NoLayout.Children.Add(new Frame { BackgroundColor = Color.Black, HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.FillAndExpand, Padding = 0, Content = new Label { Text = "NO", TextColor = Color.White, FontSize = 14, FontAttributes = FontAttributes.Bold, HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center } });
            FancyButtonYesNoGrid.Children.Add(YesLayout);
            FancyButtonYesNoGrid.Children.Add(NoLayout);
            // Only YesLayout is moved, so NO sits in column 0 and YES in column 1. This matches
            // the price panels below, where the under (lay) panel is in column 0 and the over
            // (back) panel in column 1.
            Grid.SetColumn(YesLayout, 1);


            FancyGrid.Children.Add(FancyNameFrame);
            FancyGrid.Children.Add(FancyButtonYesNoGrid);
            // Puts the YES/NO header over the price column, so it lines up with each row's
            // RunnerPricesGrid.
            Grid.SetColumn(FancyButtonYesNoGrid, 1);

            for (int i = 0; i < VM.FancyRunners.Count; ++i)
            {
                FancyMarket runner = VM.FancyRunners[i];

                /// New runner UI object
                var newRunner = new RunnerUI();


                // Three columns: a 5-unit gap, the name taking the remaining width, and a 55-unit
                // slot for the details image.
                Grid RunnerInfo = new Grid()
                {
                    ColumnDefinitions =
                    {
                        new ColumnDefinition { Width = new GridLength(5, GridUnitType.Absolute) },
                        new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                        new ColumnDefinition { Width = new GridLength(55, GridUnitType.Absolute) }
                    }
                };

                Label nameLabel = new Label { Text = runner.Name, FontSize = 14, VerticalOptions = LayoutOptions.Center };
                RunnerInfo.Children.Add(nameLabel, 1, 0);
                newRunner.Name = nameLabel;

                // ClassId carries the fancy's Id so RunPositions_Tapped can find the matching
                // FancyMarket from the tapped image. The image stays hidden unless cached
                // positions exist for this fancy.
                var detailsButton = new Image
                {
                    Source = ImageSource.FromResource("GalvoBex.Images.Details.png", typeof(EventDetailsPage).GetTypeInfo().Assembly),
                    IsVisible = false,
                    ClassId = runner.Id,
                };

                RunnerInfo.Children.Add(detailsButton, 2, 0);
                newRunner.RunPositions = detailsButton;

                FancyGrid.Children.Add(RunnerInfo, 0, i + 1);

                // Two 25-unit rows and two equal columns. Each price panel spans both rows, which
                // makes it 50 units tall and half the column wide.
                Grid RunnerPricesGrid = new Grid()
                {
                    RowDefinitions =
                    {
                        new RowDefinition { Height = new GridLength(25, GridUnitType.Absolute) },
                        new RowDefinition { Height = new GridLength(25, GridUnitType.Absolute) }
                    },
                    ColumnDefinitions =
                    {
                        new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                        new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
                    },
                    Padding = 0
                };

                #region OverButton

                // BindingContext is set to the fancy so FancyOver_Tapped can recover it from the
                // tapped view.
                var FancyOver = new StackLayout
                {
                    Padding = 0,
                    BindingContext = runner,
                    BackgroundColor = Color.FromHex("#77BBEF")
                };

                // Run
                Label RunLabel = new Label
                {
                    BindingContext = runner,
                    Text = runner.BackRuns.ToString(CultureInfo.InvariantCulture),
                    FontSize = 20,
                    FontAttributes = FontAttributes.Bold,
                    HorizontalOptions = LayoutOptions.Center,
                };
                // The initial Text is only the first value; the binding keeps it in step with
                // BackRuns as the model changes. The same pattern is used for each label below.
                RunLabel.SetBinding(Label.TextProperty, "BackRuns");
                FancyOver.Children.Add(RunLabel);
                newRunner.BackPrice = RunLabel;

                // Size (min-max)
                Label sizeLabel = new Label
                {
                    BindingContext = runner,
                    Text = runner.BackSizeString,
                    HorizontalOptions = LayoutOptions.Center,
                };
                sizeLabel.SetBinding(Label.TextProperty, "BackSizeString");
                FancyOver.Children.Add(sizeLabel);
                newRunner.BackSize = sizeLabel;

                // Column 1, row 0 of the price grid: the over panel sits under the YES header.
                RunnerPricesGrid.Children.Add(FancyOver, 1, 0);
                Grid.SetRowSpan(FancyOver, 2);

                FancyGrid.Children.Add(RunnerPricesGrid, 1, i + 1);

                #endregion

                Label runnerStatus = new Label
                {
                    BindingContext = runner,
                    Text = runner.Status
                };
                runnerStatus.SetBinding(Label.TextProperty, "Status");
                runnerStatus.SetBinding(Label.IsVisibleProperty, "ShowStatus");
                runnerStatus.FontSize = 24;
                runnerStatus.TextColor = Color.Red;
                runnerStatus.FontAttributes = FontAttributes.Bold;
                runnerStatus.HorizontalOptions = LayoutOptions.Center;

                // The status label shares the price cell. It shows when ShowStatus is true, while
                // the prices grid shows when ShowOdds is true, so the two bindings decide which
                // one is visible.
                FancyGrid.Children.Add(runnerStatus, 1, i + 1);

                #region UnderButton

                var FancyUnder = new StackLayout
                {
                    Padding = 0,
                    BindingContext = runner,
                    BackgroundColor = Color.FromHex("#FAA9BA")
                };

                // Run
                Label UnderRunLabel = new Label
                {
                    BindingContext = runner,
                    Text = runner.LayRuns.ToString(CultureInfo.InvariantCulture),
                    FontSize = 20,
                    FontAttributes = FontAttributes.Bold,
                    HorizontalOptions = LayoutOptions.Center,
                };
                UnderRunLabel.SetBinding(Label.TextProperty, "LayRuns");
                FancyUnder.Children.Add(UnderRunLabel);
                newRunner.LayPrice = UnderRunLabel;

                // Size (min-max)
                Label UndersizeLabel = new Label
                {
                    BindingContext = runner,
                    Text = runner.LaySizeString,
                    HorizontalOptions = LayoutOptions.Center,
                };
                UndersizeLabel.SetBinding(Label.TextProperty, "LaySizeString");
                FancyUnder.Children.Add(UndersizeLabel);
                newRunner.LaySize = UndersizeLabel;
                // Added without a column, so the under panel takes column 0, under the NO header.
                RunnerPricesGrid.Children.Add(FancyUnder);
                Grid.SetRowSpan(FancyUnder, 2);

                RunnerPricesGrid.BindingContext = runner;
                // Binds the visibility of both price panels together through ShowOdds on the
                // fancy.
                RunnerPricesGrid.SetBinding(Grid.IsVisibleProperty, "ShowOdds");

                /// Adding gesture recognizers to market panels
                var tgrOver = new TapGestureRecognizer();
                tgrOver.Tapped += FancyOver_Tapped;
                FancyOver.GestureRecognizers.Add(tgrOver);

                var tgrUnder = new TapGestureRecognizer();
                tgrUnder.Tapped += FancyUnder_Tapped;
                FancyUnder.GestureRecognizers.Add(tgrUnder);

                #endregion

                // The cache key joins the market id and fancy id with a dash. For example, market
                // 1.23 and fancy 7 give "1.23-7", which must equal a cached entry's RunnerId.
                var positionsKey = VM.Market.Id + "-" + runner.Id;
                var positions = from p in RunnerPositionsCache where p.RunnerId == positionsKey select p;

                // The details image is shown and made tappable only when a cached entry exists and
                // holds at least one run position. Otherwise it stays hidden and has no
                // recognizer.
                if(positions.Any() && positions.First().RunPositions.Count != 0)
                {
                    detailsButton.IsVisible = true;

                    /// Adding gesture recognizers to market panels
                    var tgrRunPositions = new TapGestureRecognizer();
                    tgrRunPositions.Tapped += RunPositions_Tapped;
                    detailsButton.GestureRecognizers.Add(tgrRunPositions);
                }

                /// Add UI Object to collection
                FancyRunnersUI.Add(newRunner);
            }
        }

        private void Home_Clicked(object sender, EventArgs e)
        {
            ((App)Application.Current).BackToNavigation(true);
        }

        /// <summary> Show bets list </summary>
        private async void ShowList_Clicked(object sender, EventArgs e)
        {
            // The context is set before awaiting the refresh, so the list binds to VM and reflects
            // the updated bets once UpdateCurrentBets completes.
            BetsList.BindingContext = VM;
            await VM.UpdateCurrentBets();
            BetsList.Show(false);
        }

        // Back button Tapped
        private void Back_Tapped(object sender, EventArgs e)
        {
            // The flag makes a tap that arrives while it is set return at once. The flag is
            // cleared on every exit path of this handler, including the early returns.
            if (BackTapIsBusy) return;
            BackTapIsBusy = true;

            // The tapped view's BindingContext must be a Runner. Any other context, or a Runner
            // with no back prices, makes the handler return without opening the modal.
            var runner = (sender as View).BindingContext as Runner;
            if (runner == null) { BackTapIsBusy = false; return; }
            if (runner.BackPrices.Length == 0) { BackTapIsBusy = false; return; }

            // Size starts at 0, so PlaceBet_Clicked rejects the bet until the user enters a size.
            var val = new NewBetViewModel
            {
                Name = runner.Name,
                Price = runner.BackPrices[0].Price,  // takes best price
                Size = 0,
                Side = OrderSide.Back,
                Runner = runner
            };
            NewBet.BindingContext = val;
            NewBet.Show(false);

            BackTapIsBusy = false;
        }

        // Lay Tapped
        private void Lay_Tapped(object sender, EventArgs e)
        {
            if (LayTapIsBusy) return;
            LayTapIsBusy = true;

            // As in Back_Tapped, the Runner comes from the tapped view's BindingContext. A Runner
            // with no lay prices opens nothing.
            var runner = (sender as View).BindingContext as Runner;
            if (runner == null) { LayTapIsBusy = false; return; }

            if (runner.LayPrices.Length == 0) { LayTapIsBusy = false; return; }

            var val = new NewBetViewModel
            {
                Name = runner.Name,
                Price = runner.LayPrices[0].Price,  // takes best price
                Size = 0,
                Side = OrderSide.Lay,
                Runner = runner
            };

            NewBet.BindingContext = val;
            NewBet.Show(false);

            LayTapIsBusy = false;
        }

        // Dutch bet back
        private void DutchBack_Tapped(object sender, EventArgs e)
        {
            if (DutchBackTapIsBusy) return;
            DutchBackTapIsBusy = true;

            if (VM.DutchRunner == null) { DutchBackTapIsBusy = false; return; }
            if (VM.DutchRunner.BackPrices.Length == 0) { DutchBackTapIsBusy = false; return; }
            // This view model is built with VM, unlike the single-runner one. Its Runner and name
            // come from VM.DutchRunner and VM.DutchRunnerFullName, not from the tapped view.
            var val = new NewBetViewModel(VM)
            {
                Name = VM.DutchRunnerFullName,
                Price = VM.DutchRunner.BackPrices[0].Price,  // takes best price
                Size = 0,
                Side = OrderSide.Back,
                Runner = VM.DutchRunner
            };

            NewDutchBet.BindingContext = val;
            NewDutchBet.Show(false);

            DutchBackTapIsBusy = false;
        }

        // Dutch bet lay
        private void DutchLay_Tapped(object sender, EventArgs e)
        {
            if (DutchLayTapIsBusy) return;
            DutchLayTapIsBusy = true;

            if (VM.DutchRunner == null) { DutchLayTapIsBusy = false; return; }
            if (VM.DutchRunner.LayPrices.Length == 0) { DutchLayTapIsBusy = false; return; }
            // Mirrors DutchBack_Tapped but takes the first lay price and the Lay side.
            var val = new NewBetViewModel(VM)
            {
                Name = VM.DutchRunnerFullName,
                Price = VM.DutchRunner.LayPrices[0].Price,  // takes best price
                Size = 0,
                Side = OrderSide.Lay,
                Runner = VM.DutchRunner
            };

            NewDutchBet.BindingContext = val;
            NewDutchBet.Show(false);

            DutchLayTapIsBusy = false;
        }

        private async void RunPositions_Tapped(object sender, EventArgs e)
        {
            // The image's ClassId was set to the fancy Id in GenerateFancyRunnersList. This is how
            // the tapped row is mapped back to its FancyMarket.
            var FancyRunnerImage = sender as Image;
            var fancy = (from r in VM.FancyRunners where r.Id == FancyRunnerImage.ClassId select r).FirstOrDefault();

            if(fancy != null)
            {
                // Uses the same market-dash-fancy id format as the positions cache key built in
                // GenerateFancyRunnersList.
                var id = VM.Market.Id + "-" + fancy.Id;

                var val = new FancyBookViewModel();
                val.RunPositions = await PelbeNoProvider.GetRunPositions(id);
                // Orders are matched when their MarketId is this fancy's id (market id, dash, fancy id).
                val.FancyOrders = (from o in VM.CurrentFancyBets where o.MarketId == id select o).ToList();

                // The book modal opens only when the fetched positions are non-empty. Otherwise
                // the tap does nothing visible.
                if(val.RunPositions.Count != 0)
                {
                    FancyBook.BindingContext = val;
                    FancyBook.Show(false);
                }
            }
        }

        // Place bet within Betslip modal
        private async void PlaceBet_Clicked(object sender, EventArgs e)
        {
            // Reads the view model set by Back_Tapped or Lay_Tapped. It carries the runner, side,
            // price and the size the user entered.
            var vm = NewBet.BindingContext as NewBetViewModel;

            // prevent from double tap
            if (vm.IsBusy) return;

            // A zero size shows an alert and stops before IsBusy is set, so the user can correct
            // it and press again.
            if (vm.Size == 0)
            {
                await DisplayAlert("Bet isn't placed", "Please specify bet size.", "OK");
                return;
            }

            Order newOrder = null;

            if (vm.Side == OrderSide.Back)
                newOrder = new Order(vm.Runner.Id, vm.Runner.Name, OrderSide.Back, vm.Price);
            else
                newOrder = new Order(vm.Runner.Id, vm.Runner.Name, OrderSide.Lay, vm.Price);

            // The order is tied to the current market and takes the entered size as a decimal.
            newOrder.MarketId = VM.Market.Id;
            newOrder.Size = (decimal)vm.Size;

            vm.IsBusy = true;

            // Sends the selected runner's IfWin along with the IfWin of the first other runner in
            // VM.Runners, or 0 when there is no other runner. For example, with runners A and B
            // and A selected, B's IfWin becomes otherSelection.
            int otherSelection = 0;
            var other = (from r in VM.Runners where r.Id != vm.Runner.Id select r).FirstOrDefault();
            if (other != null)
                otherSelection = (int)other.IfWin;

            // Closing the modal and showing the toast happen only on success. On failure the modal
            // stays open with its values.
            if (await VM.PlaceBet(newOrder, (int)vm.Runner.IfWin, otherSelection))
            {
                DependencyService.Get<IMessage>().ShortAlert("Your bet is placed successfully!");
                NewBet.IsOpen = false;
                BetsCounterLabel.Text = "Bets: " + VM.MatchedCounter;
            }

            // IsBusy is reset on the main thread whether or not the bet succeeded, so the place
            // button works again.
            Device.BeginInvokeOnMainThread(() =>
            {
                vm.IsBusy = false;
            });

            // Funds are refreshed from the provider before the labels are read, so the balance and
            // exposure reflect the new bet.
            await PelbeNoProvider.UpdateFundsAsync();
            Balance.Text = PelbeNoProvider.Funds.Balance.ToString();
            // A positive exposure is shown with a leading minus: an exposure of 150 displays as
            // "-150". Zero or negative values are shown as they are.
            if (PelbeNoProvider.Funds.Exposure > 0)
            {
                Spent.Text = "-" + PelbeNoProvider.Funds.Exposure.ToString();
            }
            else
            {
                Spent.Text = PelbeNoProvider.Funds.Exposure.ToString();
            }
            Funds.Text = PelbeNoProvider.Funds.AvailableFundsDisplay;

            BetsCounterLabel.Text = "Bets: " + VM.MatchedCounter;

            // Rebuilds the runner list so it shows the state after the bet.
            GenerateRunnersList();
        }

        private async void PlaceDutchBet_Clicked(object sender, EventArgs e)
        {
            // Reads the view model set by DutchBack_Tapped or DutchLay_Tapped.
            var vm = NewDutchBet.BindingContext as NewBetViewModel;

            // prevent from double tap
            if (vm.IsBusy) return;

            if (vm.Size == 0)
            {
                await DisplayAlert("Bet isn't placed", "Please specify bet size.", "OK");
                return;
            }

            vm.IsBusy = true;
            // Only side, price and size are passed. VM works out the dutch runners itself.
            if (await VM.PlaceDutchBet(vm.Side, vm.Price, (decimal)vm.Size))
            {
                DependencyService.Get<IMessage>().ShortAlert("Your dutch bet is placed successfully!");

                NewDutchBet.IsOpen = false;
                BetsCounterLabel.Text = "Bets: " + VM.MatchedCounter;
            }
            vm.IsBusy = false;

            // Funds are read as the provider currently holds them, with no UpdateFundsAsync call
            // in this handler.
            Balance.Text = PelbeNoProvider.Funds.Balance.ToString();
            if (PelbeNoProvider.Funds.Exposure > 0)
            {
                Spent.Text = "-" + PelbeNoProvider.Funds.Exposure.ToString();
            }
            else
            {
                Spent.Text = PelbeNoProvider.Funds.Exposure.ToString();
            }
            Funds.Text = PelbeNoProvider.Funds.AvailableFundsDisplay;
            BetsCounterLabel.Text = "Bets: " + VM.MatchedCounter;

            GenerateRunnersList();
        }

        /// <summary>
        /// Opens the fancy bet modal from the over panel, whose BindingContext is the FancyMarket.
        /// The new view model pairs BackPrice with OrderSide.Lay.
        /// </summary>
        private void FancyOver_Tapped(object sender, EventArgs e)
        {
            if (FancyBackTapIsBusy) return;
            FancyBackTapIsBusy = true;

            var fancy = (sender as View).BindingContext as FancyMarket;
            if (fancy == null) { return; }

            var vm = new NewBetViewModel
            {
                Name = fancy.Name,
                Price = fancy.BackPrice,
                Size = 0,
                Side = OrderSide.Lay,
                Fancy = fancy
            };

            NewFancyBet.BindingContext = vm;
            NewFancyBet.Show(false);

            FancyBackTapIsBusy = false;
        }

        /// <summary>
        /// Opens the fancy bet modal from the under panel, pairing LayPrice with OrderSide.Back.
        /// </summary>
        private void FancyUnder_Tapped(object sender, EventArgs e)
        {
            if (FancyLayTapIsBusy) return;
            FancyLayTapIsBusy = true;

            var fancy = (sender as View).BindingContext as FancyMarket;
            if (fancy == null) { return; }

            var vm = new NewBetViewModel
            {
                Name = fancy.Name,
                Price = fancy.LayPrice,
                Size = 0,
                Side = OrderSide.Back,
                Fancy = fancy
            };

            // With Side set to Back just above, this picks fancy.LayPrice, the same value the
            // initializer already set.
            vm.Price = (vm.Side == OrderSide.Lay) ? fancy.BackPrice : fancy.LayPrice;

            NewFancyBet.BindingContext = vm;
            NewFancyBet.Show(false);

            FancyLayTapIsBusy = false;
        }
    }
}
