/*
 * Static client for the betting backend: it logs in, keeps the session token, password, balance
 * and sport limits in static state, and wraps most remote calls so the exceptions they catch
 * become an alert plus an empty or false result. Two HTTP stacks run side by side: the RestSharp
 * client gets the token through its authenticator, and the Flurl calls attach Token on each
 * request, so authenticated calls need a successful Login first. The refresh methods fill the
 * shared observable collections CurrentBets and MarketStatements and update Funds, and
 * UpdateProfitLossAsync uses that balance to work out running balances.
 */
using DrawManager.Models;
using DynamicData;
using GalvoBex.Models;
using Flurl;
using Flurl.Http;
using Newtonsoft.Json;
using RestSharp;
using RestSharp.Authenticators;
using ServiceStack;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Xamarin.Forms;
using JsonObject = ServiceStack.Text.JsonObject;

namespace GalvoBex.Business
{
    static class PelbeNoProvider
    {
        public static string Token { get; set; }
        /// <summary>
        /// Created once and then changed in place by UpdateFundsAsync, so any holder of this
        /// instance sees the new balance and exposure.
        /// </summary>
        public static Funds Funds { get; set; } = new Funds();
        public static string Password { get; set; }
        public static string Message { get; set; }
        public static bool IsLoggedIn { get; set; }
        /// <summary>
        /// The backend base address comes from the GALVOBEX_BACKEND environment variable when it is
        /// set, otherwise from the built-in default; both the RestSharp client and every Flurl call
        /// build their URLs from it.
        /// </summary>
        private static readonly string RestBase = Environment.GetEnvironmentVariable("GALVOBEX_BACKEND") ?? "https://exchange-backend.example/api";

        /// <summary>
        /// Shared by the login, fancy-order, draw-order and password calls; its Authenticator is
        /// replaced by SetClientAuthenticator, so those calls carry whatever token was set last.
        /// </summary>
        private static readonly RestClient _restClient = new RestClient(RestBase);

        /// <summary>
        /// Public static collections that refresh methods clear and refill in place, so anything
        /// bound to them sees the changes without getting a new instance.
        /// </summary>
        public static ObservableCollection<CurrentBetRecord> CurrentBets = new ObservableCollection<CurrentBetRecord>();
        public static ObservableCollection<MarketStatement> MarketStatements = new ObservableCollection<MarketStatement>();
                

        /// <summary>
        /// Keyed by EventTypeId and replaced on each successful Login; it is null until the first
        /// login.
        /// </summary>
        public static Dictionary<string, SportLimitation> SportLimitations { get; private set; }

        /// <summary>
        /// Posts the credentials as form parameters, with null sent as empty, and takes the session
        /// token and sport limits from response headers rather than from the body.
        /// </summary>
        public static async Task<bool> Login(string userName, string password)
        {
            var req = new RestRequest("client/login", Method.POST);
            req.AddParameter("login", userName ?? string.Empty);
            req.AddParameter("password", password ?? string.Empty);

            var res = _restClient.Execute(req);
            // A non-200 reply throws with the JSON body's "Message" field, or with RestSharp's
            // ErrorMessage when that field is missing; no login state is changed in that case.
            if (res.StatusCode != HttpStatusCode.OK)
            {
                throw new Exception(JsonObject.Parse(res.Content)?.Child("Message") ?? res.ErrorMessage);
            }

            // First throws InvalidOperationException if the reply has no Authorization header, and
            // login state is then left unset.
            Token = res.Headers.First(h => h.Name == "Authorization").Value.ToString();

            // Must run before any RestSharp call that needs authentication, since those requests
            // get the token only through the client's authenticator.
            SetClientAuthenticator(Token);

            IsLoggedIn = true;
            // The body is kept as the welcome message with every double quote removed, so a JSON
            // string such as "Hi" is stored as Hi.
            Message = res.Content.Replace("\"", "");
            Password = password;
            // The SportLimitations header holds a JSON list; ToDictionary throws if two entries
            // share an EventTypeId.
            SportLimitations = res.Headers.First(h => h.Name == "SportLimitations").Value.ToString()
                .FromJson<List<SportLimitation>>().ToDictionary(l => l.EventTypeId, l => l);
            
            return true;
        }

        

