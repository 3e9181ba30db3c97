/*
 * Keeps an undo and redo history of ICommand objects. CommandHandler holds a private doubly linked
 * list whose cursor node holds the last executed command. Its first node is an empty sentinel with
 * no command. Add records a command, first trying to merge it into the cursor's command through
 * Join, and then executes it; recording drops any redo nodes past the cursor. UndoCommand and
 * RedoCommand move the cursor and call Undo or Execute, and each successful change runs
 * PostCommandAction. CommandList bundles several commands into one, merging neighbours the same
 * way, and refuses further Add calls once it has been executed or undone.
 */
using System;
using System.Collections.Generic;

namespace PRIVARA.GUI
{
    /// <summary>
    /// An empty command that reports itself as a no-op, so CommandList.Add and CommandHandler.Add
    /// discard it. It never merges with another command.
    /// </summary>
    internal class NoCommand : ICommand
    {
        internal NoCommand() { }
        public void Execute() { }
        public void Undo() { }
        public bool IsNoOperation() { return true; }
        public ICommand Join(ICommand nextCommand) => null;
    }

    internal class CommandList : ICommand
    {
        private readonly List<ICommand> list;
        /// <summary>
        /// Set by Execute and Undo, so the commands that were run stay the same ones that are later
        /// undone.
        /// </summary>
        private bool readOnly;

        internal CommandList() : base()
        {
            list = new List<ICommand>();
            readOnly = false;
        }

        internal CommandList(ICommand command) : this()
        {
            Add(command);
        }

        internal CommandList(IEnumerable<ICommand> collection) : this()
        {
            Add(collection);
        }

        internal void Add(IEnumerable<ICommand> collection)
        {
            foreach (ICommand command in collection)
                Add(command);
        }

        internal void Add(ICommand command)
        {
            if (readOnly)
                throw new InvalidOperationException("CommandList is readonly after Execute or Undo!");
            // No-op commands are dropped, so IsNoOperation stays true until a real command
            // arrives.
            if (command.IsNoOperation())
                return;          
            if (list.Count > 0)
            {
                // Only the last entry may absorb the new command. If A.Join(B) returns AB, the
                // list ends with one entry AB instead of A and B.
                ICommand joinedCommand = list[^1].Join(command);
                if (joinedCommand != null)
                {
                    list[^1] = joinedCommand;
                    return;
                }
            }
            list.Add(command);
        }

        public bool IsNoOperation()
        {
            return list.Count == 0;
        }

        public void Execute()
        {
            readOnly = true;
            foreach (ICommand command in list)
                command.Execute();
        }

        public void Undo()
        {
            readOnly = true;
            int i = list.Count;
            // Undoes in reverse order: for [A, B, C] it undoes C, then B, then A.
            while (i-- > 0)
                list[i].Undo();
        }

        /// <summary>
        /// A list never merges with a following command.
        /// </summary>
        public ICommand Join(ICommand nextCommand) => null;
    }

    internal class CommandHandler
    {
        public Action PostCommandAction { get; set; }
        private readonly LinkedList commandList;

        public CommandHandler()
        {
            commandList = new LinkedList();
            PostCommandAction = null;
        }

        public void Clear()
        {
            commandList.Clear();
        }

        public void Add(ICommand command)
        {
            // Null and no-op commands change nothing and do not trigger PostCommandAction. At the
            // sentinel Peek is null, so the command is appended.
            if (command == null || command.IsNoOperation())
                return;
            ICommand joinedCommand = Peek?.Join(command);
            if (joinedCommand == null)
                commandList.AddCommand(command);
            else
                commandList.SetCommand(joinedCommand);
            // Only the new command runs, even after a merge. The merged command now replaces the
            // cursor entry, so a later undo reverts both parts together.
            command.Execute();
            if (PostCommandAction != null)
                PostCommandAction();
        }

        /// <summary>
        /// True whenever the cursor is past the sentinel, and false after Clear or after undoing
        /// everything.
        /// </summary>
        public bool Modified => commandList.CurrentNode.Prev != null;

        public bool CanRedo => commandList.CurrentNode.Next != null;

        public ICommand Peek => commandList.Peek;

        public void UndoCommand()
        {
            // The command is read before GoBack, because once the cursor moves back Peek returns
            // the previous command. At the sentinel it is null and nothing happens.
            ICommand command = commandList.Peek;
            if (command != null)
            {
                if (commandList.GoBack())
                {
                    command.Undo();
                    if (PostCommandAction != null)
                        PostCommandAction();
                }
            }
        }

        public void RedoCommand()
        {
            if (commandList.GoAhead())
            {
                // After GoAhead, Peek is the command of the node just entered, and it is executed
                // again.
                commandList.Peek?.Execute();
                if (PostCommandAction != null)
                    PostCommandAction();
            }
        }

        private class LinkedList
        {
            internal ICommand Peek => CurrentNode.Command;

            /// <summary>
            /// Starts at a sentinel node whose Command is null.
            /// </summary>
            internal LinkedListNode CurrentNode { get; private set; } 
            internal LinkedList()
            {
                CurrentNode = new LinkedListNode();
            }

            /// <summary>
            /// Overwrites the command in place and cuts off any redo nodes after it.
            /// </summary>
            internal void SetCommand(ICommand command)
            {
                CurrentNode.Command = command;
                CurrentNode.Next = null;
            }

            internal void AddCommand(ICommand command)
            {
                // Linking a new node as Next discards the old forward chain, so redo is lost once
                // a new command is added.
                CurrentNode.Next = new LinkedListNode { Prev = CurrentNode, Command = command };
                CurrentNode = CurrentNode.Next;
            }

            internal void Clear()
            {
                // A fresh sentinel leaves every earlier node unreachable.
                CurrentNode = new LinkedListNode();
            }

            internal bool GoBack()
            {
                if (CurrentNode.Prev == null)
                    return false;
                CurrentNode = CurrentNode.Prev;
                return true;
            }

            internal bool GoAhead()
            {
                if (CurrentNode.Next == null)
                    return false;
                CurrentNode = CurrentNode.Next;
                return true;
            }
        }


        private class LinkedListNode
        {
            internal ICommand Command { get; set; }
            internal LinkedListNode Next { get; set; }
            internal LinkedListNode Prev { get; set; }

            public LinkedListNode() { }
        }

    }
}
