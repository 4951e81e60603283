/*
 * Settled-market summary for display, holding profit, commission and the market's bets, with
 * derived text, colors and net profit.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace GalvoBex.Models
{
    public class MarketStatement
    {
        public string MarketId { get; set; }

        public string SportId { get; set; }

        public DateTime SettledTime { get; set; }

        /// <summary>
        /// Day and month of SettledTime, without padding, so 5 March gives "5-3".
        /// </summary>
        public string EventDate { get => SettledTime.Day.ToString() + "-" + SettledTime.Month.ToString(); }

        public DateTime? EventStartTime { get; set; }

        public string EventName { get; set; }

        public string MarketName { get; set; }

        public string Name { get => MarketName + ": " + EventName; }

        public int BetsCount { get; set; }

        public decimal ProfitLoss { get; set; }

        /// <summary>
        /// The cast truncates toward zero, so 15.8 shows as "15".
        /// </summary>
        public string ProfitLossString { get => ((int)ProfitLoss).ToString(); }

        public decimal Commission { get; set; }

        public string CommissionString { get => ((int)Commission).ToString(); }

        public Color ProfitLossColor
        {
            get
            {
                // Green above zero, black at exactly zero, red below zero.
                return ProfitLoss > 0 ? Color.Green : (ProfitLoss == 0 ? Color.Black : Color.Red);
            }
        }

        public Color CommissionColor
        {
            get
            {
                return Commission > 0 ? Color.Green : (Commission == 0 ? Color.Black : Color.Red);
            }
        }

        public decimal NetProfit
        {
            get
            {
                // With no bets, net profit is 0 whatever the other fields hold. Otherwise the two
                // are summed, so ProfitLoss 120 and Commission -6 give 114.
                if (BetsCount <= 0)
                    return 0;
                return ProfitLoss + Commission;
            }
        }

        public int RunningBalance { get; set; }

        public List<BetStatement> Bets { get; set; }
    }
}
