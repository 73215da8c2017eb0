/*
 * Holds a fixed table of two-letter country codes paired with English names, and lets callers look
 * a country up by its code or fetch the whole table. Each Country is identified by its code for
 * equality and hashing but ordered by its name, so a sorted list reads alphabetically while
 * dictionaries and sets key on the code. The table is a static list built when the class is first
 * used, and GetByCode and GetAll both read it. Nothing in the class adds to or removes from it.
 */
namespace RDS_Knight_Common.GeoIP
{
    using System;
    using System.Collections.Generic;

    /*
     * A class storing countrys that MaxMind's GeoIP can later work with.
     */
    public class Country :IComparable
    {
        /// <summary>
        /// The two-letter code. It alone decides Equals and GetHashCode, and GetByCode matches on
        /// it. Only the constructor sets it.
        /// </summary>
        private String code;
        /// <summary>
        /// The English display name, which ToString returns and CompareTo orders by. Only the
        /// constructor sets it, with no check for null.
        /// </summary>
        private String name;

        // ToString method of an object of class country
        public override string ToString()
        {
            // Anything that shows the object through ToString shows the name, not the code. A null
            // name yields null here.
            return name;
        }

        // We need to compare the country names for them to be displayed alphabetically.
        public int CompareTo(object obj)
        {
            // The as cast yields null both for a null argument and for an object that is not a
            // Country, so both cases take the first branch.
            Country temp = obj as Country;
            // Such an argument compares as equal (0) instead of throwing. Otherwise
            // String.CompareTo compares the names using the current culture. For example,
            // "Albania" against "Algeria" gives a negative value because 'b' sorts before 'g'.
            // This instance's name must not be null here, or the call throws.
            if (temp == null)
                return 0;
            else
                return name.CompareTo(temp.name);
        }

        // Equals method
        public override bool Equals(object obj)
        {
            // Equality depends only on the code, so new Country("DE", "Germany") equals new
            // Country("DE", "Deutschland"). Two objects with the same name but different codes are
            // not equal.
            Country temp = obj as Country;
            // A null or non-Country argument is never equal. The == on strings compares contents
            // with case sensitivity, so "de" and "DE" differ.
            if (temp == null)
                return false;
            else
                return code == temp.code;
        }

        // Get hashcode (necessary for dictionaries)
        public override int GetHashCode()
        {
            // Hashes the same single field that Equals compares, so equal countries always hash
            // alike, as Dictionary and HashSet require. A null code hashes to 0 instead of
            // throwing.
            return code == null ? 0 : code.GetHashCode();
        }

        /// <summary>
        /// Returns a country with a given code
        /// </summary>
        /// <param name="countryCode">Country code (2 letters defined in ISO-3166)</param>
        /// <returns>Matching country with a given code</returns>
        public static Country GetByCode(String countryCode)
        {
            // Scans the whole shared table in its stored order, which is by code ("AD", then "AE",
            // and so on). The cost grows with the table size, and the table is small and fixed.
            foreach (Country c in countries)
            {
                // This is an ordinal, case-sensitive match, so "us" or " US" finds nothing. A null
                // argument matches nothing, because every entry in the table has a non-null code.
                if (c.code == countryCode)
                {
                    // Returns the instance stored in the table, not a new object, so repeated
                    // lookups of one code give back the same Country.
                    return c;
                }
            }

            // Any code not found in the table yields null, so callers must check the result before
            // using it.
            return null;
        }

        /// <summary>
        /// Returns all available countries.
        /// </summary>
        public static List<Country> GetAll()
        {
            // Hands back the static list itself, not a copy. It is kept in code order, not name
            // order. Any Sort, Add or Remove done by a caller changes what later GetByCode and
            // GetAll calls see. To show the countries alphabetically, sort a copy, which uses
            // CompareTo and orders by name.
            return countries;
        }

        #region Constructor and getters

        /// <summary>
        /// Constructor of country.
        /// </summary>
        /// <param name="code">2 letter code of the country.</param>
        /// <param name="name">English name of the country.</param>
        public Country(String code, String name)
        {
            // Stores the code exactly as given, with no validation or upper-casing. A lower-case
            // code here would be unequal to the upper-case codes in the table, and GetByCode would
            // never return this object.
            this.code = code;
            // Stored as given. A null name is accepted here but makes CompareTo throw when this
            // object is compared.
            this.name = name;
        }

        /// <summary>
        /// Returns the 2 letter code of the country.
        /// </summary>
        public String getCode()
        {
            // A getter method rather than a property. It returns the same code that Equals,
            // GetHashCode and GetByCode compare.
            return code;
        }

