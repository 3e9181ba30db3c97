/*
 * Abstract wizard control tied to a ConfigTabPage and a ToolStrip. As an IToolStripReceiver,
 * subclasses run toolstrip commands, report whether each command is enabled or visible, and
 * refresh after a command.
 */
using System.ComponentModel;
using System.Windows.Forms;
using PRIVARA.GUI;

namespace PRIVARA.Config
{
    [DesignerCategory("")]
    internal abstract class ConfigWizardWindow : Control, IToolStripReceiver
    {
        public abstract ConfigTabPage ConfigTabPage { get; }
        public abstract ToolStrip ToolStrip { get; }
        public abstract void HandleCommand(ToolStripCommandEnum command);
        public abstract bool IsEnabled(ToolStripCommandEnum command);
        public abstract bool IsVisible(ToolStripCommandEnum command);
        public abstract void UpdateAfterCommand();
    }
}