        /// <summary>
        /// Only clears the flag; Token, Password and the authenticator keep their values.
        /// </summary>
        public static bool Logout()
        {
            IsLoggedIn = false;
            return true;            
        }

        /// <summary>
        /// Every later request on _restClient carries this token in its Authorization header until
        /// it is called again.
        /// </summary>
        public static void SetClientAuthenticator(string token)
        {
            _restClient.Authenticator = new OAuth2AuthorizationRequestHeaderAuthenticator(token);
        }

        
        /// <summary>
        /// Fetches funds with the bearer token and copies the dynamic JSON fields Item1 and Item2
        /// into Funds as balance and exposure, each cast to int. On an HTTP failure it shows a
        /// short toast and leaves Funds unchanged.
        /// </summary>
        public static async Task UpdateFundsAsync()
        {
            try
            {
                var dynamicResult =
                    (await RestBase.AppendPathSegment("client/funds").WithOAuthBearerToken(Token).GetJsonAsync());
                Funds.Balance = (int)dynamicResult.Item1;
                Funds.Exposure = (int)dynamicResult.Item2;
            }
            catch (FlurlHttpException fle)
            {
                var errorResponse = await fle.GetResponseJsonAsync();
                var message = fle.Message;
                DependencyService.Get<IMessage>().ShortAlert($"Data request is failed. Please check your internet connection.");
                return;
            }
        }


        /// <summary>
        /// The isInplay flag picks the last path segment, "inplay" or "all"; no token is sent, and
        /// a failure gives a toast and an empty list.
        /// </summary>
        public static async Task<List<Market>> GetMarkets(bool isInplay)
        {
            try
            {
                return await RestBase.AppendPathSegment("markets").AppendPathSegment(isInplay ? "inplay" : "all")
                    .GetJsonAsync<List<Market>>();
            }
            catch (FlurlHttpException fle)
            {
                var errorResponse = await fle.GetResponseJsonAsync();
                var message = fle.Message;
                DependencyService.Get<IMessage>().ShortAlert($"Data request is failed. Please check your internet connection.");
                return new List<Market>();
            }
        }

        /// <summary>
        /// Two calls in a row: first all the client's bets, then their distinct market ids posted
        /// to the draw-markets endpoint; with no bets an empty id list is posted.
        /// </summary>
        public static async Task<List<DrawMarket>> GetDrawMarkets()
        {
            try
            {
                var bets = await RestBase.AppendPathSegment("client/bets").WithOAuthBearerToken(Token)
                    .GetJsonAsync<List<Statement>>();

                return await RestBase.AppendPathSegment("client/drawMarkets").WithOAuthBearerToken(Token)
                    .PostJsonAsync(bets.Select(x => x.MarketId).Distinct()).ReceiveJson<List<DrawMarket>>();
            }
            catch (FlurlHttpException fle)
            {
                var errorResponse = await fle.GetResponseJsonAsync();
                var message = fle.Message;
                DependencyService.Get<IMessage>().ShortAlert($"Data request is failed. Please check your internet connection.");
            }

            return new List<DrawMarket>();
        }

        /// <summary>
        /// Returns false after showing a dialog when the server rejects the order; the server's
        /// JSON Message is preferred over the exception's own text.
        /// </summary>
        public static async Task<bool> PlaceOrderAsync(Order order)
        {
            try
            {
                await RestBase.AppendPathSegment("client/placeBet").WithOAuthBearerToken(Token).PostJsonAsync(order);
            }
            catch (FlurlHttpException fle)
            {
                var errorResponse = await fle.GetResponseJsonAsync();
                string message = errorResponse?.Message ?? fle.Message;
                // The message is trimmed from the first "http" up to, but not including, the last
                // "/". For example, with "http" at index 10 and the last "/" at index 40, 30
                // characters go and the last path segment and anything after it stay. If the last
                // "/" comes before "http", Max makes the length 0 and nothing is removed.
                var httpIndex = message.IndexOf("http");
                if (httpIndex != -1)
                {
                    var lastIndex = message.LastIndexOf("/");
                    var withoutAddress = message.Remove(httpIndex, Math.Max(lastIndex - httpIndex, 0));
                    await Application.Current.MainPage.DisplayAlert("Error", withoutAddress, "OK");
                }
                else
                {
                    await Application.Current.MainPage.DisplayAlert("Error", message, "OK");
                }

                return false;
            }

            return true;
        }

