// Stand-in for AutoCAD's editor: prompts read the host's standard input, messages go to standard
// output, and Command runs a built-in (SAVE, AUDIT, PASTECLIP) or a plug-in command by name.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus { OK, Cancel, Error, None }

    public sealed class PromptPointOptions
    {
        public PromptPointOptions(string message) { Message = message; }
        public string Message { get; set; }
    }

    public sealed class PromptPointResult
    {
        internal PromptPointResult(PromptStatus status, Point3d value) { Status = status; Value = value; }
        public PromptStatus Status { get; }
        public Point3d Value { get; }
    }

    public sealed class SelectionSet
    {
        private readonly ObjectId[] _ids;
        internal SelectionSet(ObjectId[] ids) { _ids = ids; }
        public ObjectId[] GetObjectIds() => _ids;
    }

    public sealed class PromptSelectionResult
    {
        internal PromptSelectionResult(SelectionSet value) { Value = value; }
        public PromptStatus Status => Value == null ? PromptStatus.Error : PromptStatus.OK;
        public SelectionSet Value { get; }
    }

    public struct TypedValue
    {
        public TypedValue(int typeCode, object value) { TypeCode = (short)typeCode; Value = value; }
        public short TypeCode { get; }
        public object Value { get; }
    }

    public sealed class SelectionFilter
    {
        public SelectionFilter(TypedValue[] value) { Values = value; }
        internal TypedValue[] Values { get; }
    }

    public sealed class Editor
    {
        private readonly Document _document;
        internal Editor(Document document) { _document = document; }

        /// <summary>The plug-in's commands by name, filled by the host.</summary>
        public static Dictionary<string, Action> Commands { get; } = new Dictionary<string, Action>(StringComparer.OrdinalIgnoreCase);

        public void WriteMessage(string message) => Console.Write(message);

        /// <summary>Reads "x,y" from the next input line; an empty line is Esc.</summary>
        public PromptPointResult GetPoint(PromptPointOptions options)
        {
            WriteMessage(options.Message + ": ");
            var line = Console.ReadLine();
            return string.IsNullOrWhiteSpace(line)
                ? new PromptPointResult(PromptStatus.Cancel, default)
                : new PromptPointResult(PromptStatus.OK, ParsePoint(line));
        }

        private static Point3d ParsePoint(string text)
        {
            var parts = text.Split(',').Select(p => double.Parse(p, CultureInfo.InvariantCulture)).ToArray();
            return new Point3d(parts[0], parts[1], parts.Length > 2 ? parts[2] : 0);
        }

        /// <summary>Honours DXF code 0 (the type name, such as "MTEXT") and 67 (0 model space, 1 paper space).</summary>
        public PromptSelectionResult SelectAll(SelectionFilter filter)
        {
            var database = _document.Database;
            var modelSpace = SymbolUtilityServices.GetBlockModelSpaceId(database);
            var layoutBlocks = database.All<Layout>().Select(l => l.BlockTableRecordId).ToList();
            var ids = database.All<Entity>()
                .Where(e => layoutBlocks.Contains(e.OwnerId))
                .Where(e => filter.Values.All(v =>
                    v.TypeCode == 0 ? string.Equals(e.GetType().Name, (string)v.Value, StringComparison.OrdinalIgnoreCase)
                    : v.TypeCode == 67 && Convert.ToInt32(v.Value) == (e.OwnerId == modelSpace ? 0 : 1)))
                .Select(e => e.ObjectId).ToArray();
            return new PromptSelectionResult(ids.Length == 0 ? null : new SelectionSet(ids));
        }

        /// <summary>The stand-in draws nothing, so there is no view to zoom.</summary>
        public void ZoomExtents() { }

        public Task CommandAsync(params object[] parameter)
        {
            Command(parameter);
            return Task.CompletedTask;
        }

        /// <summary>parameter[0] is the command name; the rest answer its prompts.</summary>
        public void Command(params object[] parameter)
        {
            var name = parameter[0].ToString().Trim().TrimStart('.', '_').ToUpperInvariant();
            var answers = parameter.Skip(1).Select(a => a.ToString().TrimStart('_')).ToArray();
            switch (name)
            {
                case "SAVE":
                    _document.Database.SaveAs(_document.Name);
                    break;
                case "AUDIT":
                    var fix = answers.FirstOrDefault()?.ToUpperInvariant() == "Y";
                    var errors = _document.Database.Audit(fix);
                    WriteMessage($"Total errors found {errors} fixed {(fix ? errors : 0)}\n");
                    break;
                case "PASTECLIP":
                    PasteClip(ParsePoint(answers[0]));
                    break;
                default:
                    if (Commands.TryGetValue(name, out var command)) command();
                    else WriteMessage($"Unknown command \"{name}\".\n");
                    break;
            }
        }

        /// <summary>
        /// Adds an OLE object at the point, in the current layout's space, when the clipboard holds an
        /// image. Mono keeps no image in-process, so only ContainsImage is asked; the frame starts at
        /// one unit square.
        /// </summary>
        private void PasteClip(Point3d point)
        {
            if (!System.Windows.Forms.Clipboard.ContainsImage()) return;
            var database = _document.Database;
            var layout = database.Get<Layout>(LayoutManager.Current.GetLayoutId(database.CurrentLayout));
            database.Get<BlockTableRecord>(layout.BlockTableRecordId)
                .AppendEntity(new Ole2Frame { Location = point, WcsWidth = 1, WcsHeight = 1 });
        }
    }
}
