using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace DranoNia.CoreShield
{
	// One checked email account.  Password is stored DPAPI-encrypted (current Windows user only).
	class MailAccount
	{
		static readonly byte[] Entropy=Encoding.UTF8.GetBytes("DranoNia.CoreShield.Mail");
		public string Email="", Host="", User="", Secret="", Status="";
		public int Port=993;
		public bool Ssl=true;
		public long LastUid, Validity;
		public DateTime Checked;
		public string GetPassword()
		{
			// Returns an empty string if Secret is not base64 or was encrypted for another Windows
			// user.
			try{return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(Secret),Entropy,DataProtectionScope.CurrentUser));}
			catch(Exception){return "";}
		}
		public void SetPassword(string value)
		{
			Secret=Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value),Entropy,DataProtectionScope.CurrentUser));
		}
		// Best guess at the IMAP server for common providers.
		public static string GuessHost(string email)
		{
			// LastIndexOf takes the last @, so a quoted local part containing @ still gives the
			// domain.
			var domain=email.Contains("@")?email.Substring(email.LastIndexOf('@')+1).ToLowerInvariant():"";
			switch(domain)
			{
				case "gmail.com": case "googlemail.com": return "imap.gmail.com";
				case "yahoo.com": case "yahoo.dk": return "imap.mail.yahoo.com";
				case "icloud.com": case "me.com": case "mac.com": return "imap.mail.me.com";
				case "gmx.com": case "gmx.net": case "gmx.de": return "imap.gmx.net";
				case "proton.me": case "protonmail.com": return "127.0.0.1"; // needs the Proton Bridge app
			}
			// Unknown domains fall back to "imap." plus the domain; no @ gives an empty host.
			return domain.Length>0?"imap."+domain:"";
		}
		// Microsoft disabled password IMAP (BasicAuth) in 2024/2025 — only OAuth2 remains.
		public static bool IsMicrosoft(string email)
		{
			var domain=email.Contains("@")?email.Substring(email.LastIndexOf('@')+1).ToLowerInvariant():"";
			return new[]{"outlook.com","outlook.dk","hotmail.com","hotmail.dk","live.com","live.dk","msn.com"}.Contains(domain);
		}
	}

	static class MailAccounts
	{
		static readonly object gate=new object();
		static string File_{get{return Path.Combine(Engine.Folder,"mailkonti.json");}}
		public static List<MailAccount> Load()
		{
			lock(gate)
			{
				// A missing, unreadable or null-deserialising file all give an empty list instead
				// of an error.
				try{var list=File.Exists(File_)?(Engine.Serializer().Deserialize<List<MailAccount>>(File.ReadAllText(File_,Encoding.UTF8))??new List<MailAccount>()):new List<MailAccount>();
					// JSON gives the times back in UTC; they are shown as local time ("never" stays MinValue).
					foreach(var a in list)if(a.Checked>DateTime.MinValue)a.Checked=a.Checked.ToLocalTime();
					return list;}
				catch(Exception){return new List<MailAccount>();}
			}
		}
		public static void Save(List<MailAccount> list)
		{
			lock(gate){Directory.CreateDirectory(Engine.Folder);File.WriteAllText(File_,Engine.Serializer().Serialize(list),new UTF8Encoding(false));}
		}
		// Writes back only the bookkeeping the checker changes, so the changes made
		// while it was running (deletions, edits) are never overwritten.
		public static void SaveState(MailAccount a)
		{
			lock(gate)
			{
				var list=Load();
				var mine=list.FirstOrDefault(y=>y.Email.Equals(a.Email,StringComparison.OrdinalIgnoreCase));
				// SaveState reloads under the same lock and copies only the four checker fields,
				// so account edits made during a pass are kept.
				if(mine==null)return;  // the account was deleted while the check ran
				mine.LastUid=a.LastUid;mine.Validity=a.Validity;mine.Status=a.Status;mine.Checked=a.Checked;
				Save(list);
			}
		}
	}

	class MailEvent
	{
		public string Account="",From="",Subject="",Verdict="",Summary="",Id="";
		public DateTime When;
		public bool Moved;
		static string File_{get{return Path.Combine(Engine.Folder,"mailfund.txt");}}
		static string Folder{get{return Path.Combine(Engine.Folder,"Mailfund");}}
		// The full analysed report is kept too, so the user can read the entire
		// trace afterwards.
		public void SaveReport(MailReport r)
		{
			try
			{
				// Id is set on first save so the event line serialised afterwards points at its
				// report file.
				if(Id.Length==0)Id=Guid.NewGuid().ToString("N");
				Directory.CreateDirectory(Folder);
				File.WriteAllText(Path.Combine(Folder,Id+".json"),Engine.Serializer().Serialize(r.Light()),Encoding.UTF8);
			}catch(Exception){}
		}
		public MailReport LoadReport()
		{
			try
			{
				var p=Path.Combine(Folder,Id+".json");
				return Id.Length==0||!File.Exists(p)?null:Engine.Serializer().Deserialize<MailReport>(File.ReadAllText(p,Encoding.UTF8));
			}
			catch(Exception){return null;}
		}
		// Drops every break-down that is no longer referenced by a stored event.
		static void Cleanup(IEnumerable<string> keep)
		{
			try
			{
				if(!Directory.Exists(Folder))return;
				var live=new HashSet<string>(keep);
				foreach(var p in Directory.GetFiles(Folder,"*.json"))if(!live.Contains(Path.GetFileNameWithoutExtension(p)))File.Delete(p);
			}catch(Exception){}
		}
		// The newest events — the log is trimmed when it grows, so it always reads fast.
		public static List<MailEvent> Load()
		{
			try
			{
				if(!File.Exists(File_))return new List<MailEvent>();
				var js=Engine.Serializer();
				// Lines of two characters or less and broken lines are skipped rather than failing
				// the whole load.
				return File.ReadAllLines(File_,Encoding.UTF8).Where(l=>l.Length>2).Select(l=>{try{var e=js.Deserialize<MailEvent>(l);e.When=e.When.ToLocalTime();return e;}catch(Exception){return null;}})
					.Where(e=>e!=null).OrderByDescending(e=>e.When).ToList();
			}catch(Exception){return new List<MailEvent>();}
		}
		public static void Add(MailEvent e)
		{
			try
			{
				var all=File.Exists(File_)?File.ReadAllLines(File_,Encoding.UTF8).ToList():new List<string>();
				all.Add(Engine.Serializer().Serialize(e));
				Directory.CreateDirectory(Engine.Folder);
				// Keep only the newest 200 — enough history, and the file never grows without bound.
				var keep=all.Skip(Math.Max(0,all.Count-200)).ToList();
				File.WriteAllLines(File_,keep,Encoding.UTF8);
				if(keep.Count<all.Count)
				{
					var js=Engine.Serializer();
					// Unparsable lines yield "", which matches no file, so only reports of kept
					// events survive.
					Cleanup(keep.Select(l=>{try{return js.Deserialize<MailEvent>(l).Id;}catch(Exception){return "";}}));
				}
			}catch(Exception){}
		}
	}

	// Minimal IMAP4rev1 client over TCP (optionally TLS).  Only what we need to
	// read the inbox and optionally move mail into quarantine.
	class ImapException:Exception
	{
		public ImapException(string m):base(m){}
	}

	class Imap:IDisposable
	{
		TcpClient tcp;
		Stream s;
		int tag;

		public void Connect(string host,int port,bool ssl)
		{
			tcp=new TcpClient {ReceiveTimeout=30000,SendTimeout=30000};
			var r=tcp.BeginConnect(host,port,null,null);
			// The connect wait is 15 s, separate from the 30 s read/write timeouts used
			// afterwards.
			if(!r.AsyncWaitHandle.WaitOne(15000)){tcp.Close();throw new ImapException("Serveren "+host+" svarer ikke.");}
			tcp.EndConnect(r);
			s=tcp.GetStream();
			if(ssl)
			{
				var t=new SslStream(s,false);
				// Only TLS 1.2 is offered, and certificate revocation is checked.
				t.AuthenticateAsClient(host,null,SslProtocols.Tls12,true);
				s=t;
			}
			var hi=Line();
			if(!hi.StartsWith("* OK") && !hi.StartsWith("* PREAUTH"))throw new ImapException("Uventet svar fra serveren: "+hi);
		}

		public void Login(string user,string pass)
		{
			var r=Run("LOGIN "+Q(user)+" "+Q(pass),false);
			if(r.Status!="OK")throw new ImapException("Login afvist: "+(r.Text.Length>0?r.Text:"forkert brugernavn eller adgangskode")+".");
			// The server says what it can do.
			var caps=Run("CAPABILITY",true);
			foreach(var l in caps.Lines.Where(l=>l.StartsWith("CAPABILITY ",StringComparison.OrdinalIgnoreCase)))
				foreach(var c in l.Substring(11).Split(' '))Caps.Add(c);
		}
		public readonly HashSet<string> Caps=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		// Values with non-ASCII or control characters must be sent as a literal.
		static string Q(string v)
		{
			// The literal length is the UTF-8 byte count, not the char count; e.g. "æ" is one char
			// but {2}.
			if(v.Any(ch=>ch>'~'||ch<' '))return "{"+Encoding.UTF8.GetByteCount(v)+"}\r\n"+v;
			return "\"" + v.Replace("\\","\\\\").Replace("\"","\\\"") + "\"";
		}

		// Runs one command.  Untagged server lines come back in the reply; the
		// tagged line tells us when the server is done.
		public class Reply
		{
			public string Status="", Text="";
			public List<string> Lines=new List<string>();
			public List<byte[]> Literals=new List<byte[]>();
		}

		public Reply Run(string cmd,bool must)
		{
			var t="C"+(++tag).ToString("d3");
			// UTF-8 terms have to go as IMAP literals.  Each {n} piece is one literal.
			var parts=Regex.Split(cmd,@"(?<=\{\d+\}\r\n)");
			for(int i=0;i<parts.Length;i++)
			{
				// The tag goes only on the first piece and CRLF only on the last; the earlier
				// pieces already end in CRLF from the literal marker.
				var b=Encoding.UTF8.GetBytes((i==0?t+" ":"")+parts[i]+(i==parts.Length-1?"\r\n":""));
				s.Write(b,0,b.Length);s.Flush();
				if(i<parts.Length-1)
				{
					// The server confirms the literal with a continuation request before it is sent.
					var ok=Line();
					if(!ok.StartsWith("+")) throw new ImapException("Serveren afviste kommandoen: "+ok);
				}
			}
			var r=new Reply();
			while(true)
			{
				var l=Line();
				// IMAP literal: {n} at the end means exactly n octets follow, then the line continues.
				var lp=Regex.Match(l,@"\{(\d+)\}$");
				// One logical response line can carry several literals; each literal's trailing
				// text is read and checked again for another {n}.
				while(lp.Success)
				{
					int n=int.Parse(lp.Groups[1].Value);
					// Literals over 64 MB are refused before allocating the buffer.
					if(n>64*1024*1024)throw new ImapException("For stor mail.");
					var data=new byte[n];
					// Read can return fewer bytes than asked, so it loops until exactly n octets
					// are in.
					int off=0;while(off<n){int k=s.Read(data,off,n-off);if(k<=0)throw new ImapException("Forbindelsen blev afbrudt.");off+=k;}
					r.Literals.Add(data);
					var rest=Line();
					l=l+" "+rest;
					lp=Regex.Match(rest,@"\{(\d+)\}$");
				}
				if(l.StartsWith(t+" "))
				{
					var q=l.Substring(t.Length+1);var f=q.IndexOf(' ');
					r.Status=f<0?q:q.Substring(0,f);
					r.Text=f<0?"":q.Substring(f+1);
					if(must && r.Status!="OK")throw new ImapException(cmd.Split(' ')[0]+" mislykkedes: "+r.Text);
					return r;
				}
				if(l.StartsWith("* "))r.Lines.Add(l.Substring(2));
			}
		}

		string Line()
		{
			var ms=new MemoryStream();
			int prev=-1,b;
			while(true)
			{
				b=s.ReadByte();
				if(b<0)throw new ImapException("Forbindelsen blev afbrudt.");
				if(b=='\n' && prev=='\r')break;
				ms.WriteByte((byte)b);prev=b;
				if(ms.Length>1024*1024)throw new ImapException("For lang linje fra serveren.");
			}
			byte[] a=ms.ToArray();
			// Drops the trailing CR; the LF was never written to the buffer.
			return Encoding.UTF8.GetString(a,0,Math.Max(0,a.Length-1));
		}

		// IMAP writes the Danish letters (and & in folder names) as modified UTF-7.
		public static string MailboxName(string name)
		{
			var sb=new StringBuilder();
			var run=new StringBuilder();
			// Chars outside printable ASCII collect into a run that is written as UTF-16BE base64
			// between & and -; for example "æ" (U+00E6) gives "&AOY-".
			Action flush=() =>
			{
				if(run.Length==0)return;
				// modified base64: like base64 but with comma instead of slash
				string b64=Convert.ToBase64String(Encoding.BigEndianUnicode.GetBytes(run.ToString()))
					.TrimEnd('=').Replace('/',',');
				sb.Append('&').Append(b64).Append('-');run.Clear();
			};
			foreach(var c in name)
				if(c>=0x20 && c<=0x7e){flush();sb.Append(c=='&'?"&-":c.ToString());}
				else run.Append(c);
			flush();
			return sb.ToString();
		}

		public void Dispose()
		{
			// LOGOUT is sent without reading a reply; errors are ignored since the stream is
			// closed next.
			try{if(s!=null){var b=Encoding.ASCII.GetBytes("C999 LOGOUT\r\n");s.Write(b,0,b.Length);} }catch(Exception){}
			try{if(s!=null)s.Dispose();}catch(Exception){}
			try{if(tcp!=null)tcp.Close();}catch(Exception){}
		}
	}

	// Watches all checked accounts in the background and reports what it finds.
	class MailWatch:IDisposable
	{
		Timer timer;
		int busy;
		public bool Move;
		// The safe landing place — created on demand, so nothing extra shows up in the mailbox list.
		public const string QuarantineBox="CoreShield karantæne";
		public event Action<MailAccount,MailReport,bool> Found;
		public event Action Checked;
		public bool Running{get;private set;}
		public void Start()
		{
			// Due time 10 s, period 3 min.
			if(Running)return;Running=true;
			// First look shortly after start, then every three minutes.
			timer=new Timer(_=>CheckAll(),null,10000,3*60*1000);
		}
		public void Stop(){Running=false;if(timer!=null){timer.Dispose();timer=null;}}
		public void Dispose(){Stop();}
		public void CheckNow(){ThreadPool.QueueUserWorkItem(_=>CheckAll());}
		void CheckAll()
		{
			// Exchange makes overlapping timer ticks and CheckNow calls return at once instead of
			// running two checks side by side.
			if(Interlocked.Exchange(ref busy,1)==1)return;
			try
			{
				foreach(var a in MailAccounts.Load())
				{
					// Found is copied first so an unsubscribe between the null test and the call
					// cannot throw.
					try{Check(a,Move,(r,moved)=>{var cb=Found;if(cb!=null)cb(a,r,moved);});}
					catch(Exception ex){a.Status="Fejl: "+ex.Message;}
					// Checked and Status are saved even after an error, so the stored state shows
					// when the last attempt ran. A file in use keeps its old state until the next pass.
					a.Checked=DateTime.Now;
					try{MailAccounts.SaveState(a);}catch(Exception){}
				}
			}
			finally{Interlocked.Exchange(ref busy,0);var cb=Checked;if(cb!=null)cb();}
		}

		// Connects to one account and reads mail it has not seen before.  Reads with
		// BODY.PEEK, so mail is never marked read; it is changed only when moved to quarantine.
		public const int FirstRun=20;
		// Returns how many mails were inspected this pass.
		public static int Check(MailAccount a,bool move,Action<MailReport,bool> found)
		{
			using(var im=new Imap())
			{
				im.Connect(a.Host,a.Port,a.Ssl);
				im.Login(a.User.Length>0?a.User:a.Email,a.GetPassword());
				var sel=im.Run("SELECT INBOX",true);
				long validity=0;
				foreach(var l in sel.Lines){var m=Regex.Match(l,@"UIDVALIDITY (\d+)",RegexOptions.IgnoreCase);if(m.Success)validity=long.Parse(m.Groups[1].Value);}
				// A missing UIDVALIDITY reads as 0; if the stored value also differs, the account
				// restarts from LastUid 0 and only the newest FirstRun mails are looked at.
				if(validity!=a.Validity){a.Validity=validity;a.LastUid=0;}  // mailbox was recreated — start over
				// The first look only covers the newest FirstRun mails, so a new
				// account does not flag the whole of an old inbox.
				var todo=new List<long>();
				// "UID SEARCH UID n:*" always returns the highest UID even when it is below n, so
				// the n>LastUid filter further down drops it.
				var q=im.Run(a.LastUid==0?"UID SEARCH ALL":"UID SEARCH UID "+(a.LastUid+1)+":*",true);
				foreach(var l in q.Lines.Where(l=>l.StartsWith("SEARCH",StringComparison.OrdinalIgnoreCase)))
					foreach(var u in l.Substring(6).Split(new[]{' '},StringSplitOptions.RemoveEmptyEntries))
					{long n;if(long.TryParse(u,out n)&&n>a.LastUid)todo.Add(n);}
				todo.Sort();
				// Example: 500 mails on a first look keeps only the 20 highest UIDs; the older 480
				// are never inspected, since LastUid ends above them.
				if(a.LastUid==0 && todo.Count>FirstRun)todo=todo.Skip(todo.Count-FirstRun).ToList();
				int done=0;
				bool boxReady=false;
				foreach(var uid in todo)
				{
						// Find out how big the mail is before downloading it — mails over
						// 30 MB are skipped.
						var sz=im.Run("UID FETCH "+uid+" (RFC822.SIZE)",true);
						var size=sz.Lines.Select(l=>Regex.Match(l,@"RFC822\.SIZE (\d+)",RegexOptions.IgnoreCase)).FirstOrDefault(x=>x.Success);
						// Oversized or empty mails still advance LastUid, so they are skipped for
						// good rather than refetched every pass.
						if(size!=null && long.Parse(size.Groups[1].Value)>30L*1024*1024){a.LastUid=uid;continue;}
						var r=im.Run("UID FETCH "+uid+" (BODY.PEEK[])",true);
						if(r.Literals.Count==0){a.LastUid=uid;continue;}
						// Taking the largest literal picks the message body if the server also
						// returns smaller literals in the same response.
						var raw=r.Literals.OrderByDescending(b=>b.Length).First();
						var rep=MailCheck.Check(Mail.Mime(raw));
						var moved=false;
						if(move && rep.Verdict==MailVerdict.Bad)
						{
							// Far from every server implements MOVE (most still only know IMAP4rev1).
							try
							{
								var box="\""+Imap.MailboxName(MailWatch.QuarantineBox)+"\"";
								// CREATE is sent without must, so an existing folder's NO reply is
								// ignored; it is attempted once per connection.
								if(!boxReady){im.Run("CREATE "+box,false);boxReady=true;}  // already exists = fine
								if(im.Caps.Contains("MOVE"))
									moved=im.Run("UID MOVE "+uid+" "+box,false).Status=="OK";
								else if(im.Run("UID COPY "+uid+" "+box,false).Status=="OK")
								{
									// With COPY but no MOVE, the original is only flagged Deleted;
									// without UIDPLUS it is not expunged here and stays in the
									// inbox until the server or client expunges.
									im.Run("UID STORE "+uid+" +FLAGS.SILENT (\\Deleted)",true);
									if(im.Caps.Contains("UIDPLUS"))im.Run("UID EXPUNGE "+uid,false);
									moved=true;
								}
							}catch(ImapException){}  // could not move — keep it, but still warn
						}
						if(rep.Verdict>0)found(rep,moved);
						a.LastUid=uid;done++;
				}
				a.Status="OK – "+(done==0?"ingen nye mails":done+" nye mails tjekket");
				return done;
			}
		}
	}
}
