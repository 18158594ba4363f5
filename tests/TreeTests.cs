/*
 * Tests Bouquet's Tree.Generate through the TreeMesh it returns, whose vertices are a flat array
 * of x, y, z triples and whose colours come in groups of four bytes. The tests cover height and
 * crown fit, a stated crown base and trunk, a bare canopy, seeding, reading presets, and finding
 * presets by name.
 */
using System;
using System.Drawing;
using System.Linq;
using Xunit;

namespace Bouquet.Tests;

public class TreeTests
{
    /// <summary>Each vertex's distance from the plane's Z axis and its height</summary>
    static (double Across, double Up)[] Points(TreeMesh mesh) =>
        Enumerable.Range(0, mesh.Vertices.Length / 3).Select(v => (
            Math.Sqrt(Math.Pow(mesh.Vertices[v * 3], 2) + Math.Pow(mesh.Vertices[v * 3 + 1], 2)),
            mesh.Vertices[v * 3 + 2])).ToArray();

    [Fact]
    public void GenerateFitsHeightAndCrownDiameter()
    {
        foreach (var preset in TreePreset.All)
        {
            // Seed 1 for every preset: the top point must match Height to six decimals, and twice
            // the widest reach must match CrownDiameter to one.
            var points = Points(Tree.Generate(preset.Properties, 1));
            Assert.Equal(preset.Properties.Height, points.Max(point => point.Up), 6);
            Assert.Equal(preset.Properties.CrownDiameter, 2 * points.Max(point => point.Across), 1);
        }
    }

    [Fact]
    public void GenerateHonoursStatedCrownBaseAndTrunkDiameter()
    {
        var points = Points(Tree.Generate(new TreeProperties { CrownBaseHeight = 4, TrunkDiameter = 0.5, TrunkKink = 0 }, 2));
        // Round the trunk, nothing between the ground ring and the first fork, where the trunk is as thick as stated.
        Assert.InRange(points.Where(point => point.Across < 0.5 && point.Up > 1e-9).Min(point => point.Up), 3.8, 4);
        Assert.Equal(0.25, points.Where(point => Math.Abs(point.Up - 4) < 1e-9).Max(point => point.Across), 6);
    }

    [Fact]
    public void BareCanopyHasNoLeaves()
    {
        var mesh = Tree.Generate(new TreeProperties { CanopyDensity = 0 }, 0);
        // Every fourth colour byte, the last of each group of four, must be 255 while faces
        // remain.
        Assert.All(mesh.Colors.Where((_, index) => index % 4 == 3), alpha => Assert.Equal(255, alpha));
        Assert.NotEmpty(mesh.Faces);
    }

    [Fact]
    public void SeedDecidesTheTree()
    {
        var properties = TreePreset.All[0].Properties;
        // The same seed gives equal vertices, and a different seed gives different ones.
        Assert.Equal(Tree.Generate(properties, 3).Vertices, Tree.Generate(properties, 3).Vertices);
        Assert.NotEqual(Tree.Generate(properties, 3).Vertices, Tree.Generate(properties, 4).Vertices);
    }

    [Fact]
    public void PresetsReadFromTheFile()
    {
        var willow = TreePreset.All.Single(preset => preset.Name == "Weeping Willow");
        Assert.Equal("Weeping Willow", willow.Properties.Name);
        Assert.Equal(0.3, willow.Properties.DropAmount);
        Assert.Equal(Color.FromArgb(0x6E, 0x62, 0x50), willow.Properties.BarkColor);
        // A value the file leaves unset, here ClimbRate, keeps TreeProperties' default.
        Assert.Equal(new TreeProperties().ClimbRate, willow.Properties.ClimbRate);
    }

    [Fact]
    public void FindTakesEitherNameAndListsTheOffer()
    {
        Assert.Equal("English Oak", TreePreset.Find("  QUERCUS robur ").Preset!.Name);
        Assert.Equal("Weeping Willow", TreePreset.Find("weeping willow").Preset!.Name);
        // On a miss Find returns no preset, and its error text names every preset offered.
        var (preset, error) = TreePreset.Find("Baobab");
        Assert.Null(preset);
        Assert.All(TreePreset.All, offered => Assert.Contains(offered.Name, error));
    }
}