        /// <summary>
        /// Uses the RestSharp client, so the token comes from the authenticator set at login. A
        /// non-200 reply is turned into WrongMarketStatusException, so it takes the same dialog
        /// path as a server rejection and returns false.
        /// </summary>
        public static async Task<bool> PlaceFancyOrderAsync(FancyOrder order)
        {
            try
            {
                var request = new RestRequest("orders/placeBetProFancy", Method.POST);
                request.AddJsonBody(order);
                var response = _restClient.Execute(request);

                if (response.StatusCode != HttpStatusCode.OK)
                {
                    throw new WrongMarketStatusException(JsonObject.Parse(response.Content)?.Child("Message") ?? response.ErrorMessage);
                }
            }
            catch (WrongMarketStatusException wmse)
            {
                // Same address trimming as in PlaceOrderAsync.
                var message = wmse.Message;
                var httpIndex = message.IndexOf("http");
                if (httpIndex != -1)
                {
                    var lastIndex = message.LastIndexOf("/");
                    var withoutAddress = message.Remove(httpIndex, Math.Max(lastIndex - httpIndex, 0));
                    await Application.Current.MainPage.DisplayAlert("Error", withoutAddress, "OK");
                }
                else
                {
                    await Application.Current.MainPage.DisplayAlert("Error", message, "OK");
                }

                return false;
            }
            return true;
        }

        /// <summary>
        /// The body is sent as given, serialized as JSON; non-200 replies take the same
        /// WrongMarketStatusException dialog path as fancy orders.
        /// </summary>
        public static async Task<bool> PlaceDrawOrderAsync(object body)
        {
            try
            {
                var request = new RestRequest("/orders/placeDrawBet", Method.POST);
                request.AddJsonBody(body);

                var response = _restClient.Execute(request);

                if (response.StatusCode != HttpStatusCode.OK)
                {
                    throw new WrongMarketStatusException(JsonObject.Parse(response.Content)?.Child("Message") ?? response.ErrorMessage);
                }
            }
            catch (WrongMarketStatusException wmse)
            {
                var message = wmse.Message;
                var httpIndex = message.IndexOf("http");
                if (httpIndex != -1)
                {
                    var lastIndex = message.LastIndexOf("/");
                    var withoutAddress = message.Remove(httpIndex, Math.Max(lastIndex - httpIndex, 0));
                    await Application.Current.MainPage.DisplayAlert("Error", withoutAddress, "OK");
                }
                else
                {
                    await Application.Current.MainPage.DisplayAlert("Error", message, "OK");
                }

                return false;
            }

            return true;
        }

        /// <summary>
        /// Two catch paths share the same address trimming and dialog; in the Flurl path the
        /// server's JSON Message is used only for status 400, and other statuses show the
        /// exception's own message.
        /// </summary>
        public static async Task<bool> PlaceDutchOrderAsync(DutchBet order)
        {
            try
            {
                await RestBase.AppendPathSegment("client/placeDutchBet").WithOAuthBearerToken(Token).PostJsonAsync(order);
            }
            catch (WrongMarketStatusException wmse)
            {
                var message = wmse.Message;
                var httpIndex = message.IndexOf("http");
                if (httpIndex != -1)
                {
                    var lastIndex = message.LastIndexOf("/");
                    var withoutAddress = message.Remove(httpIndex, Math.Max(lastIndex - httpIndex, 0));
                    await Application.Current.MainPage.DisplayAlert("Error", withoutAddress, "OK");
                }
                else
                {
                    await Application.Current.MainPage.DisplayAlert("Error", message, "OK");
                }

                return false;
            }
            catch (FlurlHttpException fle)
            {
                var errorResponse = await fle.GetResponseJsonAsync();

                var message = fle.StatusCode == 400 ? errorResponse?.Message ?? fle.Message : fle.Message;

                var httpIndex = message.IndexOf("http");
                if (httpIndex != -1)
                {
                    var lastIndex = message.LastIndexOf("/");
                    var withoutAddress = message.Remove(httpIndex, Math.Max(lastIndex - httpIndex, 0));
                    await Application.Current.MainPage.DisplayAlert("Error", withoutAddress, "OK");
                }
                else
                {
                    await Application.Current.MainPage.DisplayAlert("Error", message, "OK");
                }

                return false;
            }

            return true;
        }

