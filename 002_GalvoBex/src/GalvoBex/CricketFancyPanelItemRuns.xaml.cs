using Bookmakers;
using ExchangeAPI.Models;
using NotificationsSettings;
using Syncfusion.SfNumericTextBox.XForms;
using Xamarin.Forms;
using System.Reflection;
using Bookmakers.BookmakersAPI;
using ExchangeAPI;
using MethodTimer;

namespace GalvoBex
{
	[Obfuscation]
	public partial class CricketFancyPanelItemRuns : CricketFancyPanelItem
	{
		protected override int Delay => RedisSettingsClient.GetCricketFancyBetDelay();
		private int CurrentNotSuspendedStatus { get; set;} = default;

		protected override void InitNumericTextBoxes()
		{
			BetValueTextBig = BetValueTextBigFancy;
			BetValueTextSmall = BetValueTextSmallFancy;
		}

		protected override bool ValidateBetValue(int decValue)
		{
			return ValidateFancy(decValue);
		}
    }
}
