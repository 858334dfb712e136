/*
 * Holds the connection settings for an exchange (device and client addresses, authentication mode,
 * password, keys, interface type and maximum info sizes) and fills them from either a JSON object
 * or a tilde-separated string. Both parsers assign properties one by one inside a try block. A
 * failure returns false, leaving earlier properties changed and later ones untouched. The equality
 * operators compare all nine settings by value.
 */
namespace CeUpgrSpds2
{
    public class DlmsExchangeSettings
    {

        /// <summary>
        /// Password kept until a parser assigns one.
        /// </summary>
        private const string DEFAULT_PASSWORD = "1234567812345678";
        /// <summary>
        /// Default addresses are 16 for the device and 48 for the client. Both info sizes default
        /// to 600.
        /// </summary>
        public int DeviceID { get; set; } = 0x10;
        public int ClientAddress { get; set; } = 0x30;
        public AuthenticationType Authentication { get; set; }
        public string Password { get; set; } = DEFAULT_PASSWORD;
        public string AuthenticationKey { get; set; } = string.Empty;
        public string BlockChiperKey { get; set; } = string.Empty;
        public InterfaceTypeSett Interface { get; set; }
        public int MaxInfoTX { get; set; } = 600;
        public int MaxInfoRX { get; set; } = 600;

        /// <summary>
        /// Returns false if the text is not JSON or a key is missing or has the wrong type.
        /// Properties assigned before that key keep their new values.
        /// </summary>
        public bool TryParseFromJson (string settingsString)
        {
            try
            {
                using var jsonDocument = System.Text.Json.JsonDocument.Parse (settingsString);
                var jsonRoot = jsonDocument.RootElement;
                DeviceID = jsonRoot.GetProperty ("DeviceID").GetInt32 ();
                // The key read here is spelled "ClientAdress", so input using "ClientAddress"
                // fails the parse and returns false with DeviceID already set.
                ClientAddress = jsonRoot.GetProperty ("ClientAdress").GetInt32 ();
                // Any value containing "High" or "2" selects Gmac, and anything else gives
                // High. For example, "HighGMAC" → Gmac and "Low" → High.
                Authentication = jsonRoot.GetProperty ("Authentication").GetString().Contains ("High") || jsonRoot.GetProperty ("Authentication").GetString().Contains ("2") ? AuthenticationType.Gmac : AuthenticationType.High;
                // The match is case-sensitive, so "Hdlc" selects Hdlc and "HDLC" falls to Wrapped.
                Interface = jsonRoot.GetProperty ("Interface").GetString ().Contains ("Hdlc") ? InterfaceTypeSett.Hdlc : InterfaceTypeSett.Wrapped;
                // A JSON null here sets Password to null rather than failing.
                Password = jsonRoot.GetProperty ("Password").GetString ();
                AuthenticationKey = jsonRoot.GetProperty ("AuthenticationKey").GetString ();
                BlockChiperKey = jsonRoot.GetProperty ("BlockChiperKey").GetString ();
                MaxInfoTX = jsonRoot.GetProperty ("MaxInfoTX").GetInt32 ();
                MaxInfoRX = jsonRoot.GetProperty ("MaxInfoRX").GetInt32 ();
                return true;
            }
            catch (System.Exception)
            {
                // Every exception ends here. That includes a missing key, a string where a number
                // is expected, or a null Authentication or Interface value, which throws on
                // Contains.
                return false;
            }


        }

        /// <summary>
        /// "16~48~2~pw~ak~bk~HDLC" gives DeviceID 16, ClientAddress 48, Gmac and Hdlc. Fields past
        /// the seventh are ignored. MaxInfoTX and MaxInfoRX are never set here, so they keep their
        /// values.
        /// </summary>
        public bool TryParse(string settingsString) {

            var state = true;
            string[] fields = settingsString.Split('~');
            // Fewer than seven fields returns false without changing any property.
            if (fields.Length >= 7)
            {
                try
                {
                    DeviceID = int.Parse(fields[0]);
                    ClientAddress = int.Parse(fields[1]);
                    // Only the number 2 selects Gmac.
                    Authentication = int.Parse(fields[2]) == 2 ? AuthenticationType.Gmac : AuthenticationType.High;
                    Password = fields[3];
                    AuthenticationKey = fields[4];
                    BlockChiperKey = fields[5];
                    // Unlike the JSON parser, this match needs uppercase "HDLC", so "Hdlc" gives
                    // Wrapped.
                    Interface = fields[6].Contains("HDLC") ? InterfaceTypeSett.Hdlc : InterfaceTypeSett.Wrapped;
                }
                catch (System.Exception)
                {
                    // A non-numeric value in the first three fields lands here. Properties
                    // assigned before it keep their new values.
                    state = false;
                }
            }
            else
            {
                state = false;
            }
            return state;
        }

        /// <summary>
        /// Strings compare ordinally by content. The info sizes count here even though TryParse
        /// never sets them.
        /// </summary>
        public static bool operator ==(DlmsExchangeSettings l, DlmsExchangeSettings r)
        {
            return l.DeviceID == r.DeviceID &&
                l.ClientAddress == r.ClientAddress &&
                l.Authentication == r.Authentication &&
                l.Interface == r.Interface &&
                l.Password == r.Password &&
                l.AuthenticationKey == r.AuthenticationKey &&
                l.BlockChiperKey == r.BlockChiperKey &&
                l.MaxInfoTX == r.MaxInfoTX &&
                l.MaxInfoRX == r.MaxInfoRX;
        }

        public static bool operator !=(DlmsExchangeSettings l, DlmsExchangeSettings r) 
        {
            return !(l == r);
        }


    }
}