        /// <summary>
        /// Sends the new password as the JSON body through the authenticated RestSharp client. Only
        /// a 200 reply updates the stored Password; any other status returns false without showing
        /// anything.
        /// </summary>
        public static async Task<bool> ChangePassword(string newPassword)
        {
            var request = new RestRequest("client/changePassword", Method.POST);
            request.AddJsonBody(newPassword);
            var response = await _restClient.ExecuteAsync(request);

            if (response.StatusCode != HttpStatusCode.OK)
            {
                return false;
            }

            Password = newPassword;
            return true;
        }

        // Browse current bets
        public static async Task<List<Order>> GetCurrentBets(string marketId)
        {
            try
            {
                return await RestBase.AppendPathSegment("client/currentOrders")
                    .WithOAuthBearerToken(Token).SetQueryParam("marketId", marketId).GetJsonAsync<List<Order>>();
            }
            catch(FlurlHttpException fle)
            {
                var errorResponse = await fle.GetResponseJsonAsync();
                var message = fle.Message;
                DependencyService.Get<IMessage>().ShortAlert($"Data request is failed. Please check your internet connection.");
                return new List<Order>();
            }
        }


        /// <summary>
        /// Builds the URL by string interpolation rather than AppendPathSegment, and on failure
        /// shows a toast and returns an empty list.
        /// </summary>
        public static async Task<List<DrawMarketPosition>> GetDrawBets(string marketId)
        {
            try
            {
                return await $"{RestBase}/client/drawOrders".WithOAuthBearerToken(Token)
                    .SetQueryParam("marketId", marketId).GetJsonAsync<List<DrawMarketPosition>>();
            }
            catch (FlurlHttpException fle)
            {
                var errorResponse = await fle.GetResponseJsonAsync();
                var message = fle.Message;
                DependencyService.Get<IMessage>().ShortAlert($"Data request is failed. Please check your internet connection.");
                return new List<DrawMarketPosition>();
            }
        }

        /// <summary>
        /// Returns the raw response text without parsing, sends no token, and returns an empty
        /// string after a toast on failure.
        /// </summary>
        public static async Task<string> GetDrawResult(int marketId)
        {

            try
            {
                return await $"{RestBase}/draw/result".AddQueryParam("marketId", marketId).GetStringAsync();
            }
            catch (FlurlHttpException fle)
            {
                var errorResponse = await fle.GetResponseJsonAsync();
                var message = fle.Message;
                DependencyService.Get<IMessage>().ShortAlert($"Data request is failed. Please check your internet connection.");
                return string.Empty;
            }
        }

        /// <summary>
        /// Sets IsFancyOrder on every returned order so callers can tell these apart from orders
        /// fetched by GetCurrentBets.
        /// </summary>
        public static async Task<List<Order>> GetFancyBets(string marketId)
        {
            try
            {
                var json = await RestBase.AppendPathSegment("client/fancyOrders")
                    .WithOAuthBearerToken(Token).SetQueryParam("marketId", marketId).GetJsonAsync<List<Order>>();

                json.ForEach(o => o.IsFancyOrder = true);
                return json;
            }
            catch(FlurlHttpException fle)
            {
                var errorResponse = await fle.GetResponseJsonAsync();
                var message = fle.Message;
                DependencyService.Get<IMessage>().ShortAlert($"Data request is failed. Please check your internet connection.");
                return new List<Order>();
            }
        }

        /// <summary>
        /// Sets the Authorization header by hand with a "Bearer " prefix; the result maps string
        /// keys to decimal positions and is empty after a failure. ConfigureAwait(false) means the
        /// code after the await can resume off the calling context.
        /// </summary>
        public static async Task<Dictionary<string, decimal>> GetRunPositions(string marketId)
        {
            try
            {
                return await $"{RestBase}/orders/runPositions"
                    .AddQueryParam("marketId", marketId)
                    .WithHeader("Authorization", "Bearer " + Token)
                    .GetJsonAsync<Dictionary<string, decimal>>().ConfigureAwait(false);
            }
            catch (FlurlHttpException fle)
            {
                var errorResponse = await fle.GetResponseJsonAsync();
                var message = fle.Message;
                DependencyService.Get<IMessage>()
                    .ShortAlert("Data request is failed. Please check your internet connection.");
                return new Dictionary<string, decimal>();
            }
        }

