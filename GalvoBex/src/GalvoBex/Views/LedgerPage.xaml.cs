/*
 * Lets the user choose a date range, refreshes profit and loss from PelbeNoProvider, and lists the
 * market statements settled within that range through a LedgerViewModel. Picking a statement in
 * the list looks up the provider's market with the same event and market name and shows its bets
 * in BetsList. The busy indicator stays visible while the refresh and filtering run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using GalvoBex.Models;
using GalvoBex.ViewModels;
using GalvoBex.Business;

namespace GalvoBex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LedgerPage : ContentPage
    {
        List<BetStatement> Bets;

        public LedgerPage()
        {
            InitializeComponent();
            // Defaults the start to two days before the current time.
            StartDate.Date = DateTime.Now.AddDays(-2);
        }

        async void SetDateRange_Clicked(object sender, EventArgs e)
        {
            Busy.IsRunning = true;
            Busy.IsVisible = true;
            await SetDatesFilter();
            Busy.IsRunning = false;
            Busy.IsVisible = false;

        }

        async Task SetDatesFilter()
        {
            var start = StartDate.Date;
            var end = EndDate.Date;
            // Moves the end to 23:59:59 on the chosen day, so picking the 5th covers the whole
            // day; the filter's extra second makes midnight of the 6th the exclusive bound.
            end = end.AddHours(23);
            end = end.AddMinutes(59);
            end = end.AddSeconds(59);
            // Awaited first so the filter reads refreshed statements.
            await PelbeNoProvider.UpdateProfitLossAsync();
            // The start midnight is included and the range ends before the next midnight, so a
            // market settled in the end date's last second is kept.
            var Markets = PelbeNoProvider.MarketStatements.Where
                (s => s.SettledTime.CompareTo(start) >= 0 && s.SettledTime.CompareTo(end.AddSeconds(1)) < 0).ToList();
            var LedgerVM = new LedgerViewModel(Markets);
            BindingContext = LedgerVM;

            Device.BeginInvokeOnMainThread(() =>
            {
                LedgerCollection.ItemsSource = null;
                LedgerCollection.ItemsSource = LedgerVM.Statements;
            });
        }

        void LedgerCollection_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var statement = e.CurrentSelection.FirstOrDefault() as MarketStatement;
            if (statement == null)
                return;
            // Takes the first match on event and market name; when nothing matches, the bets panel
            // is left unchanged.
            var m = PelbeNoProvider.MarketStatements.Where(st => st.EventName == statement.EventName && st.MarketName == statement.MarketName).FirstOrDefault();
            if (m != null)
            {
                Bets = m.Bets;
                BetsList.BindingContext = Bets;
                BetsList.Show();
            }
        }
    }
}
