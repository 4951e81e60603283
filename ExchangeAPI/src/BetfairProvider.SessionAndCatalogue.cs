/*
 * Connects to the Betfair exchange, logs in, keeps the session alive and turns market catalogue
 * queries into the program's own market, event and runner objects. Login obtains a session token,
 * and LoginBySession builds the betting and account JSON-RPC clients that every later call goes
 * through. The keep-alive timer is started only after a successful session login. Account figures
 * come from the Funds object, and its setter raises change events for every property derived from
 * it. GetMarkets and UpdateMarkets share GetMarketCatalogs, which maps the local filter to a
 * Betfair filter and chooses which projections and how many results to request.
 */
using Betfair_API_NG;
using Betfair_API_NG.TO;
using ExchangeAPI.Data;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Monads;
using System.Net.Security;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using ApplicationSubscriptionHistory = ExchangeAPI.Data.ApplicationSubscriptionHistory;
using Competition = ExchangeAPI.Data.Competition;
using Event = ExchangeAPI.Data.Event;
using MarketFilter = ExchangeAPI.Data.MarketFilter;

namespace ExchangeAPI
{
  public partial class BetfairProvider : ExchangeProvider
  {
    /// <summary>
    /// Created without a due time, so it never fires until LoginBySession calls Change on it.
    /// </summary>
    private readonly Timer _keepAliveTimer;
    private JsonRpcClient _accountClient;
    private AccountFundsResponse _funds = new AccountFundsResponse();
    private AccountDetailsResponse _accountDetails;
    private JsonRpcClient _bettingClient;
    private string _password;
    public string VendorId;
    private string _applicationKey;

    /// <summary>
    /// The timer is set up here but stays idle, so building a provider does not touch the network.
    /// </summary>
    public BetfairProvider(
      ExchangeProvider.ProcessErrorDelegate handler = null,
      bool restoreAfterResume = true)
      : base(handler)
    {
      _keepAliveTimer = new Timer(new TimerCallback(KeepAliveCallback));
    }

    /// <summary>
    /// Logs in straight away; a failed login is reported through ProcessError rather than thrown,
    /// so the caller must check IsLoggedIn.
    /// </summary>
    public BetfairProvider(
      string login,
      string password,
      string appKey,
      bool restoreAfterResume = true)
      : this(restoreAfterResume: restoreAfterResume)
    {
      Login(login, password, appKey);
    }

    public AccountFundsResponse Funds
    {
      get
      {
        return _funds;
      }
      // Skips equal values so that bindings are not notified needlessly; otherwise it notifies
      // every property read from Funds, since those have no setters of their own.
      set
      {
        if (Equals(_funds, value))
          return;
        _funds = value;
        OnPropertyChanged(nameof(AvailableFunds));
        OnPropertyChanged(nameof(Exposure));
        OnPropertyChanged(nameof(PointsBalance));
        OnPropertyChanged(nameof(DiscountRate));
        OnPropertyChanged(nameof(Commission));
        OnPropertyChanged(nameof(Funds));
      }
    }

    public string ApplicationKey
    {
      get
      {
        return _applicationKey;
      }
      set
      {
        if (string.Equals(_applicationKey, value, StringComparison.Ordinal))
          return;
        _applicationKey = value;
        OnPropertyChanged(nameof(ApplicationKey));
      }
    }

    public override Decimal MaxPrice
    {
      get
      {
        return new Decimal(1000);
      }
    }

    public override Decimal MinPrice
    {
      get
      {
        // Scale 2 applied to 101 gives 1.01, the lowest price this provider accepts.
        return new Decimal(101, 0, 0, false, (byte) 2);
      }
    }

    public override Decimal MinSize
    {
      get
      {
        // The minimum stake is 4 when the account currency is USD and 2 for any other currency,
        // including while Currency is still unset.
        return Currency == "USD" ? 4M : 2M;
      }
    }

    public override Decimal AvailableFunds
    {
      get
      {
        return Funds.AvailableToBetBalance;
      }
    }

    public override Decimal Exposure
    {
      get
      {
        // The sign is flipped so that exposure reads as a positive amount. For example, a
        // Funds.Exposure of -12.347 rounds to -12.35 and is returned as 12.35.
        return -Math.Round(Funds.Exposure, 2);
      }
    }

    public override Decimal Balance
    {
      get
      {
        // Adds the positive exposure back onto the available funds: 100 available with 12.35
        // exposure gives 112.35.
        return AvailableFunds + Exposure;
      }
    }

    public override int PointsBalance
    {
      get
      {
        return Funds.PointsBalance;
      }
    }

    public override Decimal DiscountRate
    {
      get
      {
        return Funds.DiscountRate;
      }
    }

