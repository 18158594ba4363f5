// A stand-in for Grasshopper, the host that loads the plug-in: only what the plug-in calls, and
// a canvas as plain as can run it. Parameters carry plain values; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using GH_IO.Serialization;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace Grasshopper
{
    /// <summary>The host's shared services</summary>
    public static class Instances
    {
        public static GH_ComponentServer ComponentServer { get; } = new();
    }

    /// <summary>What the toolbar shows for each category</summary>
    public sealed class GH_ComponentServer
    {
        public Dictionary<string, Bitmap> CategoryIcons { get; } = new();
        public Dictionary<string, char> CategorySymbols { get; } = new();

        public void AddCategoryIcon(string category, Bitmap icon) => CategoryIcons[category] = icon;
        public void AddCategorySymbolName(string category, char symbol) => CategorySymbols[category] = symbol;
    }
}

namespace Grasshopper.Kernel
{
    public enum GH_LoadingInstruction { Proceed }
    public enum GH_Exposure { primary, hidden }
    public enum GH_ParamAccess { item }
    public enum GH_GetterResult { accept }

    /// <summary>The assembly's identity card</summary>
    public abstract class GH_AssemblyInfo
    {
        public abstract string Name { get; }
        public abstract string Description { get; }
        public abstract Guid Id { get; }
        public abstract string AuthorName { get; }
        public abstract string AuthorContact { get; }
        public abstract string AssemblyVersion { get; }
        public abstract Bitmap? Icon { get; }
    }

    /// <summary>What runs when the assembly loads</summary>
    public abstract class GH_AssemblyPriority
    {
        public abstract GH_LoadingInstruction PriorityLoad();
    }

    /// <summary>Anything on the canvas: its names, icon, right-click menu and saved state</summary>
    public abstract class GH_DocumentObject
    {
        protected GH_DocumentObject(string name, string nickname, string description, string category, string subCategory)
        {
            Name = name;
            NickName = nickname;
            Description = description;
            Category = category;
            SubCategory = subCategory;
        }

        public string Name { get; set; }
        public string NickName { get; set; }
        public string Description { get; set; }
        public string Category { get; }
        public string SubCategory { get; }
        public abstract Guid ComponentGuid { get; }
        public virtual GH_Exposure Exposure => GH_Exposure.primary;
        protected virtual Bitmap? Icon => null;
        public Bitmap? Icon_24x24 => Icon;

        public virtual void AppendAdditionalMenuItems(ToolStripDropDown menu) { }

        public static ToolStripMenuItem Menu_AppendItem(ToolStrip menu, string text) =>
            Menu_AppendItem(menu, text, null, true, false);

        public static ToolStripMenuItem Menu_AppendItem(ToolStrip menu, string text, EventHandler? click, bool enabled, bool @checked)
        {
            var item = new ToolStripMenuItem(text) { Enabled = enabled, Checked = @checked };
            if (click is not null) item.Click += click;
            menu.Items.Add(item);
            return item;
        }

        /// <summary>Undo belongs to the host; this one keeps nothing</summary>
        public void RecordUndoEvent(string name) { }

        /// <summary>With recompute, solves the object again at once</summary>
        public abstract void ExpireSolution(bool recompute);

        /// <summary>
        /// Nothing is written or read in this stub, unlike Grasshopper, which saves and restores
        /// the object's state here.
        /// </summary>
        public virtual bool Write(GH_IWriter writer) => true;
        public virtual bool Read(GH_IReader reader) => true;
    }

    public interface IGH_Param
    {
        bool Optional { get; set; }
        int SourceCount { get; }
        List<IGH_Param> Sources { get; }
        List<object> VolatileData { get; }
        void AddSource(IGH_Param source);
        void CollectData();
    }

    /// <summary>A parameter: wired to sources it collects their data, otherwise it holds its own</summary>
    public class GH_Param : GH_DocumentObject, IGH_Param
    {
        public GH_Param(string name, string nickname, string description, object? value = null)
            : base(name, nickname, description, "Params", "Primitive") => Default = value;

        protected GH_Param(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory) { }

