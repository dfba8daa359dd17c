/*
 * Custom WinForms controls and drawing helpers that paint everything themselves instead of using
 * the system look: flat rounded buttons, icon labels, sidebar navigation entries and numbered step
 * indicators. Each control keeps its own hover, pressed or active flags from mouse and property
 * events, calls Invalidate, and redraws from those flags in OnPaint. Icons are vector line
 * drawings defined on a 24-unit grid and scaled to whatever rectangle the caller passes. Kinds
 * sorts a result into one of five file categories by extension and draws a tinted badge for that
 * category. The last two classes are plain data holders for partitions and devices.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Management;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace RecoverDesk
{
    /// <summary>
    /// A flat rounded button that uses the blue palette when Primary or Active is set and the
    /// neutral palette otherwise. It can show text only, icon plus text, or icon only.
    /// </summary>
    internal class UiButton : Button
    {
        /// <summary>
        /// Fields rather than properties, so setting them does not repaint by itself; set them
        /// before the control is shown or call Invalidate afterwards.
        /// </summary>
        public bool Primary;
        public string Glyph;
        public bool IconOnly;
        private bool active;
        private bool hover;
        private bool down;

        /// <summary>
        /// Forces a repaint on every change so the blue highlight appears or disappears at once,
        /// even while the mouse is not over the button.
        /// </summary>
        public bool Active
        {
            get { return active; }
            set { active = value; Invalidate(); }
        }

        /// <summary>
        /// Height is the larger of MinimumSize.Height and the font height plus vertical padding and
        /// extra room. Icon-only buttons ignore the text and take a fixed width. Otherwise the
        /// width is the measured single-line text plus horizontal padding and a margin, widened
        /// again for the glyph. MinimumSize.Width is always kept as the floor.
        /// </summary>
        public override Size GetPreferredSize(Size proposed)
        {
            int height = Math.Max(MinimumSize.Height, Font.Height + Padding.Vertical + Theme.S(12));
            if (Glyph != null && IconOnly)
                return new Size(Math.Max(MinimumSize.Width, Theme.S(40)), height);
            Size text = TextRenderer.MeasureText(Text, Font, new Size(4096, height), TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
            int width = text.Width + Padding.Horizontal + Theme.S(18);
            if (Glyph != null) width += Theme.S(25);
            return new Size(Math.Max(MinimumSize.Width, width), height);
        }

        public UiButton()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            BackColor = Theme.Surface;
            ForeColor = Theme.Ink;
            Cursor = Cursors.Hand;
        }

        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        /// <summary>
        /// Clears the pressed flag as well, so a press that is dragged off the button does not
        /// leave it painted as pressed.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e) { hover = down = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnMouseDown(MouseEventArgs e) { down = true; Invalidate(); base.OnMouseDown(e); }
        protected override void OnMouseUp(MouseEventArgs e) { down = false; Invalidate(); base.OnMouseUp(e); }
        protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // Painting the parent's colour first makes the corners outside the rounded path blend
            // into the surrounding panel instead of showing the button's own BackColor.
            g.Clear(Parent != null ? Parent.BackColor : Theme.Canvas);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // One pixel smaller than the client area so the right and bottom edges of the outline
            // stroke stay inside the control.
            Rectangle r = new Rectangle(0, 0, Width - 1, Height - 1);
            Color fill, border, ink;
            if (Primary || active)
            {
                // The checks run in priority order: disabled, then pressed, then hover, then
                // resting. A disabled button never shows a pressed or hover colour.
                fill = !Enabled ? Color.FromArgb(171, 190, 232) : down ? Theme.BluePressed : hover ? Theme.BlueHover : Theme.Blue;
                border = fill;
                ink = Color.White;
            }
            else
            {
                fill = !Enabled ? Color.FromArgb(248, 249, 251) : down ? Theme.Pressed : hover ? Theme.Hover : Theme.Surface;
                border = hover && Enabled ? Color.FromArgb(190, 200, 215) : Theme.Line;
                ink = Enabled ? Theme.Ink : Color.FromArgb(160, 170, 185);
            }
            using (GraphicsPath path = Theme.Rounded(r, Theme.S(6)))
            {
                using (SolidBrush b = new SolidBrush(fill)) g.FillPath(b, path);
                // With keyboard focus and focus cues on, the outline turns blue in either palette,
                // replacing the hover or resting border.
                using (Pen p = new Pen(Focused && ShowFocusCues ? Theme.Blue : border)) g.DrawPath(p, path);
            }
            if (Glyph == null)
            {
                TextRenderer.DrawText(g, Text, Font, new Rectangle(Theme.S(4), 0, Width - Theme.S(8), Height), ink,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            }
            else
            {
                // The icon is normally the fixed size but shrinks on short buttons so it keeps the
                // same vertical margin.
                int icon = Math.Min(Theme.S(18), Height - Theme.S(12));
                // Text width is zero when there is no text or the button is icon-only. Otherwise
                // it is capped so the icon, gap and margins still fit, and the end ellipsis clips
                // anything longer.
                int textWidth = Text.Length == 0 || IconOnly ? 0 : Math.Min(Width - icon - Theme.S(22), TextRenderer.MeasureText(g, Text, Font, new Size(Width, Height), TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width);
                int group = icon + (textWidth > 0 ? Theme.S(7) + textWidth : 0);
                // The icon and text are centred together as one group. On a button too narrow for
                // the group, the left edge is clamped to a minimum inset instead of going
                // negative.
                int x = Math.Max(Theme.S(6), (Width - group) / 2);
                Icons.Draw(g, Glyph, new Rectangle(x, (Height - icon) / 2, icon, icon), ink);
                if (textWidth > 0)
                    TextRenderer.DrawText(g, Text, Font, new Rectangle(x + icon + Theme.S(7), 0, Width - x - icon - Theme.S(11), Height), ink,
                        TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
        }
    }

    /// <summary>
    /// A label that draws an optional icon at its left edge and shifts the single-line text right
    /// to make room for it.
    /// </summary>
    internal class IconLabel : Label
    {
        public string Glyph;

        public IconLabel()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        /// <summary>
        /// Text changes repaint explicitly because the control draws its own text in OnPaint.
        /// </summary>
        protected override void OnTextChanged(EventArgs e) { Invalidate(); base.OnTextChanged(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(BackColor);
            int x = 0;
            if (Glyph != null)
            {
                Icons.Draw(e.Graphics, Glyph, new Rectangle(0, (Height - Theme.S(20)) / 2, Theme.S(20), Theme.S(20)), ForeColor);
                x = Theme.S(28);
            }
            // The width is clamped at zero so a label narrower than the icon offset still passes a
            // valid rectangle.
            TextRenderer.DrawText(e.Graphics, Text, Font, new Rectangle(x, 0, Math.Max(0, Width - x), Height), ForeColor,
                TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
    }

    /// <summary>
    /// Sidebar navigation entry. With a Glyph it draws an icon and text. Without one it delegates
    /// to Step.Draw and appears as a numbered step.
    /// </summary>
    internal class NavButton : Button
    {
        public string Glyph;
        private bool active;
        private bool hover;

        public bool Active
        {
            get { return active; }
            set { active = value; Invalidate(); }
        }

        public NavButton()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            BackColor = Theme.Side;
            ForeColor = Color.White;
            Cursor = Cursors.Hand;
        }

        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            // Active maps to step state 1 (current). Inactive maps to state 0, so a NavButton
            // without a glyph never shows the completed state.
            if (Glyph == null) { Step.Draw(e.Graphics, new Rectangle(0, 0, Width, Height), Text, Font, active ? 1 : 0, hover); return; }
            Graphics g = e.Graphics; g.Clear(Theme.Side); g.SmoothingMode = SmoothingMode.AntiAlias;
            if (active || hover)
                using (GraphicsPath path = Theme.Rounded(new Rectangle(0, 0, Width - 1, Height - 1), Theme.S(7)))
                using (SolidBrush b = new SolidBrush(active ? Theme.SideActive : Theme.SideHover)) g.FillPath(b, path);
            // A thin bar at the left edge marks the active entry, inset top and bottom so it does
            // not touch the rounded corners.
            if (active) using (SolidBrush marker = new SolidBrush(Color.FromArgb(96, 165, 250)))
                g.FillRectangle(marker, 0, Theme.S(9), Theme.S(3), Height - Theme.S(18));
            Color ink = active || hover ? Color.White : Theme.SideText;
            // A disabled entry uses the muted colour, even when it is active or under the mouse.
            if (!Enabled) ink = Color.FromArgb(100, 116, 139);
            Icons.Draw(g, Glyph, new Rectangle(Theme.S(14), (Height - Theme.S(20)) / 2, Theme.S(20), Theme.S(20)), ink);
            TextRenderer.DrawText(g, Text, Font, new Rectangle(Theme.S(44), 0, Width - Theme.S(46), Height), ink,
                TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }

        protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }
    }

    /// <summary>
    /// A step indicator for the sidebar. State 0 is pending, 1 is current and 2 is done, as
    /// interpreted by Draw.
    /// </summary>
    internal class Step : Label
    {
        private int state;

        public int State
        {
            get { return state; }
            set { state = value; Invalidate(); }
        }

        public Step()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        protected override void OnPaint(PaintEventArgs e) { Draw(e.Graphics, new Rectangle(0, 0, Width, Height), Text, Font, state, false); }

        /// <summary>
        /// Shared painter used both by Step and by NavButton entries without a glyph. It fills the
        /// background, adds the highlight and marker for state 1 or hover, then draws an optional
        /// numbered circle and the label.
        /// </summary>
        public static void Draw(Graphics g, Rectangle box, string label, Font font, int state, bool hover)
        {
            g.Clear(Theme.Side); g.SmoothingMode = SmoothingMode.AntiAlias;
            if (state == 1 || hover)
                using (GraphicsPath path = Theme.Rounded(new Rectangle(box.X, box.Y, box.Width - 1, box.Height - 1), Theme.S(7)))
                using (SolidBrush b = new SolidBrush(state == 1 ? Theme.SideActive : Theme.SideHover)) g.FillPath(b, path);
            if (state == 1) using (SolidBrush marker = new SolidBrush(Color.FromArgb(96, 165, 250)))
                g.FillRectangle(marker, box.X, box.Y + Theme.S(10), Theme.S(3), box.Height - Theme.S(20));
            label = (label ?? "").Trim(); string number = null;
            // Only a single leading digit followed by a space becomes the circle number. For "2
            // Scan", number is "2" and the label becomes "Scan". "10 Done" is left as-is because
            // its second character is not a space.
            if (label.Length > 1 && char.IsDigit(label[0]) && label[1] == ' ') { number = label.Substring(0, 1); label = label.Substring(1).Trim(); }
            int x = box.X + Theme.S(14);
            if (number != null)
            {
                Rectangle circle = new Rectangle(x, box.Y + box.Height / 2 - Theme.S(11), Theme.S(22), Theme.S(22));
                // State 0 draws an outlined circle. State 1 fills it blue. State 2 fills it dark
                // slate, and the next call shows a check mark instead of the digit.
                if (state == 0) using (Pen pen = new Pen(Color.FromArgb(71, 85, 105), 1.5f)) g.DrawEllipse(pen, circle);
                else using (SolidBrush b = new SolidBrush(state == 1 ? Theme.Blue : Color.FromArgb(51, 65, 85))) g.FillEllipse(b, circle);
                TextRenderer.DrawText(g, state == 2 ? "\u2713" : number, Theme.Font(8.5f, true), circle,
                    state == 0 ? Theme.SideText : Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                x += Theme.S(32);
            }
            TextRenderer.DrawText(g, label, font, new Rectangle(x, box.Y, box.Right - x - Theme.S(4), box.Height), state == 1 ? Color.White : Theme.SideText,
                TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
    }

    /// <summary>
    /// Vector icon set. Each icon is described in a 24×24 coordinate space and mapped onto the
    /// target rectangle, so one definition serves every size.
    /// </summary>
    internal static class Icons
    {
        /// <summary>
        /// Reads the values as x,y pairs and maps each from the 24-unit grid into b. For a 20×20
        /// box at (100,50), the pair (12,3.5) becomes (110, 52.92). A trailing unpaired value is
        /// ignored because the length is halved with integer division.
        /// </summary>
        private static PointF[] P(RectangleF b, params float[] xy)
        {
            PointF[] p = new PointF[xy.Length / 2];
            for (int i = 0; i < p.Length; i++)
                p[i] = new PointF(b.X + xy[i * 2] * b.Width / 24f, b.Y + xy[i * 2 + 1] * b.Height / 24f);
            return p;
        }

        /// <summary>
        /// Same 24-unit mapping as P, applied to a rectangle's position and size.
        /// </summary>
        private static RectangleF R(RectangleF b, float x, float y, float w, float h)
        {
            return new RectangleF(b.X + x * b.Width / 24f, b.Y + y * b.Height / 24f, w * b.Width / 24f, h * b.Height / 24f);
        }

        /// <summary>
        /// Draws a rounded rectangle in grid units. The radius is scaled with the box width and
        /// held at a minimum of 1 pixel, because the rounding helper takes whole pixels.
        /// </summary>
        private static void Box(Graphics g, Pen pen, RectangleF b, float x, float y, float w, float h, float radius = 2f)
        {
            RectangleF r = R(b, x, y, w, h);
            using (GraphicsPath path = Theme.Rounded(Rectangle.Round(r), (int)Math.Max(1, radius * b.Width / 24f))) g.DrawPath(pen, path);
        }

        /// <summary>
        /// Draws the named icon in color inside box. An unknown name draws nothing. The caller's
        /// smoothing mode is saved and restored, so anti-aliasing here does not leak into later
        /// drawing.
        /// </summary>
        public static void Draw(Graphics g, string name, Rectangle box, Color color)
        {
            SmoothingMode old = g.SmoothingMode; g.SmoothingMode = SmoothingMode.AntiAlias;
            RectangleF b = box;
            // The stroke grows with the icon but never drops below 1.4 px. A 20 px box gives 20/12
            // ≈ 1.67 px, while a 12 px box gets the 1.4 px floor.
            using (Pen pen = new Pen(color, Math.Max(1.4f, box.Width / 12f)))
            using (SolidBrush fill = new SolidBrush(color))
            using (Pen white = new Pen(Color.White, Math.Max(1.6f, box.Width / 10f)))
            {
                pen.StartCap = pen.EndCap = white.StartCap = white.EndCap = LineCap.Round;
                pen.LineJoin = white.LineJoin = LineJoin.Round;
                switch (name)
                {
                    case "home":
                        g.DrawLines(pen, P(b, 3, 11, 12, 3.5f, 21, 11));
                        g.DrawLines(pen, P(b, 5.5f, 10, 5.5f, 20, 18.5f, 20, 18.5f, 10));
                        g.DrawLines(pen, P(b, 10, 20, 10, 14, 14, 14, 14, 20));
                        break;
                    case "search":
                        g.DrawEllipse(pen, R(b, 4, 4, 13, 13)); g.DrawLines(pen, P(b, 15.5f, 15.5f, 20.5f, 20.5f)); break;
                    case "folder":
                        g.DrawPolygon(pen, P(b, 3, 5.5f, 9, 5.5f, 11.5f, 8, 21, 8, 21, 19, 3, 19)); break;
                    case "disk":
                        g.DrawLines(pen, P(b, 3, 13, 6, 5.5f, 18, 5.5f, 21, 13)); Box(g, pen, b, 3, 13, 18, 6.5f, 1.5f); g.FillEllipse(fill, R(b, 16, 15.3f, 2, 2)); break;
                    case "history":
                        g.DrawArc(pen, R(b, 4, 4, 16, 16), 215, 300); g.DrawLines(pen, P(b, 3, 6, 4.8f, 10.2f, 9, 8.6f)); g.DrawLines(pen, P(b, 12, 8, 12, 12.4f, 15, 14.2f)); break;
                    case "wrench":
                        g.DrawLines(pen, P(b, 4.5f, 19.5f, 13, 11)); g.DrawArc(pen, R(b, 12, 4, 8, 8), -20, 290); break;
                    case "gear":
                        g.DrawEllipse(pen, R(b, 9, 9, 6, 6)); g.DrawEllipse(pen, R(b, 5.5f, 5.5f, 13, 13));
                        // Eight short spokes, one every 45 degrees, running from radius 6.5 to
                        // radius 9 around the centre point (12,12).
                        for (int i = 0; i < 8; i++) { double a = i * Math.PI / 4; g.DrawLines(pen, P(b, 12 + 6.5f * (float)Math.Cos(a), 12 + 6.5f * (float)Math.Sin(a), 12 + 9 * (float)Math.Cos(a), 12 + 9 * (float)Math.Sin(a))); }
                        break;
                    case "eye":
                        g.DrawBeziers(pen, P(b, 2.5f, 12, 7, 5, 17, 5, 21.5f, 12, 17, 19, 7, 19, 2.5f, 12));
                        g.DrawEllipse(pen, R(b, 9.2f, 9.2f, 5.6f, 5.6f)); break;
                    case "hex":
                        Box(g, pen, b, 3, 6, 18, 12); g.DrawEllipse(pen, R(b, 6.3f, 9.3f, 3.4f, 5.4f));
                        g.DrawLines(pen, P(b, 12.5f, 9.5f, 12.5f, 14.7f)); g.DrawEllipse(pen, R(b, 15, 9.3f, 3.4f, 5.4f)); break;
                    case "map":
                        g.DrawPolygon(pen, P(b, 3, 6.5f, 9, 4, 15, 6.5f, 21, 4, 21, 17.5f, 15, 20, 9, 17.5f, 3, 20));
                        g.DrawLines(pen, P(b, 9, 4, 9, 17.5f)); g.DrawLines(pen, P(b, 15, 6.5f, 15, 20)); break;
                    case "dots":
                        foreach (float x in new float[] { 5, 12, 19 }) g.FillEllipse(fill, R(b, x - 1.6f, 10.4f, 3.2f, 3.2f)); break;
                    case "play":
                        g.DrawPolygon(pen, P(b, 8, 5, 19, 12, 8, 19)); break;
                    case "pause":
                        g.DrawEllipse(pen, R(b, 3, 3, 18, 18)); g.DrawLines(pen, P(b, 10, 8.5f, 10, 15.5f)); g.DrawLines(pen, P(b, 14, 8.5f, 14, 15.5f)); break;
                    case "stop":
                        Box(g, pen, b, 6, 6, 12, 12); break;
                    case "refresh":
                        g.DrawArc(pen, R(b, 4, 4, 16, 16), -60, 290); g.DrawLines(pen, P(b, 12.5f, 2.2f, 16.6f, 5, 13.4f, 8.6f)); break;
                    case "image":
                        Box(g, pen, b, 3, 5, 18, 14); g.FillEllipse(fill, R(b, 7, 8.3f, 3, 3)); g.DrawLines(pen, P(b, 3.5f, 17, 9, 12, 13, 15.5f, 16, 13, 20.5f, 17)); break;
                    case "doc":
                    case "file":
                        g.DrawPolygon(pen, P(b, 6, 3, 14, 3, 19, 8, 19, 21, 6, 21));
                        g.DrawLines(pen, P(b, 14, 3, 14, 8, 19, 8));
                        // "doc" and "file" share one outline. Only a name starting with 'd' adds
                        // the two text lines.
                        if (name[0] == 'd') { g.DrawLines(pen, P(b, 9, 13, 16, 13)); g.DrawLines(pen, P(b, 9, 17, 16, 17)); }
                        break;
                    case "video":
                        Box(g, pen, b, 3, 6, 13, 12); g.DrawPolygon(pen, P(b, 16, 10.5f, 21, 7.5f, 21, 16.5f, 16, 13.5f)); break;
                    case "archive":
                        Box(g, pen, b, 3, 4, 18, 4.5f, 1f); g.DrawLines(pen, P(b, 4.5f, 8.5f, 4.5f, 20, 19.5f, 20, 19.5f, 8.5f)); g.DrawLines(pen, P(b, 10, 12.5f, 14, 12.5f)); break;
                    case "filter":
                        g.DrawPolygon(pen, P(b, 3.5f, 5, 20.5f, 5, 14, 13, 14, 18.5f, 10, 20.5f, 10, 13)); break;
                    case "shield":
                        g.DrawPolygon(pen, P(b, 12, 3, 20, 6, 20, 12, 17.5f, 17.5f, 12, 21, 6.5f, 17.5f, 4, 12, 4, 6));
                        g.DrawLines(pen, P(b, 8.5f, 12, 11, 14.5f, 15.5f, 9.5f)); break;
                    case "usb":
                        Box(g, pen, b, 7.5f, 9, 9, 12); g.DrawLines(pen, P(b, 9.5f, 9, 9.5f, 3.5f, 14.5f, 3.5f, 14.5f, 9));
                        g.FillEllipse(fill, R(b, 11, 16.2f, 2, 2)); break;
                    case "lock":
                        Box(g, pen, b, 5, 11, 14, 10); g.DrawArc(pen, R(b, 8, 4, 8, 10), 180, 180); break;
                    case "external":
                        g.DrawLines(pen, P(b, 14, 4, 20, 4, 20, 10)); g.DrawLines(pen, P(b, 20, 4, 11.5f, 12.5f));
                        g.DrawLines(pen, P(b, 17, 14, 17, 20, 4, 20, 4, 7, 10, 7)); break;
                    case "chevron":
                        g.DrawLines(pen, P(b, 7, 10, 12, 15, 17, 10)); break;
                    case "ok":
                        g.FillEllipse(fill, R(b, 2, 2, 20, 20)); g.DrawLines(white, P(b, 7.5f, 12.5f, 10.7f, 15.5f, 16.5f, 9)); break;
                    case "bad":
                        g.FillEllipse(fill, R(b, 2, 2, 20, 20)); g.DrawLines(white, P(b, 8.5f, 8.5f, 15.5f, 15.5f)); g.DrawLines(white, P(b, 15.5f, 8.5f, 8.5f, 15.5f)); break;
                    case "warn":
                        g.DrawEllipse(pen, R(b, 2.5f, 2.5f, 19, 19)); g.DrawLines(pen, P(b, 12, 7.2f, 12, 13));
                        g.FillEllipse(fill, R(b, 10.9f, 15.4f, 2.2f, 2.2f)); break;
                }
            }
            g.SmoothingMode = old;
        }
    }

    /// <summary>
    /// File categories as parallel arrays. Index i of Names, Glyphs and Colors describes the same
    /// category, and index 4 is the catch-all.
    /// </summary>
    internal static class Kinds
    {
        public static readonly string[] Names = { "Obrázky", "Dokumenty", "Video", "Archivy", "Ostatn\u00ed" };
        public static readonly string[] Glyphs = { "image", "doc", "video", "archive", "file" };
        public static readonly Color[] Colors = {
            Color.FromArgb(37, 99, 235), Color.FromArgb(220, 38, 38), Color.FromArgb(124, 58, 237),
            Color.FromArgb(217, 119, 6), Color.FromArgb(100, 116, 139)
        };
        /// <summary>
        /// Only four extension sets exist. Category 4 has no set and is reached by falling through
        /// in Of.
        /// </summary>
        private static readonly HashSet<string>[] sets = {
            Set("jpg jpeg png gif bmp webp tif tiff dng heic avif ico raw cr2 nef arw psd svg"),
            Set("pdf doc docx docm xls xlsx xlsm ppt pptx pptm txt rtf csv odt ods odp ole xml json log md html htm"),
            Set("mp4 avi mov mkv wmv mpg mpeg m4v 3gp webm wav mp3 ogg flac m4a"),
            Set("zip rar 7z tar gz cab iso bz2 xz")
        };

        private static HashSet<string> Set(string words)
        {
            // Ignoring case lets "JPG" and "jpg" match the same entry.
            return new HashSet<string>(words.Split(' '), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The extension after the last dot takes precedence over hit.Type. A name with no dot, or
        /// ending in a dot, keeps hit.Type as the key. If the extension matches no set, hit.Type is
        /// tried. If neither matches, the result is 4. For example, "a.dat" with Type "pdf" misses
        /// on "dat", then matches "pdf" and returns 1. The result is always 0–4, which is valid for
        /// the arrays above.
        /// </summary>
        public static int Of(Hit hit)
        {
            string name = hit.Name ?? "", type = hit.Type ?? "";
            int dot = name.LastIndexOf('.');
            if (dot >= 0 && dot < name.Length - 1) type = name.Substring(dot + 1);
            if (type.Equals("docx", StringComparison.OrdinalIgnoreCase)) return 1;
            for (int i = 0; i < sets.Length; i++) if (sets[i].Contains(type)) return i;
            for (int i = 0; i < sets.Length; i++) if (sets[i].Contains(hit.Type ?? "")) return i;
            return 4;
        }

        /// <summary>
        /// Fills the box with a translucent tint of the category colour (alpha 38 of 255) and draws
        /// the category glyph 2 px inside it. kind must be 0–4, as returned by Of, or the colour
        /// lookup throws.
        /// </summary>
        public static void FileIcon(Graphics g, int kind, Rectangle box)
        {
            SmoothingMode old = g.SmoothingMode; g.SmoothingMode = SmoothingMode.AntiAlias;
            Color c = Colors[kind];
            using (SolidBrush tint = new SolidBrush(Color.FromArgb(38, c)))
            using (GraphicsPath path = Theme.Rounded(box, Theme.S(3))) g.FillPath(tint, path);
            Icons.Draw(g, Glyphs[kind], Rectangle.Inflate(box, -2, -2), c);
            g.SmoothingMode = old;
        }
    }

    /// <summary>
    /// One partition: its byte offset, size, label and kind string.
    /// </summary>
    public sealed class PartInfo
    {
        public long Offset, Size;
        public string Label, Kind;
    }

    /// <summary>
    /// One selectable source device with its path, display text, group, size, partition list and
    /// hardware details.
    /// </summary>
    public sealed class DeviceItem
    {
        public string Path, Title, Info;
        public int Group;
        public long Size;
        /// <summary>
        /// Disk and Offset start at -1 instead of 0, which keeps them distinct from disk 0 and
        /// offset 0 until they are filled in.
        /// </summary>
        public int Disk = -1;
        public long Offset = -1;
        /// <summary>
        /// Always initialised to an empty list, so code can add to it or iterate it without a null
        /// check.
        /// </summary>
        public List<PartInfo> Parts = new List<PartInfo>();
        public string Bus, Letters, Model;
        public bool HasWindows;
    }
}
