using System;
using System.Collections.Generic;
using System.Linq;
using Syncfusion.XForms.PopupLayout;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace GalvoBex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class EventDetailsPage : ContentPage
    {
        /// <summary>
        /// The two row templates differ only in the path bound to the size column.
        /// </summary>
        internal static readonly DataTemplate SizeRowTemplate = CreateRowTemplate("Size");

        internal static readonly DataTemplate SizeStringRowTemplate = CreateRowTemplate("SizeString");

        public EventDetailsPage()
        {
            this.BindingContextChanged += (sender, args) =>
            {
                switch (this.BindingContext)
                {
                    case Event ev:
                        // Which lists are bound and shown depends on what the instrument allows.
                        switch (ev.Balance.SelectionReport.Instrument.EntryAction)
                        {
                            case EntryAction.BuySell:
                                BuyListView.BindingContext = ev.Buy.List;

                                SellListView.BindingContext = ev.Sell.List;

                                MarketLabel.Text = "Buy/Sell Market";

                                SettlementLabel.Text = "Settlement";
                                break;
                            case EntryAction.BuyOnly:
                                // Single-sided markets bind only their own side and hide the other
                                // side along with the splitter.
                                BuyList.BindingContext = ev.Buy;

                                BuyListView.BindingContext = ev.Buy.List;

                                SellList.IsVisible = false;

                                SplitterView.IsVisible = false;

                                MarketLabel.Text = "Buy Market";
                                break;

                            case EntryAction.SellOnly:
                                SellList.BindingContext = ev.Sell;

                                SellListView.BindingContext = ev.Sell.List;

                                BuyList.IsVisible = false;

                                SplitterView.IsVisible = false;

                                MarketLabel.Text = "Sell Market";
                                break;
                            default:
                                // An EntryAction other than the three handled here throws instead
                                // of leaving the lists unbound.
                                throw new ArgumentOutOfRangeException();
                        }

                        switch (ev.SelectionType)
                        {
                            case SelectionTypes.Headline:
                                // Headline events replace the list contexts set above with the
                                // type option whose name matches the data. Find returns null when
                                // no name matches, which leaves the frame context null and skips
                                // the tap setup below.
                                BuyTypeFrame.BindingContext = BuyListView.BindingContext =
                                    ev.Buy.TypeOptions.Find(type => type.Name == ev.Data.BuyTypeName);

                                SellTypeFrame.BindingContext = SellListView.BindingContext =
                                    ev.Sell.TypeOptions.Find(type => type.Name == ev.Data.SellTypeName);
                                break;
                        }

                        // A single column means there is no type to choose, so the item list stays
                        // hidden and taps are removed.
                        if (BuyTypeGrid.ColumnDefinitions.Count == 1)
                        {
                            BuyTypeItemsList.IsVisible = false;

                            BuyTypeGrid.GestureRecognizers.Clear();
                        }
                        else if (BuyTypeFrame.BindingContext != null)
                        {
                            // The cast comes after the null check, so the frame context is
                            // expected to be a MarketType here.
                            BuyTypeItemsList.ItemsSource =
                                (BuyTypeFrame.BindingContext as MarketType).PackSelection.Converted;
                            
                            BuyTypeGrid.GestureRecognizers.Add(new TapGestureRecognizer
                            {
                                Command = new Command(
                                    execute: () =>
                                    {
                                        // The side colour is applied on the first tap and is not
                                        // reverted afterwards. Each tap toggles the item list.
                                        BuyTypeGrid.BackgroundColor = (Color)Application.Current.Resources["BuyValueColor"];

                                        BuyTypeItemsList.IsVisible = !BuyTypeItemsList.IsVisible;
                                    },
                                    canExecute: () => true)
                            });
                        }
                        
                        if (SellTypeGrid.ColumnDefinitions.Count == 1)
                        {
                            SellTypeItemsList.IsVisible = false;

                            SellTypeGrid.GestureRecognizers.Clear();
                        }
                        else if (SellTypeFrame.BindingContext != null)
                        {
                            SellTypeItemsList.ItemsSource =
                                (SellTypeFrame.BindingContext as MarketType).PackSelection.Converted;

                            SellTypeGrid.GestureRecognizers.Add(new TapGestureRecognizer
                            {
                                Command = new Command(
                                    execute: () =>
                                    {
                                        SellTypeGrid.BackgroundColor = (Color)Application.Current.Resources["SellValueColor"];

                                        SellTypeItemsList.IsVisible = !SellTypeItemsList.IsVisible;
                                    },
                                    canExecute: () => true)
                            });
                        }
                        
                        // The navigation popup is wired only when its layout is visible. It lists
                        // the events the view model currently has requested, with this one
                        // selected.
                        if (EventNavigationStackLayout.IsVisible)
                        {
                            EventNavigationListView.ItemsSource = ev.ViewModel.CurrentlyRequestedEvents;

                            EventNavigationListView.SelectedItem = ev;

                            EventNavigationListView.SelectionChanged += (o, eventArgs) =>
                            {
                                // Picking an Event closes the popup. Any other selection reverts
                                // to the previous Event so one event always stays selected.
                                if (eventArgs.CurrentSelection.FirstOrDefault() is Event)
                                    EventNavigationPopupLayout.IsOpen = false;
                                else
                                    EventNavigationListView.SelectedItem = eventArgs.PreviousSelection.FirstOrDefault() as Event;
                            };

                            EventNavigationGrid.GestureRecognizers.Add(new TapGestureRecognizer
                            {
                                Command = new Command(
                                    execute: () =>
                                    {
                                        // Each tap toggles the popup open or closed.
                                        EventNavigationGrid.BackgroundColor = (Color)Application.Current.Resources["WorkspaceTitleColor"];

                                        EventNavigationPopupLayout.IsOpen = !EventNavigationPopupLayout.IsOpen;
                                    },
                                    canExecute: () => true)
                            });
                        }
                        break;
                }
            };
            this.PropertyChanged += (sender, args) =>
            {
                switch (args.PropertyName)
                {
                    case nameof(IsBusy):
                        switch (this.IsBusy)
                        {
                            case false:
                                // This cast expects the binding context to be an Event whenever
                                // IsBusy turns false.
                                switch (((Event)this.BindingContext).SelectionType)
                                {
                                    case SelectionTypes.Headline:
                                        // Splitter children 0 and 2 are the buy and sell frames.
                                        // Both get the same default side colour.
                                        if (SplitterView.Children[0] is Frame BuySplitterItemFrameBase
                                            &&
                                            BuySplitterItemFrameBase.Content is Grid BuySplitterItemGrid1)
                                            BuySplitterItemGrid1.BackgroundColor = Color.FromHex(
                                                ((Event) this.BindingContext).Data.Default.SideColor);

                                        if (SplitterView.Children[2] is Frame SellSplitterItemFrameBase
                                                   &&
                                                   SellSplitterItemFrameBase.Content is Grid SellSplitterItemGrid1)
                                               SellSplitterItemGrid1.BackgroundColor = Color.FromHex(
                                                ((Event)this.BindingContext).Data.Default.SideColor);

                                        // TypeOptions[0] needs at least one sell type option. The
                                        // list is repainted only when that option converts to
                                        // exactly one item.
                                        switch (((Event)this.BindingContext).Sell.TypeOptions[0].PackSelection.Converted.Count)
                                        {
                                            case 1:
                                                SellListView.BackgroundColor = (Color)Resources["ValueBackgroundColor"];

                                                SellListView.SelectedItemBackgroundColor = (Color)Resources["ValueBackgroundColor"];
                                                break;
                                        }
                                        break;

                                    case SelectionTypes.Test:
                                        // ResourceDictionary.Add throws on a duplicate key, so
                                        // each key is removed before it is added again.
                                        DefaultResources.Remove("ValueBackgroundColor");

                                        DefaultResources.Remove("ValueColor");

                                        DefaultResources.Add("ValueBackgroundColor", Color.FromHex(((Event)this.BindingContext).Data.Default.BuySideColor));

                                        DefaultResources.Add("ValueColor", Color.FromHex(((Event)this.BindingContext).Data.Default.SellSideColor));
                                        break;
                                }
                                break;
                        }
                        break;
                    // This case expects the binding context to be an EventDetailsViewModel rather
                    // than an Event.
                    case nameof(EventDetailsViewModel.Data):
                        switch (((EventDetailsViewModel)this.BindingContext).Data.SignalCategory)
                        {
                            case SignalCategories.Headline_to_Headline:
                                // Headline-to-headline signals have no market price, so that
                                // layout is hidden. Market-to-market keeps it.
                                MarketPriceLayout.IsVisible = false;
                                break;

                            case SignalCategories.Market_to_Market:
                                break;
                        }
                        break;
                }
            };
            
            // Named elements are assigned here, so the handlers above only work once the binding
            // context is set after construction. Subscribing first means a context given later is
            // still handled.
            InitializeComponent();
        }

        /// <summary>
        /// Builds a four-column row with widths 40, star, 50 and 50 and a padding of 10. Side,
        /// name, price and size go into columns 0 to 3, and sizePath picks the size property.
        /// </summary>
        private static DataTemplate CreateRowTemplate(string sizePath)
        {
            return new DataTemplate(() =>
            {
                var grid = new Grid
                {
                    Padding = new Thickness(10),
                    ColumnDefinitions =
                    {
                        new ColumnDefinition { Width = new GridLength(40) },
                        new ColumnDefinition { Width = GridLength.Star },
                        new ColumnDefinition { Width = new GridLength(50) },
                        new ColumnDefinition { Width = new GridLength(50) }
                    }
                };

                grid.Children.Add(CreateSideLabel("Side", 0));

                grid.Children.Add(CreateSideLabel("SelectionName", 1));

                grid.Children.Add(CreateSideLabel("Price", 2));

                grid.Children.Add(CreateSideLabel(sizePath, 3));

                return grid;
            });
        }

        private static Label CreateSideLabel(string textPath, int column)
        {
            var label = new Label();

            // Column 0 is the grid default, so only the later columns are set.
            if (column > 0)
                Grid.SetColumn(label, column);

            label.SetBinding(Label.TextProperty, textPath);

            // Every cell takes its background from the row item's SideColor.
            label.SetBinding(VisualElement.BackgroundColorProperty, "SideColor");

            return label;
        }
    }
}
