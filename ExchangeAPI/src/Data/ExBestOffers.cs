using System;
using System.Collections.Generic;
using System.Threading;
using Betfair_API_NG.TO;

namespace ExchangeAPI.Data
{
    /// <summary>
    /// A runner's offers as four lists made on first use: back prices (av1, ap), lay prices
    /// (av2, op), back sizes (av3, as1) and lay sizes (av4, os); each pair reads the same list.
    /// os1, ap1 and op1 hold whole offers.
    /// </summary>
    public class ExBestOffersOverestimated
    {
        private readonly Func<List<double?>> _backPrices, _layPrices, _backSizes, _laySizes;

        public ExBestOffersOverestimated(Func<List<double?>> backPrices, Func<List<double?>> layPrices, Func<List<double?>> backSizes, Func<List<double?>> laySizes)
        {
            _backPrices = backPrices;
            _layPrices = layPrices;
            _backSizes = backSizes;
            _laySizes = laySizes;
        }

        public List<double?> av1 => _backPrices();
        public List<double?> av2 => _layPrices();
        public List<double?> av3 => _backSizes();
        public List<double?> av4 => _laySizes();
        public List<double?> ap => _backPrices();
        public List<double?> op => _layPrices();
        public List<double?> as1 => _backSizes();
        public List<double?> os => _laySizes();
        public List<AvailablePricesRange> os1 { get; } = new List<AvailablePricesRange>();
        public List<AvailablePricesRange> ap1 { get; } = new List<AvailablePricesRange>();
        public List<AvailablePricesRange> op1 { get; } = new List<AvailablePricesRange>();
    }

    /// <summary>
    /// A runner's offers per thread: the four given lists (available to back and lay, with their
    /// volumes), and lists of its own for the prices and sizes offered and the whole offers.
    /// </summary>
    public class ExBestOffersOverestimatedNew
    {
        public ExBestOffersOverestimatedNew(ThreadLocal<List<double?>> availableToBack, ThreadLocal<List<double?>> availableToLay,
            ThreadLocal<List<double?>> availVolToBack, ThreadLocal<List<double?>> availVolToLay)
        {
            AvailableToBack = availableToBack;
            AvailableToLay = availableToLay;
            AvailVolToBack = availVolToBack;
            AvailVolToLay = availVolToLay;
        }

        public ThreadLocal<List<double?>> AvailableToBack { get; }
        public ThreadLocal<List<double?>> AvailableToLay { get; }
        public ThreadLocal<List<double?>> AvailVolToBack { get; }
        public ThreadLocal<List<double?>> AvailVolToLay { get; }
        public ThreadLocal<List<double?>> AvailPrices { get; } = new ThreadLocal<List<double?>>(() => new List<double?>());
        public ThreadLocal<List<double?>> OfferPrices { get; } = new ThreadLocal<List<double?>>(() => new List<double?>());
        public ThreadLocal<List<double?>> AvailSizes { get; } = new ThreadLocal<List<double?>>(() => new List<double?>());
        public ThreadLocal<List<double?>> OfferSizes { get; } = new ThreadLocal<List<double?>>(() => new List<double?>());
        public ThreadLocal<List<AvailablePricesRange>> AvailSP { get; } = new ThreadLocal<List<AvailablePricesRange>>(() => new List<AvailablePricesRange>());
        public ThreadLocal<List<AvailablePricesRange>> OfferSP { get; } = new ThreadLocal<List<AvailablePricesRange>>(() => new List<AvailablePricesRange>());
    }
}
