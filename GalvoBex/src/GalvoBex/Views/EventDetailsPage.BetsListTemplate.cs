/*
 * Builds, in code, the content of the page's bets list template: a five-row grid with a
 * highlighted unmatched-bets counter, a single-selection unmatched bets list, a row of two delete
 * buttons wired to the page's handlers, a matched counter, and a current bets list. Each inner
 * list gets its own nested template object. That object shares the page reference, and its
 * ancestor chain is prepended with the list's template, the list, its container and the outer
 * grid. Both root and parentValues must be set before LoadDataTemplate runs.
 */
using System;
using System.Runtime.CompilerServices;
using GalvoBex.Models;
using GalvoBex.ViewModels;
using Flurl.Http;
using Mapster;
using MoreLinq;
using ServiceStack;
using StackExchange.Redis;
using Syncfusion.XForms.PopupLayout;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Point = Xamarin.Forms.Point;

namespace GalvoBex.Views
{
    public partial class EventDetailsPage : ContentPage
    {
        private sealed partial class BetsListTemplate
        {
            /// <summary>
            /// Chain of enclosing objects handed down by the outer template. It must be non-null
            /// when LoadDataTemplate runs, because WithParentValues reads its Length.
            /// </summary>
            internal object[] parentValues;
            /// <summary>
            /// Page whose click handlers the delete buttons subscribe to. It is also passed on to
            /// both nested item templates.
            /// </summary>
            internal EventDetailsPage root;

            /// <summary>
            /// Called each time the template is applied, so every call builds a fresh grid with its
            /// own name scope and fresh handler subscriptions.
            /// </summary>
            internal object LoadDataTemplate()
            {
                var betsGrid = new Grid { Padding = new Thickness(0) };
                // A separate name scope per instance lets each realized copy register the same
                // names without clashing.
                global::Xamarin.Forms.Internals.INameScope nameScope = new global::Xamarin.Forms.Internals.NameScope();
                global::Xamarin.Forms.Internals.NameScope.SetNameScope(betsGrid, nameScope);

