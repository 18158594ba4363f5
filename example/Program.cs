// Plays Grasshopper's part for Bouquet: loads it, picks a preset, wires and solves a tree, prints its mesh.
// Arguments: [preset] [seed] [unit system]
using System;
using System.Linq;
using System.Windows.Forms;
using Bouquet;
using Grasshopper;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Geometry;

// Drives the plug-in as a host would: it prints the assembly's details, runs its load step, and
// picks a tree preset by clicking it in the properties component's right-click menu. It then wires
// that component into the tree component, solves both and prints the mesh's counts and size. The
// exit code is 1 when no menu item matches the preset name, otherwise 0.
var info = new BouquetInfo();
Console.WriteLine($"{info.Name} {info.AssemblyVersion}: {info.Description} By {info.AuthorName} <{info.AuthorContact}>");
new BouquetPriority().PriorityLoad();
Console.WriteLine($"Category Bouquet: symbol {Instances.ComponentServer.CategorySymbols["Bouquet"]}, "
    + $"icon {Instances.ComponentServer.CategoryIcons["Bouquet"].Size}");

// Right-click Bouquet Tree Properties and click the preset.
var properties = new BouquetTreeProperties();
var menu = new ContextMenuStrip();
properties.AppendAdditionalMenuItems(menu);
var name = args.Length > 0 ? args[0] : "Default";
// First throws if the menu has no Preset item, while FirstOrDefault on the name gives null for an
// unknown preset, which takes the error path below.
var presets = menu.Items.OfType<ToolStripMenuItem>().First(item => item.Text == "Preset").DropDownItems;
var choice = presets.OfType<ToolStripMenuItem>().FirstOrDefault(item => item.Text == name);
if (choice is null)
{
    Console.Error.WriteLine(TreePreset.Find(name).Error);
    return 1;
}
choice.PerformClick();

var tree = new BouquetTree();
tree.Params.Input[1].AddSource(properties.Params.Output[0]);
// Default is what an unwired input holds, so this sets input 2 only when a second argument is
// given; int.Parse throws if that argument is not an integer.
if (args.Length > 1) ((GH_Param)tree.Params.Input[2]).Default = int.Parse(args[1]);
RhinoDoc.ActiveDoc = new RhinoDoc
{
    ModelUnitSystem = args.Length > 2 ? (UnitSystem)Enum.Parse(typeof(UnitSystem), args[2], true) : UnitSystem.Meters
};
// Order matters: when the tree solves, its input 1 collects whatever the properties component's
// output already holds, so properties must be solved first.
foreach (var component in new GH_Component[] { properties, tree })
{
    component.ExpireSolution(true);
    Console.WriteLine($"{component.Name}: {component.RuntimeError ?? component.Message ?? "solved"}");
}
// Only the first output item is checked, and nothing is printed when it is not a Mesh.
if (tree.Params.Output[0].VolatileData.FirstOrDefault() is Mesh mesh)
{
    var size = mesh.GetBoundingBox(true).Diagonal;
    Console.WriteLine($"Mesh: {mesh.Vertices.Count} vertices, {mesh.Faces.Count} faces, {size.X:0.##} x {size.Y:0.##} x {size.Z:0.##}");
}
return 0;
