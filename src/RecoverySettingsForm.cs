using System;
using System.Windows.Forms;

namespace RecoverDesk
{
    /// <summary>
    /// Edits a copy of the policy, so Storno changes nothing; Result is set only by OK. The form
    /// sizes itself to its contents, which follow the font and so the DPI.
    /// </summary>
    internal class RecoverySettingsForm : Form
    {
        public RecoveryPolicy Result;

        public RecoverySettingsForm(RecoveryPolicy policy, long ramUsed)
        {
            RecoveryPolicy edit = policy.Copy();
            Text = "Nastavení obnovy"; Theme.Apply(this);
            FormBorderStyle = FormBorderStyle.FixedDialog; StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = MinimizeBox = ShowInTaskbar = false; AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink;
            var layout = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(16, 12, 16, 8) };
            Func<string, bool, CheckBox> check = (text, on) => {
                var box = new CheckBox { Text = text, Checked = on, AutoSize = true, Margin = new Padding(3, 3, 3, 6) };
                layout.Controls.Add(box); return box;
            };
            Func<string, NumericUpDown, NumericUpDown> row = (text, number) => {
                var line = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(0, 8, 0, 0) };
                number.Width = Theme.S(110); line.Controls.Add(new Label { Text = text, Width = Theme.S(250), Margin = new Padding(3, 6, 3, 0) }); line.Controls.Add(number);
                layout.Controls.Add(line); return number;
            };
            CheckBox verify = check("Ověřit každou obnovenou kopii zpětným přečtením (SHA-256)", edit.VerifyCopies),
                names = check("V hloubkovém a detailním režimu číst i zachované záznamy NTFS, FAT32 a exFAT (názvy, složky)", edit.Names),
                merge = check("Nález podle obsahu sloučit se souborem, který už dal zachovaný záznam", edit.Merge),
                freeOnly = check("Jen volné místo: hledat pouze ve volných clusterech rozpoznaných svazků", edit.FreeOnly),
                imageFirst = check("V průvodci předvolit „Nejprve zkopírovat zdroj do IMG“", edit.ImageFirst);
            // Kept files cannot be given back by a smaller budget, so the used RAM, rounded up to
            // whole MB, is the least allowed; e.g. 130.2 MB in use allows 131 MB and more.
            int used = (int)Math.Min(2048, (ramUsed + 1048575) / 1048576), least = Math.Max(16, used);
            var ram = row("Paměť pro uchované soubory (MB)", new NumericUpDown { Minimum = least, Maximum = 2048, Value = Math.Max(least, Math.Min(2048, edit.RamMB)) });
            layout.Controls.Add(new Label { Text = "Nyní v RAM: " + used + " MB, nejméně lze nastavit " + least + " MB.", AutoSize = true, ForeColor = Theme.Muted });
            var hits = row("Limit nálezů", new NumericUpDown { Minimum = 10000, Maximum = Engine.MaxLimit, Increment = 10000, ThousandsSeparator = true, Value = Math.Max(10000, Math.Min(Engine.MaxLimit, edit.MaxHits)) });
            // Anchored right, the buttons line up with the widest row of the top-down flow.
            var buttons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Anchor = AnchorStyles.Right, Margin = new Padding(0, 14, 0, 0) };
            Button ok = Theme.Button("OK", delegate {
                edit.VerifyCopies = verify.Checked; edit.Names = names.Checked; edit.Merge = merge.Checked; edit.FreeOnly = freeOnly.Checked; edit.ImageFirst = imageFirst.Checked;
                edit.RamMB = (int)ram.Value; edit.MaxHits = (int)hits.Value;
                Result = edit; DialogResult = DialogResult.OK;
            }, true), cancel = Theme.Button("Storno", Close, false);
            buttons.Controls.Add(cancel); buttons.Controls.Add(ok); layout.Controls.Add(buttons);
            Controls.Add(layout);
            AcceptButton = ok; CancelButton = cancel;
        }
    }
}