    public override Decimal Commission
    {
      get
      {
        // The base commission is reduced by the percentage discount. For example, BaseCommission 5
        // with DiscountRate 20 gives 5 * 80 / 100 = 4.00.
        return Math.Round(BaseCommission * (new Decimal(100) - Funds.DiscountRate) / new Decimal(100), 2);
      }
    }

    private void KeepAliveCallback(object state)
    {
      KeepAlive();
    }

    /// <summary>
    /// Any exception is turned into false, because this also runs from the timer thread, where
    /// nothing could catch it.
    /// </summary>
    public bool KeepAlive()
    {
      try
      {
        return _bettingClient.keepAlive();
      }
      catch (Exception)
      {
        return false;
      }
    }

    /// <summary>
    /// An empty appKey falls back to the ApplicationKey property. The result comes from IsLoggedIn,
    /// which LoginBySession sets only after the account details have been fetched.
    /// </summary>
    public override bool Login(string userName, string password, string appKey)
    {
      if (string.IsNullOrEmpty(appKey))
        appKey = ApplicationKey;
      try
      {
        LoginResponse loginResponse = JsonRpcClient.login(userName, password, appKey);
        // Any status other than "SUCCESS" is reported with the error text from the response, and
        // the credentials are not stored.
        if (loginResponse.Status != "SUCCESS")
        {
          ProcessError(ExchangeErrorEnum.OTHER_ERROR, loginResponse.Error);
          return false;
        }
        UserName = userName;
        _password = password;
        LoginBySession(loginResponse.Token, appKey);
      }
      catch (APINGException ex)
      {
        if (LazyAnotarLogger.Value.IsEnabled(Serilog.Events.LogEventLevel.Error))
          LazyAnotarLogger.Value.ForContext("MethodName", "Boolean Login(String, String, String)", false).ForContext("LineNumber", 153, false).Error(ex, "", new object[0]);
        ProcessError(ExchangeErrorEnum.OTHER_ERROR, ex.ErrorCode);
        return false;
      }
      catch (Exception ex)
      {
        if (LazyAnotarLogger.Value.IsEnabled(Serilog.Events.LogEventLevel.Error))
          LazyAnotarLogger.Value.ForContext("MethodName", "Boolean Login(String, String, String)", false).ForContext("LineNumber", 160, false).Error(ex, "", new object[0]);
        ProcessError(ExchangeErrorEnum.OTHER_ERROR, ex.Message);
        return false;
      }
      return IsLoggedIn;
    }

    public IEnumerable<ApplicationSubscriptionHistory> SubscriptionHistory()
    {
      // Each item is serialized to JSON and deserialized into the local history type, which copies
      // fields by matching JSON names.
      return _accountClient.getApplicationSubscriptionHistory(VendorId).Select(x => JsonConvert.DeserializeObject<ApplicationSubscriptionHistory>(JsonConvert.SerializeObject(x)));
    }

    public void ActivateApplicationSubscription(string subscriptionToken)
    {
      // The X-Application header is taken off for this call alone. The finally block puts it back
      // even when the call fails, so later account calls still send it.
      string appKeyHeader = _accountClient.CustomHeaders["X-Application"];
      _accountClient.CustomHeaders.Remove("X-Application");
      try
      {
        _accountClient.activateApplicationSubscription(subscriptionToken);
      }
      catch (APINGException ex)
      {
        ProcessError(ExchangeErrorEnum.OTHER_ERROR, ex.ErrorCode);
      }
      catch (Exception ex)
      {
        if (LazyAnotarLogger.Value.IsEnabled(Serilog.Events.LogEventLevel.Error))
          LazyAnotarLogger.Value.ForContext("MethodName", "Void ActivateApplicationSubscription(String)", false).ForContext("LineNumber", 202, false).Error(ex, "", new object[0]);
        ProcessError(ExchangeErrorEnum.OTHER_ERROR, ex.Message);
      }
      finally
      {
        _accountClient.CustomHeaders["X-Application"] = appKeyHeader;
      }
    }

    public void LoginBySession(string ssoid, string appKey)
    {
      // The environment variables, when set, override the default endpoint URLs. Both clients
      // carry the same app key and session token.
      _bettingClient = new JsonRpcClient(Environment.GetEnvironmentVariable("BETFAIR_BETTING_URL") ?? "https://api.betfair.com/exchange/betting", appKey, ssoid);
      _accountClient = new JsonRpcClient(Environment.GetEnvironmentVariable("BETFAIR_ACCOUNT_URL") ?? "https://api.betfair.com/exchange/account", appKey, ssoid);
      // Leaves IsLoggedIn false and returns early when the account details cannot be read, so the
      // currency, factor and timer are left untouched.
      IsLoggedIn = GetAccountDetails();
      if (!IsLoggedIn)
        return;
      Currency = _accountDetails.With(d => d.CurrencyCode);
      // Stake multiplier after commission. For example, a Commission of 4.00 gives (100 - 4) / 100
      // = 0.96.
      DecreasingKef = (new Decimal(100) - Commission) / new Decimal(100);
      // Fires every 3,300,000 ms, which is 55 minutes, with the first call after the same delay.
      _keepAliveTimer.Change(3300000, 3300000);
    }

