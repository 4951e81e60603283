/*
 * Drives the console host through text commands such as "tap", "back", "ok" and "show", and checks
 * the screen dumps it returns while walking the navigation page from login through categories,
 * events and markets. Every test logs in through LogIn, which launches a host with a chosen app
 * version, and mostly moves on with At, which waits for content before taking a snapshot. Tests
 * that alter shared state put it back in a finally block, so other tests in the Backend collection
 * see the seeded data. That state is either events posted to the backend's admin endpoint or
 * version settings in the Redis cache.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using CacheForRedis;
using ConsoleHost;
using Xunit;

namespace GalvoBex.Tests
{
    // Browsing from NavPage in the console host against the backend stand-in and Redis.
    [Collection("Backend")]
    public class NavTests
    {
        // carol: the others' tests log in as alice, and a login elsewhere signs this one out.
        static Host LogIn(string version = Host.AppVersion)
        {
            var host = HostTests.Launch();
            // Set before the login steps, so the login below runs with this version; the version
            // tests depend on that.
            host.Version = version;
            host.Run("type LoginEntry carol");
            host.Run("type PasswordEntry carol1");
            host.Run("tap Login");
            // Login counts as done once the navigation page's Administration label appears; any
            // popup that follows is left for each test to dismiss or inspect.
            host.WaitFor("Label: Administration");
            return host;
        }

        // Runs the command, waits until the screen shows the text and returns the screen then.
        static string At(Host host, string command, string text)
        {
            host.Run(command);
            host.WaitFor(text);
            // A fresh "show" is taken after the wait, so the returned screen holds the awaited
            // text rather than whatever the command itself printed.
            return host.Run("show");
        }

        /// <summary>
        /// Asserts that each item is a substring of the view; the failure message names the missing
        /// item and dumps the whole screen. With no items it passes.
        /// </summary>
        static void Has(string view, params string[] items)
        {
            foreach (var item in items) Assert.True(view.Contains(item), item + " not in:\n" + view);
        }

        [Fact]
        public void SportsListMatchesThenMarketsAndAMarketOpensItsPage()
        {
            var host = LogIn();
            // At the current version no update popup follows login; the "ok" below dismisses the
            // popup that does show, the disclaimer checked in the draw test.
            Assert.DoesNotContain("popup UpdateInfo", host.Run("show"));
            host.Run("ok");
            Has(At(host, "tap Sports", "Greyhounds"), "Header: Sports", "Label:  Soccer - Fixtures", "Label:  Tennis", "Label:  Cricket", "Label:  Horse Races", "Label:  Greyhounds");
            // Each tap goes one level down: category, then event, then the event's markets, and a
            // market finally leaves NavPage for EventDetailsPage.
            Has(At(host, "tap Tennis", "Alcaraz"), "Label: Alcaraz v Sinner", "Label: Swiatek v Sabalenka");
            Has(At(host, "tap Alcaraz v Sinner", "Match Odds"), "Header: Alcaraz v Sinner", "Label: Match Odds");
            Has(At(host, "tap Match Odds", "Carlos Alcaraz"), "== EventDetailsPage", "Title: Alcaraz v Sinner", "Label: Jannik Sinner");
            // The host recorded no error at any step of the walk.
            Assert.Empty(host.Errors);
        }

        [Fact]
        public void InPlayEventsListOnlyInPlayMarketsAndAnEmptyCategorySaysSo()
        {
            var host = LogIn();
            host.Run("ok");
            Has(At(host, "tap In play events", "Greyhounds"), "Header: In play events");
            // Only in-play events are listed, so an event found in the full Soccer list is absent
            // here.
            var view = At(host, "tap Soccer - Fixtures", "Arsenal");
            Has(view, "Label: Arsenal v Chelsea", "Label: Liverpool v Everton");
            Assert.DoesNotContain("Barcelona", view);
            host.Run("back");
            Assert.DoesNotContain("Swiatek", At(host, "tap Tennis", "Alcaraz"));
            host.Run("back");
            // Greyhounds has no in-play events, so the host shows a toast and the screen stays on
            // the category list.
            Has(host.Run("tap Greyhounds"), "Toast: No events found in this category!", "Label:  Greyhounds");
        }

        [Fact]
        public void DrawMarketsOpenTheirPageAndComingBackShowsNoDisclaimer()
        {
            var host = LogIn();
            Assert.Contains("popup DisclaimerPopup", host.Run("show"));
            host.Run("ok");
            Has(At(host, "tap BARI DRAW", "Evening"), "Header: BARI DRAW", "Label: Bari Draw 3D Evening");
            // Tapping a draw market leaves NavPage for DrawMarketDetailsPage.
            Assert.Contains("== DrawMarketDetailsPage", At(host, "tap Bari Draw 3D Evening", "DrawMarketDetailsPage"));
            var view = At(host, "back", "NavPage");
            Has(view, "Header: BARI DRAW", "Label: Bari Draw 3D Evening");
            // Coming back restores the draw level without showing the disclaimer popup again.
            Assert.DoesNotContain("popup", view);
        }

        [Fact]
        public void BackGoesOneLevelUpUntilTheFirstScreen()
        {
            var host = LogIn();
            host.Run("ok");
            At(host, "tap Sports", "Greyhounds");
            // From Sports, one back reaches the first screen, which lists the draw and the in-play
            // entry beside Sports.
            Has(At(host, "back", "Label: BARI DRAW"), "Label: In play events");
            At(host, "tap Sports", "Greyhounds");
            At(host, "tap Greyhounds", "Romford");
            At(host, "tap Romford 19:02", "A4 400m");
            // Back from a race's markets lands on that category's events, not on the top level.
            Has(host.Run("back"), "Header:  Greyhounds", "Label: Romford 19:02");
            Has(host.Run("back"), "Header: Sports", "Label:  Tennis");
            At(host, "tap Tennis", "Alcaraz");
            At(host, "tap Alcaraz v Sinner", "Match Odds");
            // The event list restored by back still carries the Refresh entry.
            Has(host.Run("back"), "Header:  Tennis", "Label: Swiatek v Sabalenka", "Refresh");
            Has(host.Run("back"), "Header: Sports", "Label:  Cricket");
            Has(At(host, "back", "Label: BARI DRAW"), "Label: Sports", "Label: In play events");
            // At the first screen back has nowhere to go: a toast says so, and the page stays
            // NavPage with Administration still listed.
            var view = host.Run("back");
            Has(view, "Toast: First screen is reached.", "== NavPage", "Label: Administration");
        }

        [Fact]
        public void RefreshReloadsTheLevelShownWithAMarketAddedMeanwhile()
        {
            var host = LogIn();
            host.Run("ok");
            At(host, "tap Sports", "Greyhounds");
            At(host, "tap Horse Races", "Ascot");
            At(host, "tap 14:30 Ascot", "To Be Placed");
            // The screen is now the Horse Races event list, which the Refresh below reloads.
            Has(host.Run("back"), "Header:  Horse Races", "Label: 14:30 Ascot");
            // The % placeholder takes the market status, so the same event can be posted open now
            // and closed afterwards.
            const string kempton = "{\"Id\":\"39005\",\"Name\":\"16:10 Kempton\",\"TypeId\":\"7\",\"Start\":60,\"Markets\":[{\"Id\":\"1.209005\",\"Name\":\"Win\",\"Type\":\"WIN\",\"Status\":\"%\"}]}";
            using var http = new HttpClient();
            // Blocks on the post and throws if the backend answers with a failure status, so a
            // failed post fails the test at that point.
            void Post(string status) => http.PostAsync(BackendFixture.Url + "/admin/event", new StringContent(kempton.Replace("%", status), Encoding.UTF8, "application/json")).Result.EnsureSuccessStatusCode();
            Post("Open");
            try
            {
                // Refresh reloads the level on screen: the existing race stays, and the race
                // posted meanwhile appears.
                Has(At(host, "tap Refresh", "Kempton"), "Header:  Horse Races", "Label: 14:30 Ascot", "Label: 16:10 Kempton");
                // Refresh adds no level, so one back still goes up to Sports.
                Has(host.Run("back"), "Header: Sports", "Label:  Tennis");
            }
            finally { Post("Closed"); }
        }

        [Fact]
        public void AfterAMarketPageRefreshReloadsTheMatchsMarketsAndBackGoesUpOneLevel()
        {
            // Here % takes the whole markets array, so the event can be reposted with one market,
            // two or none.
            const string newbury = "{\"Id\":\"39006\",\"Name\":\"16:40 Newbury\",\"TypeId\":\"7\",\"Start\":60,\"Markets\":[%]}";
            const string win = "{\"Id\":\"1.209006\",\"Name\":\"Win\",\"Type\":\"WIN\",\"Status\":\"Open\"}";
            using var http = new HttpClient();
            void Post(string markets) => http.PostAsync(BackendFixture.Url + "/admin/event", new StringContent(newbury.Replace("%", markets), Encoding.UTF8, "application/json")).Result.EnsureSuccessStatusCode();
            // Posted before login, so the event is already in the Horse Races list when the test
            // reaches it.
            Post(win);
            try
            {
                var host = LogIn();
                host.Run("ok");
                At(host, "tap Sports", "Greyhounds");
                At(host, "tap Horse Races", "Newbury");
                At(host, "tap 16:40 Newbury", "Label: Win");
                At(host, "tap Win", "EventDetailsPage");
                // Back from the market page returns to the event's market list on NavPage.
                Has(At(host, "back", "NavPage"), "Header: 16:40 Newbury", "Label: Win");
                // The second market copies the first with Id 1.209007 and Name Forecast; the
                // replace is case-sensitive, so Type "WIN" stays unchanged.
                Post(win + "," + win.Replace("1.209006", "1.209007").Replace("Win", "Forecast"));
                // Refresh after coming back from a market page reloads this event's markets, which
                // are now Win and Forecast.
                Has(At(host, "tap Refresh", "Forecast"), "Header: 16:40 Newbury", "Label: Win", "Label: Forecast");
                // Even after that refresh, one back leads up to the Horse Races events.
                Has(host.Run("back"), "Header:  Horse Races", "Label: 16:40 Newbury");
            }
            finally { Post(""); }
        }

        [Fact]
        public void AdministrationOpensAdminTabbedPage()
        {
            var host = LogIn();
            host.Run("ok");
            // The admin page opens on its Ledger tab, with Bets and Password beside it.
            Has(At(host, "tap Administration", "AdminTabbedPage"), "Tab: Ledger (current)", "Tab: Bets", "Tab: Password");
            Assert.Contains("== NavPage", host.Run("back"));
        }

        [Fact]
        public void BelowTheMinimumVersionTheUpdatePopupShowsAndClosingItEndsTheApp()
        {
            var host = LogIn("0.90"); // the seed's latest and minimum are 100 = 1.00
            // WaitFor returns the screen that showed the popup, and that screen is checked below.
            var view = host.WaitFor("popup UpdateInfo");
            // Below the minimum the popup warns that the version is unsupported; the versions
            // print as 0.9 and 1, with trailing zeros dropped.
            Has(view, "Warning: This version is no longer supported", "Label Current: 0.9", "Label Latest: 1");
            Assert.False(host.Closed);
            // Confirming the popup ends the app, and Closed flips from false to true.
            Assert.Contains("App closed", host.Run("ok"));
            Assert.True(host.Closed);
        }

        [Fact]
        public void BelowOnlyTheLatestVersionUpdateOpensTheLinkAndTheAppStays()
        {
            const string key = "GalvoBex_minimum_version";
            // The seeded minimum is kept so it can be put back once the login is done.
            var minimum = RedisSettingsClient.SettingsCache.StringGet(key);
            var output = Console.Out;
            var printed = new StringWriter();
            Host host;
            // Others' apps are at 1.0, above 0.5: a lower minimum changes nothing for them.
            RedisSettingsClient.SettingsCache.StringSet(key, "50");
            // The minimum is restored right after login, in finally, so the lowered value is in
            // place only while this host logs in.
            try { host = LogIn("0.90"); }
            finally { RedisSettingsClient.SettingsCache.StringSet(key, minimum); }
            // 0.90 is above the minimum of 0.50 but below the latest of 1.00, so the popup offers
            // a new version instead of refusing this one.
            Has(host.WaitFor("popup UpdateInfo"), "Warning: A new version is available.", "Label Current: 0.9");
            // Console output is captured while Update is tapped, because the host prints the
            // launcher call there; it is restored in finally.
            Console.SetOut(printed);
            try { Assert.DoesNotContain("popup UpdateInfo", host.Run("tap Update")); }
            finally { Console.SetOut(output); }
            Assert.Contains("Launcher: open https://updates.example/GalvoBex.apk", printed.ToString());
            // Unlike the below-minimum case, the app stays open after Update.
            Assert.False(host.Closed);
        }

        [Fact]
        public void InstalledVersionIsReadAsMajorPlusMinorHundredths()
        {
            // "1.0.3" reads as 1 + 0/100 = 1.00, which equals the seeded latest, so no popup
            // appears.
            Assert.DoesNotContain("popup UpdateInfo", LogIn("1.0.3").Run("show"));
            const string key = "GalvoBex_last_version";
            var latest = RedisSettingsClient.SettingsCache.StringGet(key);
            // Latest becomes 110, that is 1.10.
            RedisSettingsClient.SettingsCache.StringSet(key, "110");
            // "1.9" reads as 1 + 9/100 = 1.09, which is below 1.10, so the new-version popup shows
            // Current 1.09 and Latest 1.1.
            try { Has(LogIn("1.9").WaitFor("popup UpdateInfo"), "Warning: A new version is available.", "Label Current: 1.09", "Label Latest: 1.1"); }
            finally { RedisSettingsClient.SettingsCache.StringSet(key, latest); }
        }
    }
}
