namespace RevitParametricFacade.Core
{
    /// <summary>One fact read off the site: where it came from, what it showed, and the sentence underneath
    /// saying what that does to the design - so no figure stands alone.</summary>
    public class SiteRow
    {
        /// <summary>
        /// These fields start null, unlike the empty strings of SiteRaw.
        /// </summary>
        public string Group, Label, Value, Note;
    }
}
