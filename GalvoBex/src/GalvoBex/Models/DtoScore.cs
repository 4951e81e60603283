/*
 * Data shapes for a score snapshot: a time, the score text and a list of updates, each with a
 * type, time, team and optional added time.
 */
using System;
using System.Collections.Generic;

namespace GalvoBex.Models
{
    public class DtoScore
    {
        public int Time { get; set; }

        public string Score { get; set; }

        public List<UpdateDetail> UpdateDetails { get; set; }
    }

    public class UpdateDetail
    {
        public string Type { get; set; }

        public int Time { get; set; }

        public int? AddedTime { get; set; }

        public string Team { get; set; }
    }
}
