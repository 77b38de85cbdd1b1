/*
 * Sign-in reply deserialized by AuthenticateUser into these public fields. The token is later sent
 * as a header on the authenticated calls.
 */
namespace TellaLor.Models
{
    class User
    {


        public int userid;
        public string username;
        public string token;
        public double _volume;
        public string deviceID;

        public double volume
        {
            get
            {
                return _volume;
            }
            set
            {
                _volume = value;
            }
        }


    }
}