        /// <summary>
        /// Returns the English name of the country.
        /// </summary>
        public String getName()
        {
            // Returns the same name that ToString gives and CompareTo orders by.
            return name;
        }

        #endregion

        /// <summary>
        /// The list of countries that MaxMind's is capable to trace us to.
        /// </summary>
        private static List<Country> countries = new List<Country>()
        {
            new Country("AD", "Andorra"),
            new Country("AE", "United Arab Emirates"),
            new Country("AF", "Afghanistan"),
            new Country("AG", "Antigua and Barbuda"),
            new Country("AL", "Albania"),
            new Country("AM", "Armenia"),
            new Country("AO", "Angola"),
            new Country("AR", "Argentina"),
            new Country("AT", "Austria"),
            new Country("AU", "Australia"),
            new Country("AZ", "Azerbaijan"),
            new Country("BA", "Bosnia and Herzegovina"),
            new Country("BB", "Barbados"),
            new Country("BD", "Bangladesh"),
            new Country("BE", "Belgium"),
            new Country("BF", "Burkina Faso"),
            new Country("BG", "Bulgaria"),
            new Country("BH", "Bahrain"),
            new Country("BI", "Burundi"),
            new Country("BJ", "Benin"),
            new Country("BN", "Brunei Darussalam"),
            new Country("BO", "Bolivia (Plurinational State of)"),
            new Country("BR", "Brazil"),
            new Country("BS", "Bahamas"),
            new Country("BT", "Bhutan"),
            new Country("BW", "Botswana"),
            new Country("BY", "Belarus"),
            new Country("BZ", "Belize"),
            new Country("CA", "Canada"),
            new Country("CD", "Democratic Republic of the Congo"),
            new Country("CF", "Central African Republic"),
            new Country("CG", "Congo"),
            new Country("CH", "Switzerland"),
            new Country("CI", "Côte d'Ivoire"),
            new Country("CL", "Chile"),
            new Country("CM", "Cameroon"),
            new Country("CN", "China"),
            new Country("CO", "Colombia"),
            new Country("CR", "Costa Rica"),
            new Country("CU", "Cuba"),
            new Country("CV", "Cape Verde"),
            new Country("CY", "Cyprus"),
            new Country("CZ", "Czech Republic"),
            new Country("DE", "Germany"),
            new Country("DJ", "Djibouti"),
            new Country("DK", "Denmark"),
            new Country("DM", "Dominica"),
            new Country("DO", "Dominican Republic"),
            new Country("DZ", "Algeria"),
            new Country("EC", "Ecuador"),
            new Country("EE", "Estonia"),
            new Country("EG", "Egypt"),
            new Country("ER", "Eritrea"),
            new Country("ES", "Spain"),
            new Country("ET", "Ethiopia"),
            new Country("FI", "Finland"),
            new Country("FJ", "Fiji"),
            new Country("FM", "Micronesia (Federated States of)"),
            new Country("FR", "France"),
            new Country("GA", "Gabon"),
            new Country("GB", "United Kingdom of Great Britain and Northern Ireland"),
            new Country("GD", "Grenada"),
            new Country("GE", "Georgia"),
            new Country("GH", "Ghana"),
            new Country("GM", "Gambia"),
            new Country("GN", "Guinea"),
            new Country("GQ", "Equatorial Guinea"),
            new Country("GR", "Greece"),
            new Country("GT", "Guatemala"),
            new Country("GW", "Guinea-Bissau"),
            new Country("GY", "Guyana"),
            new Country("HN", "Honduras"),
            new Country("HR", "Croatia"),
            new Country("HT", "Haiti"),
            new Country("HU", "Hungary"),
            new Country("ID", "Indonesia"),
            new Country("IE", "Ireland"),
            new Country("IL", "Israel"),
            new Country("IN", "India"),
            new Country("IQ", "Iraq"),
            new Country("IR", "Iran (Islamic Republic of)"),
            new Country("IS", "Iceland"),
            new Country("IT", "Italy"),
            new Country("JM", "Jamaica"),
            new Country("JO", "Jordan"),
            new Country("JP", "Japan"),
            new Country("KE", "Kenya"),
            new Country("KG", "Kyrgyzstan"),
            new Country("KH", "Cambodia"),
            new Country("KI", "Kiribati"),
            new Country("KM", "Comoros"),
            new Country("KN", "Saint Kitts and Nevis"),
            new Country("KP", "Democratic People's Republic of Korea"),
            new Country("KR", "Republic of Korea"),
            new Country("KW", "Kuwait"),
            new Country("KZ", "Kazakhstan"),
            new Country("LA", "Lao People's Democratic Republic"),
            new Country("LB", "Lebanon"),
            new Country("LC", "Saint Lucia"),
            new Country("LI", "Liechtenstein"),
            new Country("LK", "Sri Lanka"),
            new Country("LR", "Liberia"),
            new Country("LS", "Lesotho"),
            new Country("LT", "Lithuania"),
            new Country("LU", "Luxembourg"),
            new Country("LV", "Latvia"),
            new Country("LY", "Libyan Arab Jamahiriya"),
            new Country("MA", "Morocco"),
            new Country("MC", "Monaco"),
            new Country("MD", "Republic of Moldova"),
            new Country("ME", "Montenegro"),
            new Country("MG", "Madagascar"),
            new Country("MH", "Marshall Islands"),
            new Country("MK", "The former Yugoslav Republic of Macedonia"),
            new Country("ML", "Mali"),
            new Country("MM", "Myanmar"),
            new Country("MN", "Mongolia"),
            new Country("MR", "Mauritania"),
            new Country("MT", "Malta"),
            new Country("MU", "Mauritius"),
            new Country("MV", "Maldives"),
            new Country("MW", "Malawi"),
            new Country("MX", "Mexico"),
            new Country("MY", "Malaysia"),
            new Country("MZ", "Mozambique"),
            new Country("NA", "Namibia"),
            new Country("NE", "Niger"),
            new Country("NG", "Nigeria"),
            new Country("NI", "Nicaragua"),
            new Country("NL", "Netherlands"),
            new Country("NO", "Norway"),
            new Country("NP", "Nepal"),
            new Country("NR", "Nauru"),
            new Country("NZ", "New Zealand"),
            new Country("OM", "Oman"),
            new Country("PA", "Panama"),
            new Country("PE", "Peru"),
            new Country("PG", "Papua New Guinea"),
            new Country("PH", "Philippines"),
            new Country("PK", "Pakistan"),
            new Country("PL", "Poland"),
            new Country("PT", "Portugal"),
            new Country("PW", "Palau"),
            new Country("PY", "Paraguay"),
            new Country("QA", "Qatar"),
            new Country("RO", "Romania"),
            new Country("RS", "Serbia"),
            new Country("RU", "Russian Federation"),
            new Country("RW", "Rwanda"),
            new Country("SA", "Saudi Arabia"),
            new Country("SB", "Solomon Islands"),
            new Country("SC", "Seychelles"),
            new Country("SD", "Sudan"),
            new Country("SE", "Sweden"),
            new Country("SG", "Singapore"),
            new Country("SI", "Slovenia"),
            new Country("SK", "Slovakia"),
            new Country("SL", "Sierra Leone"),
            new Country("SM", "San Marino"),
            new Country("SN", "Senegal"),
            new Country("SO", "Somalia"),
            new Country("SR", "Suriname"),
            new Country("SS", "South Sudan"),
            new Country("ST", "Sao Tome and Principe"),
            new Country("SV", "El Salvador"),
            new Country("SY", "Syrian Arab Republic"),
            new Country("SZ", "Swaziland"),
            new Country("TD", "Chad"),
            new Country("TG", "Togo"),
            new Country("TH", "Thailand"),
            new Country("TJ", "Tajikistan"),
            new Country("TL", "Timor-Leste"),
            new Country("TM", "Turkmenistan"),
            new Country("TN", "Tunisia"),
            new Country("TO", "Tonga"),
            new Country("TR", "Turkey"),
            new Country("TT", "Trinidad and Tobago"),
            new Country("TV", "Tuvalu"),
            new Country("TW", "Taiwan"),
            new Country("TZ", "United Republic of Tanzania"),
            new Country("UA", "Ukraine"),
            new Country("UG", "Uganda"),
            new Country("US", "United States of America"),
            new Country("UY", "Uruguay"),
            new Country("UZ", "Uzbekistan"),
            new Country("VC", "Saint Vincent and the Grenadines"),
            new Country("VE", "Venezuela (Bolivarian Republic of)"),
            new Country("VN", "Viet Nam"),
            new Country("VU", "Vanuatu"),
            new Country("WS", "Samoa"),
            new Country("YE", "Yemen"),
            new Country("ZA", "South Africa"),
            new Country("ZM", "Zambia"),
            new Country("ZW", "Zimbabwe"),
        };
    }
}
