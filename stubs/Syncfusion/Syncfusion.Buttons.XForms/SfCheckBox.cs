// Stand-in for Syncfusion's SfCheckBox (Syncfusion.Buttons.XForms, not served here): a Xamarin.Forms view with the bindable properties the app uses.
using Xamarin.Forms;

namespace Syncfusion.XForms.Buttons
{
    public class SfCheckBox : View
    {
        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(SfCheckBox));
        public static readonly BindableProperty CheckedColorProperty = BindableProperty.Create(nameof(CheckedColor), typeof(Color), typeof(SfCheckBox), Color.Default);
        /// <summary>
        /// Setting IsChecked here raises no StateChanged event, as Syncfusion's SfCheckBox does.
        /// </summary>
        public static readonly BindableProperty IsCheckedProperty = BindableProperty.Create(nameof(IsChecked), typeof(bool?), typeof(SfCheckBox), false, BindingMode.TwoWay);

        public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
        public Color CheckedColor { get => (Color)GetValue(CheckedColorProperty); set => SetValue(CheckedColorProperty, value); }
        public bool? IsChecked { get => (bool?)GetValue(IsCheckedProperty); set => SetValue(IsCheckedProperty, value); }
    }
}
