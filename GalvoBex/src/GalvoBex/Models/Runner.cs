/*
 * Keeps one runner's display state for a bound Xamarin.Forms view and raises a change notification
 * whenever a setter actually changes a value. Computed colour and visibility properties have no
 * setters of their own, so Status, IfWin and IsSelected notify them by name. Update refills the
 * fixed three-slot back and lay price arrays in place from a RunnerBook and then raises
 * RunnerUpdated. Copy builds a separate instance with fresh PriceSize objects.
 */
using System;
using System.Linq;
using System.Reflection;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Xamarin.Forms;
using MoreLinq;
namespace GalvoBex.Models
{
    [Obfuscation]
    public class Runner: INotifyPropertyChanged
    {
        [Obfuscation(Exclude = true)]
        public int Id { get { return id; } set { if ( id != value) { id = value; OnPropertyChanged(); } } }
        [Obfuscation(Exclude = true)]
        public string Name { get { return name; } set { if (!string.Equals(name, value)) { if(string.Compare(name, value) != 0) { name = value; OnPropertyChanged(); } } } }
        [Obfuscation(Exclude = true)]
        public string ClothNumber { get { return clothNumber; } set { if (!string.Equals(clothNumber, value)) { if (string.Compare(clothNumber, value) != 0) { clothNumber = value; OnPropertyChanged(); } } } }
        /// <summary>
        /// Holds three slots that Update resets and refills in place, so bindings that point at
        /// these PriceSize objects keep pointing at them.
        /// </summary>
        private PriceSize[] backPrices = new PriceSize[]
        {
            new PriceSize(), new PriceSize(), new PriceSize()
        };
        [Obfuscation(Exclude = true)]
        public PriceSize[] BackPrices { get {return backPrices; }
            // Because object.Equals on arrays compares references, only assigning a different
            // array raises the notification. Edits inside the slots do not.
            set   {   if (object.Equals(BackPrices, value))  return;  backPrices = value; OnPropertyChanged(); } }

        private PriceSize[] layPrices = new PriceSize[]{
                new PriceSize(), new PriceSize(), new PriceSize()};
        [Obfuscation(Exclude = true)]
        public PriceSize[] LayPrices
        {
            get { return layPrices;  }
            set { if (object.Equals(LayPrices, value)) return; layPrices = value;  OnPropertyChanged(); }
        }
        [Obfuscation(Exclude = true)]
        public decimal IfWin
        {
            get => ifWin;
            set {
                if(ifWin != value)
                {
                    // Values are clamped to plus or minus ProfitLossLimit. For example, with a
                    // limit of 100, setting 150 stores 100 and shows an alert. With the default
                    // limit of 0, any nonzero value is stored as 0.
                    if(value <= ProfitLossLimit && value >= -ProfitLossLimit)
                    {
                        ifWin = value;
                        OnPropertyChanged("IfWinColor");
                    }
                    else
                    {
                        if(value > ProfitLossLimit)
                        {
                            ifWin = ProfitLossLimit;
                            OnPropertyChanged("IfWinColor");
                        }
                        else if(value < -ProfitLossLimit)
                        {
                            ifWin = -ProfitLossLimit;
                            OnPropertyChanged("IfWinColor");
                        }
                        // The alert task is not awaited, so the setter returns before the user
                        // dismisses the dialog.
                        Xamarin.Forms.Application.Current.MainPage.DisplayAlert("Error", "Profit lost is limited to " + ProfitLossLimit + ".", "OK");
                    }
                    // Raised even when clamping stored a different value than the one requested.
                    OnPropertyChanged();
                }
            }
        }
        private decimal ifWin;
        [Obfuscation(Exclude = true)]
        public int ProfitLossLimit { get => profitLossLimit;
            set { if (profitLossLimit != value) { profitLossLimit = value; OnPropertyChanged(); } } }
        [Obfuscation(Exclude = true)]
        public RunnerStatus Status { get => status;
            // RunnerBackgroundColor and IsCheckBoxVisible are derived from Status, so they are
            // notified alongside it.
            set { if (status != value) { status = value; OnPropertyChanged("RunnerBackgroundColor"); OnPropertyChanged("IsCheckBoxVisible"); OnPropertyChanged();} }}
        public event EventHandler RunnerUpdated;

        public Color RunnerBackgroundColor 
        {
            get
            {
                if (Status == RunnerStatus.REMOVED)
                    return Color.Red;
                else if (Status == RunnerStatus.WINNER)
                    return Color.Green;
                else
                    return Color.Transparent;
            }
        }

        public Color IfWinColor
        {
            get
            {
                if (IfWin == 0)
                    return Color.Black;
                else if (IfWin > 0)
                    return Color.Green;
                else
                    return Color.Red;
            }
        }

        /// <summary>
        /// Null hides the checkbox. True and false are the checkbox states.
        /// </summary>
        Nullable<bool> isSelected;
        [Obfuscation(Exclude = true)]
        public Nullable<bool> IsSelected { get { return isSelected; }
            set { if (!IsSelected.Equals(value)) { isSelected = value; OnPropertyChanged("IsCheckBoxVisible"); OnPropertyChanged(); } } }
        [Obfuscation(Exclude = true)]
        public bool IsCheckBoxVisible { get {return (IsSelected.HasValue && Status != RunnerStatus.REMOVED); } }
        private int profitLossLimit;
        private int id;
        private string name;
        private string clothNumber;
        private RunnerStatus status;
        public void Update(RunnerBook book)
        {
            Status = book.Status;
            // Each slot is reset first, so slots the book does not supply show empty prices
            // instead of stale ones.
            BackPrices.ForEach(p => p.Reset());
            LayPrices.ForEach(p => p.Reset());
            int idx = 0;
            // Book prices fill the slots in order from index 0. For example, a book with two back
            // prices fills slots 0 and 1 and leaves slot 2 reset.
            book.BackPrices.ForEach((x) => BackPrices[idx++].CopyPropertiesFrom(x));
            idx = 0;
            book.LayPrices.ForEach((x) => LayPrices[idx++].CopyPropertiesFrom(x));
            // Raised once, after Status and both price arrays are updated.
            RunnerUpdated?.Invoke(this, EventArgs.Empty);
        }

        public override bool Equals(object obj)
        {
            Runner r = obj as Runner;
            if (r == null)
                return false;
            if (this.Id != r.Id)
                return false;
            // String.Compare treats two null names as equal and one null as unequal.
            if (String.Compare(this.Name, r.Name)!=0)
                return false;
            if (this.ClothNumber != r.ClothNumber)
                return false;
            // Only the best price in slot 0 of each side takes part in equality.
            if (!Equals(this.BackPrices[0], r.BackPrices[0]))
                return false;
            if (!Equals(this.LayPrices[0], r.LayPrices[0]))
                return false;
            if (this.IfWin != r.IfWin)
                return false;
            if (this.Status != r.Status)
                return false;
            return true;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public Runner Copy()
        {
            return new Runner()
            {
                Id = this.Id,
                Name = this.Name,
                ClothNumber = this.ClothNumber,
                BackPrices = this.BackPrices.Select(p => { var c = new PriceSize(); c.CopyPropertiesFrom(p); return c; }).ToArray(),
                LayPrices = this.LayPrices.Select(p => { var c = new PriceSize(); c.CopyPropertiesFrom(p); return c; }).ToArray(),
                ProfitLossLimit = this.ProfitLossLimit,
                IfWin = this.IfWin,
                Status = this.Status,
                RunnerUpdated = this.RunnerUpdated
            };   
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// When called from a setter with no argument, CallerMemberName supplies that property's
        /// name.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
