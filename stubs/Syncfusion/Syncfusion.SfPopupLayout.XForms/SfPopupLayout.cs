// Stand-in for Syncfusion's SfPopupLayout (Syncfusion.SfPopupLayout.XForms, not served here): while open it shows its PopupView,
// whose content is made anew from ContentTemplate each time it opens and inherits the popup's BindingContext; closed, it shows nothing.
using System;
using Xamarin.Forms;

namespace Syncfusion.XForms.PopupLayout
{
    public class PopupView : ContentView
    {
        public static readonly BindableProperty HeaderTitleProperty = BindableProperty.Create(nameof(HeaderTitle), typeof(string), typeof(PopupView));

        public string HeaderTitle { get => (string)GetValue(HeaderTitleProperty); set => SetValue(HeaderTitleProperty, value); }
        public string AcceptButtonText { get; set; }
        public DataTemplate ContentTemplate { get; set; }
    }

    public class SfPopupLayout : ContentView
    {
        public static readonly BindableProperty IsOpenProperty = BindableProperty.Create(nameof(IsOpen), typeof(bool), typeof(SfPopupLayout), false,
            propertyChanged: (b, o, n) => ((SfPopupLayout)b).OpenOrClose((bool)n));

        public event EventHandler Closed;

        public PopupView PopupView { get; set; }
        public bool ClosePopupOnBackButtonPressed { get; set; }
        public bool IsOpen { get => (bool)GetValue(IsOpenProperty); set => SetValue(IsOpenProperty, value); }

        public void Show(bool isFullScreen = false) => IsOpen = true;

        void OpenOrClose(bool open)
        {
            if (open)
            {
                PopupView.Content = (View)PopupView.ContentTemplate?.CreateContent();
                Content = PopupView;
            }
            else
            {
                Content = null;
                Closed?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