        /// <summary>
        /// This stub gives every plain parameter a fixed empty Guid, whereas each Grasshopper
        /// parameter type has its own.
        /// </summary>
        public override Guid ComponentGuid => Guid.Empty;
        /// <summary>What it holds when nothing is wired in, as a right-click Set gives</summary>
        public object? Default { get; set; }
        public bool Optional { get; set; }
        public List<IGH_Param> Sources { get; } = new();
        public int SourceCount => Sources.Count;
        public List<object> VolatileData { get; private set; } = new();

        public void AddSource(IGH_Param source) => Sources.Add(source);

        public void CollectData() => VolatileData = SourceCount > 0
            ? Sources.SelectMany(source => source.VolatileData).Select(Cast).OfType<object>().ToList()
            : Local().ToList();

        protected virtual IEnumerable<object> Local() => Default is null ? new object[0] : new[] { Default };

        /// <summary>A source's item as this parameter takes it, or null to drop it</summary>
        protected virtual object? Cast(object item) => item;

        public override void ExpireSolution(bool recompute)
        {
            if (recompute) CollectData();
        }
    }

    /// <summary>A parameter that keeps data of its own type for when nothing is wired in</summary>
    public abstract class GH_PersistentParam<T> : GH_Param where T : class, IGH_Goo, new()
    {
        protected GH_PersistentParam(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory) { }

        public GH_Structure<T> PersistentData { get; } = new();

        public void SetPersistentData(params object[] values)
        {
            PersistentData.Clear();
            foreach (var value in values)
                if (Cast(value) is T goo) PersistentData.Append(goo);
        }

        protected override IEnumerable<object> Local() => PersistentData.AllData(true);

        /// <summary>Data of another type comes in through this type's CastFrom, or not at all</summary>
        protected override object? Cast(object item)
        {
            if (item is T goo) return goo;
            var cast = new T();
            return cast.CastFrom(item) ? cast : null;
        }

        protected abstract GH_GetterResult Prompt_Singular(ref T value);
        protected abstract GH_GetterResult Prompt_Plural(ref List<T> values);
        protected virtual void Menu_AppendPromptOne(ToolStripDropDown menu) { }
        protected virtual void Menu_AppendPromptMore(ToolStripDropDown menu) { }
        protected virtual void Menu_AppendManageCollection(ToolStripDropDown menu) { }

        public override void AppendAdditionalMenuItems(ToolStripDropDown menu)
        {
            Menu_AppendPromptOne(menu);
            Menu_AppendPromptMore(menu);
            Menu_AppendManageCollection(menu);
        }
    }

    public interface IGH_DataAccess
    {
        bool GetData<T>(int index, ref T destination);
        bool SetData(int index, object? data);
    }

    public sealed class GH_ComponentParamServer
    {
        public List<IGH_Param> Input { get; } = new();
        public List<IGH_Param> Output { get; } = new();
    }

    /// <summary>A component: solving it collects its inputs, runs SolveInstance and keeps what it sets</summary>
    public abstract class GH_Component : GH_DocumentObject
    {
        protected GH_Component(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory)
        {
            RegisterInputParams(new GH_InputParamManager(Params.Input));
            RegisterOutputParams(new GH_OutputParamManager(Params.Output));
        }

        public GH_ComponentParamServer Params { get; } = new();
        public string? Message { get; set; }
        /// <summary>Why the last solution failed, as Grasshopper shows it on the component</summary>
        public string? RuntimeError { get; private set; }

        protected abstract void RegisterInputParams(GH_InputParamManager pManager);
        protected abstract void RegisterOutputParams(GH_OutputParamManager pManager);
        protected abstract void SolveInstance(IGH_DataAccess DA);

        /// <summary>
        /// This stub solves only this component, unlike Grasshopper, which also expires the objects
        /// downstream and schedules a solution of the whole document. Recipients are therefore not
        /// updated until their own ExpireSolution is called.
        /// </summary>
        public override void ExpireSolution(bool recompute)
        {
            if (!recompute) return;
            foreach (var input in Params.Input) input.CollectData();
            foreach (var output in Params.Output) output.VolatileData.Clear();
            RuntimeError = null;
            try
            {
                SolveInstance(new DataAccess(this));
            }
            catch (Exception e)
            {
                RuntimeError = "Solution exception:" + e.GetBaseException().Message;
            }
        }

