/*
 * Instrument category returned by GetCategory. ImageSource builds an icon path from the ID, so ID
 * 3 yields /Resources/Icons/3.png.
 */
using System.Collections.Generic;


namespace TellaLor.Models
{

    public class StrikeInstrumentCategory
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public string ImageSource
        {
            get
            {
                return string.Format("/Resources/Icons/{0}.png", ID);
            }
        }

        public List<StrikeInstruments> Instruments { get; set; }
    }
}
