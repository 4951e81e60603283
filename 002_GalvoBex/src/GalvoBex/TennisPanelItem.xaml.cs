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
	public partial class TennisPanelItem : HorizontalPanelItem
	{
		protected override int Delay => RedisSettingsClient.GetTennisBetDelay();
    }

}
