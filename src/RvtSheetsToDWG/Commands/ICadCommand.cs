/*
 * Base for plugin commands; each concrete subclass implements a parameterless Execute.
 */
using Autodesk.AutoCAD.Runtime;

namespace RvtSheetsToDWG.Commands
{
    public abstract class ICadCommand
    {
        public abstract void Execute();
    }
}
