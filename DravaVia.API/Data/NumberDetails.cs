/*
 * Holds lookup details for a phone number read from JSON, and ToString formats them as a short
 * description followed by a location.
 */
namespace DravaVia.API.Data {
    /// <summary>
    /// Represents number details (mainly lookup-stuff)
    /// </summary>
    public class NumberDetails : DravaViaDataObject {
        protected string _cc;
        protected string _ndc;
        protected string _sn;
        protected string _countryCode;
        protected string _country;
        protected string _description;
        protected string _subscriber;
        protected string _international;
        protected double _lat;
        protected double _lng;

        public string Cc {
            get {
                return _cc;
            }
        }
        public string Ndc {
            get {
                return _ndc;
            }
        }
        public string Sn {
            get {
                return _sn;
            }
        }
        public string CountryCode {
            get {
                return _countryCode;
            }
        }
        public string Country {
            get {
                return _country;
            }
        }
        public string Description {
            get {
                return _description;
            }
        }
        public string Subscriber {
            get {
                return _subscriber;
            }
        }
        public string International {
            get {
                return _international;
            }
        }
        public double Latitude {
            get {
                return _lat;
            }
        }
        public double Longitude {
            get {
                return _lng;
            }
        }

        /// <summary>
        /// json is not checked for null here, because the helpers treat null json as missing keys:
        /// every string then becomes "" and both coordinates become double.MinValue rather than 0.
        /// </summary>
        public NumberDetails(DravaViaAPI api, JsonObject json) : base(api, json) {
            _cc = StringVal("cc");
            _ndc = StringVal("ndc");
            _sn = StringVal("sn");
            _countryCode = StringVal("country_code");
            _country = StringVal("country");
            _description = StringVal("description");
            _lat = DoubleVal("lat");
            _lng = DoubleVal("lng");
            _international = StringVal("international");
            _subscriber = StringVal("subscriber");
        }

        /// <summary>
        /// The description comes first, joined with Country or, when that is empty, with
        /// CountryCode. For example, description "Mobile", an empty country and code "AT" give
        /// "Mobile, AT". Without a description, the country or code stands alone, and the result is
        /// "" when all three are empty.
        /// </summary>
        public override string ToString() {
            if (Description != "") {
                if (Country != "") {
                    return Description + ", " + Country;
                } else if (CountryCode != "") {
                    return Description + ", " + CountryCode;
                } else {
                    return Description;
                }
            } else {
                if (Country != "") {
                    return Country;
                } else if (CountryCode != "") {
                    return CountryCode;
                } else {
                    return "";
                }
            }
        }
    }
}
