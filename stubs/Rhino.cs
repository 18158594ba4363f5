// A stand-in for Rhino, the host program: only the model document that the plug-in asks for.
namespace Rhino
{
    /// <summary>An open model; none until the host opens one</summary>
    public sealed class RhinoDoc
    {
        public static RhinoDoc? ActiveDoc { get; set; }

        public UnitSystem ModelUnitSystem { get; set; } = UnitSystem.Meters;
    }
}
