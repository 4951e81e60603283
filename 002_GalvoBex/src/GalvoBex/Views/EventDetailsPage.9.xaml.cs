using System.Reactive.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using DynamicData;
using DynamicData.Binding;
using GalvoBex.Models;
using GalvoBex.ViewModels;
using GalvoBex.Views.Templates;

namespace GalvoBex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    [XamlFilePath("Views\\EventDetailsPage.xaml")]
    public partial class EventDetailsPage : ContentPage
    {
        /// <summary>
        /// Code-behind for the XAML page; the markup is compiled at build time because of the
        /// XamlCompilation attribute.
        /// </summary>
        public EventDetailsPage ()
        {
            // Must run first so that elements named in the XAML exist before any code uses them.
            InitializeComponent ();
        }
    }
}
