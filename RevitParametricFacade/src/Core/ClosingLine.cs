/*
 * Holds one closing line's settings, each field starting at its written default.
 */
namespace RevitParametricFacade.Core
{
	public class ClosingLine
	{
		public bool On = true;
		public int Kind = 2;
		public string Pts = "";
		public double Width = 0.9;
		public double Length = 1.0;

		public double End = 1.0;
		public double MoveX, MoveY;

		public double Floor;

		public double Turn;

		public double Start;

		/// <summary>
		/// Every field is a value type or a string, so this shallow copy acts independently.
		/// </summary>
		public ClosingLine Copy() => (ClosingLine)MemberwiseClone();
	}
}
