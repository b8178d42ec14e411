using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DranoNia.CoreShield
{
    /// <summary>
    /// Log ind på CoreShield Pro: e-mail og adgangskode, og koden, når kontoen har to-faktor-
    /// godkendelse. Derefter oprettes installerens login, og licensen tjekkes.
    /// </summary>
    class LoginForm : Form
    {
        readonly TextBox email, pass, code;
        readonly Label codeLabel, note;
        readonly Button login;
        bool askCode;

        public LoginForm()
        {
            Text = "Log ind – CoreShield Pro";
            ClientSize = new Size(440, 250);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = MaximizeBox = ShowIcon = ShowInTaskbar = false;
            BackColor = Theme.Bg; ForeColor = Theme.Text; Font = new Font("Segoe UI", 9.75f);
            AutoScaleMode = AutoScaleMode.Dpi;

            int y = 20;
            Func<string, Label> row = label => {
                var l = new Label { Text = label, AutoSize = true, Location = new Point(20, y + 3) };
                Controls.Add(l);
                return l;
            };
            Func<TextBox> box = () => {
                var t = new TextBox { Location = new Point(150, y), Width = 270, BorderStyle = BorderStyle.FixedSingle, BackColor = Theme.Panel, ForeColor = Theme.Text };
                Controls.Add(t); y += 36;
                return t;
            };
            row("E-mail"); email = box();
            row("Adgangskode"); pass = box(); pass.UseSystemPasswordChar = true;
            // The code row is shown only when the server asks for it after the password.
            codeLabel = row("Kode"); code = box(); codeLabel.Visible = code.Visible = false;

            note = new Label { Location = new Point(20, y + 4), Size = new Size(400, 70), ForeColor = Theme.Muted, UseMnemonic = false,
                Text = "Log ind med den konto, du købte CoreShield Pro med." };
            Controls.Add(note);
            login = new Button { Text = "Log ind", Location = new Point(242, 206), Width = 86, Height = 30 };
            login.Click += (s, e) => LogIn();
            var cancel = new Button { Text = "Annullér", DialogResult = DialogResult.Cancel, Location = new Point(334, 206), Width = 86, Height = 30 };
            Controls.Add(login); Controls.Add(cancel); AcceptButton = login; CancelButton = cancel;
        }

        void LogIn()
        {
            string em = email.Text.Trim(), pw = pass.Text, cd = code.Text.Trim();
            bool mfa = askCode;
            if (em.Length == 0 || pw.Length == 0 || (mfa && cd.Length == 0))
            {
                note.ForeColor = Theme.Warn;
                note.Text = mfa ? "Skriv koden fra din godkendelsesapp." : "Skriv din e-mail og adgangskode.";
                return;
            }
            login.Enabled = false; UseWaitCursor = true; note.ForeColor = Theme.Muted; note.Text = "Logger ind …";
            // The server calls run off the UI thread; the result is true when the server wants the
            // code before the login is done.
            Task.Run(() => {
                if (!mfa && Pro.Login(em, pw)) return true;
                if (mfa) Pro.Mfa(cd);
                Pro.CreateToken();
                Pro.Check();
                return false;
            }).ContinueWith(t => {
                UseWaitCursor = false; login.Enabled = true;
                if (t.IsFaulted) { note.ForeColor = Theme.Err; note.Text = "Det lykkedes ikke: " + t.Exception.GetBaseException().Message; return; }
                if (t.Result)
                {
                    askCode = codeLabel.Visible = code.Visible = true;
                    note.ForeColor = Theme.Muted; note.Text = "Din konto har to-faktor-godkendelse. Skriv koden fra din godkendelsesapp.";
                    code.Focus();
                    return;
                }
                if (Pro.Active) { DialogResult = DialogResult.OK; Close(); return; }
                // Logged in, but the account has no Pro licence: the form stays open with the status.
                note.ForeColor = Theme.Warn; note.Text = Pro.Status + ".";
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }
    }
}
