/*
 * Base for report edits that can be applied and reverted against the assigned ReportTabPage; Join
 * returns null unless a subclass overrides it.
 */
using PRIVARA.GUI;

namespace PRIVARA.Reporting
{
    internal abstract class ReportCommand : ICommand
    {
        internal ReportTabPage ReportTabPage { get; set; }
        public abstract void Execute();
        public abstract void Undo();
        public abstract bool IsNoOperation();
        public virtual ICommand Join(ICommand nextCommand) => null;
    }
}
