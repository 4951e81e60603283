/*
 * Represents a price and size pair for data binding, with change notification on each property. It
 * also provides a reset to zero, culture-formatted price text, reflection-based copying and value
 * equality on the two stored fields.
 */
using System;
using System.Globalization;
using Newtonsoft.Json;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace GalvoBex.Models
{
    public class PriceSize : INotifyPropertyChanged
    {
        decimal price;
        public decimal Price {
            get { return price; } 
            set
            {
                if (price != value)
                {
                    price = value;
                    // Prices of 1000 or more keep only their whole part, so 1500.6 is stored as
                    // 1500.
                    if (price >= 1000)
                    {
                        price = (decimal)((int)price);
                    }

                    OnPropertyChanged(nameof(Price));
                }
            }
        }

        decimal size;

        public decimal Size
        {
            get { return size; }
            set
            {
                if (size != value)
                {
                    size = value;

                    OnPropertyChanged(nameof(Size));
                    OnPropertyChanged(nameof(SizeString));
                }
            }
        }

        public string SizeString
        {
            get
            {
                // Math.Round rounds halves to even, so a Size of 2.5 shows "2".
                return Math.Round(Size).ToString(CultureInfo.InvariantCulture);  
            }
        }

        public void Reset()
        {
            // Assignment runs right to left: Price is set to 0 first, then Size, and each raises
            // PropertyChanged only if it was non-zero.
            Size = Price = 0;
        }

        public string PriceToString(decimal price)
        {
            string result = "";

            // Decimal places shrink as the price grows: 25.4 gives "25", 5.26 gives "5.3" and
            // 1.456 gives "1.46". Zero or negative prices return an empty string, and formatting
            // follows the current culture.
            if (price >= 20)
            {
                result = price.ToString("N0");
            }
            else if (price >= 4)
            {
                result = price.ToString("N1");
            }
            else if (price > 0)
            {
                result = price.ToString("N2");
            }

            return result;
        }

        public void CopyPropertiesFrom(PriceSize src)
        {
            // Only public properties with setters are copied, so the computed SizeString is
            // skipped; values pass through the setters, so the Price truncation and change
            // notifications still apply.
            var properties = typeof(PriceSize).GetProperties();

            foreach (var pi in properties)
            {
                //readonly properties are excluded with the next if
                if (pi.CanWrite)
                {
                    pi.SetValue(this, pi.GetValue(src, null), null);
                }
            }
        }

        /// <summary>
        /// Two instances are equal when their stored price and size match; the fields are compared
        /// directly rather than through the getters.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            var x = obj as PriceSize;

            if (x == null)
                return false;

            if (this.price != x.price)
                return false;

            if (this.size != x.size)
                return false;
           
            return true;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
