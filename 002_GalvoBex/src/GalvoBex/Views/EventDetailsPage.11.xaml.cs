using System.Reactive;
using DynamicData;
using GalvoBex.ViewModels;
using Monads.NET;
using ReactiveUI;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace GalvoBex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class EventDetailsPage : ContentPage
    {
        /// <summary>
        /// The XAML expects a binding context exposing RunPositions key/value pairs and
        /// FancyOrders.
        /// </summary>
        public EventDetailsPage()
        {
        }
    }
}
