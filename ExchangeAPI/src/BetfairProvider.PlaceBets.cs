/*
 * Sends orders to the Betfair betting client and writes the exchange's answers back onto the Order
 * objects. PlaceBets splits off orders below MinSize and hands them to PlaceLowBets, which places
 * them, shrinks them with a cancel and then replaces them at the requested price; all other orders
 * go out in one placeOrders call. A failed call is passed to ProcessError and returns false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Monads;

using Anotar.Serilog;
using Newtonsoft.Json.Linq;

using Betfair_API_NG;

using Betfair_API_NG.TO;

using ExchangeAPI.Data;

using System.Threading;

namespace ExchangeAPI
{
    public partial class BetfairProvider : ExchangeProvider
    {
        public override bool PlaceBets(object marketId, List<Order> bets, string customerStrategyRef = null, bool async = false)
        {
            var succeed = true;
            if (bets == null || bets.Count == 0) { return true; }

            // Orders with Size of zero or less fall into neither this list nor the normal list, so
            // they are not sent when small orders exist.
            List<Order> smallBets = bets.FindAll(b => b.Size < MinSize && b.Size > 0);
            if (smallBets.Count > 0)
            {
                var normalBets = bets.FindAll(b => b.Size >= MinSize);
                // The recursive call gets no small orders, so it goes straight to a single
                // placement. Because && short-circuits, small orders are not sent if the normal
                // placement fails; an empty normal list returns true at once.
                return PlaceBets(marketId, normalBets, customerStrategyRef, async) && PlaceLowBets((string)marketId, smallBets, customerStrategyRef, async);
            }

            LogTo.Debug("{@Bets}",bets);

            // Unless License.HashCode equals this fixed value, each call waits before sending.
            if (License.HashCode != -529228410) 
                Thread.Sleep(350); // Send max 3 orders per second


            PlaceExecutionReport executionReport = _bettingClient.placeOrders(marketId:(string)marketId, instructions:bets.Select(z=> ToInstruction(z)).ToList(), customerStrategyRef:customerStrategyRef, async:async);

            // A failure of the whole request leaves every order untouched.
            if (executionReport.Status != ExecutionReportStatus.SUCCESS)
            {
                this.ProcessError(ExchangeErrorEnum.OTHER_ERROR, string.Format("{0} {1}",
                    executionReport.Status, executionReport.ErrorCode));
                succeed = false;
            }
            else
            {
                // With async set, the instruction reports are not read, so no order gets an id or
                // match data here.
                if (!async)
                {
                    var cnt = 0;
                    // Reports are paired with orders by position, so this relies on the reports
                    // coming back in the same order as the instructions built from bets.
                    foreach (PlaceInstructionReport report in executionReport.InstructionReports)
                    {
                        Order bet = bets[cnt++];
                        bool result;
                        bet.IsPlaced = bet.IsSuccess = result = report.ErrorCode == InstructionReportErrorCode.OK;
                        bet.Id = report.BetId;
                        bet.SizeMatched = (decimal)report.SizeMatched.GetValueOrDefault();
                        bet.AveragePriceMatched = (decimal)report.AveragePriceMatched.GetValueOrDefault();
                        // One rejected order makes the method return false, even though the other
                        // orders are still updated.
                        succeed &= bet.IsSuccess;
                        // Example: Size 10 with 4 matched leaves SizeRemaining 6.
                        bet.SizeRemaining = bet.Size - bet.SizeMatched;
                        if (!bet.IsSuccess)
                        {
                            LogTo.Information("Bet is not succeed ({0}) with result code: {1}", report.Status,
                                report.ErrorCode);
                            bet.ErrorText = report.ErrorCode.ToString();
                        }
                        else
                        {
                            // A successful placement clears any pending change fields on the
                            // order.
                            bet.NewPrice = bet.NewSize = 0;
                            bet.NewPersistenceType = null;
                        }
                    }
                }
            }

            return succeed;
        }


        public bool PlaceLowBets(string marketId, List<Order> lowBetsList, string customerStrategyRef = null, bool async = false)
        {
            // place a back/lay at the bigger size
            PlaceExecutionReport placeExecutionReport = _bettingClient.placeOrders(marketId: marketId, instructions:lowBetsList.Select(z=> ToPlaceInstruction(z)).ToList(), customerStrategyRef: customerStrategyRef, async: async);

            if (placeExecutionReport.Status != ExecutionReportStatus.SUCCESS)
            {
                this.ProcessError(ExchangeErrorEnum.OTHER_ERROR, string.Format("{0} {1}", placeExecutionReport.Status,
                    placeExecutionReport.ErrorCode));
                return false;
            }
            var cnt = 0;
            foreach (PlaceInstructionReport report in placeExecutionReport.InstructionReports)
            {
                // Ids are stored by position so that the cancel and replace steps below can
                // address each bet.
                Order bet = lowBetsList[cnt++];
                bet.Id = report.BetId;
            }

            // reduce to min_size
            var cancelExecutionReport = _bettingClient.cancelOrders(marketId: marketId, 
                instructions: lowBetsList.Select(b => new CancelInstruction{BetId = b.Id, SizeReduction = (double?)(MinSize - b.Size) }).ToList());

            // If this or the replace step fails, the bets placed above stay on the exchange, and
            // the orders already carry their ids.
            if (cancelExecutionReport.Status != ExecutionReportStatus.SUCCESS)
            {
                this.ProcessError(ExchangeErrorEnum.OTHER_ERROR,
                    string.Format("{0} {1}", cancelExecutionReport.Status, cancelExecutionReport.ErrorCode));
                return false;
            }

            // replace bet with MIN_SIZE and REQUESTED_PRICE
            ReplaceExecutionReport replaceExecutionReport = _bettingClient.replaceOrders(marketId: marketId,
                instructions: lowBetsList.Select(b => new ReplaceInstruction{BetId = b.Id, NewPrice = (double)b.Price }).ToList());

            // Replacing a bet gives it a new bet id, which is copied onto the order below.
            if (replaceExecutionReport.Status != ExecutionReportStatus.SUCCESS)
            {
                this.ProcessError(ExchangeErrorEnum.OTHER_ERROR, string.Format("{0} {1}",
                    replaceExecutionReport.Status, replaceExecutionReport.ErrorCode));
                return false;
            }
            foreach (ReplaceInstructionReport report in replaceExecutionReport.InstructionReports)
            {
                // The order is found by the bet id from the cancel half of the report. Do runs the
                // update on the order that Find returns.
                lowBetsList.Find(b => b.Id == report.CancelInstructionReport.Instruction.BetId)
                    .Do(b =>
                    {
                        if (report.PlaceInstructionReport.Status == InstructionReportStatus.SUCCESS)
                        {
                            b.Id = report.PlaceInstructionReport.BetId;

                            b.AveragePriceMatched = (decimal)report.PlaceInstructionReport.AveragePriceMatched.GetValueOrDefault();
                            b.SizeMatched =
                                (decimal)report.PlaceInstructionReport.SizeMatched.GetValueOrDefault();
                            // PlacedDate falls back to local machine time when the report has
                            // none.
                            b.PlacedDate = report.PlaceInstructionReport.PlacedDate ?? DateTime.Now;
                            b.IsPlaced = true;
                        }
                    }
                    );
            }
            // True is returned even if some single replace instructions did not succeed; those
            // orders keep IsPlaced unchanged.
            return true;
        }
    }
}
