/*
 * Plain data holder with four public string fields, each starting empty rather than null.
 */
namespace RevitParametricFacade.Core
{
    public class PelvatraRecord
    {
        public string Kind = "";
        public string Settings = "";
        public string WallId = "";
        public string Sig = "";
    }
}
