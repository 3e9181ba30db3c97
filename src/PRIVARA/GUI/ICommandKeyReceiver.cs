using System.Windows.Forms;

namespace PRIVARA.GUI
{
    /// <summary>
    /// Specifies an interface for command like strokes of Ctrl+C etc. in a forms hierarchy. See ExtForm.OnProcessCmdKey
    /// </summary>
    internal interface ICommandKeyReceiver
    {
        /// <summary>
        /// Processes the given key stroke and returns true iff the key is processed
        /// </summary>
        bool ProcessCommandKey(Keys keyData);
    }
}
