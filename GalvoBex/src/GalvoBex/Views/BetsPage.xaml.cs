/*
 * Lists current bets, refreshing them each time the page appears, and opens a tapped bet's market
 * for a logged-in user.
 */
using System;
using System.Linq;
using GalvoBex.Business;
using GalvoBex.Models;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace GalvoBex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class BetsPage : ContentPage
    {
        public BetsPage()
        {
            InitializeComponent();
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            await PelbeNoProvider.UpdateCurrentBetsAsync();
            // Assigned only after the await, so the list shows the refreshed bets.
            BetsCollection.ItemsSource = PelbeNoProvider.CurrentBets;
        }

        private async void BetsCollection_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores an empty selection (as on deselection) and anything that isn't a bet record.
            if (e.CurrentSelection.FirstOrDefault() is CurrentBetRecord record && PelbeNoProvider.IsLoggedIn)
            {
                var markets = await PelbeNoProvider.GetMarkets(false);
                var market = markets.Where(m => m.Id == record.MarketId).FirstOrDefault();
                // A bet whose market id isn't among the fetched markets opens the draw-market view
                // by id instead.
                if (market != null)
                    ((App)Application.Current).ShowMarketDetails(market, market.Name, true);
                else
                    ((App)Application.Current).ShowDrawMarketDetails(record.MarketId);
            }
        }
    }
}
