using GalvoBex.Services;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace GalvoBex.Views {
    public partial class EventDetailsPage : ContentPage {
    }
}
