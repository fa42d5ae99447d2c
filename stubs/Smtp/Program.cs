// A stand-in for the SMTP server (MAIL_Parameters' SMTP_IP/SMTP_Port), used on this machine.
// It speaks ESMTP with STARTTLS, using a self-signed certificate made at start (written as PEM, or
// DER for a .der/.cer name, to --cert so that a start script can trust it in Mono's store with
// `cert-sync --user FILE`), accepts AUTH LOGIN/PLAIN with any credentials, and writes each
// message's DATA (dot-unstuffed, MIME attachments included) to one .eml file in the outbox,
// after trace headers giving the envelope. Nothing is sent anywhere.
//
// Usage: dotnet SmtpStandIn.dll [--port 2525] [--outbox DIR] [--cert FILE]
using System.Globalization;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace SmtpStandIn;

public static class Program
{
    const long MaxSize = 50L * 1024 * 1024;
    static string Outbox;
    static X509Certificate2 Cert;
    static long Counter;
    // Mono 6.8's SmtpClient asks SslStream for SslProtocols.Default (SSL3 | TLS 1.0) whatever
    // ServicePointManager.SecurityProtocol says, so TLS 1.0 must be offered too.
#pragma warning disable SYSLIB0039
    static readonly SslProtocols Protocols = SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12 | SslProtocols.Tls13;
#pragma warning restore SYSLIB0039

    // OpenSSL 3 allows TLS 1.0 only at security level 0, and .NET offers TLS 1.0 cipher suites
    // only when the OpenSSL configuration names a cipher string. So, unless OPENSSL_CONF is already
    // set, this process points OpenSSL at such a configuration before its first use of OpenSSL.
    [DllImport("libc", SetLastError = true)]
    static extern int setenv(string name, string value, int overwrite);

    static void AllowTls10(string dir)
    {
        if (!OperatingSystem.IsLinux() || Environment.GetEnvironmentVariable("OPENSSL_CONF") != null) return;
        string conf = Path.Combine(dir, "openssl-tls10.cnf");
        File.WriteAllText(conf, "openssl_conf = default_conf\n[default_conf]\nssl_conf = ssl_sect\n[ssl_sect]\n" +
            "system_default = system_default_sect\n[system_default_sect]\nMinProtocol = TLSv1\nCipherString = DEFAULT:@SECLEVEL=0\n");
        setenv("OPENSSL_CONF", conf, 1);
    }

