using System.Windows.Forms;

namespace DranoNia.CoreShield
{
    /// <summary>En side, der ruller lodret: indholdet lægges i Body, der fylder siden og stables oppefra.</summary>
    class Scroller : Panel
    {
        public readonly FlowLayoutPanel Body = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown,
            WrapContents = false, AutoScroll = true };

        public Scroller()
        {
            BackColor = Body.BackColor = Theme.Bg;
            Controls.Add(Body);
        }
    }
}
