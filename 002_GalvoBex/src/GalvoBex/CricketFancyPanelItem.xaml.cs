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
	public abstract partial class CricketFancyPanelItem : HorizontalPanelItem
	{
	}

}
