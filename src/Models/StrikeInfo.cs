/*
 * StrikeInfoItem pairs an instrument name with integer Green and Red counts. StrikeInfo is a
 * separate holder with settable properties.
 */
using System.Collections.Generic;

namespace TellaLor.Models
{
    class StrikeInfo
    {
        public string H { get; set; }
        public string M { get; set; }
        public List<string> A { get; set; }

    }
    class StrikeInfoItem
    {
        public string Instrument { get; set; }
        public int Green { get; set; }
        public int Red { get; set; }
    }
}
