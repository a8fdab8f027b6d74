using System.Drawing;
using System.Windows.Forms;

namespace PeakVRHavocInstaller
{
    /// <summary>
    /// A panel filled with FillColor inside a one-pixel BorderColor edge. The fill is the BackColor, so
    /// transparent labels on the card show it too.
    /// </summary>
    sealed class CardPanel : Panel
    {
        Color border=Color.FromArgb(38,53,66);
        public Color FillColor { get { return BackColor; } set { BackColor=value; } }
        public Color BorderColor { get { return border; } set { border=value; Invalidate(); } }
        public CardPanel() { BackColor=Color.FromArgb(16,24,32); DoubleBuffered=true; ResizeRedraw=true; }
        protected override void OnPaint(PaintEventArgs e) { base.OnPaint(e); using(Pen p=new Pen(border)) e.Graphics.DrawRectangle(p,0,0,Width-1,Height-1); }
    }
}