                // Rows hold 20, star, 40, 20 and star units. The two star rows split what remains
                // equally: at a height of 480, the fixed 80 leaves 200 for each list.
                betsGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(20) });
                betsGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
                betsGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(40) });
                betsGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(20) });
                betsGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });

                var unmatchedCounterLabel = new Label
                {
                    BackgroundColor = Color.FromRgb(255, 251, 2),
                    HorizontalOptions = LayoutOptions.Start,
                    Margin = new Thickness(5, 0, 0, 0)
                };
                // String-path bindings resolve against the BindingContext this grid inherits, so
                // that context must expose these property names.
                unmatchedCounterLabel.SetBinding(Label.TextProperty, "UnmatchedBetsCounter");
                betsGrid.Children.Add(unmatchedCounterLabel);

                var unmatchedContainer = new Grid();
                Grid.SetRow(unmatchedContainer, 1);
                var unmatchedBetsList = new CollectionView
                {
                    StyleId = "UnmatchedBetsList",
                    SelectionMode = SelectionMode.Single
                };
                nameScope.RegisterName("UnmatchedBetsList", unmatchedBetsList);
                unmatchedBetsList.SetBinding(ItemsView.ItemsSourceProperty, "UnmatchedBets");
                // Two-way selection of one unmatched bet lets the page's single Delete handler
                // know which bet is meant.
                unmatchedBetsList.SetBinding(SelectableItemsView.SelectedItemProperty, "SelectedUnmatchedBet");
                // The nested template receives the same page so its content can reach page
                // members.
                var unmatchedBetTemplate = new UnmatchedBetTemplate { root = root };
                var unmatchedItemTemplate = new DataTemplate(unmatchedBetTemplate.LoadDataTemplate);
                // Assigned after the DataTemplate is built but before any item is realized,
                // because the factory runs only when the list creates item views.
                unmatchedBetTemplate.parentValues = WithParentValues(unmatchedItemTemplate, unmatchedBetsList, unmatchedContainer, betsGrid);
                unmatchedBetsList.ItemTemplate = unmatchedItemTemplate;
                unmatchedContainer.Children.Add(unmatchedBetsList);
                betsGrid.Children.Add(unmatchedContainer);

                var buttonsGrid = new Grid();
                Grid.SetRow(buttonsGrid, 2);
                // Columns are star, 100, star, 120, star. The buttons sit in columns 1 and 3,
                // spaced by three equal spacers: at a width of 400, each spacer gets 60.
                buttonsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                buttonsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100) });
                buttonsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                buttonsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
                buttonsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

                var deleteUnmatchedBet = new Button { StyleId = "DeleteUnmatchedBet", Text = "Delete" };
                nameScope.RegisterName("DeleteUnmatchedBet", deleteUnmatchedBet);
                Grid.SetColumn(deleteUnmatchedBet, 1);
                // Dereferences root immediately, so root must be assigned before this method is
                // called.
                deleteUnmatchedBet.Clicked += root.DeleteUnmatchedBet_Clicked;
                buttonsGrid.Children.Add(deleteUnmatchedBet);

                var deleteUnmatchedBets = new Button { StyleId = "DeleteUnmatchedBets", Text = "Delete all" };
                nameScope.RegisterName("DeleteUnmatchedBets", deleteUnmatchedBets);
                Grid.SetColumn(deleteUnmatchedBets, 3);
                deleteUnmatchedBets.Clicked += root.DeleteAllUnmatchedBets_Clicked;
                buttonsGrid.Children.Add(deleteUnmatchedBets);
                betsGrid.Children.Add(buttonsGrid);

                var matchedCounterLabel = new Label
                {
                    HorizontalOptions = LayoutOptions.Start,
                    Margin = new Thickness(20, 0, 0, 0)
                };
                Grid.SetRow(matchedCounterLabel, 3);
                matchedCounterLabel.SetBinding(Label.TextProperty, "MatchedCounter");
                betsGrid.Children.Add(matchedCounterLabel);

                var currentContainer = new Grid();
                Grid.SetRow(currentContainer, 4);
                var currentBetsList = new CollectionView();
                currentBetsList.SetBinding(ItemsView.ItemsSourceProperty, "CurrentBets");
                var currentBetTemplate = new CurrentBetTemplate { root = root };
                var currentItemTemplate = new DataTemplate(currentBetTemplate.LoadDataTemplate);
                currentBetTemplate.parentValues = WithParentValues(currentItemTemplate, currentBetsList, currentContainer, betsGrid);
                currentBetsList.ItemTemplate = currentItemTemplate;
                currentContainer.Children.Add(currentBetsList);
                betsGrid.Children.Add(currentContainer);

                return betsGrid;
            }

            private object[] WithParentValues(DataTemplate template, CollectionView list, Grid container, Grid betsGrid)
            {
                // Prepends four entries to this template's own chain. With a two-element
                // parentValues, the result has six slots, and indices 4 and 5 are copied from
                // parentValues.
                var values = new object[parentValues.Length + 4];
                values[0] = template;
                values[1] = list;
                values[2] = container;
                values[3] = betsGrid;
                Array.Copy(parentValues, 0, values, 4, parentValues.Length);
                return values;
            }

            internal sealed partial class UnmatchedBetTemplate
            {
                internal object[] parentValues;
                internal EventDetailsPage root;

                /// <summary>
                /// Item content comes from the CreateContent call on SizeRowTemplate for every
                /// unmatched bet row.
                /// </summary>
                internal object LoadDataTemplate() => SizeRowTemplate.CreateContent();
            }

            internal sealed partial class CurrentBetTemplate
            {
                internal object[] parentValues;
                internal EventDetailsPage root;

                /// <summary>
                /// Current bet rows take their content from the CreateContent call on
                /// SizeStringRowTemplate.
                /// </summary>
                internal object LoadDataTemplate() => SizeStringRowTemplate.CreateContent();
            }
        }
    }
}
