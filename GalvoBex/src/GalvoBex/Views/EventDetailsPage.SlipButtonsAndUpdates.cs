/*
 * Runs the bet slips and live updates of an event page. The fancy slip is checked, turned into a
 * FancyOrder and passed to VM.PlaceFancyBet. When that returns true, the matching fancy row shows
 * its positions and gets a tap handler. Stake buttons on NewBet, NewFancyBet and NewDutchBet zero
 * or add to the Size of the NewBetViewModel in each slip's BindingContext, and price buttons on
 * the first two step Price by a band-dependent tick. Funds labels are filled from PelbeNoProvider
 * by a timer handler and the refresh button, and newly added match events are drawn on two
 * half-time grids on the main thread.
 */
using Ardalis.SmartEnum;
using GalvoBex.Business;
using GalvoBex.Models;
using GalvoBex.ViewModels;
using Syncfusion.XForms.Buttons;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Timers;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace GalvoBex.Views
{
    public partial class EventDetailsPage : ContentPage
    {
        /// <summary>
        /// Checks the fancy slip, builds a FancyOrder from it and awaits VM.PlaceFancyBet; only
        /// when that returns true does the slip close, the bets label refresh and the matching
        /// fancy row get its positions shown.
        /// </summary>
        private async void PlaceFancyBet_Clicked(object sender, EventArgs e)
        {
            var vm = NewFancyBet.BindingContext as NewBetViewModel;
            // Taps that arrive while a placement is still awaited are dropped until the flag is
            // cleared at the end of this method.
            if (vm.IsBusy)
                return;

            // A zero stake is refused before any order is built or the busy flag is set, so the
            // slip stays open for another try.
            if (vm.Size == 0)
            {
                await DisplayAlert("Bet isn't placed", "Please specify bet size.", "OK");
                
                return;
            }
            var bet = new FancyOrder { MarketId= VM.Market.Id, FancyMarketId = vm.Fancy.Id, Side = vm.Side};
            // Lay orders take the fancy's BackRuns and any other side takes its LayRuns; the price
            // comes from the slip either way.
            if (vm.Side == OrderSide.Lay)
            {
                bet.Price = vm.Price;
                bet.Runs = vm.Fancy.BackRuns;
            }
            else
            {
                bet.Price = vm.Price;
                bet.Runs = vm.Fancy.LayRuns;
            }
            
            bet.MarketId= VM.Market.Id;
            bet.Size = vm.Size;
            
            // Set only after validation, so the early returns above never leave the slip marked
            // busy.
            vm.IsBusy = true;
            var isPlaced = await VM.PlaceFancyBet(bet);
            if (isPlaced)
            {
                DependencyService.Get<IMessage>().ShortAlert($"Your bet is placed successfully!");
                NewFancyBet.IsOpen = false;
                // The counter text is read after the await, so it shows VM.MatchedCounter as it
                // stands once the placement has returned.
                BetsCounterLabel.Text = $"Bets: {VM.MatchedCounter}";
                CacheRunPositions();
                // The row is found by comparing its Name label text to the fancy's name; with no
                // match nothing changes, and with several only the first is updated.
                var runner=FancyRunnersUI.Where(r => r.Name.Text == vm.Fancy.Name);
                if (runner.Any())
                {
                    var fancy = runner.First();
                    fancy.RunPositions.IsVisible = true;
                    // Each successful bet replaces the row's tap recognizer, so repeated bets on one
                    // fancy keep a single handler.
                    fancy.RunPositions.GestureRecognizers.Clear();
                    var tapGestureRecognizer = new TapGestureRecognizer();
                    tapGestureRecognizer.Tapped += RunPositions_Tapped;
                    fancy.RunPositions.GestureRecognizers.Add(tapGestureRecognizer);
                }
            }
            // Reached on both success and failure, so the slip accepts another tap after a
            // rejected bet.
            vm.IsBusy = false;

        }
        /// <summary>
        /// Stake buttons for the plain slip: the zero button resets Size and the others add a fixed
        /// amount, so pressing 5 then 10 on a slip at 0 gives 15000.
        /// </summary>
        private void Bet0_Clicked(object sender, EventArgs e)
        {
            var vm = NewBet.BindingContext as NewBetViewModel;
            vm.Size = 0;
        }
        private void Bet1_Clicked(object sender, EventArgs e)
        {
            var vm = NewBet.BindingContext as NewBetViewModel;
            vm.Size += 1000;
        }
        private void Bet5_Clicked(object sender, EventArgs e)
        {
            var vm = NewBet.BindingContext as NewBetViewModel;
            vm.Size += 5000;
        }
        private void Bet10_Clicked(object sender, EventArgs e)
        {
            var vm = NewBet.BindingContext as NewBetViewModel;
            vm.Size += 10000;
        }
        private void Bet25_Clicked(object sender, EventArgs e)
        {
            var vm = NewBet.BindingContext as NewBetViewModel;
            vm.Size += 25000;
        }
        private void Bet50_Clicked(object sender, EventArgs e)
        {
            var vm = NewBet.BindingContext as NewBetViewModel;
            vm.Size += 50000;
        }
        private void Bet100_Clicked(object sender, EventArgs e)
        {
            var vm = NewBet.BindingContext as NewBetViewModel;
            vm.Size += 100000;
        }
        private void Bet200_Clicked(object sender, EventArgs e)
        {
            var vm = NewBet.BindingContext as NewBetViewModel;
            vm.Size += 200000;
        }
        /// <summary>
        /// The same stake steps for the fancy slip, acting on NewFancyBet's view model.
        /// </summary>
        private void FancyBet0_Clicked(object sender, EventArgs e)
        {
            var vm = NewFancyBet.BindingContext as NewBetViewModel;
            vm.Size = 0;
        }
        private void FancyBet1_Clicked(object sender, EventArgs e)
        {
            var vm = NewFancyBet.BindingContext as NewBetViewModel;
            vm.Size += 1000;
        }
        private void FancyBet5_Clicked(object sender, EventArgs e)
        {
            var vm = NewFancyBet.BindingContext as NewBetViewModel;
            vm.Size += 5000;
        }
        private void FancyBet10_Clicked(object sender, EventArgs e)
        {
            var vm = NewFancyBet.BindingContext as NewBetViewModel;
            vm.Size += 10000;
        }
        private void FancyBet25_Clicked(object sender, EventArgs e)
        {
            var vm = NewFancyBet.BindingContext as NewBetViewModel;
            vm.Size += 25000;
        }
        private void FancyBet50_Clicked(object sender, EventArgs e)
        {
            var vm = NewFancyBet.BindingContext as NewBetViewModel;
            vm.Size += 50000;
        }
        private void FancyBet100_Clicked(object sender, EventArgs e)
        {
            var vm = NewFancyBet.BindingContext as NewBetViewModel;
            vm.Size += 100000;
        }
        private void FancyBet200_Clicked(object sender, EventArgs e)
        {
            var vm = NewFancyBet.BindingContext as NewBetViewModel;
            vm.Size += 200000;
        }
        /// <summary>
        /// The same stake steps for the dutch slip, acting on NewDutchBet's view model.
        /// </summary>
        private void DutchBet0_Clicked(object sender, EventArgs e)
        {
            var vm = NewDutchBet.BindingContext as NewBetViewModel;
            vm.Size = 0;
        }
        private void DutchBet1_Clicked(object sender, EventArgs e)
        {
            var vm = NewDutchBet.BindingContext as NewBetViewModel;
            vm.Size += 1000;
        }
        private void DutchBet5_Clicked(object sender, EventArgs e)
        {
            var vm = NewDutchBet.BindingContext as NewBetViewModel;
            vm.Size += 5000;
        }
        private void DutchBet10_Clicked(object sender, EventArgs e)
        {
            var vm = NewDutchBet.BindingContext as NewBetViewModel;
            vm.Size += 10000;
        }
        private void DutchBet25_Clicked(object sender, EventArgs e)
        {
            var vm = NewDutchBet.BindingContext as NewBetViewModel;
            vm.Size += 25000;
        }
        private void DutchBet50_Clicked(object sender, EventArgs e)
        {
            var vm = NewDutchBet.BindingContext as NewBetViewModel;
            vm.Size += 50000;
        }
        private void DutchBet100_Clicked(object sender, EventArgs e)
        {
            var vm = NewDutchBet.BindingContext as NewBetViewModel;
            vm.Size += 100000;
        }
        private void DutchBet200_Clicked(object sender, EventArgs e)
        {
            var vm = NewDutchBet.BindingContext as NewBetViewModel;
            vm.Size += 200000;
        }
        /// <summary>
        /// Price moves by a tick picked from the current band: 0.1 from 4 up, 0.05 from 3, 0.02
        /// from 2 and 0.01 below. Example: 3.98 is in the 3 band, so one press gives 4.03.
        /// </summary>
        private void PriceIncrease_Clicked(object sender, EventArgs e)
        {
            var vm = NewBet.BindingContext as NewBetViewModel;
            if (vm.Price >= 4)
            {
                vm.Price += 0.1m;
            }
            else if (vm.Price >= 3)
            {
                vm.Price += 0.05m;
            }
            else if (vm.Price >= 2)
            {
                vm.Price += 0.02m;
            }
            else
            {
                vm.Price += 0.01m;
            }
        }
        /// <summary>
        /// The band is taken from the price before the step, so stepping down from 4.0 uses 0.1 and
        /// gives 3.9, while stepping back up from 3.9 uses 0.05 and gives 3.95.
        /// </summary>
        private void PriceDecrease_Clicked(object sender, EventArgs e)
        {
            var vm = NewBet.BindingContext as NewBetViewModel;
            if (vm.Price >= 4)
            {
                vm.Price -= 0.1m;
            }
            else if (vm.Price >= 3)
            {
                vm.Price -= 0.05m;
            }
            else if (vm.Price >= 2)
            {
                vm.Price -= 0.02m;
            }
            else
            {
                vm.Price -= 0.01m;
            }
        }
        /// <summary>
        /// The same banded ticks as the plain slip, applied to the fancy slip's price.
        /// </summary>
        private void FancyPriceIncrease_Clicked(object sender, EventArgs e)
        {
            var vm = NewFancyBet.BindingContext as NewBetViewModel;
            if (vm.Price >= 4)
            {
                vm.Price += 0.1m;
            }
            else if (vm.Price >= 3)
            {
                vm.Price += 0.05m;
            }
            else if (vm.Price >= 2)
            {
                vm.Price += 0.02m;
            }
            else
            {
                vm.Price += 0.01m;
            }
        }
        private void FancyPriceDecrease_Clicked(object sender, EventArgs e)
        {
            var vm = NewFancyBet.BindingContext as NewBetViewModel;
            if (vm.Price >= 4)
            {
                vm.Price -= 0.1m;
            }
            else if (vm.Price >= 3)
            {
                vm.Price -= 0.05m;
            }
            else if (vm.Price >= 2)
            {
                vm.Price -= 0.02m;
            }
            else
            {
                vm.Price -= 0.01m;
            }
        }
        private async void DeleteUnmatchedBet_Clicked(object sender, EventArgs e)
        {
        }
        private void DeleteAllUnmatchedBets_Clicked(object sender, EventArgs e)
        {
        }
        /// <summary>
        /// Refresh fetches funds. The labels are updated by the timer handler, run here at once.
        /// </summary>
        private async void Refresh_Clicked(object sender, EventArgs e)
        {
            if (VM.IsBusy)
            {
                return;
            }
            VM.IsBusy = true;
            // Awaited under the busy flag, so refresh taps made while funds are being fetched
            // return at once.
            await PelbeNoProvider.UpdateFundsAsync();
            VM.IsBusy = false;
            // The timer handler is called directly with null event args, which it never reads;
            // being async void, it is not awaited here.
            FundsUpdateTimer_Elapsed(sender, null);
        }
        /// <summary>
        /// Fetches funds and then writes the Balance, Spent and Funds labels; the writes are posted
        /// to the main thread because a System.Timers timer raises Elapsed off the UI thread.
        /// </summary>
        private async void FundsUpdateTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            await PelbeNoProvider.UpdateFundsAsync();
            Device.BeginInvokeOnMainThread(() =>
            {
                Balance.Text =  PelbeNoProvider.Funds.Balance.ToString();
                // A positive exposure is shown with a leading minus, so 250 reads as -250; zero or
                // a negative value is printed as it is.
                if(PelbeNoProvider.Funds.Exposure > 0)
                {
                    Spent.Text =  "-" + PelbeNoProvider.Funds.Exposure.ToString();
                }
                else
                {
                    Spent.Text =  PelbeNoProvider.Funds.Exposure.ToString();
                }
                Funds.Text =  PelbeNoProvider.Funds.AvailableFundsDisplay;
            });

            
        }
        /// <summary>
        /// Draws each match event as an image on one of two timeline grids. Minutes 1 to 45 go to
        /// FirstHalfGrid and later minutes to SecondHalfGrid, with later minutes shifted back by
        /// 45. Example: minute 60 lands on SecondHalfGrid and becomes 15, then column 14.
        /// </summary>
        private void AddDetails(IEnumerable<UpdateDetail> updateDetails)
        {
            foreach (var update in updateDetails)
            {
                var time = update.Time;
                // The split is at 46, so minute 45 stays on the first grid and minute 46 starts
                // the second at column 0.
                var grid = time < 46 ? FirstHalfGrid : SecondHalfGrid;
                
                var image = new Image
                {
                    Source = ImageSource.FromResource("GalvoBex.Images." + update.Type + ".png", typeof(EventDetailsPage).GetTypeInfo().Assembly),
                    Aspect = Aspect.AspectFit
                };
                grid.Children.Add(image);
                // Home events go in row 0 and any other team value in row 2.
                Grid.SetRow(image, update.Team == "home" ? 0 : 2);
                if (time > 45) { time -= 45; }
                // A goal image spans two columns, so its time is capped at 44 and its start column
                // is at most 43: minute 90 becomes 45, is capped to 44 and lands in column 43,
                // covering 43 and 44.
                if(update.Type == "Goal")
                {
                    Grid.SetColumnSpan(image, 2);
                    if(time > 44) { time = 44; }
                }                    
                // The timeline columns are zero-based, so minute 1 maps to column 0, and so does a
                // time of 0. Exactly 45 or 90 gives column 44.
                Grid.SetColumn(image, Math.Max(time -= 1, 0));
            }
        }
        private void UpdateDetails_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // NewItems is null for removals and resets, so only additions are drawn and removed
            // events stay on the grids.
            if (e.NewItems == null)
                return;
            // Cast is lazy, so each item is converted only when AddDetails enumerates it on the
            // main thread.
            var details = e.NewItems.Cast<GalvoBex.Models.UpdateDetail>();
            // Drawing is posted to the main thread because it adds images to grid children.
            Device.BeginInvokeOnMainThread(() =>
            {
                AddDetails(details);
            });
        }
    }
}