        /// <summary>
        /// Flattens the per-market response into one CurrentBetRecord per order, copying the
        /// market's event and timing fields onto each record, and then refreshes funds.
        /// </summary>
        public static async Task UpdateCurrentBetsAsync()
        {
            List<OrdersMarket> ordersMarkets = new List<OrdersMarket>();
            try
            {
                ordersMarkets = await RestBase.AppendPathSegment("client/currentOrders")
                    .WithOAuthBearerToken(Token).GetJsonAsync<List<OrdersMarket>>();
            }
            catch (FlurlHttpException fle)
            {
                var errorResponse = await fle.GetResponseJsonAsync();
                var message = errorResponse?.Message ?? fle.Message;
                DependencyService
                    .Get<IMessage>().ShortAlert($"Data request is failed. Please check your internet connection.");
                return;
            }
            // Cleared only after the fetch succeeded, so a failed request keeps the previous
            // records on screen.
            CurrentBets.Clear();
            foreach (var orderMarket in ordersMarkets)
            {
                foreach (var order in orderMarket.Orders)
                {
                    CurrentBets.Add(new CurrentBetRecord
                    {
                        EventName = orderMarket.EventName,
                        EventTypeId = orderMarket.EventTypeId,
                        MarketId = orderMarket.MarketId,
                        MarketName = orderMarket.MarketName,
                        StartTime = orderMarket.StartTime,
                        Order = order
                    });
                }
            }

            await UpdateFundsAsync();
        }

        /// <summary>
        /// Builds the profit/loss statement: bets are grouped by market, turned into statements
        /// through a sports or draw market, extended with cash transactions, sorted newest first
        /// and given running balances that are worked back from the current balance.
        /// </summary>
        public static async Task UpdateProfitLossAsync()
        {
            List<Statement> bets = new List<Statement>();
            List<DbMarket> markets = new List<DbMarket>();
            List<DrawMarket> drawMarkets = new List<DrawMarket>();
            Task<List<Transaction>> transTask;
            Task fundsUpdate;

            try
            {
                // The bets, transactions and funds requests start together; the two market lookups
                // must wait for bets because they post its distinct market ids.
                var taskBets = RestBase.AppendPathSegment("client/bets").WithOAuthBearerToken(Token)
                    .GetJsonAsync<List<Statement>>();
                transTask = RestBase.AppendPathSegment("client/transactions").WithOAuthBearerToken(Token)
                    .GetJsonAsync<List<Transaction>>();
                fundsUpdate = UpdateFundsAsync();

                bets = await taskBets;
                var taskMarkets = RestBase.AppendPathSegment("client/markets").WithOAuthBearerToken(Token)
                    .PostJsonAsync(bets.Select(x => x.MarketId).Distinct()).ReceiveJson<List<DbMarket>>();
                markets = await taskMarkets;

                var taskDMarkets = RestBase.AppendPathSegment("client/drawMarkets").WithOAuthBearerToken(Token)
                    .PostJsonAsync(bets.Select(x => x.MarketId).Distinct()).ReceiveJson<List<DrawMarket>>();
                drawMarkets = await taskDMarkets;
                // Awaited inside the try so a failed transactions request is caught here; it is
                // awaited again later, which only returns the finished result.
                await transTask;
            }
            catch (FlurlHttpException fle)
            {
                var errorResponse = await fle.GetResponseJsonAsync();
                var message = fle.Message;
                DependencyService.Get<IMessage>().ShortAlert($"Data request is failed. Please check your internet connection.");
                return;
            }

            MarketStatements.Clear();
            // For each market-id group the sports market is tried first; only when none matches is
            // a draw market looked up, matching its numeric Id by string. Groups that match
            // neither are dropped.
            var marketStatements = bets.GroupBy(statement => statement.MarketId)
                .Select(g => new { g, market = markets.FirstOrDefault(m => m.Id == g.Key) })
                .Select(b => new { b, drawMarket = b.market == null ? drawMarkets.Find(m => m.Id.ToString() == b.g.Key) : null })
                .Where(b => b.b.market != null || b.drawMarket != null)
                .Select(b => b.b.market != null ? ToMarketStatement(b.b.market, b.b.g) : ToMarketStatement(b.drawMarket, b.b.g)).ToList();

            var transactions = await transTask;
            transactions.ForEach(t =>
            {
                // Deposit, Withdraw and Other transactions become standalone rows with SportId
                // "0", the type name as event name, and the size cast through int so only whole
                // units are shown.
                if (new TransactionType[] { TransactionType.Deposit, TransactionType.Withdraw, TransactionType.Other }.Any(i => t.Type == i))
                {
                    marketStatements.Add(new MarketStatement { SportId = "0", EventName = t.Type.ToString(), SettledTime = t.Date.ToLocalTime(), ProfitLoss = (decimal)(int)t.Size });
                }
                else if (t.Type == TransactionType.Commission)
                {
                    // A Commission transaction is matched to a market statement through its
                    // Description; with no match it is ignored, and a second one for the same
                    // market replaces the first because the value is assigned, not added.
                    var marketStatement = marketStatements.Find(r => r.MarketId == t.Description);
                    if (marketStatement != null)
                    {
                        marketStatement.Commission = (decimal)(int)t.Size;
                    }
                }
            });

            marketStatements = marketStatements.OrderByDescending(x => x.SettledTime).ToList();
            // The funds request must finish first so that the running balance starts from the
            // refreshed Funds.Balance.
            await fundsUpdate;
            var runningBalance = Funds.Balance;
            // Walks from newest to oldest: each row shows the balance after it settled, and its
            // net amount is then taken away to get the balance before it. For example, with
            // balance 1000 and a newest row netting 200, that row shows 1000 and the next one
            // shows 800. NetProfit is used unless it is zero, when ProfitLoss is used instead.
            foreach (var ms in marketStatements)
            {
                ms.RunningBalance = runningBalance;
                runningBalance -= (int)(ms.NetProfit == 0 ? ms.ProfitLoss : ms.NetProfit);
            }

            MarketStatements.AddRange(marketStatements);
        }

