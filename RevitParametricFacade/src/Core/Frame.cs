/*
 * Plain data records for columns, cores and storeys; only FrameStorey starts its list filled, so
 * FrameCore.Outline stays null until assigned.
 */
using System;
using System.Collections.Generic;

namespace RevitParametricFacade.Core {

public class FrameColumn { public double X, Y; public int Storey; }

public class FrameCore {
  public double X, Y, W, D, Angle;
  public int From, To;
  public double TopZ;
  public List<Pt2> Outline;
}

public class FrameStorey {
  public int Index;
  public double Z, Area;
  public List<List<Pt2>> Plate = new List<List<Pt2>>();
}
}
