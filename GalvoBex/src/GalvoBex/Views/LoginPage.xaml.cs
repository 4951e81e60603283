/*
 * Login screen: it waits for network access, fills in the saved login and, if remembered, the
 * password, then signs in through PelbeNoProvider. After a successful sign-in it stores the
 * credentials and switches the app to its logged-in state.
 */
using System;
using GalvoBex.Business;
using Syncfusion.XForms.Buttons;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace GalvoBex.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class LoginPage : ContentPage
	{
		public LoginPage()
		{
			InitializeComponent();
			VersionLabel.Text = "version " + DependencyService.Get<IVersionInfo>().Version;
		}

		protected override async void OnAppearing()
		{
			base.OnAppearing();
			// Keeps the button disabled and repeats the alert, with a one-second pause, until a
			// connection appears.
			while (!CheckInternet())
			{
				Login.IsEnabled = false;
				await DisplayAlert("No Internet detected", "Please connect to the Internet and try again",
					"Try again");
				await System.Threading.Tasks.Task.Delay(1000);
			}

			Login.IsEnabled = true;

			LoginEntry.Text = App.Settings.Login;
			RememberPasswordCheck.IsChecked = App.Settings.SavePassword;
			if (RememberPasswordCheck.IsChecked.Value)
				PasswordEntry.Text = App.Settings.Password;
		}

		private async void Login_Clicked(object sender, EventArgs e)
		{
			try
			{
				if (!PelbeNoProvider.IsLoggedIn)
				{
					Busy.IsRunning = true;
					// Runs the login off the UI thread so the busy indicator stays responsive.
					await System.Threading.Tasks.Task.Run(async () =>
					{
						await PelbeNoProvider.Login(LoginEntry.Text,PasswordEntry.Text);
					});
				}
				else
				{
					PelbeNoProvider.Logout();
				}
			}
			catch (Exception ex)
			{
				Busy.IsRunning = false;
				var pos = ex.Message.IndexOf("http");
				if (pos != -1)
				{
					int lpos = ex.Message.LastIndexOf("/");
					var withoutAddress = ex.Message.Remove(pos, Math.Max(lpos - pos, 0));
					await DisplayAlert("Can't login", withoutAddress, "OK");
				}
				else
				{
					await DisplayAlert("Can't login", ex.Message, "OK");
				}
				
				
			}


			// Reached after success or a caught error; settings change only when logged in.
			if (PelbeNoProvider.IsLoggedIn)
			{
				App.Settings.Login = LoginEntry.Text;
				App.Settings.SavePassword = RememberPasswordCheck.IsChecked.Value;
				if (App.Settings.SavePassword)
				{
					App.Settings.Password = PasswordEntry.Text;
				}
				else
				{
					App.Settings.Password = string.Empty;
				}

				((App) Application.Current).SetLoggedIn();
			}
		}

		private bool CheckInternet()
		{
			// Constrained access also counts as connected.
			if (Connectivity.NetworkAccess == NetworkAccess.Internet ||
			    Connectivity.NetworkAccess == NetworkAccess.ConstrainedInternet)
				return true;
			return false;
		}
	}
}
