/*
 * Backs a draw market's page around one DrawMarket: a stake on a chosen number, the user's
 * positions and the drawn result. The constructor starts loading positions without awaiting them,
 * and PlaceBet reloads them after an accepted order; each load stamps the market's MaxNumber and
 * Price onto every position. GetResults marks which positions won, and both raise DrawPositions so
 * the view rebinds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using DrawManager.Models;
using GalvoBex.Business;
using GalvoBex.Models;
using Xamarin.Forms;

namespace GalvoBex.ViewModels
{
    /// <summary>
    /// A draw market's page: its numbers, the user's positions on them, and the result.
    /// </summary>
    public class DrawMarketViewModel : BaseViewModel
    {
        public DrawMarketViewModel(DrawMarket market)
        {
            Market = market;
            // The stake starts at the market minimum, so PlaceBet's range check passes untouched.
            Size = market.MinBetSize;
            _ = UpdatePositions();
        }

        public DrawMarket Market { get; }
        public string Name => Market.Name;
        public string Time => Market.ClosingTime.ToString("dd MMM HH:mm");
        public string Countdown => CalculateCountdown();
        public int MinBetSize => Market.MinBetSize;
        public int MaxBetSize => Market.MaxBetSize;
        public int Winners => Market.NWinners;
        /// <summary>
        /// Pads the minimum to the maximum's digit count: with MinNumber 0 and MaxNumber 999,
        /// NumbersTitle is "000 - 999".
        /// </summary>
        public string NumbersTitle => $"{Market.MinNumber.ToString().PadLeft(Digits, '0')} - {Market.MaxNumber}";
        public string WinningAmount => (Size * Market.Price).ToString("0.##");

        int Digits => Market.MaxNumber.ToString().Length;

        public int Number { get; set; }

        int size;
        public int Size { get => size; set { if (SetProperty(ref size, value, nameof(Size))) OnPropertyChanged(nameof(WinningAmount)); } }

        public List<DrawMarketPosition> DrawPositions { get; private set; } = new List<DrawMarketPosition>();

        public string Result { get; private set; }

        public string CalculateCountdown()
        {
            var left = Market.ClosingTime - DateTime.Now;
            // Days appear only when at least one is left: 1 day 2 h 3 m 4 s gives "1.02:03:04",
            // while 5 minutes gives "00:05:00".
            return left <= TimeSpan.Zero ? "Closed" : left.ToString(left.Days > 0 ? @"d\.hh\:mm\:ss" : @"hh\:mm\:ss");
        }

        public async void PlaceBet()
        {
            if (Size < Market.MinBetSize || Size > Market.MaxBetSize)
            {
                DependencyService.Get<IMessage>().ShortAlert($"Amount must be between {Market.MinBetSize} and {Market.MaxBetSize}!");
                return;
            }
            if (await PelbeNoProvider.PlaceDrawOrderAsync(new { MarketId = Market.Id, Number, Amount = Size }))
                await UpdatePositions();
        }

        public async Task GetResults()
        {
            var result = await PelbeNoProvider.GetDrawResult(Market.Id);
            // Every run of digits in the result text counts as a drawn number, so "12, 7" gives 12
            // and 7; a null or digitless result gives none and "No result yet."
            var winning = Regex.Matches(result ?? string.Empty, @"\d+").Select(m => int.Parse(m.Value)).ToList();
            Result = winning.Any() ? "Result: " + string.Join(", ", winning.Select(n => n.ToString().PadLeft(Digits, '0'))) : "No result yet.";
            DrawPositions.ForEach(p => p.IsWin = winning.Contains(p.Number));
            OnPropertyChanged(nameof(DrawPositions));
        }

        async Task UpdatePositions()
        {
            DrawPositions = await PelbeNoProvider.GetDrawBets(Market.Id.ToString());
            DrawPositions.ForEach(p => { p.MaxNumber = Market.MaxNumber; p.Price = (int)Market.Price; });
            OnPropertyChanged(nameof(DrawPositions));
        }
    }
}
