using Bookmakers;
using ExchangeAPI.Accounts;
using ExchangeAPI.Models;
using NotificationsSettings;
using Syncfusion.SfNumericTextBox.XForms;
using Xamarin.Forms;
using System.Reflection;
using Bookmakers.BookmakersAPI;

namespace GalvoBex
{
	[Obfuscation]
	public abstract partial class CricketPanelItem : HorizontalPanelItem
	{
		protected override int Delay => RedisSettingsClient.GetCricketBetDelay();

    }

}
