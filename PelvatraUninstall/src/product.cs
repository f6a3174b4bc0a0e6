namespace PelvatraSetup
{
    /// <summary>
    /// Which build this is.
    /// </summary>
    internal static class Product
    {
        /// <summary>
        /// Build is stored as PelvatraBuild, and Label as DisplayVersion, in the uninstall entry.
        /// </summary>
        public const int Build = 251;
        public const string Label = "V.08";
    }
}