    public static async Task<int> Main(string[] args)
    {
        int port = 2525;
        string outbox = Path.Combine("stubs", "Smtp", "outbox"), certPath = Path.Combine("stubs", "Smtp", "cert", "smtp-standin.pem");
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            switch (args[i])
            {
                case "--port": port = int.Parse(args[i + 1], CultureInfo.InvariantCulture); break;
                case "--outbox": outbox = args[i + 1]; break;
                case "--cert": certPath = args[i + 1]; break;
                default: Console.Error.WriteLine("unknown option " + args[i]); return 2;
            }
        }
        Outbox = Path.GetFullPath(outbox);
        Directory.CreateDirectory(Outbox);
        certPath = Path.GetFullPath(certPath);
        Directory.CreateDirectory(Path.GetDirectoryName(certPath));
        AllowTls10(Path.GetDirectoryName(certPath));
        Cert = MakeCertificate();
        string ext = Path.GetExtension(certPath).ToLowerInvariant();
        File.WriteAllBytes(certPath + ".tmp", ext == ".der" || ext == ".cer" ? Cert.Export(X509ContentType.Cert) : Encoding.ASCII.GetBytes(Cert.ExportCertificatePem() + "\n"));
        File.Move(certPath + ".tmp", certPath, true);

        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Log($"certificate {Cert.Subject} thumbprint {Cert.Thumbprint} written to {certPath}");
        Log($"SMTP stand-in listening on 127.0.0.1:{port}, outbox {Outbox}");
        while (true)
        {
            TcpClient client = await listener.AcceptTcpClientAsync();
            _ = Task.Run(() => Session(client));
        }
    }

    static void Log(string line) => Console.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {line}");

    // Self-signed RSA server certificate for 127.0.0.1 / localhost. What Mono 6.8 (btls) needs, found
    // by trying variants: the name 127.0.0.1 must be a DNS-type SAN entry (Mono ignores IP SANs; the
    // CN counts only when there is no SAN), and a key usage extension, if present, must include
    // keyCertSign, as the certificate is its own trust anchor. The IP SAN serves other clients.
    // The subject differs on every start: cert-sync's BTLS store names files by subject hash, and
    // syncing a new certificate with an already-trusted subject deletes both.
    static X509Certificate2 MakeCertificate()
    {
        using RSA rsa = RSA.Create(2048);
        string run = $"{DateTime.UtcNow:yyyyMMddHHmmss}-{Convert.ToHexString(RandomNumberGenerator.GetBytes(4))}";
        var req = new CertificateRequest($"CN=127.0.0.1, OU=run {run}, O=elriDor SMTP stand-in", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        san.AddIpAddress(IPAddress.Loopback);
        san.AddDnsName("localhost");
        san.AddDnsName("127.0.0.1");
        req.CertificateExtensions.Add(san.Build());
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.KeyCertSign, true));
        req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
        req.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(req.PublicKey, false));
        var now = DateTimeOffset.UtcNow;
        using X509Certificate2 made = req.CreateSelfSigned(now.AddDays(-1), now.AddYears(2));
        return X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pkcs12), null);
    }

    sealed class Conn
    {
        public Stream Stream;
        readonly byte[] buf = new byte[8192];
        int pos, len;
        public Conn(Stream s) { Stream = s; }
        public void Reset(Stream s) { Stream = s; pos = len = 0; }

        // One line without its CRLF (or bare LF); null at end of stream.
        public byte[] ReadLine()
        {
            var line = new MemoryStream();
            while (true)
            {
                if (pos == len)
                {
                    len = Stream.Read(buf, 0, buf.Length); pos = 0;
                    if (len == 0) return line.Length > 0 ? line.ToArray() : null;
                }
                byte b = buf[pos++];
                if (b == '\n')
                {
                    byte[] a = line.ToArray();
                    return a.Length > 0 && a[^1] == '\r' ? a[..^1] : a;
                }
                line.WriteByte(b);
                if (line.Length > 1_000_000) throw new IOException("line too long");
            }
        }

        public void Reply(string text)
        {
            byte[] b = Encoding.ASCII.GetBytes(text + "\r\n");
            Stream.Write(b, 0, b.Length);
            Stream.Flush();
        }
    }

    static void Session(TcpClient client)
    {
        string peer = client.Client.RemoteEndPoint?.ToString();
        void Trace(string s) => Log($"[{peer}] {s}");
        try
        {
            client.ReceiveTimeout = client.SendTimeout = 300_000;
            var c = new Conn(client.GetStream());
            bool tls = false, greeted = false; string helo = "", authUser = null, from = null;
            var rcpt = new List<string>();
            void Say(string s) { Trace("S: " + s); c.Reply(s); }
            Say("220 localhost ESMTP elriDor SMTP stand-in ready");
            while (true)
            {
                byte[] raw = c.ReadLine();
                if (raw == null) { Trace("connection closed by client"); return; }
                string line = Encoding.UTF8.GetString(raw);
                int sp = line.IndexOf(' ');
                string verb = (sp < 0 ? line : line[..sp]).ToUpperInvariant(), arg = sp < 0 ? "" : line[(sp + 1)..].Trim();
                Trace("C: " + (verb == "AUTH" ? "AUTH " + arg.Split(' ')[0] + " ..." : line));
                switch (verb)
                {
                    case "EHLO":
                    case "HELO":
                        if (arg.Length == 0) { Say($"501 {verb} needs a host name"); break; }
                        helo = arg; greeted = true; from = null; rcpt.Clear();
                        if (verb == "HELO") { Say("250 localhost"); break; }
                        Say("250-localhost greets " + arg);
                        Say($"250-SIZE {MaxSize}");
                        Say("250-8BITMIME");
                        if (!tls) Say("250-STARTTLS");
                        Say("250-AUTH LOGIN PLAIN");
                        Say("250 HELP");
                        break;
                    case "STARTTLS":
                        if (tls) { Say("503 TLS already active"); break; }
                        Say("220 Ready to start TLS");
                        var ssl = new SslStream(c.Stream, false);
                        ssl.AuthenticateAsServer(Cert, false, Protocols, false);
                        c.Reset(ssl);
                        tls = true; greeted = false; authUser = null; from = null; rcpt.Clear();
                        Trace($"TLS established: {ssl.SslProtocol} {ssl.NegotiatedCipherSuite}");
                        break;
                    case "AUTH":
                        if (!greeted) { Say("503 EHLO first"); break; }
                        if (authUser != null) { Say("503 already authenticated"); break; }
                        authUser = Auth(c, arg, Say);
                        if (authUser != null) { Trace($"authenticated as {authUser} (any credentials accepted)"); Say("235 2.7.0 Authentication successful"); }
                        break;
                    case "MAIL":
                        if (!greeted) { Say("503 EHLO first"); break; }
                        if (from != null) { Say("503 nested MAIL command"); break; }
                        if (!arg.StartsWith("FROM:", StringComparison.OrdinalIgnoreCase)) { Say("501 syntax: MAIL FROM:<address>"); break; }
                        from = Address(arg[5..]);
                        if (from == null) { Say("501 bad sender address"); break; }
                        rcpt.Clear();
                        Say("250 2.1.0 sender ok");
                        break;
                    case "RCPT":
                        if (from == null) { Say("503 MAIL first"); break; }
                        if (!arg.StartsWith("TO:", StringComparison.OrdinalIgnoreCase)) { Say("501 syntax: RCPT TO:<address>"); break; }
                        string to = Address(arg[3..]);
                        // Any non-empty address is accepted, even from a client that never
                        // authenticated; a real server checks recipients and commonly refuses to
                        // relay for such clients.
                        if (string.IsNullOrEmpty(to)) { Say("501 bad recipient address"); break; }
                        rcpt.Add(to);
                        Say("250 2.1.5 recipient ok");
                        break;
                    case "DATA":
                        if (from == null || rcpt.Count == 0) { Say("503 need MAIL and RCPT first"); break; }
                        Say("354 End data with <CR><LF>.<CR><LF>");
                        var data = new MemoryStream();
                        bool tooBig = false;
                        while (true)
                        {
                            byte[] l = c.ReadLine() ?? throw new IOException("connection closed during DATA");
                            if (l.Length == 1 && l[0] == '.') break;
                            if (l.Length > 0 && l[0] == '.') l = l[1..];
                            // The size check is made only on the bytes collected so far. A SIZE=
                            // parameter on MAIL FROM is never read, because Address keeps only the
                            // part inside the angle brackets. An oversized message is still read
                            // up to the final dot and then refused with 552.
                            if (data.Length + l.Length > MaxSize) { tooBig = true; continue; }
                            data.Write(l); data.Write("\r\n"u8);
                        }
                        if (tooBig) Say("552 message exceeds fixed maximum size");
                        else
                        {
                            string file = Save(data.ToArray(), from, rcpt, helo, peer, tls, authUser);
                            Trace($"message from <{from}> to <{string.Join(">, <", rcpt)}> ({data.Length} bytes, tls={tls}, auth={authUser ?? "none"}) written to {file}");
                            Say("250 2.0.0 OK queued as " + Path.GetFileNameWithoutExtension(file));
                        }
                        from = null; rcpt.Clear();
                        break;
                    case "RSET": from = null; rcpt.Clear(); Say("250 2.0.0 OK"); break;
                    case "NOOP": Say("250 2.0.0 OK"); break;
                    case "HELP": Say("214 EHLO HELO STARTTLS AUTH MAIL RCPT DATA RSET NOOP QUIT"); break;
                    case "QUIT": Say("221 2.0.0 Bye"); return;
                    default: Say("502 5.5.2 command not recognised"); break;
                }
            }
        }
        catch (Exception e) { Trace("session ended: " + e.GetType().Name + ": " + e.Message + (e.InnerException != null ? " (" + e.InnerException.Message + ")" : "")); }
        finally { client.Close(); }
    }

    // AUTH LOGIN or PLAIN, initial response optional; returns the user name, or null after replying.
    static string Auth(Conn c, string arg, Action<string> say)
    {
        string[] parts = arg.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        string mech = parts.Length > 0 ? parts[0].ToUpperInvariant() : "";
        string initial = parts.Length > 1 ? parts[1].Trim() : null;
        string Ask(string prompt)
        {
            say("334 " + prompt);
            string l = Encoding.ASCII.GetString(c.ReadLine() ?? throw new IOException("closed during AUTH")).Trim();
            return l == "*" ? null : l;
        }
        string Decode(string b64) { try { return Encoding.UTF8.GetString(Convert.FromBase64String(b64)); } catch (FormatException) { return null; } }
        if (mech == "LOGIN")
        {
            string user = Decode(initial ?? Ask("VXNlcm5hbWU6") ?? "");
            if (user == null) { say("501 5.5.2 cannot decode user name"); return null; }
            string pass = Ask("UGFzc3dvcmQ6");
            // The password only has to be valid Base64 and is never compared. A real server
            // answers 535 for wrong credentials.
            if (pass == null || Decode(pass) == null) { say("501 5.5.2 cannot decode password"); return null; }
            return user;
        }
        if (mech == "PLAIN")
        {
            string s = Decode((initial == null || initial == "=") ? Ask("") ?? "" : initial);
            string[] f = s?.Split('\0');
            if (f == null || f.Length != 3) { say("501 5.5.2 malformed PLAIN response"); return null; }
            // Only the second NUL-separated field, the user name, is kept. The authorization
            // identity and the password are never checked.
            return f[1];
        }
        say("504 5.5.4 unsupported mechanism; use LOGIN or PLAIN");
        return null;
    }

    static string Address(string s)
    {
        s = s.Trim();
        int lt = s.IndexOf('<'), gt = s.IndexOf('>');
        if (lt >= 0 && gt > lt) return s[(lt + 1)..gt];
        return s.Length == 0 ? null : s.Split(' ')[0];
    }

    static string Save(byte[] data, string from, List<string> rcpt, string helo, string peer, bool tls, string authUser)
    {
        var now = DateTime.Now;
        string name = $"{now:yyyyMMdd-HHmmss-fff}-{Interlocked.Increment(ref Counter):D4}";
        string trace = $"Return-Path: <{from}>\r\nX-Envelope-To: {string.Join(", ", rcpt.Select(r => "<" + r + ">"))}\r\n" +
                       $"Received: from {helo} ([{peer}]) by localhost (elriDor SMTP stand-in) with {(tls ? "ESMTPS" : "ESMTP")}" +
                       $"{(authUser != null ? "A" : "")} id {name}; {now.ToString("ddd, dd MMM yyyy HH:mm:ss zzz", CultureInfo.InvariantCulture).Remove(29, 1)}\r\n";
        string path = Path.Combine(Outbox, name + ".eml");
        using (var f = File.Create(path + ".tmp"))
        {
            f.Write(Encoding.ASCII.GetBytes(trace));
            f.Write(data);
        }
        File.Move(path + ".tmp", path);
        return path;
    }
}
