/*
 * Holds one numbered position in a draw market for data binding. Setting Number, MaxNumber,
 * TotalAmountPlaced or Price stores the value only when it differs. It then raises PropertyChanged
 * for the derived NumberDisplay or ToWin before the property itself, so bound views refresh both.
 * NumberDisplay pads Number to the digit width implied by MaxNumber, and ToWin multiplies the
 * placed amount by the price.
 */
using System.ComponentModel;
using Newtonsoft.Json;

namespace GalvoBex.Models
{
    public class DrawMarketPosition : INotifyPropertyChanged
    {
        int number;
        public int Number
        {
            get => number;
            set
            {
                if (number == value)
                    return;

                number = value;
                OnPropertyChanged(nameof(NumberDisplay));
                OnPropertyChanged(nameof(Number));
            }
        }

        public string NumberDisplay
        {
            get
            {
                // Only the MaxNumber values 9, 99, 999 and 9999 choose a padding width; any other
                // value falls through to the unpadded text at the end.
                switch (MaxNumber)
                {
                    case 9:
                        return $"{Number}";
                    case 99:
                        // With MaxNumber 99, Number 7 shows as "07" and 42 as "42".
                        return Number < 10 ? $"0{Number}" : $"{Number}";
                    case 999:
                        // With MaxNumber 999, 5 becomes "005" and 42 becomes "042"; numbers of
                        // three or more digits are shown unchanged.
                        if (Number < 100)
                        {
                            if (Number < 10)
                                return $"00{Number}";
                            return $"0{Number}";
                        }
                        if (Number < 1000)
                            return $"{Number}";
                        return $"{Number}";
                    case 9999:
                        // With MaxNumber 9999, 5 becomes "0005", 42 becomes "0042" and 123 becomes
                        // "0123".
                        if (Number < 1000)
                        {
                            if (Number < 10)
                                return $"000{Number}";
                            if (Number < 100)
                                return $"00{Number}";
                            return $"0{Number}";
                        }
                        if (Number < 10000)
                            return $"{Number}";
                        return $"{Number}";
                }
                return $"{Number}";
            }
        }

        int totalAmountPlaced;
        public int TotalAmountPlaced
        {
            get => totalAmountPlaced;
            set
            {
                if (totalAmountPlaced == value)
                    return;

                totalAmountPlaced = value;
                OnPropertyChanged(nameof(ToWin));
                OnPropertyChanged(nameof(TotalAmountPlaced));
            }
        }
        /// <summary>
        /// Unlike the other setters, IsWin announces only itself, since no derived property reads
        /// it.
        /// </summary>
        bool isWin;
        public bool IsWin
        {
            get => isWin;
            set
            {
                if (isWin == value)
                    return;

                isWin = value;
                OnPropertyChanged(nameof(IsWin));
            }
        }

        int price;
        public int Price
        {
            get => price;
            set
            {
                if (price == value)
                    return;

                price = value;
                OnPropertyChanged(nameof(ToWin));
                OnPropertyChanged(nameof(Price));
            }
        }

        int maxNumber;
        public int MaxNumber
        {
            get => maxNumber;
            set
            {
                if (maxNumber == value)
                    return;

                maxNumber = value;
                OnPropertyChanged(nameof(NumberDisplay));
                OnPropertyChanged(nameof(MaxNumber));
            }
        }

        /// <summary>
        /// Recomputed on every read, so the Price and TotalAmountPlaced setters announce it; for
        /// example 50 placed at a price of 9 gives "450".
        /// </summary>
        public string ToWin => (TotalAmountPlaced * Price).ToString();

        public DrawMarketPosition()
        {
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises the event with the given name; every caller passes it explicitly through nameof.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
