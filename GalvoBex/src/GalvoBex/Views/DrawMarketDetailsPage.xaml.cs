/*
 * Drives a draw-market betting page: it shows a countdown, the user's balance, exposure and
 * available funds, the list of positions, and a number entry that is kept within the market's
 * MinNumber–MaxNumber range and zero-padded to its digit width. The constructor subscribes to the
 * view model, starts a one-second countdown timer and loads funds. Placing a bet starts a
 * five-second cooldown, calls VM.PlaceBet, refreshes funds and resets the entry. Timer callbacks
 * run on thread-pool threads, so any UI change they make goes through
 * Device.BeginInvokeOnMainThread.
 */
using GalvoBex.ViewModels;
using Syncfusion.SfNumericTextBox.XForms;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace GalvoBex.Views
{

    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DrawMarketDetailsPage : ContentPage
    {

        /// <summary>
        /// Shared with XAML bindings as the BindingContext and read by every handler for market
        /// limits, the chosen number and results.
        /// </summary>
        readonly DrawMarketViewModel VM;
        /// <summary>
        /// Repeats every second to refresh the Countdown label.
        /// </summary>
        System.Timers.Timer EndTimer;
        System.Timers.Timer BetCooldownTimer;
        /// <summary>
        /// Set on the UI thread when a bet is placed and cleared from the cooldown timer's thread
        /// five seconds later.
        /// </summary>
        bool IsCooldown;
        public DrawMarketDetailsPage(DrawMarketViewModel vm)
        {
            
            VM = vm;
            BindingContext = VM;
            VM.PropertyChanged += VM_PropertyChanged;
            IsCooldown = false;
            InitializeComponent();
            // The placeholder's digit count follows MaxNumber, so 99 gives "00"; any MaxNumber
            // outside the four listed values, such as 50, gets "0000".
            switch (VM.Market.MaxNumber)
            {

                case 9:
                    Number.Text = "0";
                    break;
                case 99:
                    Number.Text = "00";
                    break;
                case 999:
                    Number.Text = "000";
                    break;
                case 9999:
                    Number.Text = "0000";
                    break;
                default:
                    Number.Text = "0000";
                    break;

            }
            //Start the page timer
            EndTimer = new System.Timers.Timer()
            {

                Interval = 1000,
                AutoReset = true

            };
            // System.Timers.Timer raises Elapsed on a thread-pool thread, which is why the handler
            // marshals to the main thread.
            EndTimer.Elapsed += EndTimer_Elapsed;
            EndTimer.Start();

            //Update funds
            UpdateFunds();
        }

        private void EndTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {

            Device.BeginInvokeOnMainThread(() => Countdown.Text = VM.CalculateCountdown());

        }

        /// <summary>
        /// The method is async void and callers do not await it, so the fund labels change only
        /// after UpdateFundsAsync completes.
        /// </summary>
        private async void UpdateFunds()
        {

            await Business.PelbeNoProvider.UpdateFundsAsync();
            Balance.Text = Business.PelbeNoProvider.Funds.Balance.ToString();
            // A positive exposure is shown as a spend, so 12.5 becomes "-12.5"; zero or negative
            // values are shown unchanged.
            if (Business.PelbeNoProvider.Funds.Exposure > 0)
            {

                Spent.Text = "-" + Business.PelbeNoProvider.Funds.Exposure.ToString();

            }
            else
            {

                Spent.Text = Business.PelbeNoProvider.Funds.Exposure.ToString();

            }
            Funds.Text = Business.PelbeNoProvider.Funds.AvailableFundsDisplay;

        }

        private void VM_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only DrawPositions changes refresh the list; clearing ItemsSource first makes the
            // list rebuild even when the same collection instance is assigned again.
            if(e.PropertyName == "DrawPositions")
            Device.BeginInvokeOnMainThread(() => 
                                {

                                    PositionList.ItemsSource = null;
                                    PositionList.ItemsSource = VM.DrawPositions;

                                });
        }

        private async void PlaceDrawOrder_Clicked(object sender, EventArgs e)
        {

            if (IsCooldown)
            {

                await DisplayAlert("Warning", "Please wait before placing next bet.", "OK");

            }
            else
            {

                // Setting the flag before the bet is placed means a second tap within five seconds
                // gets the warning and places no bet.
                IsCooldown = true;
                // A new one-shot timer is created for every accepted bet.
                BetCooldownTimer = new System.Timers.Timer()
                {

                        Interval = 5000,
                        AutoReset = false

                };
                BetCooldownTimer.Elapsed += BetCooldownTimer_Elapsed;
                BetCooldownTimer.Start();
                VM.PlaceBet();
                UpdateFunds();

                //Reset number
                switch (VM.Market.MaxNumber)
                {

                    case 9:
                        Number.Text = "0";
                        break;
                    case 99:
                        Number.Text = "00";
                        break;
                    case 999:
                        Number.Text = "000";
                        break;
                    case 9999:
                        Number.Text = "0000";
                        break;
                    default:
                        Number.Text = "0000";
                        break;

                }

            }

        }

        /// <summary>
        /// Runs once, on a thread-pool thread, five seconds after the bet; it only reopens betting.
        /// </summary>
        private void BetCooldownTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {

            IsCooldown = false;

        }

        private void Number_ValueChanged(object sender, ValueEventArgs e)
        {

            // Text that is not an integer, such as "12.5", fails TryParse and is ignored. An
            // out-of-range value raises an alert that is not awaited, and VM.Number keeps its
            // earlier value.
            if(int.TryParse(e.Value.ToString(), out int result))
            {

                if (result >= VM.Market.MinNumber && result <= VM.Market.MaxNumber)
                {

                    VM.Number = result;

                }
                else
                {

                    DisplayAlert("Error", "Number is out of range!", "OK");

                }
            
            }
        }

        /// <summary>
        /// Returning true consumes the hardware back press, so App.BackToNavigation(false) alone
        /// decides where the user goes.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {

            ((App)Application.Current).BackToNavigation(false);
            return true;

        }

        private async void GetResult_Clicked(object sender, EventArgs e)
        {

            // Results shows VM.Result only after GetResults has finished.
            await VM.GetResults();
            Results.Text = VM.Result;

        }

        private void Number_TextChanged(object sender, TextChangedEventArgs e)
        {

            // The all-zero texts are the placeholders set when the page opens and after each bet.
            // Returning here keeps them from raising the out-of-range alert when MinNumber is
            // above zero, and VM.Number becomes 0, the number they show.
            if(e.NewTextValue == "0" || e.NewTextValue == "00" || e.NewTextValue == "000" || e.NewTextValue == "0000")
            {
                VM.Number = 0;
                return;

            }    
                
            if(int.TryParse(e.NewTextValue, out int result))
            {

                if (result >= VM.Market.MinNumber && result <= VM.Market.MaxNumber)
                {

                    VM.Number = result;

                }
                else
                {

                    DisplayAlert("Error", "Number is out of range!", "OK");
                    // Putting back the previous text runs this handler again with the old value.
                    Number.Text = e.OldTextValue;
                    return;

                }

                // The text is rewritten with leading zeros to the market's width; that assignment
                // runs this handler again, which parses the padded text to the same number and
                // writes the same string. MaxNumber 9, and any value not listed, gets no padding.
                switch (VM.Market.MaxNumber)
                {

                    case 99:
                        if(result < 10)
                        {

                            Number.Text = "0" + VM.Number.ToString();

                        }
                        else
                        {

                            Number.Text = VM.Number.ToString();

                        }
                        break;
                    // With MaxNumber 999, typing 7 gives "007" and typing 42 gives "042".
                    case 999:
                        if (result < 10)
                        {

                            Number.Text = "00" + VM.Number.ToString();

                        }
                        else if (result < 100)
                        {

                            Number.Text = "0" + VM.Number.ToString();

                        }
                        else
                        {

                            Number.Text = VM.Number.ToString();

                        }
                        break;
                    // With MaxNumber 9999, 5 becomes "0005", 42 becomes "0042" and 512 becomes
                    // "0512".
                    case 9999:
                        if (result < 100)
                        {

                            if (result < 10)
                            {

                                Number.Text = "000" + VM.Number.ToString();

                            }
                            else
                            {

                                Number.Text = "00" + VM.Number.ToString();

                            }

                        }
                        else if (result < 1000)
                        {

                            Number.Text = "0" + VM.Number.ToString();

                        }
                        else
                        {

                            Number.Text = VM.Number.ToString();

                        }
                        break;

                }

            }

        }
    }

}
