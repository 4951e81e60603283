/*
 * Holds one placed bet for display, adding text and color properties derived from its side,
 * selection name, size and placing time.
 */
using System;
using Xamarin.Forms;

namespace GalvoBex.Models
{
    public class BetStatement
    {
        public DateTime PlacingTime { get; set; }

        public string SideDisplay {
            get 
            {
                // For selections whose name ends in " Runs", Back shows as "Under" and any other
                // side as "Over". SelectionName must be set before this is read.
                if (SelectionName.EndsWith(" Runs"))
                {
                    return Side == OrderSide.Back ? "Under" : "Over";
                }
                return Side.ToString();
            }
        }

        public OrderSide Side { get; set; }

        public Color SideColor {
            get
            {
                // Back gets one fixed color and every other side gets the second.
                if (Side == OrderSide.Back)
                    return Color.FromHex("#77BBEF");
                else
                    return Color.FromHex("#FAA9BA");
            }
        }

        public string SelectionName { get; set; }

        public decimal PriceRequested { get; set; }

        public decimal AveragePriceMatched { get; set; }

        public decimal Size { get; set; }

        /// <summary>
        /// The cast truncates toward zero, so 12.9 gives "12" and -3.7 gives "-3".
        /// </summary>
        public string SizeString { get => ((int)Size).ToString(); }

        public decimal ProfitLoss { get; set; }

        public bool IsChanged { get; set; }

        public string PlaceTimeString {
            get
            {
                // ToLocalTime treats an Unspecified kind as UTC. Both parts use the current
                // culture's short date and time patterns.
                return PlacingTime.ToLocalTime().ToShortDateString() + " " + PlacingTime.ToLocalTime().ToShortTimeString();
            }
        }
    }
}
