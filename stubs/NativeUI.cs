/*
 * A small working replacement of NativeUI: menus with plain, checkbox and list items, driven by the
 * keys pressed in this frame (GTA.Game.KeysPressed) and drawn as text on standard output.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using GTA;

namespace NativeUI
{
    public delegate void ItemCheckboxEvent(UIMenuCheckboxItem sender, bool Checked);
    public delegate void ListChangedEvent(UIMenu sender, UIMenuListItem listItem, int newIndex);

    public class MenuPool
    {
        private readonly List<UIMenu> _menus = new List<UIMenu>();

        public void Add(UIMenu menu) => _menus.Add(menu);

        public bool IsAnyMenuOpen() => _menus.Any(m => m.Visible);

        public void RefreshIndex() => _menus.ForEach(m => m.Selected = 0);

        /// <summary>
        /// Handles this frame's keys for each visible menu, then draws it when it opened or changed.
        /// </summary>
        public void ProcessMenus()
        {
            foreach (var menu in _menus)
            {
                bool opened = menu.Visible && !menu.Shown;
                bool changed = menu.Visible && Game.KeysPressed.Count(menu.ProcessKey) > 0;
                // Unlike NativeUI, which draws each visible menu on screen on every frame, this
                // stub prints a menu to standard output only on the frame it opens or a key
                // changes it.
                if (menu.Visible && (opened || changed)) menu.Draw();
                menu.Shown = menu.Visible;
            }
        }
    }

    public class UIMenu
    {
        private readonly string _title, _subtitle;
        private readonly List<UIMenuItem> _items = new List<UIMenuItem>();
        internal int Selected;
        internal bool Shown;

        public bool Visible;
        public event ListChangedEvent OnListChange;

        public UIMenu(string title, string subtitle)
        {
            _title = title;
            _subtitle = subtitle;
        }

        public void AddItem(UIMenuItem item) => _items.Add(item);

        internal bool ProcessKey(Keys key)
        {
            if (_items.Count == 0) return false;
            var item = _items[Selected];
            switch (key)
            {
                case Keys.Up: Selected = (Selected + _items.Count - 1) % _items.Count; return true;
                case Keys.Down: Selected = (Selected + 1) % _items.Count; return true;
                case Keys.Back:
                case Keys.Escape: Visible = false; return true;
                case Keys.Return when item is UIMenuCheckboxItem box:
                    box.Checked = !box.Checked;
                    box.RaiseCheckboxEvent();
                    return true;
                case Keys.Left:
                case Keys.Right:
                    if (!(item is UIMenuListItem list)) return false;
                    list.Index = (list.Index + (key == Keys.Left ? list.Items.Count - 1 : 1)) % list.Items.Count;
                    OnListChange?.Invoke(this, list, list.Index);
                    return true;
                default: return false;
            }
        }

        internal void Draw()
        {
            Console.WriteLine($"== {_title} | {_subtitle} ==");
            for (int i = 0; i < _items.Count; i++)
                Console.WriteLine((i == Selected ? "> " : "  ") + _items[i].Label);
            Console.WriteLine($"-- {_items[Selected].Description}");
        }
    }

    public class UIMenuItem
    {
        public string Text;
        public string Description;

        public UIMenuItem(string text, string description)
        {
            Text = text;
            Description = description;
        }

        internal virtual string Label => Text;
    }

    public class UIMenuCheckboxItem : UIMenuItem
    {
        public bool Checked;
        public event ItemCheckboxEvent CheckboxEvent;

        public UIMenuCheckboxItem(string text, bool check, string description) : base(text, description)
        {
            Checked = check;
        }

        internal void RaiseCheckboxEvent() => CheckboxEvent?.Invoke(this, Checked);

        internal override string Label => (Checked ? "[x] " : "[ ] ") + Text;
    }

    public class UIMenuListItem : UIMenuItem
    {
        public List<object> Items;
        public int Index;

        public UIMenuListItem(string text, List<object> items, int index) : base(text, "")
        {
            Items = items;
            Index = index;
        }

        internal override string Label => $"{Text} < {Items[Index]} >";
    }
}
