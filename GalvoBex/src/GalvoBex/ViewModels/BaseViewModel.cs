/*
 * Raises PropertyChanged for the view models built on it, and reads the funds figures from
 * PelbeNoProvider.Funds afresh on each get; a view sees new funds only when OnPropertyChanged is
 * called with their names.
 */
using System.Collections.Generic;
using System.ComponentModel;
using GalvoBex.Business;

namespace GalvoBex.ViewModels
{
    /// <summary>
    /// Property notification for the view models, and the funds every market page shows.
    /// </summary>
    public class BaseViewModel : INotifyPropertyChanged
    {
        bool isBusy;
        public bool IsBusy { get => isBusy; set => SetProperty(ref isBusy, value, nameof(IsBusy)); }

        public bool IsPointed { get; set; }

        public string FundsSpent => PelbeNoProvider.Funds.Exposure.ToString();

        public string FundsAvailableDisplay => PelbeNoProvider.Funds.AvailableFundsDisplay;

        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        protected bool SetProperty<T>(ref T field, T value, string propertyName)
        {
            // An equal value, by EqualityComparer<T>.Default, leaves the field alone and returns
            // false, which lets DrawMarketViewModel.Size raise WinningAmount only on a real
            // change.
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}
