using System.Collections.Generic;
using GalvoBex.Models;

namespace GalvoBex.ViewModels
{
    /// <summary>
    /// The ledger's rows for the chosen dates.
    /// </summary>
    public class LedgerViewModel
    {
        public LedgerViewModel(List<MarketStatement> statements) => Statements = statements;

        public List<MarketStatement> Statements { get; }
    }
}
