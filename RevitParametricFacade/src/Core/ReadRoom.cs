/*
 * Holds a room read from plan: a name defaulting to empty, X and Y, and an outdoor flag.
 */
namespace RevitParametricFacade.Core
{
    public class ReadRoom
    {
        public string Name = "";
        public double X, Y;
        public bool Outdoor;
    }
}
