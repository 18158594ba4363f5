using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Bouquet;

/// <summary>One tree's properties, measurements in metres; the defaults make a whole leafy tree</summary>
public sealed record TreeProperties
{
    public string Name { get; init; } = "";
    public double Height { get; init; } = 12;
    public double CrownDiameter { get; init; } = 9;
    /// <summary>Zero is unstated: the trunk keeps MaxRadius</summary>
    public double TrunkDiameter { get; init; }
    /// <summary>Zero is unstated: the trunk keeps TrunkLength</summary>
    public double CrownBaseHeight { get; init; }
    public double CanopyDensity { get; init; } = 1;

    // The engine's own, in its units.
    public int Levels { get; init; } = 3;
    public double TreeSteps { get; init; } = 5;
    public double TrunkLength { get; init; } = 2;
    public double ClimbRate { get; init; } = 0.4;
    public double InitialBranchLength { get; init; } = 0.85;
    public double LengthFalloffFactor { get; init; } = 0.85;
    public double LengthFalloffPower { get; init; } = 0.99;
    public double ClumpMax { get; init; } = 0.45;
    public double ClumpMin { get; init; } = 0.4;
    public double BranchFactor { get; init; } = 2.45;
    public double DropAmount { get; init; } = -0.1;
    public double BranchPitch { get; init; } = 0.5;
    public double CrownExpansion { get; init; }
    public double SweepAmount { get; init; }
    public double TrunkKink { get; init; } = 0.09;
    public double TwistRate { get; init; } = 3;
    public double TaperRate { get; init; } = 0.9;
    public double RadiusFalloffRate { get; init; } = 0.7;
    public double MaxRadius { get; init; } = 0.15;
    public bool RadialBranching { get; init; }
    public double TwigScale { get; init; } = 0.4;
    public int LeafCount { get; init; } = 4;
    public double LeafDepth { get; init; } = 0.3;
    public double LeafAspect { get; init; } = 1;
    public double LeafOrientation { get; init; } = 0.5;

    public Color BarkColor { get; init; } = Color.FromArgb(0x6B, 0x53, 0x44);
    public Color FoliageColor { get; init; } = Color.FromArgb(0x4A, 0x7A, 0x2E);
    public Color HighlightColor { get; init; } = Color.FromArgb(0x9C, 0xC2, 0x5A);
    /// <summary>How far leaves may tint toward the highlight, zero to one</summary>
    public double ColorVariation { get; init; } = 0.5;
}

/// <summary>A named tree species with its measured description</summary>
public sealed record TreePreset
{
    /// <summary>The species of every preset, read from the presets.json that travels in the assembly,
    /// in the order it lists them</summary>
    public static IReadOnlyList<TreePreset> All { get; } = Read();

    public string Name { get; init; } = "";
    /// <summary>Botanical name</summary>
    public string Botanical { get; init; } = "";
    public TreeProperties Properties { get; init; } = new();

    static List<TreePreset> Read()
    {
        // If no resource has this name, the stream is null and StreamReader throws. Because All is
        // a static initializer, that surfaces as a TypeInitializationException the first time
        // TreePreset is used.
        using var stream = typeof(TreePreset).Assembly
            .GetManifestResourceStream("Bouquet.presets.json")!;
        using var reader = new StreamReader(stream);
        var serializer = new JsonSerializer();
        // Without the converter, the hexadecimal colour strings in the file could not be read into
        // the Color properties.
        serializer.Converters.Add(new HexColor());
        // Entries that are not objects are skipped. Each whole entry is also read as
        // TreeProperties, so keys it leaves out keep the record's defaults.
        return JArray.Parse(reader.ReadToEnd()).OfType<JObject>()
            .Select(entry => new TreePreset
            {
                Name = (string)entry["name"]!,
                Botanical = (string)entry["botanical"]!,
                Properties = entry.ToObject<TreeProperties>(serializer)!
            })
            .ToList();
    }

    /// <summary>The preset of the given name - the common one or the botanical one, capitals aside -
    /// or a complaint saying what may be called instead</summary>
    public static (TreePreset? Preset, string? Error) Find(string name)
    {
        // A null name is searched for as empty, and surrounding spaces never count.
        string sought = (name ?? "").Trim();
        // The first match in file order wins, so a name shared by two presets always finds the
        // earlier one.
        foreach (var preset in All)
        {
            if (sought.Equals(preset.Name, StringComparison.OrdinalIgnoreCase)
                || sought.Equals(preset.Botanical, StringComparison.OrdinalIgnoreCase))
            {
                return (preset, null);
            }
        }
        // Only common names are offered, though botanical ones are accepted too.
        return (null, $"No preset is called \"{sought}\". On offer: "
            + string.Join(", ", All.Select(offered => offered.Name)) + ".");
    }
}

/// <summary>Turns a colour into a hexadecimal string - and back</summary>
internal sealed class HexColor : JsonConverter<Color>
{
    public override Color ReadJson(JsonReader reader, Type objectType, Color existingValue,
        bool hasExistingValue, JsonSerializer serializer)
    {
        return ColorTranslator.FromHtml((string)reader.Value!);
    }

    public override void WriteJson(JsonWriter writer, Color value, JsonSerializer serializer)
    {
        // ToHtml writes no alpha, so a translucent colour comes back opaque.
        writer.WriteValue(ColorTranslator.ToHtml(value));
    }
}
