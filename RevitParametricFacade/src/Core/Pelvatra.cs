/*
 * Defines value sets for zone roles, facade-or-floor context and sketch tools; holds no logic.
 */
namespace RevitParametricFacade.Core {
    public enum ZoneRole { Zone, Bubble, Arrow, Line, Label, Icon }
}
namespace RevitParametricFacade.UI {
    public enum FacadeContext { Facade, Floor }
    public enum SketchTool { Select, Polyline, Arcs, Rectangle, Circle, Spline, Freehand, Stamp }
}
