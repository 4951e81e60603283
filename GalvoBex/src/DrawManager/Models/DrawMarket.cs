/*
 * Holds the settings of one draw market: number range, winners, price, bet limits, closing time
 * and result. The PropertyChanged attribute adds change notification to the properties. MaxNumber
 * is derived from Type, so changing Type changes the allowed range. Clone gives a shallow copy,
 * and GetAttributeOfType reads a custom attribute from an enum value.
 */
#pragma warning disable 1591

using Newtonsoft.Json;
using PropertyChanged;
using System;
using System.Reflection;
using GalvoBex;

namespace DrawManager.Models
{
    [Serializable]
    [AddINotifyPropertyChangedInterface]
    public class DrawMarket : ICloneable
    {
        #region Properties
        public int Id
        {
            get;
            set;
        } = 0;

        public MarketType Type
        {
            get;
            set;
        } = MarketType.Type1;

        public int MinNumber { get => 0; }

        /// <summary>
        /// Number of digits follows Type: Type2 gives 0 to 99, and any unlisted enum value falls
        /// back to 999.
        /// </summary>
        public int MaxNumber
        {
            get
            {
                switch (Type)
                {
                    case MarketType.Type1: return 9;
                    case MarketType.Type2: return 99;
                    case MarketType.Type3: return 999;
                    case MarketType.Type4: return 9999;
                }
                return 999;// default to three digit
            }
        }

        public string Name
        {
            get;
            set;
        }

        public int NWinners
        {
            get;
            set;
        } = 1 ;

        public decimal Price
        {
            get;
            set;
        } = 0;

        public int MinBetSize
        {
            get;
            set;
        } = 500;

        public int MaxBetSize
        {
            get;
            set;
        } = 100000;

        public int MaxNumberProfit
        {
            get;
            set;
        } = 10000;
        
        /// <summary>
        /// Evaluated per instance at construction, so each new market closes one day after its
        /// local creation time.
        /// </summary>
        public DateTime ClosingTime
        {
            get;
            set;
        } = DateTime.Now.AddDays(1);

        public string Result { get; set; }

        [JsonIgnore]
        public string? Error { get; }
        #endregion

        /// <summary>
        /// All fields are value types or strings, so the shallow copy shares no mutable state with
        /// the original.
        /// </summary>
        public object Clone()
        {
            return MemberwiseClone();
        }
        /// <summary>
        /// enumVal must be a named member, because its ToString name is looked up and element 0 is
        /// read. The method returns the first attribute of type T, ignoring inherited ones, or null
        /// when there is none.
        /// </summary>
        public static T? GetAttributeOfType<T>(Enum enumVal) where T : System.Attribute
        {
            var type = enumVal.GetType();
            var memInfo = type.GetMember(enumVal.ToString());
            var attributes = memInfo[0].GetCustomAttributes(typeof(T), false);
            return (attributes.Length > 0) ? (T?)attributes[0] : null;
        }
    }
   
}
