/*
 * Holds the live state of one fancy market for data binding: identity, a profit/loss limit, back
 * and lay runs with their prices, a status text and a flag for showing run positions. Each setter
 * stores a new value only when it differs, then raises PropertyChanged for the property and for
 * display properties tied to it. Status decides which of ShowOdds and ShowStatus is true. A change
 * to Status also raises FancyRunnerUpdated so listeners can react outside of binding.
 */
using System;
using System.Globalization;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace GalvoBex.Models
{
    public class FancyMarket : INotifyPropertyChanged
    {
        string id;

        public string Id
        {
            get => id;
            set
            {
                // Ordinal comparison means ids that differ only in case count as different and are
                // stored.
                if (string.Equals(id, value, StringComparison.Ordinal))
                    return;

                id = value;

                OnPropertyChanged(nameof(Id));
            }
        }

        string name;
        public string Name
        {
            get { return name; }
            set
            {
                if (name != value)
                {
                    name = value;
                    OnPropertyChanged(nameof(Name));
                }
            }
        }

        int profitLossLimit;

        public int ProfitLossLimit
        {
            get => profitLossLimit;
            set
            {
                if (profitLossLimit == value)
                    return;

                profitLossLimit = value;
                OnPropertyChanged(nameof(ProfitLossLimit));
            }
        }

        decimal backRuns;
        public decimal BackRuns
        {
            get { return backRuns; }
            set
            {
                if (backRuns != value)
                {
                    backRuns = value;
                    // Runs of 1000 or more drop their fractional part, so 1234.75 is stored as
                    // 1234 while 999.5 stays as is; the cast truncates toward zero rather than
                    // rounding.
                    if (backRuns >= 1000)
                    {
                        backRuns = (decimal)((int)backRuns);
                    }

                    OnPropertyChanged(nameof(BackRuns));
                    // BackSizeString is re-announced here as well, although its text is computed
                    // from BackPrice.
                    OnPropertyChanged(nameof(BackSizeString));
                }
            }
        }

        decimal backPrice;
        public decimal BackPrice
        {
            get { return backPrice; }
            set
            {
                if (backPrice != value)
                {
                    backPrice = value;
                    OnPropertyChanged(nameof(BackSizeString));
                    OnPropertyChanged(nameof(BackPrice));
                }
            }
        }

        decimal layRuns;
        public decimal LayRuns
        {
            get { return layRuns; }
            set
            {
                if (layRuns != value)
                {
                    layRuns = value;
                    // Same rule as BackRuns: values from 1000 upward keep only their whole part.
                    if (layRuns >= 1000)
                    {
                        layRuns = (decimal)((int)layRuns);
                    }

                    OnPropertyChanged(nameof(LayRuns));
                    OnPropertyChanged(nameof(LaySizeString));
                }
            }
        }
        decimal layPrice;
        public decimal LayPrice
        {
            get { return layPrice; }
            set
            {
                if (layPrice != value)
                {
                    layPrice = value;
                    OnPropertyChanged(nameof(LaySizeString));
                    OnPropertyChanged(nameof(LayPrice));
                }
            }
        }

        public event System.EventHandler FancyRunnerUpdated;
        private string status;
        public string Status
        {
            get { return status; }
            set
            {
                if (status != value)
                {
                    status = value;
                    OnPropertyChanged(nameof(Status));
                    // ShowOdds and ShowStatus both read Status, so they must be announced whenever
                    // it changes; FancyRunnerUpdated fires last, after all three notifications.
                    OnPropertyChanged(nameof(ShowOdds));
                    OnPropertyChanged(nameof(ShowStatus));
                    FancyRunnerUpdated?.Invoke(this, EventArgs.Empty);
                }
            }
        }
        /// <summary>
        /// A null, empty or whitespace-only Status shows odds, and any visible text shows the
        /// status instead, so exactly one of the two is true.
        /// </summary>
        public bool ShowOdds { get { return string.IsNullOrWhiteSpace(Status); }}
        public bool ShowStatus { get { return !string.IsNullOrWhiteSpace(Status); } }

        private bool showRunPositions;
        public bool ShowRunPositions
        {
            get => showRunPositions;
            set
            {
                if (showRunPositions == value)
                    return;

                showRunPositions = value;
                OnPropertyChanged(nameof(ShowRunPositions));
            }
        }

        public string BackSizeString
        {
            get
            {
                // Math.Round without a mode rounds halves to even, so a BackPrice of 2.5 shows "2"
                // and 3.5 shows "4"; invariant formatting ignores the current culture.
                return Math.Round(BackPrice).ToString(CultureInfo.InvariantCulture);
            }
        }
        public string LaySizeString
        {
            get
            {
                return Math.Round(LayPrice).ToString(CultureInfo.InvariantCulture);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName supplies the calling member's name when none is given, though every
        /// setter here passes it explicitly.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
