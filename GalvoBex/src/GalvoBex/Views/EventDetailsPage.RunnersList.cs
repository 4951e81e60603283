/*
 * Builds the market's runner table in code inside RunnersGrid, rebuilding it from scratch on each
 * call. Row 0 holds a market title and a BACK/LAY header, and each runner then gets its own row.
 * Each runner row has a name part (optional selection box, name, if-win figure) and a price part
 * (blue back and pink lay cells showing the best price and size). The price and if-win labels are
 * bound to the runner so they follow its updates. A RunnerUI per runner keeps references to those
 * labels in RunnersUI, in the same order as VM.Runners.
 */
using System.Globalization;
using GalvoBex.Models;
using GalvoBex.ViewModels;
using Syncfusion.XForms.Buttons;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace GalvoBex.Views
{
    public partial class EventDetailsPage : ContentPage
    {
         /// <summary>
         /// Clears and redraws the table; call it again whenever the runner set or the market's
         /// dutching setting changes, since column layout depends on both.
         /// </summary>
         void GenerateRunnersList()
        {
            // The grid is emptied before the null check, so with no runners the table is left
            // blank.
            RunnersGrid.Children.Clear();
            int rowPos = 1;

            // RunnersUI is only cleared past this point, so when Runners is null it keeps the
            // entries from the previous build.
            if (VM.Runners is null)
                return;

            // RunnersUI is rebuilt below one RunnerUI per runner, so its indexes line up with
            // VM.Runners.
            RunnersUI.Clear();

                GenerateDutchRunner();

                Label marketOdds = new Label
                {
                    Text = "MATCH ODDS",
                    FontSize = 14,
                    Margin = new Thickness(20,0,0,0),
                    TextColor = Color.White,
                    HorizontalOptions = LayoutOptions.StartAndExpand,
                    VerticalOptions = LayoutOptions.Center,

                    FontAttributes = FontAttributes.Bold

                };
                var marketFrame = new Frame
                {
                    BackgroundColor = Color.Black,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Padding = 0

                };
                marketFrame.Content = marketOdds;

                // No row or column is set, so the title sits at row 0, column 0, beside the header
                // placed at column 1.
                RunnersGrid.Children.Add(marketFrame);

                // Header cells are laid out like each runner's price grid below (two 25-unit rows,
                // two equal columns), so BACK and LAY line up over the back and lay cells.
                var header = new Grid
                {
                    RowDefinitions =
                        {
                            new RowDefinition { Height = new GridLength(25, GridUnitType.Absolute) },
                            new RowDefinition { Height = new GridLength(25, GridUnitType.Absolute) }
                        },
                    ColumnDefinitions =
                        {
                            new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
                           ,new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
                        },
                    Padding = 0

                };
                Label back = new Label
                {
                    Text = "BACK",
                    FontSize = 14,
                    TextColor = Color.White,
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Center,

                    FontAttributes = FontAttributes.Bold

                };
                Label lay = new Label
                {
                    Text = "LAY",
                    FontSize = 14,
                    TextColor = Color.White,
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Center,
                    FontAttributes = FontAttributes.Bold
                };
                var backFrame = new Frame
                {
                    BackgroundColor = Color.Black,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Padding = 0
                    

                };
                backFrame.Content = back;
                var layFrame = new Frame
                {
                    BackgroundColor = Color.Black,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Padding = 0

                };
                layFrame.Content = lay;
                header.Children.Add(backFrame);

                header.Children.Add(layFrame);
                // backFrame keeps the default column 0, so BACK sits left and LAY right.
                Grid.SetColumn(layFrame, 1);


                RunnersGrid.Children.Add(header);
                Grid.SetColumn(header, 1);

                foreach (var runner in VM.Runners)
                {
                    RunnerUI r = new RunnerUI();

                    Grid runnerGrid = new Grid();
                    // Column 0 is a 2-unit spacer, so content columns start at index 1.
                    runnerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Absolute) });
                    // With dutching a 25-unit box column is inserted, shifting the name and if-win
                    // columns right by one; the SetColumn calls below depend on this.
                    if (VM.Market.AllowDutching)
                    {
                        runnerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(25, GridUnitType.Absolute) });
                    }
                    runnerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    runnerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(43, GridUnitType.Absolute) });

                    SfCheckBox selection = new SfCheckBox();
                    // The box is added only when the market allows dutching and the runner shows
                    // one; otherwise its column stays empty.
                    if (VM.Market.AllowDutching)
                    {
                        if (runner.IsCheckBoxVisible)
                        {
                            selection.CheckedColor = Color.FromHex("#2196F3");

                            // ClassId carries the runner's Id as text and BindingContext the
                            // runner itself, so the box can be traced back to its runner.
                            selection.ClassId = runner.Id.ToString();
                            selection.BindingContext = runner;
                            selection.SetBinding(SfCheckBox.IsCheckedProperty, "IsSelected");
                            runnerGrid.Children.Add(selection);
                        }
                    }
                        Label realName = new Label
                        {

                            Text = runner.Name,
                            LineBreakMode = LineBreakMode.TailTruncation,
                            FontSize = 14,
                            BackgroundColor = runner.RunnerBackgroundColor,
                            VerticalOptions = LayoutOptions.Center

                        };
                        // Removed runners are shown in normal weight; all others are bold.
                        if (runner.Status != RunnerStatus.REMOVED)
                        {
                        realName.FontAttributes = FontAttributes.Bold;
                        }
                        // realName gets no BindingContext of its own, so this path resolves
                        // against the context it inherits from its parents.
                        realName.SetBinding(Label.TextColorProperty, "RunnerBackgroundColor");
                        runnerGrid.Children.Add(realName);
                        r.Name = realName;
                        Label ifWinLabel = new Label();

                        ifWinLabel.BindingContext = runner;
                        // The text is set once from the current value; later changes come through
                        // the IfWin binding below (set after it, as a local value would remove it).
                        ifWinLabel.Text = runner.IfWin.ToString();
                        ifWinLabel.SetBinding(Label.TextProperty, "IfWin");
                        // The colour is set once here and is not bound, so later IfWinColor
                        // changes are not shown until the list is rebuilt.
                        ifWinLabel.TextColor = runner.IfWinColor;
                        ifWinLabel.FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label));

                        ifWinLabel.HorizontalOptions = LayoutOptions.Center;
                        ifWinLabel.VerticalOptions = LayoutOptions.Center;
                        runnerGrid.Children.Add(ifWinLabel);

                    // For example, with dutching the columns are spacer 0, box 1, name 2, if-win
                    // 3; without it, spacer 0, name 1, if-win 2.
                    if (VM.Market.AllowDutching)
                    {
                        Grid.SetColumn(selection, 1);
                        Grid.SetColumn(realName, 2);
                        Grid.SetColumn(ifWinLabel, 3);
                    } else
                    {
                        Grid.SetColumn(realName, 1);
                        Grid.SetColumn(ifWinLabel, 2);
                    }

                    r.Profit = ifWinLabel;

                    RunnersGrid.Children.Add(runnerGrid);
                    // The name part stays in column 0 and the price part goes in column 1 of the
                    // same row; rowPos starts at 1 because row 0 holds the headers.
                    Grid.SetRow(runnerGrid, rowPos);
                    Grid contentGrid = new Grid
                    {
                        RowDefinitions =
                        {
                            new RowDefinition { Height = new GridLength(25, GridUnitType.Absolute) },
                            new RowDefinition { Height = new GridLength(25, GridUnitType.Absolute) }
                        },
                        ColumnDefinitions =
                        {
                             new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                             new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
                        },
                        Padding = 0
                    };

                    StackLayout backStack = new StackLayout
                    {
                        Padding = 0,
                        BackgroundColor = Color.FromHex("#77BBEF"),
                        BindingContext = runner
                    };
                    // Spanning both 25-unit rows gives each price cell the full 50-unit height.
                    Grid.SetRowSpan(backStack, 2);
                    // The first entry of BackPrices is taken as the shown price; if that entry is
                    // null the starting text is null, and the invariant culture gives a dot
                    // decimal separator whatever the device locale.
                    var backPrice = new Label { BindingContext = runner, Text = runner.BackPrices[0]?.Price.ToString(CultureInfo.InvariantCulture) };
                    // The indexer path keeps the label tracking the first back price as the
                    // runner's data changes.
                    backPrice.SetBinding(Label.TextProperty, "BackPrices[0].Price");
                    backPrice.FontSize = 20;
                    backPrice.FontAttributes = FontAttributes.Bold;
                    backPrice.HorizontalOptions = LayoutOptions.Center;
                    backStack.Children.Add(backPrice);
                    r.BackPrice = backPrice;
                    var backAmt = new Label { BindingContext = runner, Text = runner.BackPrices[0]?.SizeString };
                    backAmt.SetBinding(Label.TextProperty, "BackPrices[0].SizeString");
                    backAmt.HorizontalOptions = LayoutOptions.Center;
                    backStack.Children.Add(backAmt);
                    r.BackSize = backAmt;
                    contentGrid.Children.Add(backStack);
                    RunnersGrid.Children.Add(contentGrid);
                    // Runners are added in order, so runner n (counting from 0) lands in
                    // RunnersGrid row n + 1.
                    Grid.SetColumn(contentGrid, 1);
                    Grid.SetRow(contentGrid, rowPos);

                    StackLayout layStack = new StackLayout
                    {
                        Padding = 0,
                        BindingContext = runner,
                        BackgroundColor = Color.FromHex("#FAA9BA")
                    };
                    Grid.SetRowSpan(layStack, 2);
                    // Same pattern as the back price, using the first entry of LayPrices.
                    var layPrice = new Label { BindingContext = runner, Text = runner.LayPrices[0]?.Price.ToString(CultureInfo.InvariantCulture) };
                    layPrice.SetBinding(Label.TextProperty, "LayPrices[0].Price");
                    layPrice.FontSize = 20;
                    layPrice.FontAttributes = FontAttributes.Bold;
                    layPrice.HorizontalOptions = LayoutOptions.Center;
                    layStack.Children.Add(layPrice);
                    r.LayPrice = layPrice;
                    var laySize = new Label { BindingContext = runner, Text = runner.LayPrices[0]?.SizeString };
                    laySize.SetBinding(Label.TextProperty, "LayPrices[0].SizeString");
                    laySize.HorizontalOptions = LayoutOptions.Center;
                    layStack.Children.Add(laySize);
                    r.LaySize = laySize;
                    contentGrid.Children.Add(layStack);
                    // layStack takes the right column of contentGrid, under the LAY header.
                    Grid.SetColumn(layStack, 1);

                    // Incremented once per runner, after both parts of the row are placed.
                    rowPos++;

                    // The tap sender is the stack, whose BindingContext is the runner, so a
                    // handler can tell which runner and which side was tapped.
                    TapGestureRecognizer BackTap = new TapGestureRecognizer();
                    BackTap.Tapped += Back_Tapped;
                    backStack.GestureRecognizers.Add(BackTap);

                    TapGestureRecognizer LayTap = new TapGestureRecognizer();
                    LayTap.Tapped += Lay_Tapped;
                    layStack.GestureRecognizers.Add(LayTap);



                // r holds the name, profit, back and lay labels but not the selection box.
                RunnersUI.Add(r);
                }
            
        }



    }
}
