/*
 * Hosts a procedural tree generator in Grasshopper: it registers the plug-in's identity and tab
 * icon, and offers two components, a data type and a parameter. The properties component starts
 * from a chosen preset, or from defaults, and lets each wired input override one field; it emits a
 * GH_TreeProperties item. The tree component reads a plane, such an item and a seed, and returns a
 * mesh. Tree.Generate runs the Proctree engine twice: a probe run measures height and spread,
 * scales are derived from the metric targets, and a second run is flattened into vertex, colour
 * and face arrays. The goo type stores every field under its own key and can be cast from a
 * preset's name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json;
using Rhino;
using Rhino.Geometry;
using GH_IO.Serialization;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Drawing = System.Drawing;

namespace Bouquet
{
  // The assembly's identity card, which Grasshopper shows in its Assemblies
  // panel.
  public sealed class BouquetInfo : GH_AssemblyInfo
  {
    public override string Name => "Bouquet";
    public override string Description => "Plants for Grasshopper: pick a species, set its properties, get a mesh.";
    public override Guid Id => new Guid("03c2386a-0157-4b28-9129-92c5cd8ec4f8");
    public override string AuthorName => "Jane Doe";
    public override string AuthorContact => "jane.doe@mail.example";
    /// <summary>
    /// Read from the loaded assembly's metadata at run time, so it follows the build rather than a
    /// literal.
    /// </summary>
    public override string AssemblyVersion => GetType().Assembly.GetName().Version.ToString();
    /// <summary>
    /// The name must match a PNG embedded under the Bouquet.Icons resource prefix, as Icons.Load
    /// builds it.
    /// </summary>
    public override Drawing.Bitmap? Icon => Icons.Load("Bouquet24");
  }

  // What loads at the top of a session, ahead of the component tabs.
  public sealed class BouquetPriority : GH_AssemblyPriority
  {
    public override GH_LoadingInstruction PriorityLoad()
    {
      // Ties the icon to the "Bouquet" category that every component and the parameter below
      // register under.
      Instances.ComponentServer.AddCategoryIcon("Bouquet", Icons.Load("Bouquet16"));
      Instances.ComponentServer.AddCategorySymbolName("Bouquet", 'B');
      // Proceed lets Grasshopper go on loading the rest of the assembly.
      return GH_LoadingInstruction.Proceed;
    }
  }

  // The toolbar tab's pictures, embedded at build time.
  static class Icons
  {
    /// <summary>
    /// Each call opens the resource stream and builds a new Bitmap, so every icon getter that calls
    /// it makes a fresh image.
    /// </summary>
    public static Drawing.Bitmap Load(string name) =>
      new Drawing.Bitmap(typeof(Icons).Assembly.GetManifestResourceStream($"Bouquet.Icons.{name}.png")!);
  }

  // Turns one tree's properties and a seed into its geometry. Metres in, one
  // Rhino Mesh out, scaled to the model's units.
  public sealed class BouquetTree : GH_Component
  {
    /// <summary>
    /// Category "Bouquet" and subcategory "Tree" are shared with the properties component and the
    /// parameter, so all of them sit on the same tab panel.
    /// </summary>
    public BouquetTree() : base("Bouquet Tree", "Tree",
      "A tree from its properties and a seed, as one vertex-coloured mesh.", "Bouquet", "Tree") { }

    /// <summary>
    /// Saved documents refer to the component by this id, so it must stay fixed.
    /// </summary>
    public override Guid ComponentGuid => new Guid("e0c5dd75-e3e5-4c07-8fbc-a1a776ce6f68");
    public override GH_Exposure Exposure => GH_Exposure.primary;
    protected override Drawing.Bitmap? Icon => Icons.Load("BouquetTree");

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
      // An unwired plane falls back to the world XY plane.
      pManager.AddPlaneParameter("Plane", "P", "Base plane: the trunk's foot at its origin, the tree up its Z.", GH_ParamAccess.item, Plane.WorldXY);
      // The slot's own stored value starts as the first preset's properties, so an unwired slot
      // already yields a tree; TreePreset.All must therefore hold at least one preset.
      var properties = new Param_TreeProperties();
      properties.SetPersistentData(new GH_TreeProperties(TreePreset.All[0].Properties));
      pManager.AddParameter(properties, "Properties", "Pr", "The tree's properties. Right-click for a preset; a preset name or Bouquet Tree TreeProperties wires in.", GH_ParamAccess.item);
      // An unwired seed is 0, so untouched components all build the same tree.
      pManager.AddIntegerParameter("Seed", "S", "Fixes every random choice: the same seed makes the same tree.", GH_ParamAccess.item, 0);
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
      pManager.AddMeshParameter("Mesh", "M", "The tree as one vertex-coloured mesh.", GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess data)
    {
      var plane = Plane.WorldXY;
      GH_TreeProperties? goo = null;
      var seed = 0;
      // Plane and seed keep their initial values when no data arrives; only missing properties
      // stop the solve.
      data.GetData(0, ref plane);
      // Without a properties item, or with one holding no value, the method returns and the mesh
      // output stays empty.
      if (!data.GetData(1, ref goo) || goo?.Value is null) return;
      data.GetData(2, ref seed);

      // How many model units make one metre.
      var doc = RhinoDoc.ActiveDoc;
      // For a document in millimetres UnitScale gives 1000, so one engine metre becomes 1000 model
      // units; with no open document, metres are assumed.
      var metres = doc is null ? 1.0 : RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem);
      // The badge names the preset only when the slot holds its own stored value, with no wires,
      // and that value has a non-empty name; otherwise it is cleared.
      Message = Params.Input[1].SourceCount == 0 && goo.Value.Name.Length > 0 ? goo.Value.Name : null;
      // Generate works in metres; the plane and the metre scale are handed to ToRhinoMesh to place
      // the result in the model.
      data.SetData(0, Tree.Generate(goo.Value, seed).ToRhinoMesh(plane, metres));
    }
  }

  // Builds a tree's properties from flat values, starting from a preset: whatever
  // the inputs leave unstated, the preset supplies. Right-click picks the preset.
  public sealed class BouquetTreeProperties : GH_Component
  {
    /// <summary>
    /// Null means the plain TreeProperties defaults; otherwise a preset name, looked up again at
    /// every solve and stored in the file under "preset".
    /// </summary>
    private string? _preset;

    public BouquetTreeProperties() : base("Bouquet Tree Properties", "Props",
      "Tree properties from flat values. Right-click for a preset to fill what the inputs leave unstated.", "Bouquet", "Tree") { }

    public override Guid ComponentGuid => new Guid("a9793b94-2025-4435-8f65-00aad086e542");
    public override GH_Exposure Exposure => GH_Exposure.primary;
    protected override Drawing.Bitmap? Icon => Icons.Load("BouquetTreeProperties");

    /// <summary>
    /// The order of these inputs fixes the indices read in SolveInstance; adding or moving one
    /// means renumbering every GetData call there.
    /// </summary>
    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
      pManager.AddNumberParameter("Height", "H", "Ground to tip, metres.", GH_ParamAccess.item);
      pManager.AddNumberParameter("Crown Diameter", "C", "The crown's widest extent, metres.", GH_ParamAccess.item);
      pManager.AddNumberParameter("Trunk Diameter", "T", "Trunk diameter at breast height, metres.", GH_ParamAccess.item);
      pManager.AddNumberParameter("Crown Base Height", "B", "Ground to the first fork, metres. Unstated keeps the preset's base.", GH_ParamAccess.item);
      pManager.AddNumberParameter("Canopy Density", "CD", "How full the canopy is, zero to one: bare at zero.", GH_ParamAccess.item);
      pManager.AddIntegerParameter("Levels", "L", "How many times branches fork. Radial: limbs per whorl.", GH_ParamAccess.item);
      pManager.AddNumberParameter("Tree Steps", "TS", "Trunk segments climbed before it is all crown. Fractions count.", GH_ParamAccess.item);
      pManager.AddNumberParameter("Trunk Length", "TL", "Ground to the first fork, engine units.", GH_ParamAccess.item);
      pManager.AddNumberParameter("Climb Rate", "CR", "Each trunk segment's climb, engine units.", GH_ParamAccess.item);
      pManager.AddNumberParameter("Initial Branch Length", "BL", "The first branches' length; children shrink from there.", GH_ParamAccess.item);
      pManager.AddNumberParameter("Length Falloff Factor", "LF", "How much shorter each fork's children come out.", GH_ParamAccess.item);
      pManager.AddNumberParameter("Length Falloff Power", "LP", "Bends the falloff: below one, outer branches hold length.", GH_ParamAccess.item);
      pManager.AddNumberParameter("Clump Max", "CX", "How tightly children hug the parent's direction, at most.", GH_ParamAccess.item);
      pManager.AddNumberParameter("Clump Min", "CN", "The least children hug the parent's direction.", GH_ParamAccess.item);
      pManager.AddNumberParameter("Branch Factor", "BF", "The spread of every fork.", GH_ParamAccess.item);
      pManager.AddNumberParameter("Drop Amount", "D", "How much outer branches sag; negative lifts.", GH_ParamAccess.item);
      pManager.AddNumberParameter("Branch Pitch", "BP", "How branches pitch off the trunk: positive climbs, negative droops.", GH_ParamAccess.item);
      pManager.AddNumberParameter("Crown Expansion", "CE", "How the trunk's branches lengthen with each climbed segment.", GH_ParamAccess.item);
      pManager.AddNumberParameter("Sweep Amount", "SW", "A sideways lean the whole crown shares.", GH_ParamAccess.item);
      pManager.AddNumberParameter("Trunk Kink", "K", "How far each trunk segment kinks off the vertical.", GH_ParamAccess.item);
      pManager.AddNumberParameter("Twist Rate", "TW", "How much each shed limb rotates around the trunk.", GH_ParamAccess.item);
      pManager.AddNumberParameter("Taper Rate", "TR", "How much the trunk thins at each climbed segment.", GH_ParamAccess.item);
      pManager.AddNumberParameter("Radius Falloff Rate", "RF", "How much thinner a fork's children come out.", GH_ParamAccess.item);
      pManager.AddNumberParameter("Max Radius", "MR", "The trunk's radius at the ground, engine units; a stated trunk diameter overrides it.", GH_ParamAccess.item);
      pManager.AddBooleanParameter("Radial Branching", "R", "Whorls of straight limbs from a single stem: conifers and palms.", GH_ParamAccess.item);
      pManager.AddNumberParameter("Twig Scale", "TG", "The size of the leaves, engine units.", GH_ParamAccess.item);
      pManager.AddIntegerParameter("Leaf Count", "LC", "Leaves per branch tip.", GH_ParamAccess.item);
      pManager.AddNumberParameter("Leaf Depth", "LD", "Extra leaves thickening the canopy: each tip's count multiplies by one plus this.", GH_ParamAccess.item);
      pManager.AddNumberParameter("Leaf Aspect", "LA", "How far leaves reach along their branch.", GH_ParamAccess.item);
      pManager.AddNumberParameter("Leaf Orientation", "LO", "How far leaves swirl around their branch.", GH_ParamAccess.item);
      // Every input is optional, so an unwired one makes GetData return false and its field keeps
      // the base value.
      for (var index = 0; index < pManager.ParamCount; index++) pManager[index].Optional = true;
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
      // A Param_TreeProperties output lets the result wire straight into the tree component's
      // properties slot.
      pManager.AddParameter(new Param_TreeProperties(), "Properties", "P", "The properties, every value decided.", GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess data)
    {
      // The preset is the base values; each input wired in overrides one field.
      var properties = _preset is null ? new TreeProperties() : TreePreset.Find(_preset).Preset!.Properties;
      // These holders are reused across inputs; each is read only inside the branch whose GetData
      // call just filled it.
      var value = 0.0;
      var whole = 0;
      var flag = false;
      // A with expression yields a modified copy, so the preset's own stored properties are never
      // changed.
      if (data.GetData(0, ref value)) properties = properties with { Height = value };
      if (data.GetData(1, ref value)) properties = properties with { CrownDiameter = value };
      if (data.GetData(2, ref value)) properties = properties with { TrunkDiameter = value };
      if (data.GetData(3, ref value)) properties = properties with { CrownBaseHeight = value };
      if (data.GetData(4, ref value)) properties = properties with { CanopyDensity = value };
      // Levels and, at input 26, Leaf Count are integers, so they go through the integer holder.
      if (data.GetData(5, ref whole)) properties = properties with { Levels = whole };
      if (data.GetData(6, ref value)) properties = properties with { TreeSteps = value };
      if (data.GetData(7, ref value)) properties = properties with { TrunkLength = value };
      if (data.GetData(8, ref value)) properties = properties with { ClimbRate = value };
      if (data.GetData(9, ref value)) properties = properties with { InitialBranchLength = value };
      if (data.GetData(10, ref value)) properties = properties with { LengthFalloffFactor = value };
      if (data.GetData(11, ref value)) properties = properties with { LengthFalloffPower = value };
      if (data.GetData(12, ref value)) properties = properties with { ClumpMax = value };
      if (data.GetData(13, ref value)) properties = properties with { ClumpMin = value };
      if (data.GetData(14, ref value)) properties = properties with { BranchFactor = value };
      if (data.GetData(15, ref value)) properties = properties with { DropAmount = value };
      if (data.GetData(16, ref value)) properties = properties with { BranchPitch = value };
      if (data.GetData(17, ref value)) properties = properties with { CrownExpansion = value };
      if (data.GetData(18, ref value)) properties = properties with { SweepAmount = value };
      if (data.GetData(19, ref value)) properties = properties with { TrunkKink = value };
      if (data.GetData(20, ref value)) properties = properties with { TwistRate = value };
      if (data.GetData(21, ref value)) properties = properties with { TaperRate = value };
      if (data.GetData(22, ref value)) properties = properties with { RadiusFalloffRate = value };
      if (data.GetData(23, ref value)) properties = properties with { MaxRadius = value };
      if (data.GetData(24, ref flag)) properties = properties with { RadialBranching = flag };
      if (data.GetData(25, ref value)) properties = properties with { TwigScale = value };
      if (data.GetData(26, ref whole)) properties = properties with { LeafCount = whole };
      if (data.GetData(27, ref value)) properties = properties with { LeafDepth = value };
      if (data.GetData(28, ref value)) properties = properties with { LeafAspect = value };
      if (data.GetData(29, ref value)) properties = properties with { LeafOrientation = value };

      // Shows the preset's name, or nothing for the defaults.
      Message = _preset;
      data.SetData(0, new GH_TreeProperties(properties));
    }

    public override void AppendAdditionalMenuItems(ToolStripDropDown menu)
    {
      base.AppendAdditionalMenuItems(menu);
      var preset = Menu_AppendItem(menu, "Preset");
      // The trailing arguments are enabled and checked; "Default" is ticked exactly when no preset
      // is chosen.
      Menu_AppendItem(preset.DropDown, "Default", (_, _) => Choose(null), true, _preset is null);
      foreach (var offered in TreePreset.All)
        Menu_AppendItem(preset.DropDown, offered.Name, (_, _) => Choose(offered.Name), true, offered.Name == _preset);
    }

    private void Choose(string? name)
    {
      // Recording the undo event before the change lets undo restore the previous preset.
      RecordUndoEvent("Preset");
      _preset = name;
      // Expiring with a recompute makes the new base values flow out at once.
      ExpireSolution(true);
    }

    public override bool Write(GH_IWriter writer)
    {
      // A null preset writes no key, which Read at load takes as the defaults, so the default
      // choice round-trips.
      if (_preset is not null) writer.SetString("preset", _preset);
      return base.Write(writer);
    }

    public override bool Read(GH_IReader reader)
    {
      // Reads the name back before the base class restores the rest of the component.
      _preset = reader.ItemExists("preset") ? reader.GetString("preset") : null;
      return base.Read(reader);
    }
  }

  // One tree's properties as Grasshopper data; measurements in metres.
  public sealed class GH_TreeProperties : GH_Goo<TreeProperties>
  {
    public GH_TreeProperties() { }
    public GH_TreeProperties(TreeProperties value) => Value = value;

    /// <summary>
    /// An item made by the parameterless constructor holds no value and reports itself invalid.
    /// </summary>
    public override bool IsValid => Value is not null;
    public override string TypeName => "Bouquet Tree Properties";
    public override string TypeDescription => "One tree's properties, measurements in metres.";
    public override IGH_Goo Duplicate() => new GH_TreeProperties(Value!);
    /// <summary>
    /// Panels show only the type name, not the preset's name or its values.
    /// </summary>
    public override string ToString() => IsValid ? TypeName : $"{TypeName} (empty)";

    // What pasting or wiring a preset's name in supplies.
    public override bool CastFrom(object? source)
    {
      // Accepts Grasshopper text or a plain string; anything else leaves the name null and the
      // cast fails.
      var name = source is GH_String text ? text.Value : source as string;
      if (string.IsNullOrWhiteSpace(name)) return false;
      // An unknown preset name gives a null Preset, and the cast fails rather than supplying
      // defaults.
      var preset = TreePreset.Find(name).Preset;
      if (preset is null) return false;
      // The value carries the preset's name, which the tree component later shows as its badge.
      Value = preset.Properties;
      return true;
    }

    // Writing it to a text slot gives its type name.
    public override bool CastTo<T>(ref T target)
    {
      if (typeof(T) == typeof(GH_String))
      {
        // The text produced is ToString's, so it holds the type name rather than any property
        // value.
        target = (T)(object)new GH_String(ToString());
        return true;
      }
      return false;
    }

    /// <summary>
    /// Each field gets its own key, and Read looks up the same keys; a field added to one method
    /// must be added to the other.
    /// </summary>
    public override bool Write(GH_IWriter writer)
    {
      if (Value is { } properties)
      {
        writer.SetString("name", properties.Name);
        writer.SetDouble("height", properties.Height);
        writer.SetDouble("crownDiameter", properties.CrownDiameter);
        writer.SetDouble("trunkDiameter", properties.TrunkDiameter);
        writer.SetDouble("crownBaseHeight", properties.CrownBaseHeight);
        writer.SetDouble("canopyDensity", properties.CanopyDensity);
        writer.SetInt32("levels", properties.Levels);
        writer.SetDouble("treeSteps", properties.TreeSteps);
        writer.SetDouble("trunkLength", properties.TrunkLength);
        writer.SetDouble("climbRate", properties.ClimbRate);
        writer.SetDouble("initialBranchLength", properties.InitialBranchLength);
        writer.SetDouble("lengthFalloffFactor", properties.LengthFalloffFactor);
        writer.SetDouble("lengthFalloffPower", properties.LengthFalloffPower);
        writer.SetDouble("clumpMax", properties.ClumpMax);
        writer.SetDouble("clumpMin", properties.ClumpMin);
        writer.SetDouble("branchFactor", properties.BranchFactor);
        writer.SetDouble("dropAmount", properties.DropAmount);
        writer.SetDouble("branchPitch", properties.BranchPitch);
        writer.SetDouble("crownExpansion", properties.CrownExpansion);
        writer.SetDouble("sweepAmount", properties.SweepAmount);
        writer.SetDouble("trunkKink", properties.TrunkKink);
        writer.SetDouble("twistRate", properties.TwistRate);
        writer.SetDouble("taperRate", properties.TaperRate);
        writer.SetDouble("radiusFalloffRate", properties.RadiusFalloffRate);
        writer.SetDouble("maxRadius", properties.MaxRadius);
        writer.SetBoolean("radialBranching", properties.RadialBranching);
        writer.SetDouble("twigScale", properties.TwigScale);
        writer.SetInt32("leafCount", properties.LeafCount);
        writer.SetDouble("leafDepth", properties.LeafDepth);
        writer.SetDouble("leafAspect", properties.LeafAspect);
        writer.SetDouble("leafOrientation", properties.LeafOrientation);
        // Colours are kept as HTML colour strings and turned back into colours with FromHtml in
        // Read.
        writer.SetString("barkColor", Drawing.ColorTranslator.ToHtml(properties.BarkColor));
        writer.SetString("foliageColor", Drawing.ColorTranslator.ToHtml(properties.FoliageColor));
        writer.SetString("highlightColor", Drawing.ColorTranslator.ToHtml(properties.HighlightColor));
        writer.SetDouble("colorVariation", properties.ColorVariation);
      }
      return base.Write(writer);
    }

    public override bool Read(GH_IReader reader)
    {
      // The "height" key marks a stored value; an item written with no value has no keys, so its
      // Value is left unset on reading.
      if (reader.ItemExists("height"))
        Value = new TreeProperties
        {
          Name = reader.GetString("name"),
          Height = reader.GetDouble("height"),
          CrownDiameter = reader.GetDouble("crownDiameter"),
          TrunkDiameter = reader.GetDouble("trunkDiameter"),
          CrownBaseHeight = reader.GetDouble("crownBaseHeight"),
          CanopyDensity = reader.GetDouble("canopyDensity"),
          Levels = reader.GetInt32("levels"),
          TreeSteps = reader.GetDouble("treeSteps"),
          TrunkLength = reader.GetDouble("trunkLength"),
          ClimbRate = reader.GetDouble("climbRate"),
          InitialBranchLength = reader.GetDouble("initialBranchLength"),
          LengthFalloffFactor = reader.GetDouble("lengthFalloffFactor"),
          LengthFalloffPower = reader.GetDouble("lengthFalloffPower"),
          ClumpMax = reader.GetDouble("clumpMax"),
          ClumpMin = reader.GetDouble("clumpMin"),
          BranchFactor = reader.GetDouble("branchFactor"),
          DropAmount = reader.GetDouble("dropAmount"),
          BranchPitch = reader.GetDouble("branchPitch"),
          CrownExpansion = reader.GetDouble("crownExpansion"),
          SweepAmount = reader.GetDouble("sweepAmount"),
          TrunkKink = reader.GetDouble("trunkKink"),
          TwistRate = reader.GetDouble("twistRate"),
          TaperRate = reader.GetDouble("taperRate"),
          RadiusFalloffRate = reader.GetDouble("radiusFalloffRate"),
          MaxRadius = reader.GetDouble("maxRadius"),
          RadialBranching = reader.GetBoolean("radialBranching"),
          TwigScale = reader.GetDouble("twigScale"),
          LeafCount = reader.GetInt32("leafCount"),
          LeafDepth = reader.GetDouble("leafDepth"),
          LeafAspect = reader.GetDouble("leafAspect"),
          LeafOrientation = reader.GetDouble("leafOrientation"),
          BarkColor = Drawing.ColorTranslator.FromHtml(reader.GetString("barkColor")),
          FoliageColor = Drawing.ColorTranslator.FromHtml(reader.GetString("foliageColor")),
          HighlightColor = Drawing.ColorTranslator.FromHtml(reader.GetString("highlightColor")),
          ColorVariation = reader.GetDouble("colorVariation"),
        };
      return base.Read(reader);
    }
  }

  // A tree-properties parameter.
  public sealed class Param_TreeProperties : GH_PersistentParam<GH_TreeProperties>
  {
    public Param_TreeProperties() : base("Tree Properties", "Props",
      "One tree's properties, measurements in metres.", "Bouquet", "Tree") { }

    public override Guid ComponentGuid => new Guid("220c52d7-f7e4-403b-a843-a868e107d0e4");
    /// <summary>
    /// Hidden keeps the parameter off the toolbar; it appears as the slot type on the two
    /// components.
    /// </summary>
    public override GH_Exposure Exposure => GH_Exposure.hidden;

    // No panel to fetch from out in the scene.
    protected override GH_GetterResult Prompt_Singular(ref GH_TreeProperties value) => GH_GetterResult.accept;
    protected override GH_GetterResult Prompt_Plural(ref List<GH_TreeProperties> values) => GH_GetterResult.accept;
    /// <summary>
    /// These empty overrides drop the set-one, set-many and manage-collection menu items.
    /// </summary>
    protected override void Menu_AppendPromptOne(ToolStripDropDown menu) { }
    protected override void Menu_AppendPromptMore(ToolStripDropDown menu) { }
    protected override void Menu_AppendManageCollection(ToolStripDropDown menu) { }

    // Right-click fills the slot with a preset's properties, when nothing
    // upstream already fills it.
    public override void AppendAdditionalMenuItems(ToolStripDropDown menu)
    {
      base.AppendAdditionalMenuItems(menu);
      // When wires feed the slot, its stored value is not used, so the preset menu is left out.
      if (SourceCount > 0) return;
      // The first stored item's name, if any, decides which preset gets ticked.
      var current = PersistentData.AllData(true).OfType<GH_TreeProperties>().FirstOrDefault()?.Value?.Name;
      var preset = Menu_AppendItem(menu, "Preset");
      foreach (var offered in TreePreset.All)
        Menu_AppendItem(preset.DropDown, offered.Name, (_, _) => Choose(offered), true, offered.Name == current);
    }

    private void Choose(TreePreset preset)
    {
      RecordUndoEvent("Preset");
      // Clearing first leaves exactly one item in the slot rather than adding to what was there.
      PersistentData.Clear();
      PersistentData.Append(new GH_TreeProperties(preset.Properties));
      ExpireSolution(true);
    }
  }

  // The tree engine's one entry: properties plus seed in, one vertex-coloured
  // mesh out, in metres.
  public static class Tree
  {
    /// <summary>
    /// A fixed segment count passed to every engine run; no input sets it.
    /// </summary>
    private const int Segments = 6;

    /// <summary>
    /// A fixed root spread passed to every engine run, about 1.333.
    /// </summary>
    private const double RootSpread = 1.0 / 0.75;

    /// <summary>
    /// Leaf vertices get this alpha out of 255; trunk vertices are opaque.
    /// </summary>
    private const byte LeafAlpha = 220;

    // The engine builds in its own units. A first pass measures the tree's height
    // and its widest extent across; from those, the upright scale fits the height
    // and the outward scale fits the crown diameter. A stated crown base height
    // sets the trunk length, and a stated trunk diameter sets the trunk radius for
    // the second pass, which makes the tree that is returned.
    public static TreeMesh Generate(TreeProperties properties, int seed)
    {
      // The probe uses the stated radius and trunk length only to measure proportions; its
      // geometry is discarded.
      var probe = CreateTree(properties, seed, properties.MaxRadius, properties.TrunkLength);
      double height = 0, spread = 0;
      // Leaves count towards both extents, so a canopy overhanging the branches widens the
      // measured spread.
      foreach (var list in new[] { probe.Vertices, probe.LeafVertices })
        foreach (var vertex in list)
        {
          // The engine builds with Y up, so height is the largest Y and spread is the largest
          // distance from the Y axis in the XZ plane.
          height = Math.Max(height, vertex.Y);
          spread = Math.Max(spread, Math.Sqrt(vertex.X * vertex.X + vertex.Z * vertex.Z));
        }
      var trunkLength = properties.TrunkLength;
      // With a probe height of 10 engine units and a target of 20 metres, upright is 2; a flat
      // probe keeps the scale at 1.
      var upright = height > 1e-6 ? properties.Height / height : 1.0;
      if (properties.CrownBaseHeight > 0 && properties.CrownBaseHeight < properties.Height)
      {
        // The trunk takes the crown base height's share of the total height; the
        // crown above it keeps its measured length.
        trunkLength = Math.Max(properties.CrownBaseHeight * (height - properties.TrunkLength)
          / (properties.Height - properties.CrownBaseHeight), 0.05);
        upright = properties.Height / (height - properties.TrunkLength + trunkLength);
      }
      // Outward multiplies on top of upright for the two horizontal axes: spread 3, upright 2 and
      // crown diameter 9 give 4.5 / 6 = 0.75, a horizontal scale of 1.5.
      var outward = spread > 1e-6 ? properties.CrownDiameter / 2 / (spread * upright) : 1.0;
      // Dividing by the full horizontal scale undoes Place's scaling: a 0.6 metre diameter with a
      // horizontal scale of 1.5 gives a radius of 0.2 engine units, which Place turns back into
      // 0.3 metres.
      var maxRadius = properties.TrunkDiameter > 0 ? properties.TrunkDiameter / 2 / (upright * outward) : properties.MaxRadius;
      var tree = CreateTree(properties, seed, maxRadius, trunkLength);
      // Sized for three coordinates per trunk vertex plus three unshared corners per leaf; the
      // colour list holds four bytes per vertex.
      var vertices = new List<double>((tree.Vertices.Count + tree.LeafFaces.Count * 3) * 3);
      var colors = new List<byte>((tree.Vertices.Count + tree.LeafFaces.Count * 3) * 4);
      var faces = new List<int>((tree.Faces.Count + tree.LeafFaces.Count) * 4);
      // Trunk: every shell vertex in the bark colour, opaque.
      foreach (var vertex in tree.Vertices)
      {
        Place(vertices, vertex, upright, outward);
        colors.Add(properties.BarkColor.R);
        colors.Add(properties.BarkColor.G);
        colors.Add(properties.BarkColor.B);
        colors.Add(255);
      }
      // Trunk faces are quads whose indices point into the trunk vertices, which come first in the
      // output.
      foreach (var face in tree.Faces) faces.AddRange(new[] { face.A, face.B, face.C, face.D });
      // Leaves: three corners, closed with the fourth equal to the third. Each
      // leaf blends from foliage toward highlight by its shade times the colour variation.
      var offset = tree.Vertices.Count;
      for (var leaf = 0; leaf < tree.LeafFaces.Count; leaf++)
      {
        var face = tree.LeafFaces[leaf];
        // A shade of 0.5 with a colour variation of 0.4 moves the leaf 0.2 of the way from foliage
        // toward highlight.
        var toward = tree.LeafShades[leaf] * properties.ColorVariation;
        var tint = new[]
        {
          Blend(properties.FoliageColor.R, properties.HighlightColor.R, toward),
          Blend(properties.FoliageColor.G, properties.HighlightColor.G, toward),
          Blend(properties.FoliageColor.B, properties.HighlightColor.B, toward),
          LeafAlpha,
        };
        foreach (var index in new[] { face.A, face.B, face.C })
        {
          Place(vertices, tree.LeafVertices[index], upright, outward);
          colors.AddRange(tint);
        }
        // The repeated last index closes the leaf as a degenerate quad, so leaves and trunk share
        // one face layout.
        faces.AddRange(new[] { offset, offset + 1, offset + 2, offset + 2 });
        offset += 3;
      }
      // Flat arrays: three doubles per vertex, four RGBA bytes per vertex and four indices per
      // face.
      return new TreeMesh { Vertices = vertices.ToArray(), Faces = faces.ToArray(), Colors = colors.ToArray() };
    }

    // One engine run. The canopy density scales each tip's leaf count; a count
    // that rounds to none is passed as no count at all.
    private static Proctree.Tree CreateTree(TreeProperties properties, int seed, double maxRadius, double trunkLength)
    {
      // Density is clamped to zero through one before scaling: 8 leaves at density 0.3 give 2.4,
      // rounded to 2; at density 0.05 the result is 0, passed on as null; Math.Round rounds halves
      // to even, so 2.5 becomes 2.
      var leafCount = (int)Math.Round(properties.LeafCount * Math.Min(Math.Max(properties.CanopyDensity, 0), 1));
      return new Proctree.Tree(new Proctree.Properties
      {
        Seed = seed,
        Segments = Segments,
        Levels = properties.Levels,
        TreeSteps = properties.TreeSteps,
        TrunkLength = trunkLength,
        ClimbRate = properties.ClimbRate,
        InitialBranchLength = properties.InitialBranchLength,
        LengthFalloffFactor = properties.LengthFalloffFactor,
        LengthFalloffPower = properties.LengthFalloffPower,
        ClumpMax = properties.ClumpMax,
        ClumpMin = properties.ClumpMin,
        BranchFactor = properties.BranchFactor,
        DropAmount = properties.DropAmount,
        BranchPitch = properties.BranchPitch,
        SweepAmount = properties.SweepAmount,
        CrownExpansion = properties.CrownExpansion,
        TrunkKink = properties.TrunkKink,
        TwistRate = properties.TwistRate,
        TaperRate = properties.TaperRate,
        RadiusFalloffRate = properties.RadiusFalloffRate,
        MaxRadius = maxRadius,
        RootSpread = RootSpread,
        TwigScale = properties.TwigScale,
        LeafCount = leafCount > 0 ? leafCount : null,
        LeafDepth = properties.LeafDepth,
        LeafAspect = properties.LeafAspect,
        LeafOrientation = properties.LeafOrientation,
        RadialBranching = properties.RadialBranching,
      });
    }

    /// <summary>
    /// Maps the engine's Y-up axes to Rhino's Z-up ones as a rotation about X, so face winding
    /// keeps its sense: engine Z becomes negative Y and engine Y becomes Z; the horizontal axes
    /// take upright times outward, height takes upright alone.
    /// </summary>
    private static void Place(List<double> vertices, Proctree.Vector3 vertex, double upright, double outward)
    {
      vertices.Add(vertex.X * upright * outward);
      vertices.Add(-vertex.Z * upright * outward);
      vertices.Add(vertex.Y * upright);
    }

    /// <summary>
    /// Linear blend clamped to 0 through 255, then truncated: from 40 to 200 at 0.2 gives 72;
    /// toward values outside zero to one extrapolate before the clamp.
    /// </summary>
    private static byte Blend(byte from, byte to, double toward) =>
      (byte)Math.Min(Math.Max(from + (to - from) * toward, 0), 255);
  }
}
