using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace RecoverDesk
{
    /// <summary>
    /// The extension filter of the wizard's step "Typy souborů" and of the results' "Další
    /// filtry". Lengths are at 96 DPI because both hosts scale the picker with Theme.Finish. Dock
    /// is Fill for the wizard's row; MainForm resets it when it hosts the picker in its drop-down.
    /// </summary>
    internal class ExtensionPicker : UserControl
    {
        private Action changed;
        public event Action Changed { add { changed += value; } remove { changed -= value; } }
        private readonly RadioButton all = new RadioButton { Text = "Všechny typy souborů", AutoSize = true, Location = new Point(14, 10) };
        private readonly RadioButton chosen = new RadioButton { Text = "Jen vybrané přípony", AutoSize = true, Location = new Point(236, 10) };
        private readonly FlowLayoutPanel boxes = new FlowLayoutPanel { Location = new Point(14, 40), Size = new Size(692, 84), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
        private readonly TextBox more = new TextBox { Location = new Point(236, 132), Width = 300 };
        private readonly Label note = new Label { Location = new Point(14, 166), Size = new Size(692, 44), ForeColor = Theme.Muted, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
        // The typed text as last reported, so leaving the box unchanged raises nothing.
        private string committed = "";
        private bool setting;

        public ExtensionPicker()
        {
            Size = new Size(720, 220); Dock = DockStyle.Fill; BackColor = Theme.Surface; ForeColor = Theme.Ink; Font = Theme.Font(9.5f);
            Theme.Border(this);
            foreach (string extension in ExtensionFilter.Common)
            {
                var box = new CheckBox { Text = "." + extension, Tag = extension, AutoSize = false, Size = new Size(84, 26), Margin = Padding.Empty };
                box.CheckedChanged += delegate { if (!setting) Raise(); };
                boxes.Controls.Add(box);
            }
            all.CheckedChanged += delegate { boxes.Enabled = more.Enabled = !all.Checked; if (!setting) Raise(); };
            // The text is reported only when complete, so a half-typed entry raises no parse error.
            more.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Commit(); } };
            more.Leave += delegate { Commit(); };
            // MainForm's drop-down can close while the box still has focus; it then takes the
            // picker out of its host, so that commits too.
            ParentChanged += delegate { Commit(); };
            Controls.AddRange(new Control[] { all, chosen, boxes, new Label { Text = "Další přípony (např. dwg; bak):", AutoSize = true, Location = new Point(14, 135) }, more, note });
            Set(new ExtensionFilter());
        }

        public void Set(ExtensionFilter filter)
        {
            setting = true;
            if (filter.All) all.Checked = true; else chosen.Checked = true;
            foreach (CheckBox box in boxes.Controls) box.Checked = filter.Extensions.Contains((string)box.Tag);
            more.Text = committed = string.Join("; ", filter.Extensions.Where(e => !ExtensionFilter.Common.Contains(e, StringComparer.OrdinalIgnoreCase)).OrderBy(e => e));
            setting = false;
            Note();
        }

        /// <summary>
        /// Throws the FormatException of ExtensionFilter.Parse while the typed text is invalid; the
        /// callers show its message and keep their previous filter.
        /// </summary>
        public ExtensionFilter Get()
        {
            var filter = new ExtensionFilter { All = all.Checked };
            if (filter.All) return filter;
            foreach (CheckBox box in boxes.Controls) if (box.Checked) filter.Extensions.Add((string)box.Tag);
            filter.Extensions.UnionWith(ExtensionFilter.Parse(more.Text));
            return filter;
        }

        private void Commit() { if (more.Text == committed) return; committed = more.Text; Raise(); }

        private void Raise() { Note(); if (changed != null) changed(); }

        /// <summary>
        /// Invalid text leaves the note as it was, since the caller reports the error.
        /// </summary>
        private void Note()
        {
            try { string missing = Get().Unsupported(); note.Text = missing.Length == 0 ? "" : "Podle obsahu nelze najít: " + missing + " – najdou se, jen pokud se zachoval záznam (název)."; }
            catch (FormatException) { }
        }
    }
}
