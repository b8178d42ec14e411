using System.Drawing;
using System.Windows.Forms;

namespace DranoNia.CoreShield
{
    /// <summary>Om CoreShield: navnet og versionen.</summary>
    class AboutForm : Form
    {
        public AboutForm()
        {
            Text = "Om CoreShield";
            ClientSize = new Size(360, 160);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = MaximizeBox = ShowIcon = ShowInTaskbar = false;
            BackColor = Theme.Bg; ForeColor = Theme.Text; Font = new Font("Segoe UI", 9.75f);
            AutoScaleMode = AutoScaleMode.Dpi;
            Controls.Add(new Label { Text = "CoreShield", Font = new Font("Segoe UI", 17f, FontStyle.Bold), AutoSize = true, Location = new Point(20, 20) });
            Controls.Add(new Label { Text = "Version " + Program.Version, ForeColor = Theme.Muted, AutoSize = true, Location = new Point(22, 64) });
            var close = new Button { Text = "Luk", DialogResult = DialogResult.OK, Location = new Point(254, 116), Width = 86, Height = 30 };
            Controls.Add(close); AcceptButton = CancelButton = close;
        }
    }
}
