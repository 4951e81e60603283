/*
 * Builds the visual tree for one bet-entry item, used as a data template whose items are expected
 * to expose the NewBetViewModel properties it binds to. Each item is a single-column grid with a
 * name banner on top, a price/size editing strip below it and a grid of stake buttons at the
 * bottom. Values flow through bindings to the item's binding context, while every button raises
 * one of the page's own Clicked handlers.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using GalvoBex.ViewModels;
using Syncfusion.SfNumericTextBox.XForms;
using Syncfusion.XForms.PopupLayout;
using GalvoBex.Models;

namespace GalvoBex.Views
{
    public partial class EventDetailsPage : ContentPage
    {
        private DataTemplate CreateBetTemplate()
        {
            // The factory delegate runs once per realised item, so each item gets its own controls
            // and bindings, but all items share the same page handlers. A handler can only tell
            // which item was tapped through the sender, whose BindingContext is inherited from the
            // templated grid.
            return new DataTemplate(() =>
            {
                var ret = new Grid { Padding = 0 };
                // The whole item takes its background from the view model, so the colour can
                // change per item and update while shown.
                ret.SetBinding(Grid.BackgroundColorProperty, new Binding(nameof(NewBetViewModel.SideBackgroundColor)));
                ret.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                ret.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                ret.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                ret.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                var back = new Frame { Padding = 0, BackgroundColor = Color.FromHex("FFFFE7") };
                var backLabel = new Label { TextColor = Color.Black, FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)) };
                // The string path "Name" is resolved by reflection on the item's binding context
                // at run time, so renaming that property leaves the label blank without a build
                // error.
                backLabel.SetBinding(Label.TextProperty, new Binding("Name"));
                backLabel.HorizontalOptions = LayoutOptions.Center;
                back.Content = backLabel;
                ret.Children.Add(back, 0, 0);

                var backFrame = new Frame { Padding = 0, BackgroundColor = Color.FromHex("#3AAFFF") };
                // Two equal star columns split the strip in half: the price editor with its step
                // buttons on the left and the stake size on the right.
                var sizeGrid = new Grid();
                sizeGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                sizeGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

                var priceGrid = new Grid();
                // The step buttons keep a fixed 40 units each, and the star column between them
                // takes whatever remains of the left half.
                priceGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });
                priceGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                priceGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });
                var priceDec = new Button
                {
                    Text = "-",
                };

                // The +/- buttons only raise page handlers and hold no price themselves; any
                // change has to come back through the Price binding to show in the box.
                priceDec.Clicked += PriceDecrease_Clicked;

                priceGrid.Children.Add(priceDec, 0, 0);

                var price = new SfNumericTextBox();
                price.SetBinding(SfNumericTextBox.ValueProperty, new Binding(nameof(NewBetViewModel.Price)));
                price.HorizontalOptions = LayoutOptions.Center;
                price.TextAlignment = TextAlignment.Center;
                priceGrid.Children.Add(price, 1, 0);
                var priceInc = new Button
                {
                    Text = "+",
                };
                priceInc.Clicked += PriceIncrease_Clicked;
                priceGrid.Children.Add(priceInc, 2, 0);
                sizeGrid.Children.Add(priceGrid, 0, 0);

                var size = new SfNumericTextBox { };
                size.SetBinding(SfNumericTextBox.ValueProperty, new Binding(nameof(NewBetViewModel.Size)));
                // Size is pushed to the view model only when the box loses focus, not on every
                // keystroke, so a half-typed number is never stored as the stake.
                size.ValueChangeMode = ValueChangeMode.OnLostFocus;
                size.HorizontalOptions = LayoutOptions.Fill;
                size.TextAlignment = TextAlignment.Center;
                sizeGrid.Children.Add(size, 1, 0);

                backFrame.Content = sizeGrid;
                ret.Children.Add(backFrame, 0, 1);

                // Without row definitions the grid adds rows as children are placed, giving a 3x3
                // block: 00, +1 and +5 in row 0; +10, +25 and +50 in row 1; +100, +200 and OK in
                // row 2; the activity indicator in row 3.
                var sizes = new Grid { Padding = 5, HorizontalOptions = LayoutOptions.Center };
                sizes.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                sizes.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                sizes.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                var bet0 = new Button
                {
                    Text = "00",
                };
                bet0.Clicked += Bet0_Clicked;
                // Adding with no position puts the button at row 0, column 0.
                sizes.Children.Add(bet0);

                var bet1 = new Button
                {
                    Text = "+1",
                };
                bet1.Clicked += Bet1_Clicked;
                sizes.Children.Add(bet1, 1, 0);

                var bet5 = new Button
                {
                    Text = "+5",
                };
                bet5.Clicked += Bet5_Clicked;
                sizes.Children.Add(bet5, 2, 0);

                var bet10 = new Button
                {
                    Text = "+10",
                };
                bet10.Clicked += Bet10_Clicked;
                sizes.Children.Add(bet10, 0, 1);

                var bet25 = new Button
                {
                    Text = "+25",
                };
                bet25.Clicked += Bet25_Clicked;
                sizes.Children.Add(bet25, 1, 1);

                var bet50 = new Button
                {
                    Text = "+50",
                };
                bet50.Clicked += Bet50_Clicked;
                sizes.Children.Add(bet50, 2, 1);

                var bet100 = new Button
                {
                    Text = "+100",
                };
                bet100.Clicked += Bet100_Clicked;
                sizes.Children.Add(bet100, 0, 2);

                var bet200 = new Button
                {
                    Text = "+200",
                };
                bet200.Clicked += Bet200_Clicked;
                sizes.Children.Add(bet200, 1, 2);

                var placeBetButton = new Button
                {
                    Text = "OK",
                };
                // OK follows IsBettingEnabled, so the view model decides when a bet can be placed,
                // while the stake buttons stay enabled regardless.
                placeBetButton.SetBinding(VisualElement.IsEnabledProperty, new Binding(nameof(NewBetViewModel.IsBettingEnabled)));
                placeBetButton.Clicked += PlaceBet_Clicked;
                placeBetButton.TextColor = Color.Magenta;
                sizes.Children.Add(placeBetButton, 2, 2);

                var busy = new ActivityIndicator
                {
                    Color = Color.Blue,
                    HorizontalOptions = LayoutOptions.Center,
                };
                busy.SetBinding(ActivityIndicator.IsRunningProperty, new Binding(nameof(NewBetViewModel.IsBusy)));
                sizes.Children.Add(busy, 0, 3);
                // ColumnSpan is an attached property, so setting it after the add still widens the
                // indicator across all three columns of row 3.
                busy.SetValue(Grid.ColumnSpanProperty, 3);

                // The stake buttons go in row 2, below the name banner in row 0 and the price/size
                // strip in row 1.
                ret.Children.Add(sizes, 0, 2);

                return ret;
            });
        }
    }
}
