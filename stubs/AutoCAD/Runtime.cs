// Stand-in for AutoCAD's managed API (Autodesk.AutoCAD.Runtime), written from the project's callers. Not AutoCAD.
using System;

namespace Autodesk.AutoCAD.Runtime
{
    /// <summary>What the host calls when it loads (Initialize) and unloads (Terminate) an add-in assembly.</summary>
    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    /// <summary>Names a class of an assembly whose [CommandMethod] methods are commands.</summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class CommandClassAttribute : Attribute
    {
        public CommandClassAttribute(Type type) { Type = type; }
        public Type Type { get; }
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName) { GlobalName = globalName; }
        public string GlobalName { get; }
    }
}
