// Stand-in for AutoCAD's part: `AcadHost.exe DRAWING` opens DRAWING as the active document,
// registers the plug-in's [CommandMethod] methods, then reads standard input as the command line.
// A command's prompts take the next lines; SAVE writes the drawing back to DRAWING.
using System;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace AcadHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: AcadHost.exe DRAWING");
                return 2;
            }
            var document = Application.DocumentManager.Open(args[0]);
            Register(typeof(RvtSheetsToDWG.Command).Assembly);
            Console.Write("Command: ");
            for (var line = Console.ReadLine(); line != null; line = Console.ReadLine())
            {
                if (line.Trim().Length > 0)
                {
                    Run(document.Editor, line);
                    while (document.Queued.Count > 0) Run(document.Editor, document.Queued.Dequeue());
                }
                Console.Write("Command: ");
            }
            Console.WriteLine();
            return 0;
        }

        private static void Run(Editor editor, string command)
        {
            try
            {
                editor.Command(command);
            }
            catch (System.Exception e)
            {
                Console.WriteLine($"{command.Trim()} failed: {(e as TargetInvocationException)?.InnerException?.Message ?? e.Message}");
            }
        }

        /// <summary>Each command runs its method on a new instance of its class.</summary>
        private static void Register(Assembly plugIn)
        {
            Type[] types;
            try
            {
                types = plugIn.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                // Under Mono the WPF windows do not load; the other types do.
                types = e.Types.Where(t => t != null).ToArray();
            }
            foreach (var type in types)
            foreach (var method in type.GetMethods())
            {
                var attribute = method.GetCustomAttribute<CommandMethodAttribute>();
                if (attribute != null) Editor.Commands[attribute.GlobalName] = () => method.Invoke(Activator.CreateInstance(type), null);
            }
        }
    }
}
