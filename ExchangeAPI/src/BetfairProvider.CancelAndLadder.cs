/*
 * Sends order changes for the Betfair provider to the betting client, maps the replies back onto
 * local Order objects, and does the price-ladder arithmetic. The cancel methods each call
 * cancelOrders with a market id and a list of instructions, or with null instructions for a whole
 * market. On an exception they log it, pass it to ProcessError and return false. The ladder
 * methods all rest on GetStep: NormalizePrice walks up to a tick, and the next, previous and
 * spread methods step from there within MinPrice and MaxPrice.
 */
using ExchangeAPI.Data;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Timers;
using RestSharp;
using System.Monads;

namespace ExchangeAPI
{
    public partial class BetfairProvider : ExchangeProvider
    {
        /// <summary>
        /// Created on first use; with PublicationOnly, threads racing on first access may each
        /// build a logger, but only one is kept and returned.
        /// </summary>
        private static readonly Lazy<Serilog.ILogger> LazyAnotarLogger = new Lazy<Serilog.ILogger>(Serilog.Log.ForContext<BetfairProvider>, LazyThreadSafetyMode.PublicationOnly);

        /// <summary>
        /// Every order passed in must have NewPersistenceType set, since .Value is read for each
        /// one when the instructions are built.
        /// </summary>
        private void UpdatePersistenceType(string marketId, List<Order> updatePersistenceTypeBets)
        {
            if (updatePersistenceTypeBets.Any())
            {
                var executionReport = _bettingClient.updateOrders(marketId, updatePersistenceTypeBets.Select(b => new Betfair_API_NG.TO.UpdateInstruction
                {
                    BetId = b.Id,
                    NewPersistenceType = (Betfair_API_NG.TO.PersistenceType)b.NewPersistenceType.Value
                }), null);

                // If the report as a whole fails, no order is changed, even where its own
                // instruction may have succeeded.
                if (executionReport.Status == Betfair_API_NG.TO.ExecutionReportStatus.SUCCESS)
                {
                    foreach (var report in executionReport.InstructionReports)
                    {
                        // Orders are matched to reports by bet id; the new persistence type is
                        // applied and then cleared only for instructions reported as SUCCESS.
                        updatePersistenceTypeBets.Find(b => b.Id == report.Instruction.BetId).Do(b =>
                        {
                            if (report.Status == Betfair_API_NG.TO.InstructionReportStatus.SUCCESS)
                            {
                                b.PersistenceType = (BetPersistenceType)b.NewPersistenceType;
                                b.NewPersistenceType = null;
                            }
                        });
                    }
                }
            }
        }

        public override EventType ToBookmakerEventTypeId(object eventTypeId)
        {
            // The id must be a string; any id other than these three throws ArgumentException.
            switch ((string)eventTypeId)
            {
                case "1": return EventType.Soccer;
                case "7": return EventType.HorseRaces;
                case "4339": return EventType.Greyhounds;
            }
            throw new ArgumentException();
        }

        public override bool CancelBets(BetFilter betFilter)
        {
            // A filter with null or empty BetIds means there is nothing to cancel and counts as
            // success without calling the exchange.
            if (betFilter.With(bf => bf.BetIds == null || !bf.BetIds.Any())) return true;

            try
            {
                // Only the overall report status decides the result; per-instruction outcomes are
                // not read here.
                return _bettingClient.cancelOrders(betFilter.MarketId, betFilter.BetIds.Select(id => new Betfair_API_NG.TO.CancelInstruction
                {
                    BetId = (string)id
                }).ToList(), null).Status == Betfair_API_NG.TO.ExecutionReportStatus.SUCCESS;

            }
            catch (Betfair_API_NG.TO.APINGException e)
            {
                LazyAnotarLogger.Value.Error(e, "");
                ProcessError(ExchangeErrorEnum.OTHER_ERROR, e.ErrorCode);
            }
            catch (Exception e)
            {
                LazyAnotarLogger.Value.Error(e, "");
                ProcessError(ExchangeErrorEnum.OTHER_ERROR, e.Message);
            }
            return false;
        }

        public override bool CancelBets(IList<Order> bets)
        {
            // An empty list succeeds without a call to the exchange.
            if (!bets.Any()) return true;

            try
            {
                // All bets are sent under the market of the first bet, so the list must hold bets
                // from one market only.
                Betfair_API_NG.TO.CancelExecutionReport execReport = _bettingClient.cancelOrders(bets[0].MarketId, bets.Select(b => new Betfair_API_NG.TO.CancelInstruction
                {
                    BetId = (string)b.Id
                }).ToList(), null);

                execReport.InstructionReports.Do(r => bets.FirstOrDefault(b => b.Id == r.Instruction.BetId).Do(b =>
                {
                    if (r.Status == Betfair_API_NG.TO.InstructionReportStatus.SUCCESS)
                    {
                        b.IsSuccess = true;
                        // SizeRemaining is taken from the reported size reduction; a whole cancel
                        // sends none, read as 0.
                        b.SizeRemaining = (decimal)(r.Instruction.SizeReduction ?? 0);
                    }
                    else
                    {
                        b.IsSuccess = false;
                        b.ErrorText = r.ErrorCode.ToString();
                    }
                }));
                // Failures of single instructions are only recorded on their orders; ProcessError
                // runs only when the whole report fails.
                if (execReport.Status != Betfair_API_NG.TO.ExecutionReportStatus.SUCCESS)
                {
                    ProcessError(ExchangeErrorEnum.EXECUTION_ERROR, execReport.ErrorCode.ToString());
                }

                return execReport.Status == Betfair_API_NG.TO.ExecutionReportStatus.SUCCESS;
            }
            catch (Betfair_API_NG.TO.APINGException e)
            {
                LazyAnotarLogger.Value.Error(e, "");
                ProcessError(ExchangeErrorEnum.OTHER_ERROR, e.ErrorCode);
            }
            catch (Exception e)
            {
                LazyAnotarLogger.Value.Error(e, "");
                ProcessError(ExchangeErrorEnum.OTHER_ERROR, e.Message);
            }
            return false;
        }

