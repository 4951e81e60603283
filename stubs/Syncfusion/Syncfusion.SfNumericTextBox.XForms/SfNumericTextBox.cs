// Stand-in for Syncfusion's SfNumericTextBox (Syncfusion.SfNumericTextBox.XForms, not served here): a Xamarin.Forms view whose Value is two-way bindable and raises ValueChanged.
using System;
using Xamarin.Forms;

namespace Syncfusion.SfNumericTextBox.XForms
{
    public enum ValueChangeMode { OnKeyFocus, OnLostFocus }

    public class ValueEventArgs : EventArgs
    {
        public ValueEventArgs(object value) => Value = value;
        public object Value { get; }
    }

    public class SfNumericTextBox : View
    {
        public static readonly BindableProperty ValueProperty = BindableProperty.Create(nameof(Value), typeof(object), typeof(SfNumericTextBox), null, BindingMode.TwoWay,
            propertyChanged: (b, o, n) => ((SfNumericTextBox)b).ValueChanged?.Invoke(b, new ValueEventArgs(n)));
        public static readonly BindableProperty FormatStringProperty = BindableProperty.Create(nameof(FormatString), typeof(string), typeof(SfNumericTextBox));
        public static readonly BindableProperty TextAlignmentProperty = BindableProperty.Create(nameof(TextAlignment), typeof(TextAlignment), typeof(SfNumericTextBox), TextAlignment.Start);
        public static readonly BindableProperty ValueChangeModeProperty = BindableProperty.Create(nameof(ValueChangeMode), typeof(ValueChangeMode), typeof(SfNumericTextBox), ValueChangeMode.OnLostFocus);

        public event EventHandler<ValueEventArgs> ValueChanged;

        public object Value { get => GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
        /// <summary>
        /// FormatString and ValueChangeMode are only stored here: with no text entry, nothing is
        /// formatted and there is no focus to time a change by, unlike Syncfusion's box, which
        /// formats the value it shows.
        /// </summary>
        public string FormatString { get => (string)GetValue(FormatStringProperty); set => SetValue(FormatStringProperty, value); }
        public TextAlignment TextAlignment { get => (TextAlignment)GetValue(TextAlignmentProperty); set => SetValue(TextAlignmentProperty, value); }
        public ValueChangeMode ValueChangeMode { get => (ValueChangeMode)GetValue(ValueChangeModeProperty); set => SetValue(ValueChangeModeProperty, value); }
    }
}
