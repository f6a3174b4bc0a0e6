/*
 * Carries a list of Pt2 values together with a Smooth flag.
 */
using System.Collections.Generic;

namespace RevitParametricFacade.Core
{
	public class CRun
	{
		public List<Pt2> P;
		public bool Smooth;
	}
}