        sealed class DataAccess : IGH_DataAccess
        {
            readonly GH_Component component;

            public DataAccess(GH_Component component) => this.component = component;

            public bool GetData<T>(int index, ref T destination)
            {
                // This stub gives only an item already of type T, unlike Grasshopper, which also
                // converts data, for example a GH_Number into a double.
                if (component.Params.Input[index].VolatileData.FirstOrDefault() is not T item) return false;
                destination = item;
                return true;
            }

            public bool SetData(int index, object? data)
            {
                if (data is not null) component.Params.Output[index].VolatileData.Add(data);
                return true;
            }
        }
    }

    /// <summary>Adds a component's parameters</summary>
    public abstract class GH_ParamManager
    {
        readonly List<IGH_Param> parameters;

        protected GH_ParamManager(List<IGH_Param> parameters) => this.parameters = parameters;

        public int ParamCount => parameters.Count;
        public IGH_Param this[int index] => parameters[index];

        public void AddParameter(IGH_Param parameter, string name, string nickname, string description, GH_ParamAccess access)
        {
            var named = (GH_DocumentObject)parameter;
            named.Name = name;
            named.NickName = nickname;
            named.Description = description;
            parameters.Add(parameter);
        }

        protected void Add(string name, string nickname, string description, object? value = null) =>
            parameters.Add(new GH_Param(name, nickname, description, value));
    }

    public sealed class GH_InputParamManager : GH_ParamManager
    {
        internal GH_InputParamManager(List<IGH_Param> parameters) : base(parameters) { }

        /// <summary>
        /// The access argument is ignored by each Add method in this stub, unlike Grasshopper,
        /// where it sets item, list or tree access.
        /// </summary>
        public void AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access) =>
            Add(name, nickname, description);
        public void AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access, int? value = null) =>
            Add(name, nickname, description, value);
        public void AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access) =>
            Add(name, nickname, description);
        public void AddPlaneParameter(string name, string nickname, string description, GH_ParamAccess access, Plane value) =>
            Add(name, nickname, description, value);
    }

    public sealed class GH_OutputParamManager : GH_ParamManager
    {
        internal GH_OutputParamManager(List<IGH_Param> parameters) : base(parameters) { }

        public void AddMeshParameter(string name, string nickname, string description, GH_ParamAccess access) =>
            Add(name, nickname, description);
    }
}

namespace Grasshopper.Kernel.Types
{
    /// <summary>Any piece of Grasshopper data</summary>
    public interface IGH_Goo
    {
        bool CastFrom(object source);
    }

    /// <summary>A value as Grasshopper data</summary>
    public abstract class GH_Goo<T> : IGH_Goo
    {
        public T Value { get; set; } = default!;
        public abstract bool IsValid { get; }
        public abstract string TypeName { get; }
        public abstract string TypeDescription { get; }
        public abstract IGH_Goo Duplicate();
        public virtual bool CastFrom(object source) => false;
        public virtual bool CastTo<Q>(ref Q target) => false;
        public virtual bool Write(GH_IWriter writer) => true;
        public virtual bool Read(GH_IReader reader) => true;
    }

    public sealed class GH_String : GH_Goo<string>
    {
        public GH_String(string value) => Value = value;

        public override bool IsValid => true;
        public override string TypeName => "Text";
        public override string TypeDescription => "A piece of text.";
        public override IGH_Goo Duplicate() => new GH_String(Value);
        public override string ToString() => Value;
    }
}

namespace Grasshopper.Kernel.Data
{
    /// <summary>A parameter's data</summary>
    public sealed class GH_Structure<T> where T : IGH_Goo
    {
        readonly List<T> items = new();

        public IEnumerable<IGH_Goo> AllData(bool skipNulls) =>
            items.Where(item => !skipNulls || item is not null).Cast<IGH_Goo>();
        public void Clear() => items.Clear();
        public void Append(T data) => items.Add(data);
    }
}
