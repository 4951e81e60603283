using System;
using System.Collections.ObjectModel;
using GalvoBex.Models;

namespace GalvoBex.ViewModels
{
    /// <summary>
    /// The live state of a soccer event. Time and Score are mapped on from each DtoScore; Time is
    /// in minutes, like the update details gathered in Details. PropertyChanged.Fody raises the
    /// displays that follow Time.
    /// </summary>
    public class EventUpdates : BaseViewModel
    {
        public ObservableCollection<UpdateDetail> Details { get; } = new ObservableCollection<UpdateDetail>();

        public int Time { get; set; }

        public string Score { get; set; }

        /// <summary>
        /// Empty until a score gives a time, so markets without a score show nothing.
        /// </summary>
        public string TimeElapsedDisplay => Time > 0 ? Time + "'" : "";

        /// <summary>
        /// Percent of each 45-minute half played: minute 60 gives 100 and 33.3.
        /// </summary>
        public double FirstHalfTimeProgress => Math.Min(Time, 45) * 100d / 45;

        public double SecondHalfTimeProgress => Math.Min(Math.Max(Time - 45, 0), 45) * 100d / 45;
    }
}
