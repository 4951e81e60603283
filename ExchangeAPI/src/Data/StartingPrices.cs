using System.Linq;

namespace ExchangeAPI.Data
{
    public class StartingPrices
    {
        public double ActualPrice;

        public double FarPrice;

        public double NearPrice;

        public System.Collections.Generic.IEnumerable<PriceSize> BackStakeTaken { get; set; }

        public System.Collections.Generic.IEnumerable<PriceSize> LayLiabilityTaken { get; set; }

        /// <summary>
        /// A null sp leaves all three prices at 0 and both collections null; a null
        /// BackStakeTaken or LayLiabilityTaken inside it leaves that collection null. The
        /// projections are lazy and rebuild PriceSize objects on every enumeration.
        /// </summary>
        public void Fill(Betfair_API_NG.TO.StartingPrices sp)
        {
            ActualPrice = sp?.ActualSP ?? 0;
            NearPrice = sp?.NearPrice ?? 0;
            FarPrice = sp?.FarPrice ?? 0;
            BackStakeTaken = sp?.BackStakeTaken?.Select(x => new PriceSize(x.Price, x.Size));
            LayLiabilityTaken = sp?.LayLiabilityTaken?.Select(x => new PriceSize(x.Price, x.Size));
        }
    }
}
