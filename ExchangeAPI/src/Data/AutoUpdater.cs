/*
 * Runs an action once straight away and then daily at a given local hour. It uses a Timer that is
 * created disabled and is armed by the first callback, which Start calls by hand.
 */
using System;
using System.Threading;

namespace ExchangeAPI.Data
{
    public class AutoUpdater
    {
        private readonly Action _action;
        private readonly int _hour;
        private readonly Timer _refreshMarketsTimer;

        private AutoUpdater(Action action, int hour)
        {
            this._action = action;
            this._hour = hour;
            _refreshMarketsTimer = new Timer(RefreshMarketsCallback, false, -1, -1);
        }

        private void RefreshMarketsCallback(object state)
        {
            // Only the call from Start passes true. Timer ticks carry the false state given in the
            // constructor, so they run the action without rescheduling.
            if ((bool)state)
            {
                // This finds the next occurrence of _hour. For hour 3, at 10:00 it gives tomorrow
                // 03:00, and at 01:00 it gives today 03:00. After that the timer repeats every 24
                // hours.
                int hoursAhead = 24 - this._hour;
                DateTime shifted = DateTime.Now.AddHours((double)hoursAhead);
                DateTime nextRun = shifted.Date.AddHours((double)this._hour);
                this._refreshMarketsTimer.Change(nextRun - DateTime.Now, new TimeSpan(1, 0, 0, 0));
            }
            this._action();
        }

        public static AutoUpdater Start(Action action, int hour = 3)
        {
            var autoUpdater = new AutoUpdater(action, hour);
            autoUpdater.RefreshMarketsCallback(true);
            return autoUpdater;
        }

        public void Stop()
        {
            _refreshMarketsTimer.Change(-1, -1);
        }
    }
}