        /// <summary>
        /// Sports-market statement; a market with no SettledTime gets the default DateTime before
        /// conversion to local time. The market total is truncated to int, while each bet keeps its
        /// own ProfitLoss.
        /// </summary>
        private static MarketStatement ToMarketStatement(DbMarket market, IGrouping<string, Statement> g)
        {
            return new MarketStatement
            {
                MarketId = market.Id,
                SportId = market.EventTypeId,
                SettledTime = market.SettledTime.GetValueOrDefault().ToLocalTime(),
                EventStartTime = market.StartTime.ToLocalTime(),
                EventName = market.EventName,
                MarketName = market.Name,
                BetsCount = g.Count(),
                ProfitLoss = (int)g.Sum(x => x.ProfitLoss),
                Bets = g.Select(b => new BetStatement
                {
                    PlacingTime = b.PlacingTime.ToLocalTime(),
                    Side = b.Side,
                    SelectionName = b.SelectionName,
                    PriceRequested = b.PriceSize.Price,
                    AveragePriceMatched = b.MatchedPriceSize.Price,
                    Size = b.MatchedPriceSize.Size,
                    IsChanged = b.IsChanged,
                    ProfitLoss = b.ProfitLoss
                }).ToList()
            };
        }

        /// <summary>
        /// Draw-market statement: SportId is fixed to "Draw", ClosingTime serves as both settled
        /// and start time, and no event name is set.
        /// </summary>
        private static MarketStatement ToMarketStatement(DrawMarket market, IGrouping<string, Statement> g)
        {
            return new MarketStatement
            {
                MarketId = market.Id.ToString(),
                SportId = "Draw",
                SettledTime = market.ClosingTime.ToLocalTime(),
                EventStartTime = market.ClosingTime.ToLocalTime(),
                MarketName = market.Name,
                BetsCount = g.Count(),
                ProfitLoss = (int)g.Sum(x => x.ProfitLoss),
                Bets = g.Select(b => new BetStatement
                {
                    PlacingTime = b.PlacingTime.ToLocalTime(),
                    Side = b.Side,
                    SelectionName = b.SelectionName,
                    PriceRequested = b.PriceSize.Price,
                    AveragePriceMatched = b.MatchedPriceSize.Price,
                    Size = b.MatchedPriceSize.Size,
                    IsChanged = b.IsChanged,
                    ProfitLoss = b.ProfitLoss
                }).ToList()
            };
        }
    }
}
