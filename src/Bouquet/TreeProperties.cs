using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Bouquet;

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
        using var stream = typeof(TreePreset).Assembly
            .GetManifestResourceStream("Bouquet.presets.json")!;
        using var reader = new StreamReader(stream);
        var serializer = new JsonSerializer();
        serializer.Converters.Add(new HexColor());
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
        string sought = (name ?? "").Trim();
        foreach (var preset in All)
        {
            if (sought.Equals(preset.Name, StringComparison.OrdinalIgnoreCase)
                || sought.Equals(preset.Botanical, StringComparison.OrdinalIgnoreCase))
            {
                return (preset, null);
            }
        }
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
        writer.WriteValue(ColorTranslator.ToHtml(value));
    }
}
