/*
 * A fixed list of currency choices, each entry a string of the form "CODE - Name" with the ISO
 * 4217 code first.
 */
using Autodesk.Revit.DB;

namespace RevitParametricFacade.Core
{
    /// <summary>
    /// ISO 4217 currency codes, each with its display name.
    /// </summary>
    public static class Currencies
    {
        /// <summary>
        /// Each entry starts with a three-letter code followed by " - " and the display name, so
        /// the code can be taken from the first three characters. The order is the display order
        /// rather than alphabetical: the US dollar, euro and pound come first, then Middle Eastern
        /// and North African currencies, then other regions in groups. Because the array is shared,
        /// changing one of its elements would change it for every reader.
        /// </summary>
        public static readonly string[] All = new[]
        {
            "USD - US Dollar", "EUR - Euro", "GBP - British Pound",
            "JOD - Jordanian Dinar", "SAR - Saudi Riyal", "AED - UAE Dirham",
            "QAR - Qatari Riyal", "KWD - Kuwaiti Dinar", "BHD - Bahraini Dinar",
            "OMR - Omani Rial", "EGP - Egyptian Pound", "ILS - Israeli New Shekel",
            "LBP - Lebanese Pound", "IQD - Iraqi Dinar", "SYP - Syrian Pound",
            "YER - Yemeni Rial", "TRY - Turkish Lira", "IRR - Iranian Rial",
            "MAD - Moroccan Dirham", "DZD - Algerian Dinar", "TND - Tunisian Dinar",
            "LYD - Libyan Dinar", "SDG - Sudanese Pound",
            "CAD - Canadian Dollar", "AUD - Australian Dollar", "NZD - New Zealand Dollar",
            "CHF - Swiss Franc", "SEK - Swedish Krona", "NOK - Norwegian Krone",
            "DKK - Danish Krone", "PLN - Polish Zloty", "CZK - Czech Koruna",
            "HUF - Hungarian Forint", "RON - Romanian Leu", "BGN - Bulgarian Lev",
            "RUB - Russian Ruble", "UAH - Ukrainian Hryvnia",
            "INR - Indian Rupee", "PKR - Pakistani Rupee", "BDT - Bangladeshi Taka",
            "LKR - Sri Lankan Rupee", "NPR - Nepalese Rupee", "CNY - Chinese Yuan",
            "JPY - Japanese Yen", "KRW - South Korean Won", "HKD - Hong Kong Dollar",
            "TWD - Taiwan Dollar", "SGD - Singapore Dollar", "MYR - Malaysian Ringgit",
            "THB - Thai Baht", "IDR - Indonesian Rupiah", "PHP - Philippine Peso",
            "VND - Vietnamese Dong",
            "BRL - Brazilian Real", "MXN - Mexican Peso", "ARS - Argentine Peso",
            "CLP - Chilean Peso", "COP - Colombian Peso", "PEN - Peruvian Sol",
            "ZAR - South African Rand", "NGN - Nigerian Naira", "KES - Kenyan Shilling",
            "GHS - Ghanaian Cedi", "ETB - Ethiopian Birr", "TZS - Tanzanian Shilling",
            "UGX - Ugandan Shilling", "XOF - West African CFA", "XAF - Central African CFA",
            "AFN - Afghan Afghani", "AZN - Azerbaijani Manat", "KZT - Kazakhstani Tenge",
            "UZS - Uzbekistani Som", "GEL - Georgian Lari", "AMD - Armenian Dram",
            "ISK - Icelandic Krona", "HRK - Croatian Kuna", "RSD - Serbian Dinar",
            "MKD - Macedonian Denar", "ALL - Albanian Lek",
        };
    }
}
