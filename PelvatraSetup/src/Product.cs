// Product identity.
// Bump these when a new public version of Pelvatra ships.
namespace PelvatraSetup
{
    internal static class Product
    {
        /// <summary>
        /// Keep Build and Label in step when either changes.
        /// </summary>
        public const int Build = 271;
        public const string Label = "V.09";
    }
}
