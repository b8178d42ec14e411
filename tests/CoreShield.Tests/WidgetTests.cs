using System.Diagnostics;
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
        public WidgetTests(Stub stub) { Theme.Init(); }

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
    }
}
