// bilibili.tv のサーバー群の代役(stand-in)。本物には繋げないので、127.0.0.1 で HTTP プロキシとして待ち受け、
// api / comment / www / interface.bilibili.tv と(CONNECT の中の TLS で)secure.bilibili.tv への要求に、
// サイトファイル(XML)のアカウント・動画・弾幕と、ここで持つ状態から答える。
// 使い方: mono BilibiliServer.exe PORT SITEFILE (PORT が 0 なら空いているポート)
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Xml;

namespace BilibiliServer
{
    public class BilibiliServer
    {
        private readonly XmlDocument site = new XmlDocument();                                  // アカウント・動画・弾幕(投稿された弾幕もここに足す)
        private readonly Dictionary<string, string> captchas = new Dictionary<string, string>(); // セッション → 認証コード
        private readonly Dictionary<string, string> logins = new Dictionary<string, string>();   // ログインCookie → ユーザーID
        private readonly Dictionary<string, int> remains = new Dictionary<string, int>();        // ユーザーID → パスワードの剩余次数
        private readonly Random rnd = new Random();
        private readonly X509Certificate2 certificate;
        private readonly TcpListener listener;

        public static void Main(string[] args)
        {
            BilibiliServer server = new BilibiliServer(int.Parse(args[0]), args[1]);
            Console.WriteLine("listening on 127.0.0.1:" + server.Port);
            Thread.Sleep(Timeout.Infinite);
        }

