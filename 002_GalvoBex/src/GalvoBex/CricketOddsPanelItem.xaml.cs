using Bookmakers;
using ExchangeAPI.Models;
using NotificationsSettings;
using Syncfusion.SfNumericTextBox.XForms;
using Xamarin.Forms;
using System.Reflection;
using Bookmakers.BookmakersAPI;
using ExchangeAPI;

namespace GalvoBex
{
	[Obfuscation]
	public partial class CricketOddsPanelItem : CricketPanelItem
	{
		protected override void InitNumericTextBoxes()
		{
			BetValueTextBig = BetValueTextBigOdds;
			BetValueTextSmall = BetValueTextSmallOdds;
		}

		protected override int SelectionId => MarketBettingType?.type == MarketType.MATCH_ODDS &&
		                                                           Runner != null ? Runner.id : (int) Teams;

		protected override bool ValidateBetValue(int decValue)
        {	
	        return ValidateMatchOdds(decValue);
        }
    }
}
