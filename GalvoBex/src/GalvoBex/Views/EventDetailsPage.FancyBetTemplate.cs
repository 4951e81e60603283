/*
 * Builds, in code rather than XAML, the view template for one fancy-bet item on the event details
 * page. The template creates a fresh four-row grid for each item: a price row, a row with the
 * bound size and profit values, then a 3×3 button pad of stake increments plus an OK button, with
 * a busy indicator under the pad. Every control reads its state through bindings on the item's
 * BindingContext. The page's click handlers are attached to the buttons. Named controls are
 * registered in a per-item name scope so they can be found by name from that item's root.
 */
using Newtonsoft.Json;
using Syncfusion.SfNumericTextBox.XForms;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Xaml;

namespace GalvoBex.Views
{
    public partial class EventDetailsPage : ContentPage
    {
        private DataTemplate CreateFancyBetTemplate()
        {
            // The DataTemplate overload taking a factory calls CreateFancyBetView once per
            // templated item, so no two items share control instances or handler subscriptions.
            return new DataTemplate(CreateFancyBetView);
        }

        private Grid CreateFancyBetView()
        {
            var root = new Grid { Padding = new Thickness(0) };
            // Binding paths are plain strings resolved against the item's BindingContext at
            // runtime; a property that doesn't match produces no value rather than a compile
            // error.
            root.SetBinding(VisualElement.BackgroundColorProperty, "FancySideBackgroundColor");
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var priceLabel = new Label
            {
                TextColor = Color.Black,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                HorizontalOptions = LayoutOptions.Center
            };
            priceLabel.SetBinding(Label.TextProperty, "RunsPrice");

            var priceFrame = new Frame
            {
                BackgroundColor = Color.FromHex("#FFFFE7"),
                Padding = new Thickness(0),
                Content = priceLabel
            };
            // With no row set, the price frame defaults to row 0.
            root.Children.Add(priceFrame);

            var size = new SfNumericTextBox
            {
                StyleId = "Size",
                IsEnabled = false,
                HorizontalOptions = LayoutOptions.Fill,
                TextAlignment = TextAlignment.Center
            };
            // Size sets no column, so it takes column 0 of amountGrid; profit is moved to column 1
            // below, splitting the row into two equal star columns.
            size.SetBinding(SfNumericTextBox.ValueProperty, "Size");

            var profit = new SfNumericTextBox
            {
                StyleId = "Profit",
                IsEnabled = false,
                ValueChangeMode = ValueChangeMode.OnLostFocus,
                HorizontalOptions = LayoutOptions.Fill,
                TextAlignment = TextAlignment.Center
            };
            profit.SetBinding(SfNumericTextBox.ValueProperty, "Profit");
            Grid.SetColumn(profit, 1);

            var amountGrid = new Grid();
            amountGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            amountGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            amountGrid.Children.Add(size);
            amountGrid.Children.Add(profit);

            var backFrame = new Frame
            {
                StyleId = "BackFrame",
                BackgroundColor = Color.FromHex("#3AAFFF"),
                Padding = new Thickness(0),
                Content = amountGrid
            };
            // Row 1 of root places the size/profit strip directly under the price frame.
            Grid.SetRow(backFrame, 1);
            root.Children.Add(backFrame);

            var betGrid = new Grid
            {
                Padding = new Thickness(5),
                HorizontalOptions = LayoutOptions.Center
            };
            Grid.SetRow(betGrid, 2);
            betGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            betGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            betGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

            // Arguments are column then row, so the buttons fill the 3×3 pad row by row; for
            // example +10 goes to column 0, row 1, and OK takes the last cell at column 2, row 2.
            var bet0 = CreateBetButton("Bet0", "00", 0, 0, FancyBet0_Clicked);
            var bet1 = CreateBetButton("Bet1", "+1", 1, 0, FancyBet1_Clicked);
            var bet5 = CreateBetButton("Bet5", "+5", 2, 0, FancyBet5_Clicked);
            var bet10 = CreateBetButton("Bet10", "+10", 0, 1, FancyBet10_Clicked);
            var bet25 = CreateBetButton("Bet25", "+25", 1, 1, FancyBet25_Clicked);
            var bet50 = CreateBetButton("Bet50", "+50", 2, 1, FancyBet50_Clicked);
            var bet100 = CreateBetButton("Bet100", "+100", 0, 2, FancyBet100_Clicked);
            var bet200 = CreateBetButton("Bet200", "+200", 1, 2, FancyBet200_Clicked);

            var placeFancyBet = CreateBetButton("PlaceFancyBet", "OK", 2, 2, PlaceFancyBet_Clicked);
            placeFancyBet.TextColor = Color.Magenta;
            // The OK button's enabled state follows the item's IsBettingEnabled, while the
            // increment buttons stay enabled.
            placeFancyBet.SetBinding(VisualElement.IsEnabledProperty, "IsBettingEnabled");

            var busy = new ActivityIndicator
            {
                StyleId = "Busy",
                Color = Color.Blue,
                HorizontalOptions = LayoutOptions.Center
            };
            busy.SetBinding(ActivityIndicator.IsRunningProperty, "IsBusy");
            // The indicator spans all three columns. Its row 3 refers to betGrid, which has no
            // explicit row definitions, so it lands in a fourth auto-created row beneath the
            // button pad.
            Grid.SetColumnSpan(busy, 3);
            Grid.SetRow(busy, 3);

            betGrid.Children.Add(bet0);
            betGrid.Children.Add(bet1);
            betGrid.Children.Add(bet5);
            betGrid.Children.Add(bet10);
            betGrid.Children.Add(bet25);
            betGrid.Children.Add(bet50);
            betGrid.Children.Add(bet100);
            betGrid.Children.Add(bet200);
            betGrid.Children.Add(placeFancyBet);
            betGrid.Children.Add(busy);
            root.Children.Add(betGrid);

            INameScope nameScope = new NameScope();
            // Attaching a new scope to each root keeps the registered names local to one item, so
            // identical names in other rows don't collide. Registering the same name twice in one
            // scope throws.
            NameScope.SetNameScope(root, nameScope);
            nameScope.RegisterName("BackFrame", backFrame);
            nameScope.RegisterName("Size", size);
            nameScope.RegisterName("Profit", profit);
            nameScope.RegisterName("Bet0", bet0);
            nameScope.RegisterName("Bet1", bet1);
            nameScope.RegisterName("Bet5", bet5);
            nameScope.RegisterName("Bet10", bet10);
            nameScope.RegisterName("Bet25", bet25);
            nameScope.RegisterName("Bet50", bet50);
            nameScope.RegisterName("Bet100", bet100);
            nameScope.RegisterName("Bet200", bet200);
            nameScope.RegisterName("PlaceFancyBet", placeFancyBet);
            nameScope.RegisterName("Busy", busy);

            return root;
        }

        private static Button CreateBetButton(string name, string text, int column, int row, EventHandler clicked)
        {
            // StyleId carries the same name that is registered in the name scope, so each button
            // is identified by both.
            var button = new Button { StyleId = name, Text = text };
            Grid.SetColumn(button, column);
            Grid.SetRow(button, row);
            // The static helper receives instance-bound handler delegates, so each click still
            // reaches this page's handler.
            button.Clicked += clicked;
            return button;
        }
    }
}
