/*
 * Registers the MsMerge command, which creates a Command and runs its SheetsMergingCommand.
 */
using Autodesk.AutoCAD.Runtime;

namespace RvtSheetsToDWG.Commands
{
    public class MergeRevitSheets: ICadCommand
    {
        [CommandMethod("MsMerge")]
        public override void Execute()
        {
            var command = new Command();
            command.SheetsMergingCommand();
        }
    }
}
