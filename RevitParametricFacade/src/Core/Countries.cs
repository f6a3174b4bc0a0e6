/*
 * Looks up a country's currency code by scanning a fixed table of name and code pairs. Several
 * countries share one code, such as the euro members, Senegal and Ivory Coast on XOF, and Israel
 * and Palestine on ILS, so the lookup only goes from country to currency, never back. The table is
 * read-only in use and needs no setup before CurrencyOf is called.
 */
using System;

namespace RevitParametricFacade.Core
{
    /// <summary>
    /// Countries by name, each with the ISO 4217 code of its currency, for pricing a bill in a
    /// local market. Every code is one of <see cref="Currencies.All"/>.
    /// </summary>
    public static class Countries
    {
        /// <summary>Each entry is the country's English name, then its currency code.</summary>
        public static readonly string[][] All = new[]
        {
            new[] { "Jordan", "JOD" }, new[] { "Saudi Arabia", "SAR" }, new[] { "United Arab Emirates", "AED" },
            new[] { "Qatar", "QAR" }, new[] { "Kuwait", "KWD" }, new[] { "Bahrain", "BHD" },
            new[] { "Oman", "OMR" }, new[] { "Egypt", "EGP" }, new[] { "Israel", "ILS" },
            new[] { "Palestine", "ILS" }, new[] { "Lebanon", "LBP" }, new[] { "Iraq", "IQD" },
            new[] { "Syria", "SYP" }, new[] { "Yemen", "YER" }, new[] { "Turkey", "TRY" },
            new[] { "Iran", "IRR" }, new[] { "Morocco", "MAD" }, new[] { "Algeria", "DZD" },
            new[] { "Tunisia", "TND" }, new[] { "Libya", "LYD" }, new[] { "Sudan", "SDG" },
            new[] { "United States", "USD" }, new[] { "Canada", "CAD" }, new[] { "Mexico", "MXN" },
            new[] { "United Kingdom", "GBP" }, new[] { "Ireland", "EUR" }, new[] { "France", "EUR" },
            new[] { "Germany", "EUR" }, new[] { "Italy", "EUR" }, new[] { "Spain", "EUR" },
            new[] { "Portugal", "EUR" }, new[] { "Netherlands", "EUR" }, new[] { "Belgium", "EUR" },
            new[] { "Luxembourg", "EUR" }, new[] { "Austria", "EUR" }, new[] { "Greece", "EUR" },
            new[] { "Cyprus", "EUR" }, new[] { "Malta", "EUR" }, new[] { "Finland", "EUR" },
            new[] { "Estonia", "EUR" }, new[] { "Latvia", "EUR" }, new[] { "Lithuania", "EUR" },
            new[] { "Slovakia", "EUR" }, new[] { "Slovenia", "EUR" }, new[] { "Croatia", "EUR" },
            new[] { "Switzerland", "CHF" }, new[] { "Sweden", "SEK" }, new[] { "Norway", "NOK" },
            new[] { "Denmark", "DKK" }, new[] { "Iceland", "ISK" }, new[] { "Poland", "PLN" },
            new[] { "Czech Republic", "CZK" }, new[] { "Hungary", "HUF" }, new[] { "Romania", "RON" },
            new[] { "Bulgaria", "BGN" }, new[] { "Serbia", "RSD" }, new[] { "North Macedonia", "MKD" },
            new[] { "Albania", "ALL" }, new[] { "Russia", "RUB" }, new[] { "Ukraine", "UAH" },
            new[] { "Georgia", "GEL" }, new[] { "Armenia", "AMD" }, new[] { "Azerbaijan", "AZN" },
            new[] { "Kazakhstan", "KZT" }, new[] { "Uzbekistan", "UZS" }, new[] { "Afghanistan", "AFN" },
            new[] { "India", "INR" }, new[] { "Pakistan", "PKR" }, new[] { "Bangladesh", "BDT" },
            new[] { "Sri Lanka", "LKR" }, new[] { "Nepal", "NPR" }, new[] { "China", "CNY" },
            new[] { "Japan", "JPY" }, new[] { "South Korea", "KRW" }, new[] { "Hong Kong", "HKD" },
            new[] { "Taiwan", "TWD" }, new[] { "Singapore", "SGD" }, new[] { "Malaysia", "MYR" },
            new[] { "Thailand", "THB" }, new[] { "Indonesia", "IDR" }, new[] { "Philippines", "PHP" },
            new[] { "Vietnam", "VND" }, new[] { "Australia", "AUD" }, new[] { "New Zealand", "NZD" },
            new[] { "Brazil", "BRL" }, new[] { "Argentina", "ARS" }, new[] { "Chile", "CLP" },
            new[] { "Colombia", "COP" }, new[] { "Peru", "PEN" }, new[] { "South Africa", "ZAR" },
            new[] { "Nigeria", "NGN" }, new[] { "Kenya", "KES" }, new[] { "Ghana", "GHS" },
            new[] { "Ethiopia", "ETB" }, new[] { "Tanzania", "TZS" }, new[] { "Uganda", "UGX" },
            new[] { "Senegal", "XOF" }, new[] { "Ivory Coast", "XOF" }, new[] { "Cameroon", "XAF" },
        };

        /// <summary>The currency code of a country named as in <see cref="All"/> (case and
        /// surrounding spaces aside), or null for a name not in the list.</summary>
        public static string CurrencyOf(string country)
        {
            // Null becomes an empty string so that Trim and the comparison below need no null
            // check, and trimming lets " France " match. An empty or all-space name matches no
            // entry, because every name in the table has letters.
            string n = (country ?? "").Trim();
            // A linear scan over about a hundred entries, in table order, returning the first name
            // that matches. OrdinalIgnoreCase compares characters with simple case folding and no
            // culture rules, so "GERMANY" and "germany" both give EUR. Names that differ in
            // spelling, such as "USA" for "United States", do not match.
            foreach (string[] c in All)
                if (string.Equals(c[0], n, StringComparison.OrdinalIgnoreCase)) return c[1];
            // Null covers any name not in the table, including null, empty or blank input, so
            // callers must handle a null code before pricing with it.
            return null;
        }
    }
}
