/*
 * Plain data holders shared by the providers: price/size pairs, market types and descriptions,
 * order results, scores, volumes, settings and a wallet. Most take their values in a constructor
 * and expose them through get-only properties; PriceSize and the records filled by property
 * setters can be changed later. Betfair holds fixed Betfair numbers and a UTC conversion. The
 * nested Bet classes give status constants under the spellings BetfairProvider uses.
 */
using System;
using System.Collections.Generic;
using Betfair_API_NG.TO;

namespace ExchangeAPI.Data
{
    public class PriceSize
    {
        public PriceSize(decimal price, decimal size)
        {
            Price = price;
            Size = size;
        }

        public decimal Price { get; set; }
        public decimal Size { get; set; }
    }

    public class MarketType
    {
        /// <summary>
        /// With no separate name given, the id is used as the name.
        /// </summary>
        public MarketType(string id, int marketCount) : this(id, id, marketCount) { }

        public MarketType(string id, string name, int marketCount)
        {
            Id = id;
            Name = name;
            MarketCount = marketCount;
        }

        public string Id { get; }
        public string Name { get; }
        public int MarketCount { get; }
    }

    public class MarketDescription
    {
        public MarketDescription(string id, string name, DateTime startDate, bool isDesignatedBSP, string competitionId)
        {
            Id = id;
            Name = name;
            StartDate = startDate;
            IsDesignatedBSP = isDesignatedBSP;
            CompetitionId = competitionId;
        }

        public string Id { get; }
        public string Name { get; }
        public DateTime StartDate { get; }
        public bool IsDesignatedBSP { get; }
        public string CompetitionId { get; }
    }

    public class OrderResult
    {
        /// <summary>
        /// Sizes and prices here are double?, while Order uses decimal, so copying between them
        /// needs a conversion.
        /// </summary>
        public OrderResult(string betId, double? averagePriceMatched, double? sizeCancelled, double? sizeMatched, double? sizeRemaining,
            InstructionReportStatus status, InstructionReportErrorCode errorCode)
        {
            BetId = betId;
            AveragePriceMatched = averagePriceMatched;
            SizeCancelled = sizeCancelled;
            SizeMatched = sizeMatched;
            SizeRemaining = sizeRemaining;
            Status = status;
            ErrorCode = errorCode;
        }

        public string BetId { get; }
        public double? AveragePriceMatched { get; }
        public double? SizeCancelled { get; }
        public double? SizeMatched { get; }
        public double? SizeRemaining { get; }
        public InstructionReportStatus Status { get; }
        public InstructionReportErrorCode ErrorCode { get; }
    }

    public class ScoresData
    {
        public string MatchId { get; set; }
        public string MarketId { get; set; }
        public long SelectionId { get; set; }
        /// <summary>
        /// Scores are nullable, so a missing score stays null rather than reading as zero.
        /// </summary>
        public int? ScoreHome { get; set; }
        public int? ScoreAway { get; set; }
        public bool InPlay { get; set; }
        public string PrevailingPeriod { get; set; }
    }

    public class MarketVolumeResult
    {
        public string MarketId { get; set; }
        public double TotalAmountOfMoney { get; set; }
    }

    public class Settings
    {
        /// <summary>The key the caller's station is known by.</summary>
        public string StationKey { get; set; }
    }

    /// <summary>The account's wallet as GetDeveloperTools reads it, with the bets last loaded for a market.</summary>
    public class Wallet
    {
        public Wallet(string name, string currencyCode, double rPT, double defaultCommission)
        {
            Name = name;
            CurrencyCode = currencyCode;
            RPT = rPT;
            DefaultCommission = defaultCommission;
        }

        public string Name { get; }
        public string CurrencyCode { get; }
        public double RPT { get; }
        public double DefaultCommission { get; }
        /// <summary>
        /// Set apart from the constructor, so it stays null until a market's bets are loaded.
        /// </summary>
        public List<Order> BetsOnMarket { get; set; }
    }

    public class MethodStats
    {
        public ulong top;
        public ulong value;
    }

    /// <summary>Betfair's own numbers.</summary>
    public static class Betfair
    {
        public const int ESportEventTypeId = 27454571;
        public const int ToteEventTypeId = 7;

        /// <summary>
        /// ToUniversalTime treats a time of unspecified kind as local, and returns a time already
        /// marked UTC unchanged.
        /// </summary>
        public static DateTime ChangeTimeToUTC(DateTime time) => time.ToUniversalTime();
    }

    /// <summary>Status names as BetfairProvider's market and order calls spell them.</summary>
    public static class Bet
    {
        /// <summary>
        /// Bet.MarketStatus.OPEN is a compile-time constant equal to Data.MarketStatus.OPEN, so it
        /// can be used in switch cases and comparisons.
        /// </summary>
        public static class MarketStatus
        {
            public const Data.MarketStatus OPEN = Data.MarketStatus.OPEN;
        }

        public static class ExecutionReportStatus
        {
            public const InstructionReportStatus SUCCESS = InstructionReportStatus.SUCCESS;
        }
    }
}
