/*
 * Runs one exchange market page. It loads the market's runners and order book from a Redis cache,
 * listens on Redis channels for book, score and fancy updates, and turns each message into
 * bindable properties and change notifications. StartUpdates runs from the constructor. FillBook,
 * which every book message passes through, loads the runners on demand under a lock if they are
 * still missing, then updates them in place. Each status change is recorded in a history, and for
 * Soccer events that history holds off bets for 30 seconds after a suspended market reopens. The
 * three place methods send orders through PelbeNoProvider and then append new bets, from which
 * per-runner IfWin values and fancy run-position flags are rebuilt; selecting two or more runners
 * builds a combined dutch runner.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mapster;
using CacheForRedis;
using GalvoBex.Business;
using GalvoBex.Models;
using ReactiveUI;
using Xamarin.Forms;
using System.Text.RegularExpressions;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Timers;
using Serilog;
using System.Monads;

namespace GalvoBex.ViewModels
{
    /// <summary>
    /// Reports its MarketType as "Exchange". StopUpdates unsubscribes the book, score and fancy
    /// channels, while Close only stops the countdown.
    /// </summary>
    public class ExchangeMarketViewModel : BaseViewModel, IMarketViewModel
    {
        /// <summary>
        /// Subscription to the one-second countdown ticker; it is disposed by both Close and
        /// StopUpdates.
        /// </summary>
        private readonly IDisposable _timer;

        /// <summary>
        /// Redis channel names. The score and fancy names stay null unless those subscriptions
        /// start, and StopUpdates relies on that to skip them.
        /// </summary>
        private string _bookChannel;
        private string _scoreChannel;
        private string _fancyChannel;
        /// <summary>
        /// Serializes the lazy runner load in FillBook, so books arriving together load the list
        /// only once.
        /// </summary>
        private readonly object _runnersLock = new object();
        /// <summary>
        /// PublicationOnly lets racing threads each build a logger, but only the first one stored
        /// is kept and returned afterwards.
        /// </summary>
        private static Lazy<ILogger> LazyAnotarLogger = new Lazy<ILogger>(Log.ForContext<ExchangeMarketViewModel>, System.Threading.LazyThreadSafetyMode.PublicationOnly);

        private Market _market;
        private EventUpdates _eventUpdates = new EventUpdates();

        public event EventHandler RunnersUpdated;

        public Market Market
        {
            get => _market;
            // Raises Id and StartTime as well, because both read through Market.
            private set
            {
                if (Equals(_market, value))
                {
                    return;
                }

                _market = value;
                OnPropertyChanged(nameof(Id));
                OnPropertyChanged(nameof(StartTime));
                OnPropertyChanged(nameof(Market));
            }
        }

        public string Id => Market.Id;

        public EventUpdates EventUpdates
        {
            get => _eventUpdates;
            set
            {
                if (Equals(_eventUpdates, value)) return;
                _eventUpdates = value;
                OnPropertyChanged(nameof(EventUpdates));
            }
        }

        public string MarketType => "Exchange";

        private string countdown;

        public string Countdown
        {
            get => countdown;
            set
            {
                if (String.Equals(countdown, value, StringComparison.Ordinal))
                    return;
                SetProperty(ref countdown, value, nameof(Countdown));
            }
        }

        private int totalMatched;

        public int TotalMatched
        {
            get => totalMatched;
            set
            {
                if (totalMatched == value)
                    return;
                SetProperty(ref totalMatched, value, nameof(TotalMatched));
            }
        }

        private int nWinners;

        public int NWinners
        {
            get => nWinners;
            set
            {
                if (nWinners == value)
                    return;
                SetProperty(ref nWinners, value, nameof(NWinners));
                // Winners is built from NWinners, so it is refreshed along with it.
                OnPropertyChanged(nameof(Winners));
            }
        }

        public string Winners => "WINER: " + NWinners.ToString();

        private bool isInPlay;

        public bool IsInPlay
        {
            get => isInPlay;
            set
            {
                if (isInPlay == value)
                    return;
                SetProperty(ref isInPlay, value, nameof(IsInPlay));
            }
        }
        /// <summary>
        /// Uses the 24-hour clock, so 2:05 pm shows as 14:05.
        /// </summary>
        public string StartTime => Market.Event.StartTime.ToString(@"HH:mm");

        private MarketStatus status;

        public MarketStatus Status
        {
            get
            {
                return status;
            }
            set
            {
                // Only a real change reaches CheckBetDelay, so the status history never holds two
                // equal entries in a row.
                if (status != value)
                {
                    status = value;
                    OnPropertyChanged(nameof(MarketStatusDisplayColor));
                    OnPropertyChanged(nameof(Status));
                    OnPropertyChanged(nameof(MarketStatusDisplay));
                    // Runs after the notifications. It needs MarketStatusHistory to exist, which
                    // the constructor creates before any book can arrive.
                    CheckBetDelay();
                }
            }
        }

        public string MarketStatusDisplay
        {
            get
            {
                switch (Status)
                {
                    case MarketStatus.Open:
                        return "PLAY OPEN";
                    case MarketStatus.Closed:
                        return "PLAY CLOSED";
                    case MarketStatus.Inactive:
                        return "INACTIVE";
                    case MarketStatus.Suspended:
                        return "SUSPENDED";
                    default:
                        // Any other status shows an empty label.
                        return "";
                }
            }
        }

        public Color MarketStatusDisplayColor
        {
            get
            {
                // Only Open is green; Inactive, Suspended and Closed all show red.
                if (Status == MarketStatus.Open)
                {
                    return Color.Green;
                }
                else
                {
                    return Color.Red;
                }
            }
        }

        /// <summary>
        /// Every status a Soccer market goes through, appended by CheckBetDelay; other event types
        /// leave it empty.
        /// </summary>
        List<MarketStatus> MarketStatusHistory;

        private MarketStatus? OldMarketStatus
        {
            get
            {
                // Returns the entry before the newest one, which is the status just left; it is
                // null until two entries exist.
                if(MarketStatusHistory.Count >1)
                {
                    return MarketStatusHistory[MarketStatusHistory.Count - 2];
                }

                return null;
            }
        }

        private bool showFancy;

        public bool ShowFancy
        {
            get => showFancy;
            set
            {
                if (showFancy == value)
                    return;
                showFancy = value;
                OnPropertyChanged(nameof(ShowFancy));
            }
        }

        private bool isFancyBetsTabSelected;

        public bool IsFancyBetsTabSelected
        {
            get => isFancyBetsTabSelected;
            set
            {
                if (isFancyBetsTabSelected == value)
                    return;
                isFancyBetsTabSelected = value;
                OnPropertyChanged(nameof(IsFancyBetsTabSelected));
            }
        }

        private List<Runner> runners;

        public List<Runner> Runners
        {
            get => runners;
            set
            {
                // Reference equality: reassigning the same list raises nothing. That is why
                // FillBook raises Runners itself after updating the list in place.
                if (Equals(Runners, value))
                {
                    return;
                }

                runners = value;
                OnPropertyChanged(nameof(Runners));
            }
        }

        private List<FancyMarket> fancyRunners = new List<FancyMarket>();

        public List<FancyMarket> FancyRunners
        {
            get => fancyRunners;
            set
            {
                // FillFancy edits this list in place rather than replacing it, so it raises
                // FancyRunners by hand.
                if (Equals(FancyRunners, value))
                {
                    return;
                }

                fancyRunners = value;
                OnPropertyChanged(nameof(FancyRunners));
            }
        }

        private List<Runner> changedRunners;

        public List<Runner> ChangedRunners
        {
            get => changedRunners;
            set
            {
                if (Equals(ChangedRunners, value))
                {
                    return;
                }

                changedRunners = value;
                OnPropertyChanged(nameof(ChangedRunners));
            }
        }

        private List<Order> currentBets = new List<Order>();

        public List<Order> CurrentBets
        {
            get => currentBets;
            set
            {
                if (Equals(CurrentBets, value))
                {
                    return;
                }

                // MatchedCounter reads CurrentBets, so it is raised together with it.
                currentBets = value;
                OnPropertyChanged(nameof(MatchedCounter));
                OnPropertyChanged(nameof(CurrentBets));
            }
        }

        private List<Order> currentFancyBets = new List<Order>();

        public List<Order> CurrentFancyBets
        {
            get => currentFancyBets;
            set
            {
                if (Equals(CurrentFancyBets, value))
                {
                    return;
                }

                currentFancyBets = value;
                OnPropertyChanged(nameof(CurrentFancyBets));
            }
        }

        /// <summary>
        /// Stands for the combined selection when dutching; IsDutchUsed reads its Name.
        /// </summary>
        Runner dutchRunner = new Runner();

        public string MatchedCounter
        {
            get
            {

                // Only a null CurrentBets makes this string null and gives the zero text. An empty
                // list gives "(Matched: 0 )".
                if (string.IsNullOrEmpty(CurrentBets?.Count.ToString()))
                {
                    return "( Matched: 0 )";
                }
                else
                {
                    return "(Matched: " + CurrentBets?.Count.ToString() + " )";
                }
            }
        }

        private bool navigatedFromBets;

        public bool NavigatedFromBets
        {
            get => navigatedFromBets;
            set
            {
                if (navigatedFromBets == value)
                    return;
                navigatedFromBets = value;
                OnPropertyChanged(nameof(NavigatedFromBets));
            }
        }


        private bool isManuallySuspended;

        /// <summary>
        /// True for 30 seconds after a Soccer market reopens from suspension; PlaceBet and
        /// PlaceFancyBet refuse bets while it is set.
        /// </summary>
        private bool IsManuallySuspended
        {
            get => isManuallySuspended;
            set
            {
                if (isManuallySuspended == value)
                    return;
                isManuallySuspended = value;
                OnPropertyChanged(nameof(IsManuallySuspended));
            }
        }

        /// <summary>
        /// One-shot timer that clears IsManuallySuspended; a new one is made on each reopening.
        /// </summary>
        private Timer ExtraSuspensionTimer;

        public ExchangeMarketViewModel(Market market)
        {
            Market = market;
            ChangedRunners = new List<Runner>();
            // Must exist before StartUpdates, because a cached book filled there sets Status, and
            // setting Status appends to this list.
            MarketStatusHistory = new List<MarketStatus>();

            // StartUpdates is async void. The constructor resumes at its first await, so the book
            // subscription, score and fancy setup may finish after construction.
            StartUpdates();
            // Fires at once and then every second, recomputing the time left until the event
            // starts.
            _timer = Observable.Timer(TimeSpan.Zero, TimeSpan.FromSeconds(1))
              .Subscribe(_ =>
              {
                  if (Market.Event != null)
                  {
                      // Example: start at 18:30:00 and now 17:15:20 gives 01:14:40. The custom
                      // format prints no sign, so a "-" is prefixed once the start has passed. The
                      // hh field holds only the hours within a day, so days are not shown.
                      var ts = Market.Event.StartTime - DateTime.Now;
                      try
                      {
                          Countdown = (ts < TimeSpan.Zero ? "-" : "") +
                                      ts.ToString(@"hh\:mm\:ss");
                      }
                      catch (Exception)
                      {
                      }
                  }
              });
        }

        /// <summary>
        /// Checks if markets is fancy and shows fancy if needed.
        /// </summary>
        void ShowFancyMarkets()
        {
            // Fancy markets are used only on the Match Odds market of a cricket event; every other
            // market leaves ShowFancy false and does no fancy setup.
            ShowFancy = Market.Event.TypeId == EventType.Cricket && Market.Name == "Match Odds";
            if (ShowFancy)
            {
                // The channel name is the word Fancy, a space and the market id.
                _fancyChannel = "Fancy " + Market.Id;

                //get fancy from redis.  
                var book = Redis.Get<List<FancyMarket>>(Redis.DefaultCache, _fancyChannel);
                // Fills from the cached snapshot first, so the list shows before the first channel
                // message arrives.
                if (book != null) FillFancy(book);


                //subscribe to redis channel
                Redis.Subscriber.SubscribeAsync(_fancyChannel, (c, m) =>
                {
                    // Each message carries the full fancy list as JSON and goes through the same
                    // merge as the snapshot.
                    var book = Newtonsoft.Json.JsonConvert.DeserializeObject<List<FancyMarket>>(m);
                    FillFancy(book);
                });

                // Ask for fancy subscription by publishing marketid to obderix subscribe channel
                Redis.DefaultCache.Publish("obderix subscribe", Market.Id);

                //update current fancy bets after subscription
                UpdateCurrentFancyBets();
            }

        }


        /// <summary>
        /// Merges a full fancy list into FancyRunners. Kept entries stay the same objects and keep
        /// their ShowRunPositions, while taking every other writable value from the book. Example:
        /// FancyRunners A and B with a book of B and C. A is removed, B is updated in place and
        /// dropped from the book, and C alone is left to be added, so the list change is raised.
        /// </summary>
        private void FillFancy(List<FancyMarket> book)
        {
            var fancyLimit = RedisSettingsClient.GetFancyCricketProfitLossLimit();
            // Every entry gets the same cricket fancy limit before the merge, so the copy loop
            // carries it into kept entries too.
            book.ForEach(r => r.ProfitLossLimit = fancyLimit);

            int notUpdated = 0;

            List<FancyMarket> removed = new List<FancyMarket>();

            //go threw current runners, update them threw the book or add them to the list of removed runners
            foreach (var fancyRunner in FancyRunners)
            {
                // Find returns the first entry with a matching Id.
                var changedRunner = book.Find(r => r.Id == fancyRunner.Id);
                if (changedRunner == null)
                {
                    removed.Add(fancyRunner);
                }
                else
                {
                    foreach (var prop in typeof(FancyMarket).GetProperties())
                    {
                        // Skipping ShowRunPositions keeps the flag set from CurrentFancyBets
                        // through the copy.
                        if (prop.CanWrite && prop.Name != "ShowRunPositions")
                            prop.SetValue(fancyRunner, prop.GetValue(changedRunner));
                    }

                    // Removing the matched entry leaves only new ids in the book for the loops
                    // below.
                    book.Remove(changedRunner);

                }
            }


            //go threw book and count fancies that aren't in list
            foreach (var fancyRunner in book)
            {

                // Counts new entries to decide whether the list change is raised; entries named
                // TOTAL ODD or Ball Run do not count.
                if (FancyRunners.Find(r => r.Id == fancyRunner.Id) == null && !fancyRunner.Name.Contains("TOTAL ODD") && !fancyRunner.Name.Contains("Ball Run"))
                {
                    notUpdated++;
                }
            }

            //remove deleted fancies
            removed.ForEach(r => FancyRunners.Remove(r));

            //go threw book and check for every fancy record if it's in current bet, then add them to list

            foreach (var market in book)
            {
                // A new entry shows run positions when any fancy bet's MarketId equals the market
                // id, a dash and this entry's id.
                market.ShowRunPositions = CurrentFancyBets.Any(b => b.MarketId == Market.Id + "-" + market.Id);
                // Entries whose names contain TOTAL ODD, Ball Run, (Mini) or (mini) are never
                // added.
                if (!market.Name.Contains("TOTAL ODD")
                    && !market.Name.Contains("Ball Run")
                    && !market.Name.Contains("(Mini)")
                    && !market.Name.Contains("(mini)"))
                {
                    FancyRunners.Add(market);
                }


            }

            //if list is changed, fire event
            if (removed.Any() || notUpdated > 0)
                OnPropertyChanged(nameof(FancyRunners));



        }

        /// <summary>
        /// Callback handed to the book channel subscription; every message goes to FillBook.
        /// </summary>
        private void OnFillBook(MarketBook book)
        {
            FillBook(book);
        }

        /// <summary>
        /// Appends only the bets beyond the count already held, so it depends on the server
        /// returning earlier bets first and in the same order. Example: 3 held and 5 returned adds
        /// the last 2; a shorter reply adds none.
        /// </summary>
        public async Task UpdateCurrentBets()
        {
            var response = await PelbeNoProvider.GetCurrentBets(Market.Id);
            var skip = CurrentBets.Count;
            CurrentBets.AddRange(response.Skip(skip));
            // In a To Be Placed market each runner sums only the IfWin of bets on itself.
            if (Market.Name == "To Be Placed")
            {
                Runners.ForEach(r =>
                    r.IfWin = CurrentBets.Where(o => o.SelectionId == r.Id).ToList().Sum(o => o.IfWin));
            }
            else
            {
                // A null Runners returns without raising CurrentBets.
                if (Runners == null)
                    return;
                Runners.ForEach(r =>
                {
                    // IfWin here is the outcome if this runner wins: bets on it pay their IfWin,
                    // and bets on other runners pay their IfLose. Example: one back on A with
                    // IfWin 150 and IfLose -100 gives A 150 and B -100.
                    r.IfWin = CurrentBets.Sum(o => o.SelectionId == r.Id ? o.IfWin : o.IfLose);
                });
            }

            OnPropertyChanged(nameof(CurrentBets));
        }

        /// <summary>
        /// Appends fancy bets the same way, by skipping the count already held. It then refreshes
        /// each entry's ShowRunPositions, matching bets whose MarketId is the market id, a dash and
        /// the fancy id.
        /// </summary>
        public async Task UpdateCurrentFancyBets()
        {
            var response = await PelbeNoProvider.GetFancyBets(Market.Id);
            var skip = CurrentFancyBets.Count;
            CurrentFancyBets.AddRange(response.Skip(skip));
            foreach (var item in FancyRunners)
            {
                item.ShowRunPositions = CurrentFancyBets.Any(b => b.MarketId == Market.Id + "-" + item.Id);

            }
        }

        /// <summary>
        /// Loads runners from the cached market info, sets their profit-loss limits and starts
        /// loading current bets; any exception gives false.
        /// </summary>
        private bool GetRunnersFromRedis()
        {
            try
            {
                // Runners come from the cached market info, made ready for dutching before they are
                // handed to Runners, whose change has the page build the rows once. A missing key
                // leaves Runners null and makes this return false.
                var runners = Redis.Get<MarketInfo>(Redis.DefaultCache, "Market:" + Market.Id + ":info")?.Runners;
                if (Market.AllowDutching)
                    runners?.ForEach(r => r.IsSelected = false);
                Runners = runners;
                if (Runners != null)
                {
                    if (Market.AllowDutching)
                    {
                        // WhenAnyValue also emits the current value on subscribe, so
                        // UpdateDutchRunner runs once per runner here and then again on every
                        // selection change.
                        Runners.ForEach(r =>
                        {
                            r.WhenAnyValue(x => x.IsSelected).Subscribe(
                                b =>
                                {
                                    UpdateDutchRunner();
                                });
                        });
                    }


                    // Each listed type id reads its limit from its own setting; other types keep
                    // the runners' limits as loaded.
                    switch (Market.Event.TypeId)
                    {
                        case "1":
                            {
                                Runners.ForEach(r => r.ProfitLossLimit = RedisSettingsClient.GetFootballProfitLossLimit());
                                break;
                            }
                        case "2":
                            {
                                Runners.ForEach(r => r.ProfitLossLimit = RedisSettingsClient.GetTennisProfitLossLimit());
                                break;
                            }
                        case "4":
                            {
                                Runners.ForEach(r => r.ProfitLossLimit = RedisSettingsClient.GetCricketProfitLossLimit());
                                break;
                            }
                        case "7":
                            {
                                Runners.ForEach(r => r.ProfitLossLimit = RedisSettingsClient.GetHorseRaceProfitLossLimit());
                                break;
                            }
                        case "4339":
                            {
                                Runners.ForEach(r => r.ProfitLossLimit = RedisSettingsClient.GetGreyhoundProfitLossLimit());
                                break;
                            }

                    }

                    // Not awaited, so this method returns before the bets arrive. Failures inside
                    // it after its first await do not reach the catch below.
                    UpdateCurrentBets();
                }

                return Runners != null;
            }
            catch (Exception)
            {
                // Any exception, such as a missing Event, returns false; when called from
                // FillBook, FillBook then throws.
                return false;               
            }
           
        }

        private void FillBook(MarketBook book)
        {
            // The cast truncates the matched amount to a whole number. It is set first, so
            // GetCombinedMarketStatus compares against this book's total.
            TotalMatched = (int)book.MarketDefinition.TotalMatched;
            Status = GetCombinedMarketStatus(book);
            IsInPlay = book.MarketDefinition.IsInplay;
            NWinners = book.MarketDefinition.NWinners;

            // Runners are loaded lazily on the first book. Failing to load them aborts the update
            // with an exception. Books come in on several threads, so only one of them loads the
            // list that the rows and every later update share.
            lock (_runnersLock)
            if (Runners == null && !GetRunnersFromRedis())
            {
                throw new Exception("Failed to access the market");
            }

            // Each book runner is matched by Id and updated in place, so bound rows keep their
            // objects. Runners is raised below because the list itself is unchanged.
            book.Runners.ForEach(r =>
            {
                Runners.Find(x => x.Id == r.Id).Update(r);
            });

            OnPropertyChanged(nameof(Runners));
            // RunnersUpdated is raised after every book, even one with no runner changes.
            RunnersUpdated?.Invoke(this, EventArgs.Empty);

            // Dutch prices are recomputed from the new runner prices.
            UpdateDutchOdds();
        }

        /// <summary>
        /// An Open feed status is downgraded to Inactive when the total matched is below
        /// MaxBetfairMatched and either below MinBetfairMatched or the market is not in play and
        /// starts more than 5 minutes from now. Example with Min 1000 and Max 5000: matched 3000,
        /// not in play, starting in 10 minutes gives Inactive, and starting in 3 minutes gives
        /// Open. Matched 500 gives Inactive even in play, and matched 6000 gives Open.
        /// </summary>
        private MarketStatus GetCombinedMarketStatus(MarketBook book)
        {
            if (book.MarketDefinition.Status == MarketStatus.Open)
            {
                var limitation = PelbeNoProvider.SportLimitations[Market.Event.TypeId];
                if (limitation.MaxBetfairMatched > TotalMatched)
                {
                    if (limitation.MinBetfairMatched > TotalMatched || (!book.MarketDefinition.IsInplay && Market.Event.StartTime > DateTime.Now.AddMinutes(5)))
                    {
                        return MarketStatus.Inactive;
                    }
                }
            }
            return book.MarketDefinition.Status;
        }

        /// <summary>
        /// IfWinCurrent and IfWinOther are the current outcomes if this runner wins and if it
        /// loses. Returns false without placing when busy, held after a suspension, past a race's
        /// closing time, over the limit, or when the order is refused.
        /// </summary>
        public async Task<bool> PlaceBet(Order order, int IfWinCurrent, int IfWinOther)
        {
            // A call made while another is in flight, including during its delay, returns false at
            // once.
            if (IsBusy)
                return false;
            if (IsManuallySuspended)
            {
                IsBusy = false;
                await Application.Current.MainPage.DisplayAlert("Bet isn't placed", "Please wait 30 seconds after suspension ends.", "OK");

                return false;
            }

            Device.BeginInvokeOnMainThread(() => IsBusy = true);

            // Types without a case keep a limit of 0, so any bet whose two outcomes are not both
            // zero is rejected.
            var profitLossLimit = 0;
            switch (Market.Event.TypeId)
            {
                case "1":
                    {
                        profitLossLimit = RedisSettingsClient.GetFootballProfitLossLimit();
                        break;
                    }
                case "2":
                    {
                        profitLossLimit = RedisSettingsClient.GetTennisProfitLossLimit();
                        break;
                    }
                case "4":
                    {
                        profitLossLimit = RedisSettingsClient.GetCricketProfitLossLimit();
                        break;
                    }
                case "7":
                    {
                        profitLossLimit = RedisSettingsClient.GetHorseRaceProfitLossLimit();

                        // Minutes since the start; betting closes once this reaches the setting.
                        // Example: with a setting of 2, a start 2.5 minutes ago closes it.
                        var raceTiming = DateTime.Now - Market.Event.StartTime;
                        var closingHorseRacingBoardTime = RedisSettingsClient.GetHorseRaceBettingTime();
                        if (raceTiming.TotalMinutes >= closingHorseRacingBoardTime)
                        {
                            Device.BeginInvokeOnMainThread(() => IsBusy = false);
                            await Application.Current.MainPage.DisplayAlert("Bet isn't placed", "Betting is closed.", "OK");
                            return false;
                        }
                        break;
                    }
                case "4339":
                    {
                        profitLossLimit = RedisSettingsClient.GetGreyhoundProfitLossLimit();
                        var raceTiming = DateTime.Now - Market.Event.StartTime;
                        var closingGreyhoundBoardTime = RedisSettingsClient.GetGreyhoundBettingTime();
                        if (raceTiming.TotalMinutes >= closingGreyhoundBoardTime)
                        {
                            Device.BeginInvokeOnMainThread(() => IsBusy = false);
                            await Application.Current.MainPage.DisplayAlert("Bet isn't placed", "Betting is closed.", "OK");

                            return false;
                        }

                        break;
                    }

            }


            int ifWinBack = 0;
            int ifLoseBack = 0;
            int ifWin = 0;
            int ifLose = 0;
            if (order.Side == OrderSide.Back)
            {
                // The back side wins (price - 1) * size and risks size. Example: price 2.5, size
                // 100 gives a win of 150 and a loss of -100. The lay side negates both: it risks
                // the win and takes the size when the runner loses. Casts truncate toward zero.
                ifWinBack = (int)((order.Price - 1) * order.Size);
                ifLoseBack = -(int)order.Size;
            }
            else
            {
                ifWinBack = (int)((order.Price - 1) * order.Size * -1);
                ifLoseBack = (int)order.Size;
            }

            // Example: a back at 2.5 for 100 gives 150 and -100. With IfWinCurrent 200 and
            // IfWinOther -50 the totals are 350 and -150, so a limit of 300 rejects the bet on the
            // 350.
            ifWin = ifWinBack + IfWinCurrent;
            ifLose = ifLoseBack + IfWinOther;

            if (Math.Abs(ifWin) > profitLossLimit || Math.Abs(ifLose) > profitLossLimit)
            {
                Device.BeginInvokeOnMainThread(() => IsBusy = false);
                await Application.Current.MainPage.DisplayAlert("Bet isn't placed", "Profit lost is over limit of " + profitLossLimit.ToString(), "OK");
                return false;
            }


            // Toss markets skip the delay. Other markets of the three listed types wait their
            // type's setting in seconds, with IsBusy still set.
            if (Market.Name != "To Win the Toss")
            {
                switch (Market.Event.TypeId)
                {
                    case "1":
                        {
                            await Task.Delay(RedisSettingsClient.GetFootballBetDelay() * 1000);
                            break;
                        }
                    case "2":
                        {
                            await Task.Delay(RedisSettingsClient.GetTennisBetDelay() * 1000);
                            break;
                        }
                    case "4":
                        {
                            await Task.Delay(RedisSettingsClient.GetCricketBetDelay() * 1000);
                            break;
                        }


                }
            }

            bool isPlaced = false;
            try
            {
                // A refused order leaves false; an exception is shown to the user and also leaves
                // false.
                isPlaced = await PelbeNoProvider.PlaceOrderAsync(order);
            }
            catch (Exception ex)
            {
                await Application.Current.MainPage.DisplayAlert("Bet isn't placed", ex.Message, "OK");
            }

            if (isPlaced)
            {
                // Refreshes CurrentBets and the runners' IfWin values, so the next limit check
                // includes this bet.
                await UpdateCurrentBets();

                OnPropertyChanged(nameof(CurrentBets));
                OnPropertyChanged(nameof(MatchedCounter));

            }
            Device.BeginInvokeOnMainThread(() => IsBusy = false);
            return isPlaced;
        }

        /// <summary>
        /// Follows the same guard and placement flow as PlaceBet but has no profit-loss check; only
        /// non-toss cricket markets wait, using the fancy delay setting.
        /// </summary>
        public async Task<bool> PlaceFancyBet(FancyOrder order)
        {
            if (IsBusy)
                return false;
            if (IsManuallySuspended)
            {
                IsBusy = false;
                await Application.Current.MainPage.DisplayAlert("Bet isn't placed", "Please wait 30 seconds after suspension ends.", "OK");

                return false;
            }

            IsBusy = true;
            if (Market.Name != "To Win the Toss" && Market.Event.TypeId == EventType.Cricket)
            {
                await Task.Delay(RedisSettingsClient.GetCricketFancyBetDelay() * 1000);
            }

            bool isPlaced = false;
            try
            {
                isPlaced = await PelbeNoProvider.PlaceFancyOrderAsync(order);
            }
            catch (Exception ex)
            {
                await Application.Current.MainPage.DisplayAlert("Bet isn't placed", ex.Message, "OK");
            }
            

            if (isPlaced)
            {
                // The refresh also updates the ShowRunPositions flags of the fancy entries.
                await UpdateCurrentFancyBets();
                OnPropertyChanged(nameof(CurrentFancyBets));

            }
            IsBusy = false;
            return isPlaced;
        }

        /// <summary>
        /// Places one order covering every selected runner, with no busy, suspension or limit
        /// check.
        /// </summary>
        public async Task<bool> PlaceDutchBet(OrderSide side, decimal price, decimal size)
        {
            var order = new DutchBet();

            order.MarketId = Market.Id;
            order.Side = side;
            // Adds back the 1 that UpdateDutchOdds subtracts from the dutch runner's prices.
            // Example: prices 3.0 and 6.0 combine to 2.00, shown as 1.00, and 1.00 + 1 sends 2.00.
            order.Price = price + 1;
            order.Size = size;
            // The selection is read again here, so it matches the runners selected at the moment
            // of placing.
            SelectedRunners = Runners.FindAll(r => r.IsSelected == true);
            order.Selections = SelectedRunners.Select(r => new DutchSelection { Id = r.Id, Name = r.Name }).ToList();

            bool isPlaced = await PelbeNoProvider.PlaceDutchOrderAsync(order);
            if (isPlaced)
            {
                // On success it switches away from the fancy bets tab, refreshes current bets and
                // reloads funds.
                IsFancyBetsTabSelected = false;
                await UpdateCurrentBets();

                //update funds
                await PelbeNoProvider.UpdateFundsAsync();

            }

            return isPlaced;
        }

        /// <summary>
        /// Stops only the countdown; the Redis subscriptions stay open until StopUpdates.
        /// </summary>
        public void Close()
        {
            _timer.Dispose();
        }

        /// <summary>
        /// For Soccer events, records each status and starts the 30-second hold when a suspended
        /// market reopens.
        /// </summary>
        void CheckBetDelay()
        {
            if (Market.Event.TypeId == EventType.Soccer)
            {
                MarketStatusHistory.Add(Status);
                // Only a change from Suspended to Open starts the hold. Example: for the history
                // Open, Suspended, Open, the newest entry is Open and the one before it is
                // Suspended.
                if (OldMarketStatus == MarketStatus.Suspended && Status == MarketStatus.Open)
                {
                    IsManuallySuspended = true;
                    // Each such change creates and starts a new timer.
                    ExtraSuspensionTimer = new Timer();
                    ExtraSuspensionTimer.Interval = 30000; // 30 second
                    ExtraSuspensionTimer.AutoReset = false;
                    ExtraSuspensionTimer.Elapsed += ExtraSuspensionTimer_Elapsed;
                    ExtraSuspensionTimer.Start();

                }
            }
        }

        /// <summary>
        /// System.Timers.Timer without a synchronizing object raises this on a thread-pool thread,
        /// not the UI thread.
        /// </summary>
        void ExtraSuspensionTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            IsManuallySuspended = false;
        }



        /// <summary>
        /// Opens the book feed, fills a cached book if runners load, and then sets up the score and
        /// fancy feeds.
        /// </summary>
        public async void StartUpdates()
        {
            // Example: a market with id M1 named To Win the Toss uses Market:M1:toss; other
            // markets use Market:M1:book.
            _bookChannel = "Market:" + Market.Id + ":"
                + (Market.Name == "To Win the Toss" ? "toss" : "book");

            //get toss and dutch if possible
            if(GetRunnersFromRedis()) 
            Redis.Get<MarketBook>(Redis.DefaultCache, _bookChannel).Do(FillBook);


            // Subscribe to book events and fill it on every callback
            await Redis.Subscribe<MarketBook>(_bookChannel, OnFillBook);

            // Ask for book feeds by publishing marketid to pelbeno subscribe channel
            if (Market?.Id != null)
            {
                // Published only after the subscription has completed, so books sent in reply
                // arrive to an existing subscription.
                Redis.Subscriber.Publish("pelbeno subscribe", Market.Id);
            }

            // The score and fancy setup run only once the subscribe await has completed.
            SubscribeScore();

            ShowFancyMarkets();

        }


        // Subscribe to score on runners provider
        void SubscribeScore()
        {
            // Only Soccer events get a score feed; for others _scoreChannel stays null.
            if (Market.Event.TypeId == EventType.Soccer)
            {
                var eventId = Market.Event.Id;

                _scoreChannel = "Score:" + eventId;

                Redis.GetAndSubscribe<DtoScore>(Redis.DefaultCache, _scoreChannel, dtoScore =>
                {
                    // Null payloads are ignored.
                    if (dtoScore != null)
                    {
                        LazyAnotarLogger.Value.Verbose("{@Score}",new[] {dtoScore });
                        // Mapster copies the DTO's matching values onto the existing EventUpdates
                        // object, so bindings stay on the same instance.
                        dtoScore.Adapt(EventUpdates);

                        // Details already held are kept, and only entries past that count are
                        // appended. Example: 3 held and 5 in the DTO appends entries 3 and 4.
                        int lastUpdateCount = EventUpdates.Details.Count;
                        if (dtoScore.UpdateDetails != null)
                        {
                            if (dtoScore.UpdateDetails.Count > lastUpdateCount)
                            {
                                for (int i = lastUpdateCount; i < dtoScore.UpdateDetails.Count; i++)
                                {
                                    var updateDetail = dtoScore.UpdateDetails[i];
                                    // Time only moves forward, taking the latest detail time seen.
                                    if (updateDetail.Time > EventUpdates.Time)
                                    {
                                        EventUpdates.Time = updateDetail.Time;
                                    }
                                    EventUpdates.Details.Add(updateDetail);
                                }
                            }
                        }
                    }
                });


                // Asks the score feed to publish this event.
                Redis.DefaultCache.Publish("score subscribe", eventId);
            }
        }

        /// <summary>
        /// Unsubscribes the book channel, and the score and fancy channels only when they were set
        /// up (Do skips null), then stops the countdown.
        /// </summary>
        public void StopUpdates()
        {
            Redis.Subscriber.UnsubscribeAsync(_bookChannel);
            _scoreChannel.Do(x => Redis.Subscriber.UnsubscribeAsync(x));
            _fancyChannel.Do(x => Redis.Subscriber.UnsubscribeAsync(x));
            _timer.Dispose();
        }


        /// <summary>
        /// Raises IsDutchUsed too, because it reads this runner's Name.
        /// </summary>
        public Runner DutchRunner
        {
            get => dutchRunner;
            set
            {
                if (Equals(dutchRunner, value))
                {
                    return;
                }

                dutchRunner = value;
                OnPropertyChanged(nameof(IsDutchUsed));
                OnPropertyChanged(nameof(DutchRunner));
            }
        }


        string _dutchRunnerFullName;

        public string DutchRunnerFullName
        {
            get => _dutchRunnerFullName;
            set
            {
                if (String.Equals(_dutchRunnerFullName, value, StringComparison.Ordinal))
                    return;
                _dutchRunnerFullName = value;
                OnPropertyChanged(nameof(DutchRunnerFullName));
            }
        }

        private List<Runner> selectedRunners;

        private List<Runner> SelectedRunners
        {
            get => selectedRunners;
            set
            {
                if (Equals(SelectedRunners, value))
                {
                    return;
                }

                selectedRunners = value;
                OnPropertyChanged(nameof(SelectedRunners));
            }
        }

        /// <summary>
        /// Name is null when fewer than two runners are selected, so this is false then. Types
        /// other than the two named in GetDutchNames get an empty name, which still counts as used.
        /// </summary>
        public bool IsDutchUsed => DutchRunner.Name != null;
        /// <summary>
        /// Runs on every selection change. It rebuilds the selected list, names the dutch runner
        /// when two or more runners are selected, and recomputes its prices.
        /// </summary>
        void UpdateDutchRunner()
        {

            SelectedRunners = Runners.FindAll(r => r.IsSelected == true);
            DutchRunner.Name = SelectedRunners.Count() > 1 ? GetDutchNames() : null;
            UpdateDutchOdds();
            // DutchRunner is raised by hand because only its contents changed, not the object.
            OnPropertyChanged(nameof(DutchRunner));

        }

        /// <summary>
        /// Builds the short combined name it returns and, as a side effect, the long
        /// DutchRunnerFullName, for the two type ids that have a case.
        /// </summary>
        private string GetDutchNames()
        {
            DutchRunnerFullName = string.Empty;
            switch (Market.Event.TypeId)
            {
                case "7":
                    {
                        foreach (var runner in SelectedRunners)
                        {
                            // Example: cloth numbers 3 and 7 give the full name "3. NameA + 7.
                            // NameB" and the short name "3+7".
                            DutchRunnerFullName += runner.ClothNumber + ". " + runner.Name;
                            if (runner != SelectedRunners.Last())
                            {
                                DutchRunnerFullName += " + ";
                            }
                        }
                        return string.Join("+", SelectedRunners.Select(r => r.ClothNumber));

                    }

                case "4339":
                    {
                        // The short name takes the leading digits of each runner name, and a name
                        // without them contributes an empty part. Example: "2 Swift" and "5 Dash"
                        // give "2+5".
                        Regex rgx = new Regex("^\\d+");

                        foreach (var runner in SelectedRunners)
                        {
                            DutchRunnerFullName += runner.Name;
                            if (runner != SelectedRunners.Last())
                            {
                                DutchRunnerFullName += " + ";
                            }
                        }
                        return string.Join("+", SelectedRunners.Select(r => rgx.Match(r.Name).Value));

                    }

            }
            // Other types get an empty name and leave DutchRunnerFullName empty.
            return "";
        }

        /// <summary>
        /// The combined price is the reciprocal of the summed reciprocals of the best prices,
        /// rounded to 2 places, minus 1. Example: back prices 3.0 and 6.0 give 1/3 + 1/6 = 0.5, so
        /// 2.00 and a stored 1.00.
        /// </summary>
        private void UpdateDutchOdds()
        {

            if (!IsDutchUsed)
                return;


            try
            {
                DutchRunner.BackPrices[0].Price = Math.Round(1 / SelectedRunners.Sum(r => 1 / r.BackPrices[0].Price),
                    2) - 1;

            }
            catch (Exception)
            {
                // Any failure, such as a runner with no best price, sets 0.
                DutchRunner.BackPrices[0].Price = 0;
            }

            try
            {
                // The lay side uses the same formula on the best lay prices.
                DutchRunner.LayPrices[0].Price = Math.Round(1 / SelectedRunners.Sum(r => 1 / r.LayPrices[0].Price),
                    2) - 1;

            }
            catch (Exception)
            {
                DutchRunner.LayPrices[0].Price = 0;
            }


        }


    }
}
