/*
 * Holds two point lists, A and B, both null until assigned.
 */
using System.Collections.Generic;

namespace RevitParametricFacade.Core
{
    public class Prism3
    {
        public List<P3> A;
        public List<P3> B;
    }
}
