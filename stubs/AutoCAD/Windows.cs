// Stand-in for AutoCAD's file dialog and internal utilities.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.Windows
{
    /// <summary>Takes file names from the next input lines, up to an empty one; none is cancel.</summary>
    public sealed class OpenFileDialog
    {
        [Flags]
        public enum OpenFileDialogFlags { AllowMultiple = 4096 }

        private string[] _fileNames = new string[0];

        public OpenFileDialog(string title, string defaultName, string extension, string dialogName, OpenFileDialogFlags flags)
        {
            Title = title;
        }

        public string Title { get; }

        public bool? ShowModal()
        {
            Console.Write(Title + " (one per line, empty line ends): ");
            var names = new List<string>();
            for (var line = Console.ReadLine(); !string.IsNullOrWhiteSpace(line); line = Console.ReadLine()) names.Add(line.Trim());
            _fileNames = names.ToArray();
            return names.Count > 0;
        }

        public string[] GetFilenames() => _fileNames;
    }
}

namespace Autodesk.AutoCAD.Internal
{
    public static class Utils
    {
        /// <summary>The newest entity of the active drawing.</summary>
        public static ObjectId EntLast() => ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database
            .All<Entity>().Select(e => e.ObjectId).LastOrDefault();
    }
}
