using System.Collections.Generic;

namespace RevitParametricFacade.Core
{
    /// <summary>
    /// The priced bill carried to its end: contract sums (PS) kept apart, then
    /// preliminaries, contingency and overheads taken off the measured work,
    /// then tax on the whole.
    /// </summary>
    public class BoqTotals
    {
        /// <summary>Every section except PS - contract sums sit apart.</summary>
        public double Measured;
        /// <summary>Section PS, priced as given.</summary>
        public double Sums;
        public List<KeyValuePair<string, double>> Bills
            = new List<KeyValuePair<string, double>>();

        public double Prelims, Contingency, Overheads;
        public double Subtotal;          // Measured + Sums + add-ons
        public double Tax;
        public double Grand;

        public static BoqTotals Of(BoqReport rep, BoqSettings s)
        {
            var t = new BoqTotals();
            string cur = null;
            double sub = 0;
            foreach (var r in rep.Rows)
            {
                // Bills are grouped by consecutive rows only. If rows of the same bill are not
                // adjacent, that bill appears twice in Bills.
                string key = r.Bill + "  " + r.BillTitle;
                if (key != cur)
                {
                    if (cur != null) t.Bills.Add(new KeyValuePair<string, double>(cur, sub));
                    cur = key; sub = 0;
                }
                sub += r.Amount;
                // Only the exact code "PS" counts as a contract sum.
                if (r.Bill == "PS") t.Sums += r.Amount; else t.Measured += r.Amount;
            }
            // Flushes the last group. An empty report leaves Bills empty and every total at zero.
            if (cur != null) t.Bills.Add(new KeyValuePair<string, double>(cur, sub));

            // Each add-on is taken off the total AS IT STOOD before it, the way
            // a bill of quantities is summed down the page.
            t.Prelims = t.Measured * s.Prelims / 100.0;
            // Compounding example: Measured 1000 with 10/5/10 percent gives Prelims 100,
            // Contingency 55 and Overheads 115.5. Sums never carry add-ons.
            t.Contingency = (t.Measured + t.Prelims) * s.Contingency / 100.0;
            t.Overheads = (t.Measured + t.Prelims + t.Contingency) * s.Overheads / 100.0;
            // Sums join only here, so tax is charged on them too.
            t.Subtotal = t.Measured + t.Sums + t.Prelims + t.Contingency + t.Overheads;
            t.Tax = t.Subtotal * s.Tax / 100.0;
            t.Grand = t.Subtotal + t.Tax;
            return t;
        }
    }
}
