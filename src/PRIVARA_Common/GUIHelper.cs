/*
 * Provides a WinForms tree whose nodes carry a three-state check mark stored in ImageIndex. The
 * view's image list, filled in the order unchecked, checked, partly, makes those states indices 0,
 * 1 and 2. A click on a node's image area or the space key calls ToggleState. That pushes the new
 * state down through the subtree and then recomputes ancestors from their children. Only Assign
 * raises the view's OnTripleStatus callback, so ancestors recomputed upward are not reported.
 */
using System.Windows.Forms;

namespace PRIVARA.GUI {
   class TripleTreeNode : TreeNode {

      public TripleTreeNode(object tag, string tagName) : base(tagName) {
         base.ImageIndex = (int)TreeSelectionEnum.UNCHECKED;
         base.Tag = tag;
      }

      public TripleTreeNode(object tag) : base(tag.ToString()) {
         base.ImageIndex = (int)TreeSelectionEnum.UNCHECKED;
         base.Tag = tag;
      }

      protected TripleTreeNode(System.Runtime.Serialization.SerializationInfo serializationInfo, System.Runtime.Serialization.StreamingContext streamingContext) : base(serializationInfo, streamingContext) {
      }

      /// <summary>
      /// Casts the base parent, so every parent of a TripleTreeNode must itself be one; a root node
      /// gives null.
      /// </summary>
      public new TripleTreeNode Parent => ((TripleTreeNode)base.Parent);

      /// <summary>
      /// Setting requires the node to be in a tree view. A checked or unchecked value is applied to
      /// the whole subtree, while a partly-checked value is applied only to this node. Parents are
      /// recomputed afterwards, all inside one BeginUpdate/EndUpdate pair.
      /// </summary>
      public TreeSelectionEnum State {
         get { return (TreeSelectionEnum)base.ImageIndex; }
         set {
            int newIndex = ((int)value);
            if (newIndex != base.ImageIndex) {
               base.TreeView.BeginUpdate();
               if (value != TreeSelectionEnum.PARTLY_CHECKED)
                  UpdateChildren(newIndex);
               else
                  Assign(newIndex);
               UpdateParents();
               base.TreeView.EndUpdate();
            }
         }
      }

      public void ToggleState() {
         // Flips bit 0 of the index: 0 becomes 1 and 1 becomes 0. Partly (2) also becomes 1
         // because ~2 ends in a 1 bit, so a partly-checked node toggles to checked.
         int newIndex = (~base.ImageIndex) & 1;
         base.TreeView.BeginUpdate();
         UpdateChildren(newIndex);
         UpdateParents();
         base.TreeView.EndUpdate();
      }

      void UpdateChildren(int newIndex) {
         Assign(newIndex);
         // A child already at the target index is skipped together with its whole subtree.
         foreach (TripleTreeNode child in base.Nodes)
            if (child.ImageIndex != newIndex)
               child.UpdateChildren(newIndex);
      }

      void UpdateParents() {
         // A node with children takes its state from them: any partly child, or a mix of checked
         // and unchecked, gives partly, and otherwise the single state found. A leaf keeps its own
         // state.
         if (base.Nodes.Count > 0) {
            var found = new bool[3];
            foreach (TreeNode child in base.Nodes)
               found[child.ImageIndex] = true;
            // if any is partly selected or both checked and unchecked are set
            if (found[2] || found[0] && found[1]) {
               base.ImageIndex = (int)TreeSelectionEnum.PARTLY_CHECKED;
               base.SelectedImageIndex = (int)TreeSelectionEnum.PARTLY_CHECKED;
            }
            // if just checked is set
            else if (found[1]) {
               base.ImageIndex = (int)TreeSelectionEnum.CHECKED;
               base.SelectedImageIndex = (int)TreeSelectionEnum.CHECKED;
            }
            // if just unchecked is set
            else {
               base.ImageIndex = (int)TreeSelectionEnum.UNCHECKED;
               base.SelectedImageIndex = (int)TreeSelectionEnum.UNCHECKED;
            }
         }
         // Once this node is partly checked, every ancestor must be partly too, so they are set
         // directly without recounting. Otherwise the parent recomputes from its own children,
         // recursing upward.
         if (base.ImageIndex == (int)TreeSelectionEnum.PARTLY_CHECKED) {
            var current = Parent;
            while (current != null) {
               current.ImageIndex = (int)TreeSelectionEnum.PARTLY_CHECKED;
               current.SelectedImageIndex = (int)TreeSelectionEnum.PARTLY_CHECKED;
               current = current.Parent;
            }
         }
         else {
            Parent?.UpdateParents();
         }
      }

      void Assign(int newState) {
         if (base.ImageIndex != newState) {
            base.ImageIndex = newState;
            base.SelectedImageIndex = newState;
            var treeView = base.TreeView as TripleTreeView;
            treeView?.OnTripleStatus?.Invoke(base.Tag, (TreeSelectionEnum)newState);
         }
      }
   }

   /// <summary>A TreeView implementing triple state check boxes</summary>
   [System.ComponentModel.DesignerCategory("")]
   public class TripleTreeView : TreeView {

      private System.ComponentModel.IContainer components;

      public OnTripleStatusDelegate OnTripleStatus { get; set; }

      public TripleTreeView() {
         base.ImageList = new System.Windows.Forms.ImageList();
         base.ImageList.Images.Add(PRIVARAForms.Icon.Get("_unchecked"));
         base.ImageList.Images.Add(PRIVARAForms.Icon.Get("_checked"));
         base.ImageList.Images.Add(PRIVARAForms.Icon.Get("_partly"));
      }

      protected override void OnNodeMouseClick(TreeNodeMouseClickEventArgs e) {
         int left = e.Node.Bounds.Left;
         // The toggle area is the one indent width just left of the node's bounds, where the state
         // image is drawn. For example, with Bounds.Left 40 and Indent 19, left clicks at X 22 to
         // 39 toggle.
         if (e.Button == System.Windows.Forms.MouseButtons.Left && e.X < left && e.X > left - base.Indent)
            if (e.Node is TripleTreeNode node)
               node.ToggleState();
         base.OnNodeMouseClick(e);
      }

      protected override void OnKeyPress(System.Windows.Forms.KeyPressEventArgs e) {
         if (!e.Handled && base.SelectedNode is TripleTreeNode node)
            if (node != null) {
               // Space toggles the selected node and Enter expands or collapses it. Both mark the
               // key handled before the base handler still runs.
               switch (e.KeyChar) {
               case ' ':
                  node.ToggleState();
                  e.Handled = true;
                  break;
               case '\r':
                  if (node.IsExpanded)
                     node.Collapse();
                  else
                     node.Expand();
                  e.Handled = true;
                  break;
               }
            }
         base.OnKeyPress(e);
      }

      protected override void Dispose(bool disposing) {
         if (disposing && (components != null))
            components.Dispose();

         base.Dispose(disposing);
      }

      private void InitializeComponent() {
         base.SuspendLayout();
         // 
         // TripleTreeView
         // 
         base.Name = "TripleTreeView";
         base.Size = new System.Drawing.Size(428, 392);
         base.ResumeLayout(false);
      }
   }

}
