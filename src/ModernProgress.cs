/*
 * Paints a dark track and a filled bar whose width is Value percent of the control's width, and
 * setting Value repaints it.
 */
using System.Drawing;
using System.Windows.Forms;

namespace PeakVRHavocInstaller
{
    /// <summary>
    /// A thin bar whose filled part shows Value out of 100.
    /// </summary>
    sealed class ModernProgress : Control
    {
        int value;
        public int Value { get { return value; } set { this.value=value; Invalidate(); } }
        public ModernProgress() { SetStyle(ControlStyles.UserPaint|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer|ControlStyles.ResizeRedraw,true); }
        protected override void OnPaint(PaintEventArgs e)
        {
            using(SolidBrush track=new SolidBrush(Color.FromArgb(31,44,56))) e.Graphics.FillRectangle(track,ClientRectangle);
            // Multiplying before dividing keeps integer precision: a width of 250 and a value of 1
            // give 2 pixels, not 0.
            using(SolidBrush bar=new SolidBrush(Color.FromArgb(77,201,255))) e.Graphics.FillRectangle(bar,0,0,Width*value/100,Height);
        }
    }
}
