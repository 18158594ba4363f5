// A stand-in for Grasshopper's file reading and writing: values kept by name in memory.
using System.Collections.Generic;

namespace GH_IO.Serialization
{
    public interface GH_IWriter
    {
        void SetString(string name, string value);
        void SetDouble(string name, double value);
        void SetInt32(string name, int value);
        void SetBoolean(string name, bool value);
    }

    public interface GH_IReader
    {
        bool ItemExists(string name);
        string GetString(string name);
        double GetDouble(string name);
        int GetInt32(string name);
        bool GetBoolean(string name);
    }

    /// <summary>One chunk of a saved file: what is written under a name reads back under it</summary>
    public sealed class GH_LooseChunk : GH_IWriter, GH_IReader
    {
        readonly Dictionary<string, object> items = new();

        public void SetString(string name, string value) => items[name] = value;
        public void SetDouble(string name, double value) => items[name] = value;
        public void SetInt32(string name, int value) => items[name] = value;
        public void SetBoolean(string name, bool value) => items[name] = value;

        public bool ItemExists(string name) => items.ContainsKey(name);
        public string GetString(string name) => (string)items[name];
        public double GetDouble(string name) => (double)items[name];
        public int GetInt32(string name) => (int)items[name];
        public bool GetBoolean(string name) => (bool)items[name];
    }
}
