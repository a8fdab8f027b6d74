/*
 * Draws a button itself in one of three colour schemes (primary, danger or plain), chosen at each
 * paint from two flags whose setters force a repaint. A disabled button replaces all three schemes
 * with muted colours. Because it still derives from Button, focus, keyboard activation and
 * PerformClick behave as usual.
 */
using System.Drawing;
using System.Windows.Forms;

namespace PeakVRHavocInstaller
{
    /// <summary>
    /// A flat button in the installer's dark palette. Deriving from Button keeps keyboard use and PerformClick.
    /// </summary>
    sealed class ModernButton : Button
    {
        bool primary, danger;
        public bool Primary { get { return primary; } set { primary=value; Invalidate(); } }
        public bool Danger { get { return danger; } set { danger=value; Invalidate(); } }
        /// <summary>
        /// User painting with double buffering and ResizeRedraw means OnPaint alone draws the
        /// control, redrawing it whole on every resize without flicker.
        /// </summary>
        public ModernButton() { SetStyle(ControlStyles.UserPaint|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer|ControlStyles.ResizeRedraw,true); Cursor=Cursors.Hand; }

        protected override void OnPaint(PaintEventArgs e)
        {
            // Primary wins when both flags are set, so danger colours show only on a non-primary
            // button.
            Color fill=primary?Color.FromArgb(77,201,255):danger?Color.FromArgb(52,22,28):Color.FromArgb(22,33,44);
            Color edge=primary?fill:danger?Color.FromArgb(214,84,96):Color.FromArgb(54,70,84);
            Color fore=primary?Color.FromArgb(9,14,20):danger?Color.FromArgb(255,150,158):Color.FromArgb(242,246,249);
            // Enabled is false for every button while Install has the form disabled.
            if(!Enabled){ fill=Color.FromArgb(26,34,42); edge=Color.FromArgb(38,53,66); fore=Color.FromArgb(96,108,120); }
            Rectangle r=ClientRectangle;
            using(SolidBrush b=new SolidBrush(fill)) e.Graphics.FillRectangle(b,r);
            // The outline stops one pixel short so its right and bottom edges land inside the
            // client area.
            using(Pen p=new Pen(edge)) e.Graphics.DrawRectangle(p,0,0,r.Width-1,r.Height-1);
            TextRenderer.DrawText(e.Graphics,Text,Font,r,fore,TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter|TextFormatFlags.EndEllipsis);
            if(Focused && ShowFocusCues) ControlPaint.DrawFocusRectangle(e.Graphics,Rectangle.Inflate(r,-4,-4),fore,fill);
        }
    }
}
