/*
 * Runs the document server and a mail listener as separate processes so tests can drive the server
 * and watch what it does. メールサーバ starts a local aiosmtpd SMTP listener that stores each message as
 * a file in a temporary Maildir. サーバー copies the built server into its own temporary folder,
 * rewrites its config with free ports and port-specific notification addresses, runs it under mono
 * and exchanges UDP datagrams with it. Tests read the results from the server's monthly log file,
 * which WaitLog polls while sending flush commands. The assembly attribute runs the tests one at a
 * time, since they share one SMTP port and Dispose kills processes by folder path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace 電子文書管理サーバー.Tests
{
    /// <summary>
    /// メールサーバの代わり: Debian の python3-aiosmtpd を 127.0.0.2:25 で起動し、届いたメールを Maildir に置く。
    /// (README の起動例の aiosmtpd は localhost:25 で待つので、アドレスを分けて重ならないようにしている)
    /// </summary>
    public class メールサーバ : IDisposable
    {
        public const string アドレス = "127.0.0.2";
        /// <summary>
        /// Temporary root that Dispose deletes with everything in it, the Maildir included.
        /// </summary>
        readonly string folder = Directory.CreateTempSubdirectory("docsrv-mail").FullName;
        readonly string maildir;
        readonly Process process;

        public メールサーバ()
        {
            maildir = Path.Combine(folder, "Maildir"); // Maildir は無いフォルダにだけ new, cur, tmp を作る
            // aiosmtpd's Mailbox handler stores each received message as a separate file under
            // maildir/new, which is the folder メール reads.
            process = Process.Start("/usr/bin/python3", "-m aiosmtpd -n -l " + アドレス + ":25 -c aiosmtpd.handlers.Mailbox " + maildir);
            // Polls up to 100 times at 100 ms (about 10 s) until a TCP connect succeeds, so no
            // test sends mail before the listener accepts connections.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    new TcpClient(アドレス, 25).Dispose();
                    return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            throw new InvalidOperationException("aiosmtpd did not start on " + アドレス + ":25");
        }

        /// <summary>to 宛てのメールが count 通になるまで待って、届いたものを返す。</summary>
        public List<string> メール(string to, int count)
        {
            // Each pass rereads every file in new and keeps those whose text contains a To line
            // with the address. Polling lasts at most 200 × 100 ms (20 s), and the list comes back
            // even when it holds fewer than count mails, so callers assert on its size.
            List<string> mails = new List<string>();
            string box = Path.Combine(maildir, "new");
            for (int i = 0; i < 200 && mails.Count < count; i++)
            {
                Thread.Sleep(100);
                // new may not exist until the first mail arrives; until then the previous, empty
                // list is kept.
                mails = Directory.Exists(box) ? Directory.GetFiles(box).Select(File.ReadAllText).Where(m => m.Contains("To: " + to)).ToList() : mails;
            }
            return mails;
        }

        public void Dispose()
        {
            // Stops the listener before the folder is deleted, so no mail file is written during
            // the delete.
            process.Kill();
            process.WaitForExit();
            Directory.Delete(folder, true);
        }
    }

    /// <summary>
    /// ビルドした docsrv.exe を一時フォルダに写し、テスト用の docsrv.exe.config で mono で起動する。
    /// </summary>
    public sealed class サーバー : IDisposable
    {
        /// <summary>
        /// Folder of the built server, taken from the assembly metadata entry keyed "docsrv"; First
        /// throws if the test assembly has no such entry.
        /// </summary>
        static readonly string ビルド出力 = typeof(サーバー).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "docsrv").Value;

        public readonly string Folder = Directory.CreateTempSubdirectory("docsrv").FullName;
        /// <summary>
        /// Both ports come from 空きポート, so each instance gets ports that were unused when it was
        /// constructed.
        /// </summary>
        public readonly int 受信ポート = 空きポート();
        public readonly int 暫定監視ポート = 空きポート();
        /// <summary>
        /// Sender for every command. Its ephemeral loopback port is where the server's direct
        /// replies arrive, and Receive reads from it by default.
        /// </summary>
        public readonly UdpClient Client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        /// <summary>
        /// Both notification addresses contain 受信ポート, so mail from different server instances can
        /// be told apart in the shared Maildir.
        /// </summary>
        public string 開始通知アドレス { get { return "start" + 受信ポート + "@mailhost.example"; } }
        public string 障害通知アドレス { get { return "failure" + 受信ポート + "@mailhost.example"; } }
        Process process;

        static サーバー()
        {
            // Registers the code page provider, which Encoding.GetEncoding(932) in Log requires
            // because .NET Core has only a few encodings without it.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        public サーバー(params (string name, string value)[] settings)
        {
            // Copies only the top-level files of the build output.
            foreach (string file in Directory.GetFiles(ビルド出力))
            {
                File.Copy(file, Path.Combine(Folder, Path.GetFileName(file)));
            }
            // Defaults for every instance; a pair in settings replaces a default or adds a setting
            // by name.
            Dictionary<string, string> values = new Dictionary<string, string>
            {
                ["受信ポート"] = 受信ポート.ToString(),
                ["暫定監視ポート"] = 暫定監視ポート.ToString(),
                ["メールサーバ"] = メールサーバ.アドレス,
                ["開始通知アドレス"] = 開始通知アドレス,
                ["障害通知アドレス"] = 障害通知アドレス,
            };
            foreach ((string name, string value) in settings)
            {
                values[name] = value;
            }
            string config = Path.Combine(Folder, "docsrv.exe.config");
            XDocument doc = XDocument.Load(config);
            // Each setting element whose name attribute has a value gets its value element's text
            // replaced. Names that do not appear in the config are ignored.
            foreach (XElement setting in doc.Descendants("setting"))
            {
                if (values.TryGetValue((string)setting.Attribute("name"), out string value))
                {
                    setting.Element("value").Value = value;
                }
            }
            doc.Save(config);
        }

        /// <summary>起動して、受信スレッドが動き出したことをログで確かめる。</summary>
        public void Start()
        {
            // Counts the marker already in the log first. After a restart in the same folder,
            // which keeps the same monthly log, Start then waits for one new occurrence instead of
            // returning on the old one.
            int started = 回数(Log(), "receiving thread started.");
            process = Process.Start(new ProcessStartInfo("mono", Path.Combine(Folder, "docsrv.exe")) { WorkingDirectory = Folder });
            WaitLog("receiving thread started.", started + 1);
        }

        /// <summary>"host|kind|version|command|…" に時刻を付けて送る。</summary>
        public void Send(string message, DateTime? time = null)
        {
            // Prepends the server's timestamp field. A past time lets a test create entries that
            // are already older than the retention period.
            byte[] bytes = Encoding.UTF8.GetBytes((time ?? DateTime.Now).ToString("MM/dd HH:mm:ss") + "|" + message);
            Client.Send(bytes, bytes.Length, new IPEndPoint(IPAddress.Loopback, 受信ポート));
        }

        public string Receive(UdpClient client = null, int milliseconds = 5000)
        {
            client = client ?? Client;
            // On timeout Receive throws SocketException, and the catch turns that into null so
            // callers can loop until no more datagrams arrive.
            client.Client.ReceiveTimeout = milliseconds;
            try
            {
                IPEndPoint from = null;
                return Encoding.UTF8.GetString(client.Receive(ref from));
            }
            catch (SocketException)
            {
                return null;
            }
        }

        public string Log()
        {
            // The file name uses today's year and month as yyyyMM. The method returns empty text
            // until the server has created the file.
            string path = Path.Combine(Folder, "messageLog" + DateTime.Today.ToString("yyyyMM") + ".TXT");
            if (!File.Exists(path)) return "";
            // Shared read, write and delete access let the log be read without blocking the
            // running server; the text is decoded as code page 932.
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (StreamReader reader = new StreamReader(stream, Encoding.GetEncoding(932)))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>flush を送りながら、text がログに times 回出るまで待つ。</summary>
        public string WaitLog(string text, int times = 1, int seconds = 15)
        {
            string log = "";
            // Polls every 100 ms until the deadline. Each pass sends flush first, so the server
            // writes out buffered log lines before the file is read.
            for (DateTime end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(100))
            {
                Send("pc01|COMND|1.0|flush");
                log = Log();
                if (回数(log, text) >= times) return log;
            }
            // Assert.Fail throws with the last log read, so the return after it is not reached.
            Assert.Fail("'" + text + "' x" + times + " not in the log:" + Environment.NewLine + log);
            return log;
        }

        static int 回数(string log, string text)
        {
            // Counts non-overlapping occurrences from the length that Replace removes: log "ab-ab"
            // with text "ab" gives (5 − 1) / 2 = 2.
            return (log.Length - log.Replace(text, "").Length) / text.Length;
        }

        /// <summary>terminate を送り、サーバーがログを閉じるまで待って、起動したプロセスが終わったかを返す。</summary>
        public bool Terminate()
        {
            // Counts the end marker first, as Start does, so a second Terminate in one folder
            // waits for a new marker. Returns false if the process is still running 10 s after the
            // marker appears.
            int finished = 回数(Log(), "main thread finished.");
            Send("pc01|COMND|1.0|terminate");
            WaitLog("main thread finished.", finished + 1);
            return process.WaitForExit(10000);
        }

        public void Dispose()
        {
            // 失敗したテストが残したもの (abort 後に再起動したものも) を終わらせる
            Send("pc01|COMND|1.0|terminate");
            // process is null when Start was never called.
            process?.WaitForExit(10000);
            // Kills every process whose command line contains this folder's path, which reaches
            // processes that the process field does not hold.
            Process.Start("pkill", "-f " + Folder).WaitForExit();
            Client.Dispose();
            Directory.Delete(Folder, true);
        }

        static int 空きポート()
        {
            // Binding to port 0 lets the OS choose a free port. The port is read and the socket is
            // closed on return, so the server can bind that port.
            using (UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                return ((IPEndPoint)udp.Client.LocalEndPoint).Port;
            }
        }
    }
}
