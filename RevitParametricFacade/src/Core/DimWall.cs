/*
 * Plain data for a wall segment from (Ax, Ay) to (Bx, By). Along picks the axis: any nonzero
 * value, including the default -1, makes Lo/Hi span Y and At the mean X; zero reverses this.
 */
namespace RevitParametricFacade.Core
{
    public class DimWall
    {
        public double Ax;
        public double Ay;
        public double Bx;
        public double By;
        public double Thick;
        public bool Item;
        public int Along = -1;
        public string Id = "";

        public double Lo { get { return Along != 0 ? System.Math.Min(Ay, By) : System.Math.Min(Ax, Bx); } }
        public double Hi { get { return Along != 0 ? System.Math.Max(Ay, By) : System.Math.Max(Ax, Bx); } }
        public double At { get { return Along != 0 ? (Ax + Bx) / 2.0 : (Ay + By) / 2.0; } }
    }
}
