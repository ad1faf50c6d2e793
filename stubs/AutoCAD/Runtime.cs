// Stand-in for AutoCAD's Autodesk.AutoCAD.Runtime namespace.
using System;

namespace Autodesk.AutoCAD.Runtime
{
    /// <summary>
    /// Holds only five of AutoCAD's many error statuses.
    /// </summary>
    public enum ErrorStatus { NullObjectId, InvalidInput, FilerError, InvalidPlotDevice, WasOpenForWrite }

    public class Exception : System.Exception
    {
        public Exception(ErrorStatus errorStatus) : this(errorStatus, errorStatus.ToString()) { }
        public Exception(ErrorStatus errorStatus, string message) : base(message) { ErrorStatus = errorStatus; }
        public ErrorStatus ErrorStatus { get; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName) { GlobalName = globalName; }
        public string GlobalName { get; }
    }

    public sealed class RXClass
    {
        internal RXClass(string name) { Name = name; }
        public string Name { get; }
    }
}
