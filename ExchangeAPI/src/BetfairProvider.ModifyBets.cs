/*
 * Applies requested changes to a batch of existing orders on one market by sorting each order into
 * one of several routes and sending each route as its own call. Orders with a new price plus a new
 * size or persistence type are cancelled outright and placed again. Persistence-only changes are
 * updated in place, size cuts become partial cancels, size increases become an extra order, and
 * price-only changes go through replaceOrders. Successful routes write their results back onto the
 * Order objects, and the return value is the AND of the checked routes.
 */
using Betfair_API_NG.TO;
using ExchangeAPI.Data;
using Betfair_API_NG;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Monads;

namespace ExchangeAPI
{
    public partial class BetfairProvider : ExchangeProvider
    {
        public override bool ModifyBets(dynamic marketId, List<Order> bets, string strategy = null)
        {
            // With yields the default when the list is null, so a null list, like an empty one, is
            // treated as nothing to do and reported as success.
            if (bets.With(b => b.Count) == 0)
            {
                return true;
            }

            var result = true;
            var cancelPlaceBets = bets.Where(bet => bet.NewPrice > 0 && (bet.NewSize > 0 || bet.NewPersistenceType.HasValue)).ToList();
            // Every later group excludes cancelPlaceBets, so an order that is fully re-placed is
            // not also amended by another route.
            var updatePersistenceBets = bets.FindAll(b => !cancelPlaceBets.Contains(b) && b.NewPersistenceType.HasValue);
            var cancelBets = bets.FindAll(b => !cancelPlaceBets.Contains(b) && b.NewSize > 0 && b.NewSize < b.SizeRemaining);
            var placeBets = bets.FindAll(b => !cancelPlaceBets.Contains(b) && b.NewSize > 0 && b.NewSize > b.SizeRemaining);
            var updatePriceBets = bets.FindAll(b => !cancelPlaceBets.Contains(b) && b.NewPrice > 0 && b.NewPrice != b.Price);

            // A failed cancel leaves the old orders live, so none is placed again.
            if (cancelPlaceBets.Any() && (result &= CancelBets(new BetFilter(marketId, cancelPlaceBets.Select(b => b.Id)))))
            {
                cancelPlaceBets.ForEach(b =>
                {
                    // The re-placed order carries only the unmatched remainder unless a new size
                    // is given; e.g. SizeRemaining 4, NewSize 0, NewPrice 3.5 places 4 at 3.5.
                    b.Size = b.NewSize > 0 ? b.NewSize : b.SizeRemaining;
                    b.Price = b.NewPrice > 0 ? b.NewPrice : b.Price;
                    b.PersistenceType = b.NewPersistenceType ?? b.PersistenceType;
                });
                result &= PlaceBets(marketId, cancelPlaceBets, strategy);
            }

            UpdatePersistenceType((string)marketId, updatePersistenceBets);

            if (cancelBets.Any())
            {
                var c = _bettingClient.cancelOrders(marketId,
                    cancelBets.Select(b => new CancelInstruction { BetId = b.Id, SizeReduction = (double)(b.SizeRemaining - b.NewSize) }), null);
                if (c.Status == ExecutionReportStatus.SUCCESS)
                {
                    foreach (var instruction in c.InstructionReports)
                    {
                        // Reports are matched back by bet Id, and Do skips any report whose bet is
                        // not in the list.
                        cancelBets.Find(b => b.Id == instruction.Instruction.BetId)
                            .Do(b => b.SetPrice(null));
                    }
                }
                else result = false;
            }
            if (placeBets.Any())
            {
                // The original order stays live and a second order covers the difference; e.g.
                // SizeRemaining 5, NewSize 8 places 3 at the current price.
                result &= PlaceBets(marketId, placeBets.Select(b => new Order(b.SelectionId, b.Side, b.Price, b.NewSize - b.SizeRemaining, b.PersistenceType)).ToList(), strategy);
            }
            if (updatePriceBets.Any())
            {
                var r = _bettingClient.replaceOrders(marketId, updatePriceBets.Select(b => new ReplaceInstruction { BetId = b.Id, NewPrice = (double)b.NewPrice, }), null);
                if (r.Status == ExecutionReportStatus.SUCCESS)
                {
                    foreach (var report in r.InstructionReports)
                    {
                        // The report is matched on the cancelled bet's Id, because the replacement
                        // bet gets a new Id.
                        updatePriceBets.Find(b => b.Id == report.CancelInstructionReport.Instruction.BetId)
                            .Do(b =>
                            {
                                if (report.PlaceInstructionReport.Status == InstructionReportStatus.SUCCESS)
                                {
                                    // The order is switched to the new bet Id so later calls refer
                                    // to the live replacement.
                                    b.Id = report.PlaceInstructionReport.BetId;
                                    b.AveragePriceMatched = (decimal)(report.PlaceInstructionReport.AveragePriceMatched ?? 0);
                                    b.SizeMatched = (decimal)(report.PlaceInstructionReport.SizeMatched ?? 0);
                                    b.PlacedDate = report.PlaceInstructionReport.PlacedDate ?? DateTime.Now;
                                    b.SetPrice(null);
                                }
                            });
                    }
                }
                else result = false;
            }

            // Steps are not rolled back, so false can mean some orders were already changed.
            return result;
        }
    }
}
