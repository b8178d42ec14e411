using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace DranoNia.CoreShield.Tests
{
    /// <summary>Skips when no IMAP host listens on 127.0.0.1:993, unless CORESHIELD_IMAP says it must run (CI).</summary>
    sealed class ImapFactAttribute : FactAttribute
    {
        public ImapFactAttribute()
        {
            try { using (var c = new TcpClient()) if (c.ConnectAsync("127.0.0.1", 993).Wait(2000)) return; } catch (Exception) { }
            if (Environment.GetEnvironmentVariable("CORESHIELD_IMAP") == null)
                Skip = "No IMAP host on 127.0.0.1:993 - start one with `sudo bash tests/dovecot.sh`.";
        }
    }

    public class MailTests
    {
        static string Phish()
        {
            return string.Join("\r\n",
                "From: \"PayPal Service\" <service@paypa1-secure.example>",
                "Subject: Din konto er begrænset",
                "Date: Thu, 5 Nov 2026 09:41:12 +0100",
                "Content-Type: multipart/mixed; boundary=\"b1\"",
                "",
                "--b1",
                "Content-Type: text/html; charset=utf-8",
                "Content-Transfer-Encoding: quoted-printable",
                "",
                "<p>Bekr=C3=A6ft din konto inden for 24 timer.</p><p><a href=3D\"http://login.p=",
                "aypal-sikker.example/\">www.paypal.com</a></p>",
                "--b1",
                "Content-Type: application/octet-stream",
                "Content-Disposition: attachment; filename=\"faktura.com\"",
                "Content-Transfer-Encoding: base64",
                "",
                Convert.ToBase64String(Encoding.ASCII.GetBytes(ScanTests.Eicar)),
                "--b1--", "");
        }

        static byte[] Bytes(string s) { return Encoding.GetEncoding(28591).GetBytes(s); }

        // The badge colour of a strong finding appears somewhere in the picture.
        static bool HasRedBadge(Bitmap b)
        {
            for (int y = 0; y < b.Height; y += 2)
                for (int x = 0; x < b.Width; x += 2)
                    if (b.GetPixel(x, y).ToArgb() == Color.FromArgb(200, 30, 45).ToArgb()) return true;
            return false;
        }

        [Fact]
        public void EmlWithVirusAndPhishingLinkIsDangerousAndDrawn()
        {
            string path = Path.Combine(Scratch.Dir("mail"), "faktura.eml");
            File.WriteAllText(path, Phish(), new UTF8Encoding(false));
            MailReport r = MailCheck.CheckFile(path);
            Assert.Equal(MailVerdict.Bad, r.Verdict);
            Assert.Equal(path, r.File);
            Assert.Contains(r.Findings, f => f.Points == 99 && f.Where == Spot.Attachment && f.Mark == "faktura.com");
            Assert.StartsWith("EICAR", r.Attachments.Single().Note);
            Assert.Contains(r.Findings, f => f.Where == Spot.Link && f.Label == "Link, der efterligner PayPal" && f.Link == 0);
            Assert.Contains(r.Findings, f => f.Where == Spot.Address && f.Hot == "paypa1-secure.example");
            Assert.Contains(r.Findings, f => f.Where == Spot.Body && f.Mark.Contains("bekræft din konto"));
            Assert.Equal(0, r.View.Body.Single(p => p.Text == "www.paypal.com").Link);
            using (Bitmap b = MailPicture.Render(r, 760, 1f))
            {
                Assert.Equal(760, b.Width);
                Assert.True(HasRedBadge(b));
            }
        }

        [Fact]
        public void SavedEventComesBackInLocalTimeWithADrawableReport()
        {
            MailReport r = MailCheck.Check(Mail.Read(Bytes(Phish()), "mail"));
            var ev = new MailEvent { When = new DateTime(2026, 11, 5, 9, 41, 0, DateTimeKind.Local), Subject = r.Subject };
            ev.SaveReport(r);
            MailEvent.Add(ev);
            MailEvent back = MailEvent.Load().Single(e => e.Id == ev.Id);
            Assert.Equal(DateTimeKind.Local, back.When.Kind);
            Assert.Equal(ev.When, back.When);
            MailReport rep = back.LoadReport();
            Assert.Equal(r.Findings.Select(f => f.Text), rep.Findings.Select(f => f.Text));
            Assert.Equal(r.View.Body.Count, rep.View.Body.Count);
            using (Bitmap b = MailPicture.Render(rep, 800, 1.5f)) Assert.True(HasRedBadge(b));
        }

        // A compound file as Outlook writes it: a 512-byte header, one FAT sector, the directory,
        // the mini FAT and the mini stream (every stream here is under the 4096-byte cutoff).
        // Entries are (name, parent, data); null data is a storage. The root is entry 0.
        static byte[] Cfb(params Tuple<string, int, byte[]>[] items)
        {
            var mini = new MemoryStream(); var miniFat = new List<int>();
            var dir = new byte[((items.Length + 4) / 4) * 512];
            // Entry e is items[e - 1]; siblings hang to the right of one another.
            Func<int, int, int> first = (from, parent) => { int k = Array.FindIndex(items, from, x => x.Item2 == parent); return k < 0 ? -1 : k + 1; };
            Action<int, string, int, int, long> entry = (e, name, type, start, size) =>
            {
                int o = e * 128;
                Encoding.Unicode.GetBytes(name).CopyTo(dir, o);
                BitConverter.GetBytes((short)((name.Length + 1) * 2)).CopyTo(dir, o + 64);
                dir[o + 66] = (byte)type; dir[o + 67] = 1;
                BitConverter.GetBytes(-1).CopyTo(dir, o + 68);
                BitConverter.GetBytes(e == 0 ? -1 : first(e, items[e - 1].Item2)).CopyTo(dir, o + 72);
                BitConverter.GetBytes(type == 2 ? -1 : first(0, e)).CopyTo(dir, o + 76);
                BitConverter.GetBytes(start).CopyTo(dir, o + 116);
                BitConverter.GetBytes((int)size).CopyTo(dir, o + 120);
            };
            for (int i = 0; i < items.Length; i++)
            {
                byte[] d = items[i].Item3;
                if (d == null) { entry(i + 1, items[i].Item1, 1, 0, 0); continue; }
                int start = miniFat.Count, n = (d.Length + 63) / 64;
                for (int k = 0; k < n; k++) miniFat.Add(k == n - 1 ? -2 : start + k + 1);
                entry(i + 1, items[i].Item1, 2, start, d.Length);
                mini.Write(d, 0, d.Length); mini.Write(new byte[n * 64 - d.Length], 0, n * 64 - d.Length);
            }
            int dirS = dir.Length / 512, mfS = (miniFat.Count * 4 + 511) / 512, msS = (int)(mini.Length + 511) / 512;
            entry(0, "Root Entry", 5, 1 + dirS + mfS, mini.Length);
            // Sector 0 is the FAT; then the directory, the mini FAT and the mini stream.
            var fat = Enumerable.Repeat(-1, 128).ToArray(); fat[0] = -3;
            int sec = 1;
            foreach (int len in new[] { dirS, mfS, msS })
                for (int k = 0; k < len; k++, sec++) fat[sec] = k == len - 1 ? -2 : sec + 1;
            var h = new byte[512];
            BitConverter.GetBytes(0xE11AB1A1E011CFD0).CopyTo(h, 0);
            foreach (var v in new[] { Tuple.Create(24, 0x3E), Tuple.Create(26, 3), Tuple.Create(28, 0xFFFE), Tuple.Create(30, 9), Tuple.Create(32, 6) })
                BitConverter.GetBytes((short)v.Item2).CopyTo(h, v.Item1);
            foreach (var v in new[] { Tuple.Create(44, 1), Tuple.Create(48, 1), Tuple.Create(56, 4096), Tuple.Create(60, 1 + dirS), Tuple.Create(64, mfS), Tuple.Create(68, -2) })
                BitConverter.GetBytes(v.Item2).CopyTo(h, v.Item1);
            for (int i = 0; i < 109; i++) BitConverter.GetBytes(i == 0 ? 0 : -1).CopyTo(h, 76 + i * 4);
            var f = new MemoryStream();
            f.Write(h, 0, 512);
            foreach (int x in fat) f.Write(BitConverter.GetBytes(x), 0, 4);
            f.Write(dir, 0, dir.Length);
            var mf = new byte[mfS * 512];
            for (int i = 0; i < mf.Length / 4; i++) BitConverter.GetBytes(i < miniFat.Count ? miniFat[i] : -1).CopyTo(mf, i * 4);
            f.Write(mf, 0, mf.Length);
            var ms = new byte[msS * 512]; mini.ToArray().CopyTo(ms, 0);
            f.Write(ms, 0, ms.Length);
            return f.ToArray();
        }

        static Tuple<string, int, byte[]> Prop(string name, int parent, string text)
        {
            return Tuple.Create("__substg1.0_" + name, parent, text == null ? null : Encoding.Unicode.GetBytes(text + "\0"));
        }

        [Fact]
        public void OutlookMsgIsRead()
        {
            byte[] msg = Cfb(
                Prop("0037001F", 0, "Faktura for november"),
                Prop("0C1A001F", 0, "Bogholderiet"),
                Prop("5D01001F", 0, "bogholderi@firma.dk"),
                Prop("1000001F", 0, "Se den vedhæftede faktura. Den er lang nok til at fylde mere end én lille sektor i ministrømmen."),
                Tuple.Create("__attach_version1.0_#00000000", 0, (byte[])null),
                Prop("3707001F", 5, "faktura.pdf.exe"),
                Tuple.Create("__substg1.0_37010102", 5, new byte[] { 0x4D, 0x5A, 0x90, 0, 3, 0, 0, 0 }));
            string path = Path.Combine(Scratch.Dir("msg"), "faktura.msg");
            File.WriteAllBytes(path, msg);
            MailMessage m = Mail.Read(msg, path);
            Assert.Equal("Faktura for november", m.Subject);
            Assert.Equal("Bogholderiet", m.FromName);
            Assert.Equal("bogholderi@firma.dk", m.FromAddr);
            Assert.StartsWith("Se den vedhæftede faktura.", m.Text);
            Assert.EndsWith("ministrømmen.", m.Text);
            Assert.Equal("", m.Date);
            MailAttachment a = Assert.Single(m.Attachments);
            Assert.Equal("faktura.pdf.exe", a.Name);
            Assert.Equal(8, a.Data.Length);
            Assert.Contains(MailCheck.CheckFile(path).Findings, f => f.Label == "Program forklædt som PDF");
        }

        [Fact]
        public void MimePartsAreDecoded()
        {
            string eml = string.Join("\n",
                "From: =?iso-8859-1?Q?S=F8ren_Hansen?= <soren@firma.dk>",
                "Subject: =?utf-8?B?" + Convert.ToBase64String(Encoding.UTF8.GetBytes("Møde på fredag")) + "?=",
                "  =?utf-8?Q?_i_morgen?=",
                "Content-Type: multipart/mixed; boundary=outer",
                "",
                "forord",
                "--outer",
                "Content-Type: multipart/alternative; boundary=\"inner\"",
                "",
                "--inner",
                "Content-Type: text/plain; charset=utf-8",
                "Content-Transfer-Encoding: base64",
                "",
                Convert.ToBase64String(Encoding.UTF8.GetBytes("Hej Søren")),
                "--inner",
                "Content-Type: text/html; charset=iso-8859-1",
                "Content-Transfer-Encoding: quoted-printable",
                "",
                "<p>Hej S=F8ren, en lang linje delt med et bl=",
                "=F8dt linjeskift</p>",
                "--inner--",
                "--outer",
                "Content-Type: application/pdf",
                "Content-Disposition: attachment; filename*=utf-8''f%C3%A6ktura%202026.pdf",
                "Content-Transfer-Encoding: base64",
                "",
                "JVBERi0=",
                "--outer--");
            MailMessage m = Mail.Read(Bytes(eml), "mail");
            Assert.Equal("Møde på fredag i morgen", m.Subject);
            Assert.Equal("Søren Hansen", m.FromName);
            Assert.Equal("soren@firma.dk", m.FromAddr);
            Assert.Equal("Hej Søren", m.Text);
            Assert.Equal("<p>Hej Søren, en lang linje delt med et blødt linjeskift</p>", m.Html);
            MailAttachment a = Assert.Single(m.Attachments);
            Assert.Equal("fæktura 2026.pdf", a.Name);
            Assert.Equal("%PDF-", Encoding.ASCII.GetString(a.Data));
        }

        [Fact]
        public void ForwardedMailsAreOpenedFourLevelsDeep()
        {
            string eml = "Subject: bund\n\nbunden er naaet";
            for (int i = 0; i < 6; i++) eml = "Subject: lag " + i + "\nContent-Type: message/rfc822\n\n" + eml;
            MailMessage m = Mail.Read(Bytes(eml), "mail");
            Assert.Equal(5, m.Attachments.Count);
            Assert.DoesNotContain("bunden", m.Text);
        }

        [Theory]
        [InlineData("PayPal Service", "service@paypa1-secure.example", "", "", 3)]
        [InlineData("PayPal", "service@mail.paypal.com", "", "", 0)]
        [InlineData("kunde@bank.dk", "x@andet.example", "", "", 3)]
        [InlineData("", "a@mail.firma.dk", "b@firma.dk", "", 0)]
        [InlineData("", "a@firma.dk", "b@andet.example", "", 1)]
        [InlineData("", "a@firma.dk", "", "mx; spf=softfail; dmarc=fail", 4)]
        [InlineData("", "a@firma.dk", "", "mx; spf=fail; dkim=fail; xdmarc=fail", 4)]
        public void SenderIsJudged(string name, string addr, string reply, string auth, int score)
        {
            var m = new MailMessage { FromName = name, FromAddr = addr, ReplyTo = reply, AuthResults = auth };
            Assert.Equal(score, MailCheck.Check(m).Score);
        }

        [Theory]
        [InlineData("<a href=\"https://www.paypal.com/\">www.paypal.com</a>", 0)]
        [InlineData("<a href=\"http://192.0.2.7/login\">Log ind</a>", 3)]
        [InlineData("<a href=\"https://kunde.example/x\">www.paypal.com</a>", 3)]
        [InlineData("<a href=\"https://kunde.example/x\">www.firma.dk</a><a href='https://b.example/'>firma.dk</a>", 2)]
        [InlineData("<a href=https://paypal-login.example/>klik</a>", 3)]
        [InlineData("<a href=\"https://bruger@kunde.example/\">se</a>", 3)]
        [InlineData("<a href=\"https://filer.example/faktura.pdf.exe\">faktura</a>", 2)]
        [InlineData("<a href=\"https://bit.ly/abc\">se mere</a>", 1)]
        [InlineData("<a href=\"http://192.0.2.1/\">a</a><a href=\"http://192.0.2.2/\">b</a><a href=\"http://192.0.2.3/\">c</a>", 6)]
        [InlineData("", 1)]
        public void LinksAreJudged(string html, int score)
        {
            var m = new MailMessage { Html = html, Text = html.Length == 0 ? "Se https://x.web.app/ i dag" : "" };
            Assert.Equal(score, MailCheck.Check(m).Score);
        }

        static Imap Open()
        {
            var im = new Imap();
            im.Connect("127.0.0.1", 993, true);
            im.Login("coreshield", "coreshield-test");
            return im;
        }

        // The test mailbox with an empty INBOX.
        static Imap OpenEmpty()
        {
            Imap im = Open();
            im.Run("SELECT INBOX", true);
            im.Run("STORE 1:* +FLAGS.SILENT (\\Deleted)", false);
            im.Run("EXPUNGE", true);
            return im;
        }

        static MailAccount TestAccount()
        {
            var a = new MailAccount { Email = "coreshield@localhost", Host = "127.0.0.1", Port = 993, User = "coreshield" };
            a.SetPassword("coreshield-test");
            return a;
        }

        static void Append(Imap im, string mail)
        {
            mail = mail.Replace("\r\n", "\n").Replace("\n", "\r\n");
            im.Run("APPEND INBOX {" + Encoding.UTF8.GetByteCount(mail) + "}\r\n" + mail, true);
        }

        [ImapFact]
        public void AWatcherPassGoesOnToTheNextAccountWhileTheAccountsFileIsInUse()
        {
            using (Imap im = OpenEmpty()) Append(im, Phish());
            MailAccounts.Save(new List<MailAccount> { new MailAccount { Email = "ingen@localhost", Host = "127.0.0.1", Port = 1, User = "ingen" }, TestAccount() });

            var found = new List<MailReport>();
            using (var done = new ManualResetEventSlim())
            using (var w = new MailWatch())
            // The first account's state can't be written back while the file is held.
            using (new FileStream(Path.Combine(Engine.Folder, "mailkonti.json"), FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                w.Found += (acc, r, moved) => found.Add(r);
                w.Checked += () => done.Set();
                w.CheckNow();
                Assert.True(done.Wait(60000));
            }
            Assert.Equal("Din konto er begrænset", Assert.Single(found).Subject);
        }

        [ImapFact]
        public void WatcherReportsAndMovesTheDangerousMailAndLeavesMailUnread()
        {
            string box = "\"" + Imap.MailboxName(MailWatch.QuarantineBox) + "\"";
            using (Imap im = OpenEmpty())
            {
                im.Run("DELETE " + box, false);
                Append(im, "From: Mor <mor@familie.example>\nSubject: Hej\n\nSes vi i morgen?\n");
                Append(im, Phish());
            }
            MailAccounts.Save(new List<MailAccount> { TestAccount() });

            var found = new List<Tuple<MailReport, bool>>();
            using (var done = new ManualResetEventSlim())
            using (var w = new MailWatch { Move = true })
            {
                w.Found += (acc, r, moved) => found.Add(Tuple.Create(r, moved));
                w.Checked += () => done.Set();
                w.CheckNow();
                Assert.True(done.Wait(60000));
            }
            MailAccount saved = MailAccounts.Load().Single();
            Assert.Equal("OK – 2 nye mails tjekket", saved.Status);
            Assert.Equal(DateTimeKind.Local, saved.Checked.Kind);
            Assert.True(Math.Abs((DateTime.Now - saved.Checked).TotalMinutes) < 5);
            var hit = Assert.Single(found);
            Assert.Equal(MailVerdict.Bad, hit.Item1.Verdict);
            Assert.Equal("Din konto er begrænset", hit.Item1.Subject);
            Assert.True(hit.Item2);

            using (Imap im = Open())
            {
                foreach (var b in new[] { Tuple.Create("INBOX", "Hej"), Tuple.Create(box, "Din konto") })
                {
                    Assert.Contains("1 EXISTS", im.Run("SELECT " + b.Item1, true).Lines);
                    Imap.Reply r = im.Run("FETCH 1 (FLAGS BODY.PEEK[HEADER.FIELDS (SUBJECT)])", true);
                    Assert.DoesNotContain("\\Seen", string.Join(" ", r.Lines));
                    Assert.Contains(b.Item2, Encoding.UTF8.GetString(r.Literals.Single()));
                }
            }
        }
    }
}
