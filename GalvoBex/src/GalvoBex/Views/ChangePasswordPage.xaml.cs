/*
 * Lets the user change a password: on Apply, each check writes its message to the Result label and
 * stops at the first failure, and only when all pass does it await PelbeNoProvider.ChangePassword
 * and show an alert with the outcome.
 */
using GalvoBex.Business;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace GalvoBex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ChangePasswordPage : ContentPage
    {
        public ChangePasswordPage()
        {
            InitializeComponent();
        }

        private async void Apply_Clicked(object sender, EventArgs e)
        {
            // The typed current password must equal PelbeNoProvider.Password; since this runs
            // before the emptiness check, the empty-old-password message only appears when it
            // matches the stored value.
            if (string.Compare(OldPassword.Text, PelbeNoProvider.Password) != 0)
            {
                Result.Text = "Wrong current password!";
                return;
            }

            if (string.IsNullOrEmpty(OldPassword.Text))
            {
                Result.Text = "Old password can't be empty!";
                return;
            }

            if (string.IsNullOrEmpty(NewPassword.Text))
            {
                Result.Text = "New password can't be empty!";
                return;
            }

            if (string.Compare(NewPassword.Text, ConfirmNewPassword.Text) != 0)
            {
                Result.Text = "Confirmation doesn't match!";
                return;
            }

            // ChangePassword yields a boolean; true shows the success alert, false the failure
            // alert.
            if (await PelbeNoProvider.ChangePassword(NewPassword.Text))
            {
                await this.DisplayAlert("Change password", "Password is changed.", "OK");
            }
            else
            {
                await this.DisplayAlert("Change password", "Password isn't changed. Something went wrong.", "OK");
            }
        }
    }
}
