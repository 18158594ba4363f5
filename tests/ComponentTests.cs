/*
 * Drives the Bouquet plug-in's Grasshopper objects through the host's API. It checks what the
 * plug-in reports on loading, the tree component's mesh in model units, the properties component's
 * preset menu and saving, the parameter's presets, and the properties goo's casting and saving.
 * Tests run one at a time because one of them sets the static RhinoDoc.ActiveDoc, and it clears
 * that again in a finally block. ChoosePreset stands in for the right-click menu, and Output reads
 * a component's single result.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Bouquet;
using GH_IO.Serialization;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Geometry;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Bouquet.Tests;

/// <summary>A fact that needs Rhino3dm's native library, skipped where it does not load (on Arm)</summary>
public sealed class RhinoFactAttribute : FactAttribute
{
    /// <summary>
    /// Building a Mesh needs the native library, so a throw here marks the fact skipped, with the
    /// base exception's message as the reason, rather than letting it fail.
    /// </summary>
    public RhinoFactAttribute()
    {
        try
        {
            // Only whether construction succeeds matters, so the mesh is disposed at once.
            using var mesh = new Mesh();
        }
        catch (Exception e)
        {
            Skip = "Rhino3dm's native library does not load here: " + e.GetBaseException().Message;
        }
    }
}

public class ComponentTests
{
    /// <summary>
    /// Callers pass only names the presets offer, so Preset is expected to be set.
    /// </summary>
    static TreeProperties Preset(string name) => TreePreset.Find(name).Preset!.Properties;

    /// <summary>
    /// Fails unless the first output holds exactly one item and that item is a GH_TreeProperties.
    /// </summary>
    static TreeProperties Output(GH_Component component) =>
        Assert.IsType<GH_TreeProperties>(Assert.Single(component.Params.Output[0].VolatileData)).Value;

    /// <summary>Right-clicks the object and clicks the named item of its Preset menu</summary>
    static void ChoosePreset(GH_DocumentObject target, string name)
    {
        // A fresh menu receives the object's own items, just as a right-click would fill it.
        var menu = new ContextMenuStrip();
        target.AppendAdditionalMenuItems(menu);
        // Single throws if the Preset item or the named preset is missing or appears twice.
        var presets = menu.Items.OfType<ToolStripMenuItem>().Single(item => item.Text == "Preset");
        presets.DropDownItems.OfType<ToolStripMenuItem>().Single(item => item.Text == name).PerformClick();
    }

    [Fact]
    public void Loading()
    {
        var info = new BouquetInfo();
        Assert.Equal("Bouquet", info.Name);
        Assert.Equal(24, info.Icon!.Width);
        Assert.Equal(GH_LoadingInstruction.Proceed, new BouquetPriority().PriorityLoad());
        Assert.Equal(16, Instances.ComponentServer.CategoryIcons["Bouquet"].Width);
        Assert.Equal('B', Instances.ComponentServer.CategorySymbols["Bouquet"]);
        Assert.Equal(24, new BouquetTree().Icon_24x24!.Width);
        Assert.Equal(24, new BouquetTreeProperties().Icon_24x24!.Width);
    }

    [RhinoFact]
    public void TreeStandsHeightTallOnItsPlaneInModelUnits()
    {
        // Millimetres make the preset's metre height come out 1000 times larger, so the check
        // below shows the unit conversion.
        RhinoDoc.ActiveDoc = new RhinoDoc { ModelUnitSystem = UnitSystem.Millimeters };
        try
        {
            var tree = new BouquetTree();
            ((GH_Param)tree.Params.Input[0]).Default = new Plane(new Point3d(1, 2, 3), Vector3d.ZAxis);
            tree.ExpireSolution(true);
            Assert.Null(tree.RuntimeError);
            var mesh = Assert.IsType<Mesh>(Assert.Single(tree.Params.Output[0].VolatileData));
            Assert.Equal(mesh.Vertices.Count, mesh.VertexColors.Count);
            // The plane's origin is at Z = 3, so subtracting 3 from the top of the box gives the
            // height above the plane, and it must be within 1 mm.
            var height = TreePreset.All[0].Properties.Height * 1000;
            Assert.InRange(mesh.GetBoundingBox(true).Max.Z - 3, height - 1, height + 1);
            Assert.Equal(TreePreset.All[0].Name, tree.Message);
        }
        finally
        {
            // Clears the document so that later tests see none open.
            RhinoDoc.ActiveDoc = null;
        }
    }

    [Fact]
    public void PropertiesStartFromTheChosenPreset()
    {
        var component = new BouquetTreeProperties();
        component.ExpireSolution(true);
        Assert.Equal(new TreeProperties(), Output(component));
        Assert.Null(component.Message);

        ChoosePreset(component, "Weeping Willow");
        Assert.Equal(Preset("Weeping Willow"), Output(component));
        Assert.Equal("Weeping Willow", component.Message);

        ((GH_Param)component.Params.Input[0]).Default = 7.0;
        ((GH_Param)component.Params.Input[24]).Default = true;
        component.ExpireSolution(true);
        Assert.Equal(Preset("Weeping Willow") with { Height = 7, RadialBranching = true }, Output(component));

        var chunk = new GH_LooseChunk();
        component.Write(chunk);
        var read = new BouquetTreeProperties();
        // The read component shows the preset's name and gives the plain preset, without the two
        // input defaults set above.
        read.Read(chunk);
        read.ExpireSolution(true);
        Assert.Equal("Weeping Willow", read.Message);
        Assert.Equal(Preset("Weeping Willow"), Output(read));
    }

    [Fact]
    public void ParameterTakesPresetsFromItsMenuAndByName()
    {
        var parameter = new Param_TreeProperties();
        ChoosePreset(parameter, "Norway Spruce");
        Assert.Equal(Preset("Norway Spruce"), Assert.IsType<GH_TreeProperties>(Assert.Single(parameter.VolatileData)).Value);

        // A padded, mixed-case scientific name and a lowercase common name each match a preset,
        // while "Baobab" matches none and yields no item.
        foreach (var text in new object[] { new GH_String(" cocos NUCIFERA "), "silver birch", "Baobab" })
            parameter.AddSource(new GH_Param("Panel", "P", "", text));
        // Each source has to collect its data before the parameter can gather from it.
        foreach (var source in parameter.Sources) source.CollectData();
        parameter.CollectData();
        Assert.Equal(new[] { Preset("Coconut Palm"), Preset("Silver Birch") },
            parameter.VolatileData.Cast<GH_TreeProperties>().Select(goo => goo.Value));
    }

    [Fact]
    public void PropertiesGooWritesAsTextAndSurvivesSaving()
    {
        var goo = new GH_TreeProperties(Preset("English Oak"));
        var text = new GH_String("");
        // The goo casts to its label text but not to a number; after a Write and Read through a
        // chunk, the value is equal.
        Assert.True(goo.CastTo(ref text));
        Assert.Equal("Bouquet Tree Properties", text.Value);
        var number = 0.0;
        Assert.False(goo.CastTo(ref number));

        var chunk = new GH_LooseChunk();
        goo.Write(chunk);
        var read = new GH_TreeProperties();
        read.Read(chunk);
        Assert.Equal(goo.Value, read.Value);
    }
}
