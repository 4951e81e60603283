/*
 * Builds two shared row templates, each laying out a four-column grid of bound labels: side,
 * selection name, price, and a size column whose binding path differs between the two. Every
 * label's background binds to SideColor, so each row is tinted by its bound item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Syncfusion.XForms.PopupLayout;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace GalvoBex.Views
{
    public partial class EventDetailsPage : ContentPage
    {
        internal static readonly DataTemplate SizeRowTemplate = CreateRowTemplate("Size");

        internal static readonly DataTemplate SizeStringRowTemplate = CreateRowTemplate("SizeString");

        /// <summary>
        /// sizePath is the property bound in the last column, and the factory lambda runs for each
        /// row that is created.
        /// </summary>
        private static DataTemplate CreateRowTemplate(string sizePath)
        {
            return new DataTemplate(() =>
            {
                // The selection name column takes whatever width is left after the fixed 40, 50
                // and 50 columns and the 10 padding.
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

            // Column 0 is the Grid default, so only the later labels need SetColumn.
            if (column > 0)
                Grid.SetColumn(label, column);

            // Both bindings have no explicit source, so they resolve against the row's
            // BindingContext.
            label.SetBinding(Label.TextProperty, textPath);

            label.SetBinding(VisualElement.BackgroundColorProperty, "SideColor");

            return label;
        }
    }
}
