using System.ComponentModel;

using PRIVARA.GUI;

namespace PRIVARA.GUI
{
    /// <summary>
    /// Interface for forms that need to process the cancel event before closing
    /// </summary>
    internal interface ICancelClose
    {
        /// <summary>
        /// Setting e.Cancel to true stops the close.
        /// </summary>
        void OnClosing(CancelEventArgs e);
    }
}
