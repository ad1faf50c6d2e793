// Stand-in for AutoCAD's application and documents: one active document, opened by the host.
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public class Application
    {
        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();
        public static MainWindow MainWindow { get; } = new MainWindow();

        public static void ShowModelessWindow(IntPtr parent, System.Windows.Window formToShow) => formToShow.Show();
    }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    public class Application : Core.Application { }

    /// <summary>The stand-in draws nothing, so its main window has no handle.</summary>
    public sealed class MainWindow
    {
        public IntPtr Handle => IntPtr.Zero;
    }

    public sealed class DocumentCollection
    {
        public Document MdiActiveDocument { get; private set; }

        /// <summary>Opens the drawing file as the active document; a new drawing when the file does not exist.</summary>
        public Document Open(string fileName)
        {
            var exists = File.Exists(fileName);
            var database = new Database(!exists, true);
            if (exists) database.ReadDwgFile(fileName, FileShare.Read, true, string.Empty);
            database.CloseInput(true);
            return MdiActiveDocument = new Document(database, fileName);
        }
    }

    public sealed class Document
    {
        internal Document(Database database, string name)
        {
            Database = database;
            Name = name;
            Editor = new Editor(this);
        }

        public string Name { get; }
        public Database Database { get; }
        public Editor Editor { get; }
        public TransactionManager TransactionManager => Database.TransactionManager;

        /// <summary>Commands queued by SendStringToExecute, which the host runs once the current command ends.</summary>
        public Queue<string> Queued { get; } = new Queue<string>();

        public DocumentLock LockDocument() => new DocumentLock();

        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand) =>
            Queued.Enqueue(command);
    }

    /// <summary>The host runs one command at a time, so there is nothing to lock.</summary>
    public sealed class DocumentLock : IDisposable
    {
        public void Dispose() { }
    }
}
