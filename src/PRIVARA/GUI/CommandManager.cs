namespace PRIVARA.GUI
{
    /// <summary>
    /// Implements a command that should be posted in the CommandManager queue
    /// </summary>
    internal interface ICommand
    {
        /// <summary>
        /// Executes the command
        /// </summary>
        void Execute();

        /// <summary>
        /// Undo the command
        /// </summary>
        void Undo();

        bool IsNoOperation();

        ICommand Join(ICommand nextCommand);
    }
}
