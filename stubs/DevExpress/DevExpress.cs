// Stand-in for the DevExpress WinForms controls that the connector calls: thin working wrappers
// over System.Windows.Forms, with only the members used.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace DevExpress.LookAndFeel
{
    public class UserLookAndFeel
    {
        public static readonly UserLookAndFeel Default = new UserLookAndFeel();

        public string SkinName { get; private set; } = string.Empty;

        /// <summary>
        /// This stub only records the name; DevExpress applies the named skin to controls that use
        /// the default look and feel.
        /// </summary>
        public void SetSkinStyle(string skinName)
        {
            this.SkinName = skinName;
        }
    }
}

namespace DevExpress.XtraEditors
{
    public class TextEdit : TextBox
    {
    }
}

namespace DevExpress.Utils
{
    public enum ToolTipLocation { RightBottom }

    public class SuperToolTip
    {
        public readonly List<string> Items = new List<string>();
    }

    public class ToolTipControllerShowEventArgs : EventArgs
    {
        public ToolTipLocation ToolTipLocation { get; set; }
        public SuperToolTip SuperTip { get; set; }
    }

    /// <summary>Shows a hint beside the mouse pointer, over the window under it.</summary>
    public class ToolTipController
    {
        private readonly ToolTip toolTip = new ToolTip();
        private IWin32Window window;

        /// <summary>
        /// This stub shows the SuperTip items as plain lines in a WinForms ToolTip beside the
        /// pointer over the active form, and shows nothing when no form is active; DevExpress
        /// renders a formatted super tip.
        /// </summary>
        public void ShowHint(ToolTipControllerShowEventArgs args)
        {
            this.HideHint();
            this.window = Form.ActiveForm;
            if (this.window != null)
            {
                var position = ((Control)this.window).PointToClient(Cursor.Position + new Size(16, 16));
                this.toolTip.Show(string.Join(Environment.NewLine, args.SuperTip.Items), this.window, position);
            }
        }

        public void HideHint()
        {
            if (this.window != null)
                this.toolTip.Hide(this.window);
            this.window = null;
        }
    }
}

namespace DevExpress.XtraBars
{
    public delegate void ItemClickEventHandler(object sender, ItemClickEventArgs e);

    public class ItemClickEventArgs : EventArgs
    {
        public ItemClickEventArgs(BarItem item)
        {
            this.Item = item;
        }

        public BarItem Item { get; private set; }
    }

    public delegate void HighlightedLinkChangedEventHandler(object sender, HighlightedLinkChangedEventArgs e);

    public class HighlightedLinkChangedEventArgs : EventArgs
    {
        public HighlightedLinkChangedEventArgs(BarItemLink link)
        {
            this.Link = link;
        }

        public BarItemLink Link { get; private set; }
    }

    public class BarManager
    {
        private readonly DevExpress.Utils.ToolTipController toolTipController = new DevExpress.Utils.ToolTipController();

        public event HighlightedLinkChangedEventHandler HighlightedLinkChanged;

        public DevExpress.Utils.ToolTipController GetToolTipController()
        {
            return this.toolTipController;
        }

        internal void OnHighlight(BarItemLink link)
        {
            if (this.HighlightedLinkChanged != null)
                this.HighlightedLinkChanged(this, new HighlightedLinkChangedEventArgs(link));
        }
    }

    /// <summary>An item shown as one menu entry.</summary>
    public abstract class BarItem
    {
        internal readonly ToolStripMenuItem MenuItem;

        protected BarItem(BarManager manager, string caption)
        {
            this.Manager = manager;
            this.MenuItem = new ToolStripMenuItem(caption);
        }

        public BarManager Manager { get; private set; }
        public object Tag { get; set; }
        public int Id { get; set; }
        public string Caption { get { return this.MenuItem.Text; } }

        public event ItemClickEventHandler ItemClick;

        internal void OnClick()
        {
            if (this.ItemClick != null)
                this.ItemClick(this, new ItemClickEventArgs(this));
        }
    }

    public class BarButtonItem : BarItem
    {
        public BarButtonItem(BarManager manager, string caption) : base(manager, caption)
        {
            this.MenuItem.Click += (sender, e) => this.OnClick();
        }
    }

    public class BarSubItem : BarItem
    {
        public BarSubItem(BarManager manager, string caption) : base(manager, caption)
        {
            this.ItemLinks = new BarItemLinkCollection(manager, this.MenuItem.DropDownItems);
        }

        public BarItemLinkCollection ItemLinks { get; private set; }
    }

    public class BarItemLink
    {
        internal BarItemLink(BarItem item)
        {
            this.Item = item;
        }

        public BarItem Item { get; private set; }
        /// <summary>
        /// Fixed at true in this stub, where every link is added to a menu; in DevExpress it is
        /// true only for links shown in a menu.
        /// </summary>
        public bool IsLinkInMenu { get { return true; } }
    }

    public class BarItemLinkCollection
    {
        private readonly BarManager manager;
        private readonly ToolStripItemCollection items;

        internal BarItemLinkCollection(BarManager manager, ToolStripItemCollection items)
        {
            this.manager = manager;
            this.items = items;
        }

        public BarItemLink Add(BarItem item, bool beginGroup = false)
        {
            if (beginGroup && this.items.Count > 0)
                this.items.Add(new ToolStripSeparator());
            var link = new BarItemLink(item);
            item.MenuItem.MouseEnter += (sender, e) => this.manager.OnHighlight(link);
            item.MenuItem.MouseLeave += (sender, e) => this.manager.OnHighlight(null);
            this.items.Add(item.MenuItem);
            return link;
        }
    }

    public class PopupMenu
    {
        private readonly ContextMenuStrip strip = new ContextMenuStrip();

        public PopupMenu(BarManager manager)
        {
            this.Manager = manager;
            this.ItemLinks = new BarItemLinkCollection(manager, this.strip.Items);
        }

        public BarManager Manager { get; private set; }
        public BarItemLinkCollection ItemLinks { get; private set; }

        public void ShowPopup(Point screenPosition)
        {
            this.strip.Show(screenPosition);
        }
    }
}
