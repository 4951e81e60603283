using Xamarin.Forms;

namespace GalvoBex.Views
{
    /// <summary>
    /// Administration: the ledger, the current bets (tab 1) and the password change.
    /// </summary>
    public class AdminTabbedPage : TabbedPage
    {
        public AdminTabbedPage()
        {
            Children.Add(new LedgerPage { Title = "Ledger" });
            Children.Add(new BetsPage { Title = "Bets" });
            Children.Add(new ChangePasswordPage { Title = "Password" });
        }

        protected override bool OnBackButtonPressed()
        {
            ((App)Application.Current).BackToNavigation(false);
            return true;
        }
    }
}