    public override bool Logout()
    {
      _bettingClient.logout();
      IsLoggedIn = false;
      return true;
    }

    private X509Certificate2 LoadX509Certificate2()
    {
      X509Certificate2 x509Certificate2 = new X509Certificate2();
      using (Stream manifestResourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(GetType(), "Certificates.WebVisor.cer"))
      {
        // Reads the embedded certificate resource one byte at a time into a buffer the size of the
        // stream, then imports it.
        byte[] rawData = new byte[manifestResourceStream.Length];
        for (int index = 0; index < manifestResourceStream.Length; ++index)
          rawData[index] = (byte) manifestResourceStream.ReadByte();
        x509Certificate2.Import(rawData);
      }
      return x509Certificate2;
    }

    public override IEnumerable<Event> GetTopLevelEvents(string locale = null)
    {
      locale = locale ?? Locale;
      // Passes an empty filter, which asks for all event types. A null locale falls back to the
      // provider's Locale.
      return _bettingClient.listEventTypes(new Betfair_API_NG.TO.MarketFilter(), locale).Select(e => new Event(e.EventType.Id, e.EventType.Name, null));
    }

    /// <summary>
    /// A null filter is allowed, since each field read goes through With. On an error the markets
    /// built so far are returned and the error goes to ProcessError.
    /// </summary>
    public override List<MarketData> GetMarkets(MarketFilter marketFilter = null)
    {
      List<MarketData> marketDataList = new List<MarketData>();
      try
      {
        foreach (MarketCatalogue marketCatalogue in GetMarketCatalogs(marketFilter))
        {
          MarketData marketData = new MarketData(marketCatalogue.MarketId, this, marketFilter.With(f => f.Locale));
          FillMarketData(marketData, marketCatalogue, marketFilter.With(f => f.IncludeRunners));
          marketDataList.Add(marketData);
        }
      }
      catch (APINGException ex)
      {
        ProcessError(ExchangeErrorEnum.OTHER_ERROR, ex.ErrorCode);
      }
      catch (Exception ex)
      {
        if (LazyAnotarLogger.Value.IsEnabled(Serilog.Events.LogEventLevel.Error))
          LazyAnotarLogger.Value.ForContext("MethodName", "List<MarketData> GetMarkets(MarketFilter)", false).ForContext("LineNumber", 311, false).Error(ex, "", new object[0]);
        ProcessError(ExchangeErrorEnum.OTHER_ERROR, ex.Message);
      }
      return marketDataList;
    }

    private IList<MarketCatalogue> GetMarketCatalogs(MarketFilter marketFilter)
    {
      HashSet<MarketProjection> marketProjectionSet = new HashSet<MarketProjection>()
      {
        MarketProjection.EVENT,
        MarketProjection.EVENT_TYPE,
        MarketProjection.MARKET_START_TIME,
        MarketProjection.COMPETITION
      };
      // Runner metadata is requested only when runners are asked for, because runner lists are
      // filled only in that case.
      if (marketFilter.Return(f => f.IncludeRunners, false))
        marketProjectionSet.Add(MarketProjection.RUNNER_METADATA);
      if (marketFilter.With(f => f.IncludeDescription))
        marketProjectionSet.Add(MarketProjection.MARKET_DESCRIPTION);
      // Defaults to 1000 when the filter is null. A value of 1000, whether defaulted or given, is
      // lowered to 200 when runner metadata or the description is requested, and to 100 when both
      // are.
      int maxResults = marketFilter.Return(mf => mf.MaxResults, 1000);
      if (maxResults == 1000 && new MarketProjection[2]
      {
        MarketProjection.RUNNER_METADATA,
        MarketProjection.MARKET_DESCRIPTION
      }.Any(marketProjectionSet.Contains))
        maxResults = marketProjectionSet.Contains(MarketProjection.RUNNER_METADATA) && marketProjectionSet.Contains(MarketProjection.MARKET_DESCRIPTION) ? 100 : 200;
      return _bettingClient.listMarketCatalogue(GetBetfairMarketFilter(marketFilter), marketProjectionSet, new MarketSort?(MarketSort.FIRST_TO_START), maxResults, marketFilter.With(f => f.Locale) ?? Locale);
    }

