using System.Collections.Generic;
using GalvoBex.Models;

namespace GalvoBex.ViewModels
{
    /// <summary>
    /// The book of one fancy runner: profit or loss for each final run count, and the user's
    /// orders on that runner.
    /// </summary>
    public class FancyBookViewModel
    {
        public Dictionary<string, decimal> RunPositions { get; set; }

        public List<Order> FancyOrders { get; set; }
    }
}
