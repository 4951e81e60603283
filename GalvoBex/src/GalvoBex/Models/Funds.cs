/*
 * Holds an account balance and exposure for data binding and derives the available funds as their
 * difference. Changing either value raises PropertyChanged for both derived displays and for the
 * changed property.
 */
using System.ComponentModel;
using Newtonsoft.Json;

namespace GalvoBex.Models
{
    public class Funds  : INotifyPropertyChanged
    {
        int balance;
        public int Balance
        {
            get => balance;
            set
            {
                if (balance == value)
                    return;
                balance = value;
                OnPropertyChanged(nameof(AvailableFunds));
                OnPropertyChanged(nameof(AvailableFundsDisplay));
                OnPropertyChanged(nameof(Balance));
            }
        }
        int exposure;

        public int Exposure
        {
            get => exposure;
            set
            {
                if (exposure == value)
                    return;

                exposure = value;
                OnPropertyChanged(nameof(AvailableFunds));
                OnPropertyChanged(nameof(AvailableFundsDisplay));
                OnPropertyChanged(nameof(Exposure));
            } 
        }

        /// <summary>
        /// Rupee-prefixed text with the breakdown: Balance 500 and Exposure 120 give "₨ 380 (500 -
        /// 120)". A larger exposure yields a negative figure.
        /// </summary>
        public string AvailableFunds => $"₨ {Balance - Exposure} ({Balance} - {Exposure})";

        /// <summary>
        /// Plain difference without the symbol, "380" for the same values.
        /// </summary>
        public string AvailableFundsDisplay => (Balance - Exposure).ToString();
        public Funds()
        {
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

}