        public BilibiliServer(int port, string siteFile)
        {
            site.Load(siteFile);
            certificate = MakeCertificate();
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public int Port
        {
            get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        }

        public void Stop()
        {
            listener.Stop();
        }

        /// <summary>
        /// セッションの認証コード(人が画像から読み取るのと同じもの)
        /// </summary>
        public string Captcha(string session)
        {
            lock (site)
            {
                return captchas[session];
            }
        }

        /// <summary>
        /// secure.bilibili.tv の証明書を openssl で作り、cert-sync --user で Mono に信頼させる
        /// </summary>
        private static X509Certificate2 MakeCertificate()
        {
            string dir = Path.Combine(Path.GetTempPath(), "bilibili-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                Run("openssl", "req -x509 -newkey rsa:2048 -nodes -days 30 -subj /CN=secure.bilibili.tv -addext subjectAltName=DNS:secure.bilibili.tv -keyout key.pem -out cert.pem", dir);
                Run("openssl", "pkcs12 -export -in cert.pem -inkey key.pem -out cert.p12 -passout pass:bilibili -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1", dir);
                // cert-sync は同じ名前の古い証明書を消すとき、入れたばかりの新しいものまで消すことがあるので二度流す
                Run("cert-sync", "--user cert.pem", dir);
                Run("cert-sync", "--user cert.pem", dir);
                return new X509Certificate2(Path.Combine(dir, "cert.p12"), "bilibili");
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        private static void Run(string command, string arguments, string dir)
        {
            ProcessStartInfo info = new ProcessStartInfo(command, arguments) { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (Process process = Process.Start(info))
            {
                string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new Exception(command + " " + arguments + ": " + output);
                }
            }
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    ThreadPool.QueueUserWorkItem(_ => Serve(client));
                }
            }
            catch
            {
                // Stop() で終わる
            }
        }

        /// <summary>
        /// 接続ひとつに要求ひとつ。CONNECT なら 200 を返してから TLS で要求を読む
        /// </summary>
        private void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    Stream stream = client.GetStream();
                    Request req = Read(stream);
                    string host = null;
                    if (req.Method == "CONNECT")
                    {
                        host = req.Target.Split(':')[0];
                        Send(stream, "200 Connection established", null, new byte[0]);
                        SslStream ssl = new SslStream(stream);
                        ssl.AuthenticateAsServer(certificate);
                        stream = ssl;
                        req = Read(stream);
                    }
                    lock (site)
                    {
                        Respond(stream, new Uri(host == null ? req.Target : "https://" + host + req.Target), req);
                    }
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(e.Message);
                }
            }
        }

        /// <summary>
        /// ホストとパスで振り分ける(Bilibili.cs の URL のとおり)
        /// </summary>
        private void Respond(Stream stream, Uri uri, Request req)
        {
            string route = uri.Host + uri.AbsolutePath;
            NameValueCollection form = HttpUtility.ParseQueryString(req.Body, Encoding.UTF8);
            string user = null;
            logins.TryGetValue(req.Cookie("SESSDATA") ?? "", out user);
            Match m;
            if (route == "api.bilibili.tv/view")
            {
                Send(stream, "200 OK", "text/xml", View(HttpUtility.ParseQueryString(uri.Query)["id"]));
            }
            else if ((m = Regex.Match(route, @"^comment\.bilibili\.tv/([0-9]+)\.xml$")).Success && Find("video", "cid", m.Groups[1].Value) != null)
            {
                Send(stream, "200 OK", "text/xml", Comments(Find("video", "cid", m.Groups[1].Value)), "Content-Encoding: deflate\r\n");
            }
            else if ((m = Regex.Match(route, @"^www\.bilibili\.tv/video/av([0-9]+)/index_1\.html$")).Success && Find("video", "aid", m.Groups[1].Value) != null)
            {
                Send(stream, "200 OK", "text/html", Page(Find("video", "aid", m.Groups[1].Value), user));
            }
            else if (route == "secure.bilibili.tv/captcha")
            {
                string session = Guid.NewGuid().ToString("N");
                Send(stream, "200 OK", "image/png", CaptchaImage(session), "Set-Cookie: sid=" + session + "; Domain=.bilibili.tv; Path=/\r\n");
            }
            else if (route == "secure.bilibili.tv/login" && req.Method == "POST")
            {
                string cookie = "";
                byte[] page = Login(form, req.Cookie("sid") ?? "", ref cookie);
                Send(stream, "200 OK", "text/html", page, cookie);
            }
            else if (route == "interface.bilibili.tv/dmpost" && req.Method == "POST")
            {
                Send(stream, "200 OK", "text/plain", Encoding.UTF8.GetBytes(Post(form, user)));
            }
            else
            {
                Send(stream, "404 Not Found", "text/plain", Encoding.UTF8.GetBytes("404"));
            }
        }

        private XmlElement Find(string element, string attribute, string value)
        {
            foreach (XmlElement e in site.GetElementsByTagName(element))
            {
                if (e.GetAttribute(attribute) == value)
                {
                    return e;
                }
            }
            return null;
        }

        /// <summary>
        /// api.bilibili.tv/view: 動画情報。知らない動画・会員限定の動画には cid のないエラーを返す
        /// </summary>
        private byte[] View(string id)
        {
            XmlElement video = Find("video", "aid", id);
            XmlDocument doc = new XmlDocument();
            XmlElement info = doc.CreateElement("info");
            doc.AppendChild(info);
            if (video == null || video.GetAttribute("member") == "true")
            {
                info.AppendChild(doc.CreateElement("code")).InnerText = video == null ? "-404" : "-403";
                info.AppendChild(doc.CreateElement("error")).InnerText = video == null ? "no such video" : "need login";
                return Encoding.UTF8.GetBytes(doc.OuterXml);
            }
            foreach (string name in new[] { "cid", "title", "add_date", "play", "author", "mid", "pic" })
            {
                info.AppendChild(doc.CreateElement(name)).InnerText = video.GetAttribute(name);
            }
            info.AppendChild(doc.CreateElement("description")).InnerText = video["description"].InnerText;
            List<string> tags = new List<string>();
            foreach (XmlElement tag in video.GetElementsByTagName("tag"))
            {
                tags.Add(tag.InnerText);
            }
            info.AppendChild(doc.CreateElement("tag")).InnerText = string.Join(",", tags);
            return Encoding.UTF8.GetBytes(doc.OuterXml);
        }

        /// <summary>
        /// comment.bilibili.tv/{cid}.xml: 弾幕一覧の &lt;i&gt; を生の deflate で
        /// </summary>
        private byte[] Comments(XmlElement video)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement i = doc.CreateElement("i");
            doc.AppendChild(i);
            foreach (XmlElement d in video.GetElementsByTagName("d"))
            {
                i.AppendChild(doc.ImportNode(d, true));
            }
            byte[] xml = Encoding.UTF8.GetBytes(doc.OuterXml);
            MemoryStream ms = new MemoryStream();
            using (DeflateStream deflate = new DeflateStream(ms, CompressionMode.Compress))
            {
                deflate.Write(xml, 0, xml.Length);
            }
            return ms.ToArray();
        }

        /// <summary>
        /// www.bilibili.tv/video/av{id}/index_1.html: プレイヤーの埋め込みに cid=N を持つページ。会員限定はログインしていれば
        /// </summary>
        private byte[] Page(XmlElement video, string user)
        {
            string html = "<html><head><title>" + WebUtility.HtmlEncode(video.GetAttribute("title")) + "</title></head><body>";
            if (video.GetAttribute("member") != "true" || user != null)
            {
                html += "<embed src=\"http://static.hdslb.com/play.swf\" flashvars=\"cid=" + video.GetAttribute("cid") + "&amp;aid=" + video.GetAttribute("aid") + "\" />";
            }
            else
            {
                html += "<p>该视频需要登录</p>";
            }
            return Encoding.UTF8.GetBytes(html + "</body></html>");
        }

        /// <summary>
        /// secure.bilibili.tv/captcha: 新しい認証コードを描いた PNG。コードはセッションに結びつける
        /// </summary>
        private byte[] CaptchaImage(string session)
        {
            const string letters = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
            string code = "";
            for (int i = 0; i < 4; i++)
            {
                code += letters[rnd.Next(letters.Length)];
            }
            captchas[session] = code;
            using (Bitmap bmp = new Bitmap(100, 40))
            using (Graphics g = Graphics.FromImage(bmp))
            using (Font font = new Font(FontFamily.GenericMonospace, 20))
            using (MemoryStream ms = new MemoryStream())
            {
                g.Clear(Color.White);
                g.DrawString(code, font, Brushes.Black, 8, 4);
                bmp.Save(ms, ImageFormat.Png);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// secure.bilibili.tv/login: 認証コードは一度きり。パスワード違いはアカウントの剩余次数を数え下げる
        /// </summary>
        private byte[] Login(NameValueCollection form, string session, ref string cookie)
        {
            string code;
            bool codeOk = captchas.TryGetValue(session, out code) && code == form["vdcode"];
            captchas.Remove(session);
            XmlElement account = Find("account", "userid", form["userid"]);
            string page;
            if (!codeOk || account == null)
            {
                page = "验证码错误或用户不存在";
            }
            else if (account.GetAttribute("password") != form["pwd"])
            {
                int left = remains.ContainsKey(form["userid"]) ? remains[form["userid"]] : 5;
                remains[form["userid"]] = Math.Max(0, left - 1);
                page = "密码错误，剩余次数" + remains[form["userid"]];
            }
            else
            {
                string token = Guid.NewGuid().ToString("N");
                logins[token] = form["userid"];
                cookie = "Set-Cookie: SESSDATA=" + token + "; Domain=.bilibili.tv; Path=/\r\n";
                page = "成功登录";
            }
            return Encoding.UTF8.GetBytes("<html><body>" + page + "</body></html>");
        }

        /// <summary>
        /// interface.bilibili.tv/dmpost: ログインしていれば弾幕を(HTML エンコードを解いて)保存して新しい id を、いなければ負のコードを返す
        /// </summary>
        private string Post(NameValueCollection form, string user)
        {
            XmlElement video = Find("video", "cid", form["cid"]);
            if (user == null || video == null)
            {
                return "-101";
            }
            string id = (site.GetElementsByTagName("d").Count + 1).ToString();
            long date = new DateTimeOffset(DateTime.Parse(form["date"])).ToUnixTimeSeconds();
            XmlElement d = site.CreateElement("d");
            d.SetAttribute("p", string.Join(",", form["playTime"], form["mode"], form["fontsize"], form["color"], date, form["pool"], user, id));
            d.InnerText = WebUtility.HtmlDecode(form["message"]);         // プラグインは HTML エンコードして送る
            video.AppendChild(d);
            return id;
        }

        private static void Send(Stream stream, string status, string type, byte[] body, string headers = "")
        {
            if (type != null)
            {
                headers = "Content-Type: " + type + "\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n" + headers;
            }
            byte[] head = Encoding.UTF8.GetBytes("HTTP/1.1 " + status + "\r\n" + headers + "\r\n");
            stream.Write(head, 0, head.Length);
            stream.Write(body, 0, body.Length);
            stream.Flush();
        }

        /// <summary>
        /// HTTP の要求(要求行、ヘッダー、本文)
        /// </summary>
        private class Request
        {
            public string Method;
            public string Target;
            public string Body = "";
            public Dictionary<string, string> Headers = new Dictionary<string, string>();

            public string Cookie(string name)
            {
                string header;
                if (Headers.TryGetValue("cookie", out header))
                {
                    foreach (string pair in header.Split(';'))
                    {
                        string[] kv = pair.Trim().Split('=');
                        if (kv[0] == name)
                        {
                            return kv[1];
                        }
                    }
                }
                return null;
            }
        }

        private static Request Read(Stream stream)
        {
            Request req = new Request();
            string[] line = ReadLine(stream).Split(' ');
            req.Method = line[0];
            req.Target = line[1];
            string header;
            while ((header = ReadLine(stream)).Length > 0)
            {
                int colon = header.IndexOf(':');
                req.Headers[header.Substring(0, colon).Trim().ToLowerInvariant()] = header.Substring(colon + 1).Trim();
            }
            string length;
            if (req.Headers.TryGetValue("content-length", out length))
            {
                byte[] body = new byte[int.Parse(length)];
                for (int read = 0, n; read < body.Length; read += n)
                {
                    if ((n = stream.Read(body, read, body.Length - read)) <= 0)
                    {
                        throw new EndOfStreamException();
                    }
                }
                req.Body = Encoding.UTF8.GetString(body);
            }
            return req;
        }

        private static string ReadLine(Stream stream)
        {
            List<byte> bytes = new List<byte>();
            int b;
            while ((b = stream.ReadByte()) != -1 && b != '\n')
            {
                bytes.Add((byte)b);
            }
            return Encoding.UTF8.GetString(bytes.ToArray()).TrimEnd('\r');
        }
    }
}
