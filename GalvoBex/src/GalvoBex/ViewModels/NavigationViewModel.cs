using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DrawManager.Models;
using GalvoBex.Business;
using GalvoBex.Models;

namespace GalvoBex.ViewModels
{
    /// <summary>
    /// One row of the navigation list: a caption with its sub-items, or a market to open.
    /// </summary>
    public class MenuItem
    {
        public MenuItem(string caption) => Caption = caption;

        public MenuItem(DrawMarket drawMarket) : this(drawMarket.Name) => DrawMarket = drawMarket;

        public string Caption { get; }
        public List<MenuItem> SubItems { get; set; } = new List<MenuItem>();
        public Market Market { get; set; }
        public DrawMarket DrawMarket { get; }
    }

    /// <summary>
    /// The markets as sports, their matches and the matches' markets, and the draw markets.
    /// </summary>
    public class NavigationMenu
    {
        // The sport captions NavPage's back handling expects, by EventType value.
        static readonly Dictionary<string, string> SportCaptions = new Dictionary<string, string>
        {
            [EventType.Soccer.Value] = " Soccer - Fixtures",
            [EventType.Tennis.Value] = " Tennis",
            [EventType.Cricket.Value] = " Cricket",
            [EventType.HorseRace.Value] = " Horse Races",
            [EventType.Greyhound.Value] = " Greyhounds",
        };

        public bool InPlay { get; private set; }
        public IEnumerable<MenuItem> MenuItems { get; private set; } = new List<MenuItem>();
        public IEnumerable<DrawMarket> DrawMarkets { get; private set; } = new List<DrawMarket>();

        public async Task Update(bool inPlay)
        {
            InPlay = inPlay;
            var markets = await PelbeNoProvider.GetMarkets(inPlay);
            MenuItems = SportCaptions.Select(sport => new MenuItem(sport.Value)
            {
                SubItems = markets.Where(m => m.Event?.TypeId == sport.Key).GroupBy(m => m.Event.Id)
                    .Select(match => new MenuItem(match.First().Event.Name)
                    {
                        SubItems = match.Select(m => new MenuItem(m.Name) { Market = m }).ToList()
                    }).ToList()
            }).ToList();
        }

        public async Task GetDrawMarkets() => DrawMarkets = await PelbeNoProvider.GetDrawMarkets() ?? new List<DrawMarket>();
    }

    public class NavigationViewModel
    {
        public enum SelectedType { RootList, Item, SportList, MatchList }

        public NavigationMenu Menu { get; } = new NavigationMenu();
        public SelectedType SelectedMode { get; set; }
        public MenuItem SelectedItem { get; set; }

        private IEnumerable<MenuItem> previousItems = new List<MenuItem>();

        /// <summary>
        /// The item whose sub-items hold this one; a sport item has none.
        /// </summary>
        public MenuItem GetParentItem(MenuItem item) => item == null ? null : Path(Menu.MenuItems, item)?.SkipLast(1).LastOrDefault();

        /// <summary>
        /// After Refresh, the item that stands where this one stood before it, found by captions.
        /// </summary>
        public MenuItem GetItem(MenuItem item)
        {
            var path = Path(previousItems, item) ?? Path(Menu.MenuItems, item);
            if (path == null)
                return null;
            MenuItem found = null;
            var items = Menu.MenuItems;
            foreach (var step in path)
            {
                found = items.FirstOrDefault(i => i.Caption == step.Caption);
                if (found == null)
                    return null;
                items = found.SubItems;
            }
            return found;
        }

        public async Task Refresh()
        {
            previousItems = Menu.MenuItems;
            await Menu.Update(Menu.InPlay);
        }

        // The items from the top of the tree down to this one, or null when it is not in the tree.
        static List<MenuItem> Path(IEnumerable<MenuItem> items, MenuItem item)
        {
            foreach (var i in items)
            {
                if (i == item)
                    return new List<MenuItem> { i };
                var below = Path(i.SubItems, item);
                if (below != null)
                {
                    below.Insert(0, i);
                    return below;
                }
            }
            return null;
        }
    }
}
