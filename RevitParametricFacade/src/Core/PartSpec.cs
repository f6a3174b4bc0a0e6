/*
 * One part described by type, position, size, rotations, material slot and optional profile,
 * defaulting to a unit box.
 */
using System;
using System.Collections.Generic;

namespace RevitParametricFacade.Core
{
    public class PartSpec
    {
        public string Type = "box", Name = "", Material = "Main";
        public double X, Y, Z, W = 1, D = 1, H = 1, Radius = 0.5;
        public double RotationZ, Radius2, RotationX;
        public string Plane = "xy", Axis = "z";
        public List<double[]> Profile;
    }
}