    private static Betfair_API_NG.TO.MarketFilter GetBetfairMarketFilter(MarketFilter marketFilter)
    {
      return new Betfair_API_NG.TO.MarketFilter()
      {
        EventTypeIds = marketFilter.With(f => f.EventTypeIds.With(e => e.Cast<string>().With(x => new HashSet<string>(x)))),
        CompetitionIds = marketFilter.With(f => f.CompetitionIds.With(c => c.Cast<string>().With(x => new HashSet<string>(x)))),
        EventIds = marketFilter.With(f => f.EventIds.With(e => e.Cast<string>().With(x => new HashSet<string>(x)))),
        MarketIds = marketFilter.With(f => f.MarketIds.With(e => e.Cast<string>().With(x => new HashSet<string>(x)))),
        MarketStartTime = marketFilter.With(f => new TimeRange(f.FromTime, f.ToTime)),
        MarketTypeCodes = marketFilter.With(f => f.TypeCodes.With(e => e.Cast<string>().With(x => new HashSet<string>(x)))),
        MarketCountries = marketFilter.With(f => f.Countries.With(e => e.Cast<string>().With(x => new HashSet<string>(x)))),
        InPlayOnly = marketFilter.With(f => f.InPlayOnly),
        TurnInPlayEnabled = marketFilter.With(f => f.TurnInPlayEnabled),
        WithOrders = marketFilter.With(f => f.WithOrders) ? new HashSet<OrderStatus>
        {
          OrderStatus.EXECUTABLE,
          OrderStatus.EXECUTION_COMPLETE
        } : null
      };
    }

    private static void FillMarketData(
      MarketData marketData,
      MarketCatalogue market,
      bool withRunners)
    {
      marketData.Name = market.MarketName;
      marketData.TotalMatched = Math.Round(market.TotalMatched, 2);
      // The description is present only when MARKET_DESCRIPTION was requested, so these three
      // fields take their defaults without it.
      marketData.IsTurningInPlay = market.Description.With(d => d.IsTurnInPlayEnabled);
      marketData.Type = market.Description.With(d => d.MarketType);
      // Both Asian handicap betting types, single line and double line, count as handicap markets.
      marketData.IsHandicapMarket = market.Description.With(d => d.BettingType == MarketBettingType.ASIAN_HANDICAP_DOUBLE_LINE || d.BettingType == MarketBettingType.ASIAN_HANDICAP_SINGLE_LINE);
      marketData.Event = new Event(market.Event.Id, market.Event.Name, market.Event.CountryCode)
      {
        TypeId = market.EventType.Id,
        TypeName = market.EventType.Name,
        Competition = market.Competition.With(c => new Competition(c.Id, c.Name)),
        Venue = market.Event.Venue,
        StartTime = market.MarketStartTime.ToLocalTime()
      };
      if (!withRunners)
        return;
      // The existing runners are cleared before they are rebuilt, so calling this twice does not
      // add every runner a second time.
      marketData.Runners.Clear();
      market.Runners.ForEach(r => marketData.Runners.Add(new RunnerData(r.SelectionId, r.RunnerName, r.Handicap)
      {
        Metadata = r.Metadata,
        SortPriority = r.SortPriority
      }));
      // Stops here unless every runner has a handicap of zero.
      if (!marketData.Runners.All(r => r.Handicap == 0M))
        return;
      market.Runners.Do(r => r.Handicap = new Decimal?());
    }

    public override void UpdateMarkets(IList<MarketData> markets, MarketFilter marketFilter = null)
    {
      IList<MarketCatalogue> marketCatalogs = GetMarketCatalogs(marketFilter);
      // Every market is flagged as not updated before the catalogue is applied.
      markets.Do(m => m.IsUpdated = new bool?(false));
      foreach (MarketCatalogue marketCatalog in marketCatalogs)
      {
        // Markets are matched by id; a catalogue market that is not in the list yet is built and
        // appended. An existing market has only its matched total passed to UpdateTotalAndSpeed,
        // and its name, event and runners are left as they were.
        MarketData marketData = markets.FirstOrDefault(item => item.Id == marketCatalog.MarketId);
        if (marketData == null)
        {
          marketData = new MarketData(marketCatalog.MarketId, this, marketFilter.With(f => f.Locale));
          FillMarketData(marketData, marketCatalog, marketFilter.With(f => f.IncludeRunners));
          markets.Add(marketData);
        }
        else
          marketData.UpdateTotalAndSpeed(marketCatalog.TotalMatched);
      }
    }
  }
}
