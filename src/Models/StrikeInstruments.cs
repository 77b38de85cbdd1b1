/*
 * One instrument as returned by GetInstruments, carrying the member's saved settings in
 * UserSelection and an attached live StrikeScore.
 */
namespace TellaLor.Models
{
    public class StrikeInstruments
    {

        public int ID { get; set; }
        public string Name { get; set; }
        public string Code { get; set; }
        public int CatID { get; set; }
        public StrikeInstrumentUsers UserSelection { get; set; }
        public StrikeScore ScoreInfo { get; set; }
        /// <summary>
        /// True only when a selection exists and is marked active. A null UserSelection counts as
        /// disabled instead of throwing.
        /// </summary>
        public bool IsEnabled 
        { 
            get 
            {
                if (UserSelection!= null && UserSelection.active)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            } 
        }



    } 


}
