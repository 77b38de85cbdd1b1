/*
 * Per-member settings for one instrument, posted as the JSON body by AddInstrument,
 * ClearConnections and DeleteInstrument. They cover trigger level, alert options, the active flag
 * and saved window geometry.
 */
namespace TellaLor.Models
{
    public class StrikeInstrumentUsers
    {
        /// <summary>
        /// The four window-id strings start empty rather than null, so a new object serializes them
        /// as empty strings.
        /// </summary>
        public string leftwindowid { get; set; }="";
        public string topwindowid { get; set; }="";
        public string rightwindowid { get; set; }="";
        public string bottomwindowid { get; set; }="";
        public int ID { get; set; }
        public int InstID { get; set; }
        public int triggerlevel { get; set; }
        public bool popup { get; set; }
        public bool hypermode { get; set; }
        public bool ping { get; set; }
        public string pingsound { get; set; }
        public bool active { get; set; }
        public double height { get; set; }
        public double width { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
    }
}
