using System.Drawing;
using System.Windows.Forms;
using Xunit;

namespace DranoNia.CoreShield.Tests
{
    /// <summary>The window's widgets and small forms; one collection, so WinForms runs one test at a time.</summary>
    [Collection("UI")]
    public class WidgetTests
    {
        static WidgetTests() { C.Init(); }

        class ClickToggle : Toggle { public void Press() { OnClick(System.EventArgs.Empty); } }

        [Fact]
        public void ToggleRaisesCheckedChangedOncePerChange()
        {
            var t = new ClickToggle();
            int n = 0;
            t.CheckedChanged += (s, e) => n++;
            t.Press();
            Assert.True(t.Checked);
            t.Checked = true;
            t.Checked = false;
            Assert.Equal(2, n);
            // A handler that sets it back (as the mail page does without Pro) leaves it off.
            t.CheckedChanged += (s, e) => { if (t.Checked) t.Checked = false; };
            t.Press();
            Assert.False(t.Checked);
            Assert.Equal(4, n);
        }

        [Fact]
        public void BtnStyleChangeRepaintsWithTheNewLook()
        {
            using (var f = new Form { ClientSize = new Size(200, 60), BackColor = C.Bg })
            {
                var b = new Btn("Detaljer", Btn.Look.Plain) { Location = new Point(0, 0), Width = 120 };
                f.Controls.Add(b);
                f.Show();
                Application.DoEvents();
                Assert.Equal(C.Panel.ToArgb(), Pixel(b));
                b.Style = Btn.Look.Primary;
                Assert.Equal(C.Accent.ToArgb(), Pixel(b));
                f.Close();
            }
        }

        static int Pixel(Control c)
        {
            using (var bmp = new Bitmap(c.Width, c.Height))
            {
                c.DrawToBitmap(bmp, new Rectangle(0, 0, c.Width, c.Height));
                return bmp.GetPixel(8, c.Height / 2).ToArgb();
            }
        }
    }
}