        public override bool CancelAllBetsOnMarket(object marketId)
        {
            try
            {
                // Passing null instructions asks the exchange to cancel every order on the market.
                var result = _bettingClient.cancelOrders((string)marketId, null, null);
                return result.Status == Betfair_API_NG.TO.ExecutionReportStatus.SUCCESS;
            }
            catch (Betfair_API_NG.TO.APINGException e)
            {
                LazyAnotarLogger.Value.Error(e, "");
                ProcessError(ExchangeErrorEnum.OTHER_ERROR, e.ErrorCode);
            }
            catch (Exception e)
            {
                LazyAnotarLogger.Value.Error(e, "");
                ProcessError(ExchangeErrorEnum.OTHER_ERROR, e.Message);
            }
            return false;
        }

        public override decimal GetPrevPrice(decimal price)
        {
            // The step is taken from just below the price, so a band edge uses the finer step:
            // 2.00 gives GetStep(1.99) = 0.01 and a result of 1.99.
            return Math.Max(MinPrice, NormalizePrice(price) - GetStep(price - new decimal(0.01)));
        }

        public override decimal GetNextPrice(decimal price)
        {
            // The step is taken from just above the price: 2.00 gives GetStep(2.01) = 0.02, so the
            // next price is 2.02.
            return Math.Min(MaxPrice, NormalizePrice(price) + GetStep(price + new decimal(0.01)));
        }

        public override decimal NormalizePrice(decimal price)
        {
            // Rounds up to a ladder tick, starting from the integer part, or from the multiple of
            // ten for prices above 30. Example: 3.07 starts at 3, steps by GetStep(3.01) = 0.05 to
            // 3.05 and then to 3.10, and returns 3.10. A price within 0.001 above a tick is
            // treated as that tick.
            decimal prev = (int)price;
            if (price > 30) prev = ((int)price / 10) * 10;
            while (prev + new decimal(0.001) < price) prev += GetStep(prev + new decimal(0.01));
            if (prev < MinPrice) prev = MinPrice;
            return prev;
        }

        /// <summary>
        /// Each band includes its upper bound: 2 gives 0.01, 2.01 gives 0.02, 30 gives 1, and
        /// anything above 100 gives 10.
        /// </summary>
        private static decimal GetStep(decimal price)
        {
            if (price <= 2) return new decimal(0.01);
            if (price > 2 && price <= 3) return new decimal(0.02);
            if (price > 3 && price <= 4) return new decimal(0.05);
            if (price > 4 && price <= 6) return new decimal(0.1);
            if (price > 6 && price <= 10) return new decimal(0.2);
            if (price > 10 && price <= 20) return new decimal(0.5);
            if (price > 20 && price <= 30) return new decimal(1);
            if (price > 30 && price <= 50) return 2;
            if (price > 50 && price <= 100) return 5;
            return 10;
        }

        public override int GetSpread(decimal back, decimal lay)
        {
            // Counts the ticks from the lower to the higher of the two prices after clamping, so
            // the order of the arguments does not matter. Example: back 2.00 and lay 2.04 step
            // through 2.02 and 2.04, giving 2. Equal prices give 0.
            var p1 = Math.Max(MinPrice, Math.Min(back, lay));
            var p3 = Math.Min(MaxPrice, Math.Max(back, lay));
            var result = 0;
            while (p1 < p3)
            {
                p1 = GetNextPrice(p1);
                result++;
            }
            return result;
        }

        public override int GetSpread(RunnerData runner)
        {
            var back = runner.BestBack;
            var lay = runner.BestLay;
            // A missing best back or lay, read as zero, yields 1000, which works as a spread wider
            // than any real one.
            if (lay == decimal.Zero || back == decimal.Zero) return 1000;
            return GetSpread(back, lay);
        }

        private MarketData ToMarketData(Betfair_API_NG.TO.MarketBook b)
        {
            // The status cast relies on the API enum and Data.MarketStatus sharing numeric values.
            return new MarketData(b.MarketId, this)
            {
                Inplay = b.IsInplay,
                BetDelay = b.BetDelay,
                Status = (Data.MarketStatus)b.Status,
                NWinners = b.NumberOfWinners,
                NRunners = b.NumberOfActiveRunners
            };
        }

        /// <summary>
        /// Only side, selection, handicap and persistence come from the order; the price comes from
        /// ReservedPrice for the side and the size is MinSize, always as a LIMIT order.
        /// </summary>
        private Betfair_API_NG.TO.PlaceInstruction ToPlaceInstruction(Order b)
        {
            return new Betfair_API_NG.TO.PlaceInstruction
            {
                OrderType = Betfair_API_NG.TO.OrderType.LIMIT,
                Side = (Betfair_API_NG.TO.Side)b.Side,
                SelectionId = b.SelectionId,
                Handicap = (double?)b.Handicap,
                LimitOrder = new Betfair_API_NG.TO.LimitOrder()
                {
                    PersistenceType = (Betfair_API_NG.TO.PersistenceType)b.PersistenceType,
                    Price = (double)ReservedPrice(b.Side),
                    Size = (double)MinSize
                },
            };
        }

    }
}
