/*
 * Builds, in code, the template that renders one order as a vertical stack of centered labels,
 * each bound by property name to the order item it is given. The template is created once into a
 * static field, while its factory runs per displayed order. A small holder class pairs a runner id
 * with a dictionary of positions.
 */
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Reactive.Linq;
using ReactiveUI;

namespace GalvoBex.Views
{
    public partial class EventDetailsPage : ContentPage
    {
        /// <summary>
        /// The fancy book popup (EventDetailsPage.xaml) shows its orders with this template.
        /// </summary>
        internal static readonly DataTemplate OrderTemplate = CreateOrderTemplate();

        /// <summary>
        /// CreateOrderTemplate
        /// - Builds the template that shows a single order
        /// </summary>
        private static DataTemplate CreateOrderTemplate()
        {
            // The factory lambda runs each time the template is instantiated, so every order gets
            // its own layout and labels.
            return new DataTemplate(() =>
            {
                // The top margin of 10 spaces consecutive orders apart; children stack top to
                // bottom in the order they are added.
                var orderLayout = new StackLayout { Margin = new Thickness(0, 10, 0, 0) };

                var selectionName = new Label { StyleId = "SelectionName", FontAttributes = FontAttributes.Bold, HorizontalOptions = LayoutOptions.Center };
                selectionName.SetBinding(Label.TextProperty, "SelectionName");
                orderLayout.Children.Add(selectionName);

                var selectionId = new Label { StyleId = "SelectionId", HorizontalOptions = LayoutOptions.Center };
                selectionId.SetBinding(Label.TextProperty, "SelectionIdDisplay");
                // The id line is shown only when the bound IsFancyOrder value is true, so that
                // property must be a bool.
                selectionId.SetBinding(VisualElement.IsVisibleProperty, "IsFancyOrder");
                orderLayout.Children.Add(selectionId);

                var placingTime = new Label { StyleId = "PlacingTime", HorizontalOptions = LayoutOptions.Center };
                placingTime.SetBinding(Label.TextProperty, "PlacingTimeDisplay");
                orderLayout.Children.Add(placingTime);

                var sizeAtPrice = new Label { StyleId = "SizeAtPrice", FontAttributes = FontAttributes.Bold, HorizontalOptions = LayoutOptions.Center };
                sizeAtPrice.SetBinding(Label.TextProperty, "SizeAtPriceDisplay");
                orderLayout.Children.Add(sizeAtPrice);

                var profit = new Label { StyleId = "Profit", HorizontalOptions = LayoutOptions.Center };
                // The last line shows ProfitLiability as bound, with no converter or format
                // applied here.
                profit.SetBinding(Label.TextProperty, "ProfitLiability");
                orderLayout.Children.Add(profit);

                return orderLayout;
            });
        }
    }


    /// <summary>
    /// RunnerPositions
    /// - Simple class to store the positions for a runner
    /// </summary>
    public class RunnerPositions
    {
        public string RunnerId { get; set; }
        public Dictionary<string, decimal> RunPositions { get; set; }
        /// <summary>
        /// Stores the id and dictionary exactly as passed, without copying or null checks.
        /// </summary>
        public RunnerPositions(string Id, Dictionary<string, decimal> Positions)
        {
            RunnerId = Id;
            RunPositions = Positions;
        }
    }
}
