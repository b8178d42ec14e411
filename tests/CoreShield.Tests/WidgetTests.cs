using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace DranoNia.CoreShield.Tests
{
    /// <summary>
    /// The window's widgets and small forms. They share the stand-in's collection, which LoginForm
    /// needs, so no two of these forms run on two threads at once.
    /// </summary>
    [Collection("Stub")]
    public class WidgetTests
    {
        public WidgetTests(Stub stub) { C.Init(); }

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

        [Fact]
        public void LoginFormShowsTheLicenceServersRefusal()
        {
            using (var f = new LoginForm())
            {
                f.Show();
                var boxes = f.Controls.OfType<TextBox>().ToList();
                boxes[0].Text = "kunde@firma.dk";
                boxes[1].Text = "hemmelig";
                var note = f.Controls.OfType<Label>().Last();
                ((Button)f.AcceptButton).PerformClick();
                for (var w = Stopwatch.StartNew(); note.Text == "Logger ind …" && w.Elapsed.TotalSeconds < 30; Thread.Sleep(20))
                    Application.DoEvents();
                Assert.Equal("Det lykkedes ikke: Forkert e-mail, adgangskode eller kode.", note.Text);
                Assert.True(f.Visible);
                Assert.False(Pro.LoggedIn);
                Assert.False(Pro.Active);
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
