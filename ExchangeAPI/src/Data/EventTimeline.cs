namespace Proxy.Models
{
    /// <summary>Betfair's live-score timeline for one event, as far as LiveResult reads it.</summary>
    public class EventTimeline
    {
        public string inPlayMatchStatus { get; set; }
        public int? timeElapsed { get; set; }
        public TimelineScore score { get; set; }
    }

    public class TimelineScore
    {
        public TeamScore home { get; set; }
        public TeamScore away { get; set; }
    }

    public class TeamScore
    {
        public string score { get; set; }
        public string halfTimeScore { get; set; }
    }

    /// <summary>An event's live result: its period (1H, HT, 2H, FT), the score and the minutes played.</summary>
    public class Result
    {
        public Result(string status, string homeScore, string awayScore)
        {
            Status = status;
            HomeScore = homeScore;
            AwayScore = awayScore;
        }

        public string Status { get; }
        public string HomeScore { get; }
        public string AwayScore { get; }
        public int? TimeElapsed { get; set; }
        public string HalfTimeScore { get; set; }
    }
}
