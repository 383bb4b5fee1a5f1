/*
 * Provides a borderless black form whose chrome is drawn by hand. OnPaint fills a caption band and
 * draws a green one-pixel outline, and UpdateRegion clips the window to rounded corners when
 * FormStyle is RoundedShadow. The region is rebuilt on each resize and each FormStyle change, so
 * the corners follow the size. With IsSizeable set, WndProc turns the bottom-right 16-pixel square
 * into a resize handle, because the form has no frame of its own.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Ixtelin.Core
{
    /// <summary>
    /// The frame styles of RzUtilWin.
    /// </summary>
    public enum CoreFormStyle
    {
        Standard,
        RoundedShadow
    }

    /// <summary>
    /// The borderless dark form that the library's dialogs build on: rounded corners for
    /// RoundedShadow, an optional caption band, and a sizing gripper when sizeable.
    /// </summary>
    public class RzUtilWin : Form
    {
        /// <summary>
        /// Radius of each corner arc; every arc is drawn in a 20-pixel square.
        /// </summary>
        private const int CORNER_RADIUS = 10;
        private const int CAPTION_HEIGHT = 30;
        private CoreFormStyle formStyle = CoreFormStyle.Standard;
        private bool isCaptionVisible = true;

        public RzUtilWin()
        {
            FormBorderStyle = FormBorderStyle.None;
            BackColor = Color.Black;
            ForeColor = Color.White;
            // ResizeRedraw repaints the whole client area on resize, so the outline and caption
            // band stretch to the new width.
            SetStyle(ControlStyles.ResizeRedraw, true);
        }

        public CoreFormStyle FormStyle
        {
            get { return formStyle; }
            // The window is reshaped at once; switching back to Standard clears the region.
            set { formStyle = value; UpdateRegion(); }
        }

        public bool IsCaptionVisible
        {
            get { return isCaptionVisible; }
            // Invalidate makes the band appear or vanish on the next paint.
            set { isCaptionVisible = value; Invalidate(); }
        }

        public bool IsSizeable { get; set; }

        public bool IsGripperVisible
        {
            get { return SizeGripStyle == SizeGripStyle.Show; }
            // Only shows or hides the grip; the edge resizing itself depends on IsSizeable alone.
            set { SizeGripStyle = value ? SizeGripStyle.Show : SizeGripStyle.Hide; }
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            UpdateRegion();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (isCaptionVisible)
            {
                using (Brush brush = new SolidBrush(Color.FromArgb(40, 40, 40)))
                    e.Graphics.FillRectangle(brush, 0, 0, ClientSize.Width, CAPTION_HEIGHT);
                TextRenderer.DrawText(e.Graphics, Text, Font, new Point(8, 8), ForeColor);
            }
            using (Pen pen = new Pen(Color.FromArgb(68, 214, 44)))
                e.Graphics.DrawRectangle(pen, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
        }

        /// <summary>
        /// A borderless form has no frame to drag, so a sizeable one is resized from its edges.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            const int WM_NCHITTEST = 0x84, HTBOTTOMRIGHT = 17;
            // The default hit test runs first; the code below only overrides it inside the corner
            // square.
            base.WndProc(ref m);
            if (m.Msg == WM_NCHITTEST && IsSizeable)
            {
                // LParam holds screen x in its low 16 bits and y in its high 16 bits; for example,
                // 0x00C80064 gives the point (100, 200).
                Point p = PointToClient(new Point(m.LParam.ToInt32()));
                // On a 400×300 client area, points with X ≥ 384 and Y ≥ 284 report HTBOTTOMRIGHT,
                // so Windows resizes the form from there.
                if (p.X >= ClientSize.Width - 16 && p.Y >= ClientSize.Height - 16)
                    m.Result = (IntPtr)HTBOTTOMRIGHT;
            }
        }

        private void UpdateRegion()
        {
            // With a null region the window shows its full rectangle, which also covers a zero
            // size where arcs cannot be built.
            if (formStyle != CoreFormStyle.RoundedShadow || Width <= 0 || Height <= 0)
            {
                Region = null;
                return;
            }
            // For a 200×100 form, d = 20 and the arcs sit at (0,0), (180,0), (180,80) and (0,80),
            // running clockwise from the top-left.
            int d = CORNER_RADIUS * 2;
            GraphicsPath path = new GraphicsPath();
            path.AddArc(0, 0, d, d, 180, 90);
            path.AddArc(Width - d, 0, d, d, 270, 90);
            path.AddArc(Width - d, Height - d, d, d, 0, 90);
            path.AddArc(0, Height - d, d, d, 90, 90);
            path.CloseFigure();
            Region = new Region(path);
        }
    }
}
