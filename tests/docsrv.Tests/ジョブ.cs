/*
 * End-to-end tests for the document tracking server. Each test builds a サーバー in its own temporary
 * folder, optionally overriding config settings, starts it under mono and drives it with
 * pipe-separated UDP datagrams. Results are checked in the server log through WaitLog, in UDP
 * replies through Receive, in the saved table file, and in mail collected by the メールサーバ fixture,
 * which xUnit creates once for the class and shares among its tests. Each サーバー sits in a using
 * block, so its Dispose stops the processes and removes the folder even when an assertion fails.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace 電子文書管理サーバー.Tests
{
    /// <summary>
    /// ../shared/JOBS.md の十二のジョブを、利用者と同じく mono で起動したサーバーにデータグラムを送って確かめる。
    /// </summary>
    public class ジョブ : IClassFixture<メールサーバ>
    {
        /// <summary>
        /// Shared SMTP listener whose Maildir collects mail from every test in the class, so
        /// lookups filter by each server's port-specific address.
        /// </summary>
        readonly メールサーバ mail;

        public ジョブ(メールサーバ mail)
        {
            this.mail = mail;
        }

        /// <summary>
        /// Builds a table value in the form the server is expected to load from SavedRcvData.xml.
        /// It holds a sender prefix, the timestamp, host, CLIENT, version, putdocumentinfo, folder,
        /// name, comment and two empty trailing fields. The time argument lets a seeded entry be
        /// backdated.
        /// </summary>
        static string 登録(string host, string name, string comment, DateTime time)
        {
            return "127.0.0.1+2224|" + time.ToString("MM/dd HH:mm:ss") + "|" + host + @"|CLIENT|1.0|putdocumentinfo|\\fs01\docs|" + name + "|" + comment + "||";
        }

        [Fact]
        public void 起動_ログと開始メールと保存テーブルの読込と期限切れの削除()
        {
            using (サーバー s = new サーバー(("保存日数", "10")))
            {
                // Seeds the table before Start with keys of the form folder|name. With 保存日数 10,
                // the 20-day-old entry should be purged on load, which leaves 1 of 2.
                File.WriteAllText(Path.Combine(s.Folder, "SavedRcvData.xml"),
                    "<NewDataSet><RcvData><key>\\\\fs01\\docs|new.doc</key><value>" + 登録("pc01", "new.doc", "c", DateTime.Now) + "</value></RcvData>"
                    + "<RcvData><key>\\\\fs01\\docs|old.doc</key><value>" + 登録("pc01", "old.doc", "c", DateTime.Now.AddDays(-20)) + "</value></RcvData></NewDataSet>");
                s.Start();
                // The dictionary count is the last load message, so the earlier startup lines are
                // already in log when the wait returns.
                string log = s.WaitLog("dictionary set count was 1.");
                Assert.Contains("電子文書追跡管理サーバ version 1.0.0.0", log);
                Assert.Contains("port number " + s.受信ポート + " Using.", log);
                Assert.Contains("entry count in load file is 2.", log);
                Assert.Contains("purge count is 1.", log);
                Assert.Single(mail.メール(s.開始通知アドレス, 1));
            }
        }

        [Fact]
        public void ログイン_startとfinで数と名前が変わる()
        {
            using (サーバー s = new サーバー())
            {
                s.Start();
                // pc01 and pc02 log in and pc02 logs out, which should leave one login.
                s.Send("pc01|CLIENT|1.0|putLog|start");
                s.Send("pc02|CLIENT|1.0|putLog|start");
                s.Send("pc02|CLIENT|1.0|putLog|fin");
                s.Send("pc01|COMND|1.0|logincount");
                s.WaitLog("logined count are now 1.");
                s.Send("pc01|COMND|1.0|loginname");
                // loginname is expected to log the count line again, so the wait is for its second
                // occurrence; the names checked afterwards must show only pc01.
                string log = s.WaitLog("logined count are now 1.", 2);
                Assert.Contains("CLIENT pc01 ", log);
                Assert.DoesNotContain("CLIENT pc02 ", log);
            }
        }

        [Fact]
        public void 登録_WATCHは長いパスを追跡対象の短パスにする()
        {
            using (サーバー s = new サーバー())
            {
                s.Start();
                // The long path under \\fs01\docs should be shortened to the tracked short path,
                // upper-cased in the key. \\fs09\other matches no short path and is not stored, so
                // only one key is listed.
                s.Send(@"pc01|WATCH|1.0|putdocumentinfo|\\fs01\docs\2026\契約|a.doc|c1|c2|ID1");
                s.Send(@"pc01|WATCH|1.0|putdocumentinfo|\\fs09\other|b.doc|c1|c2|ID2");
                s.Send("pc01|COMND|1.0|listkey");
                string log = s.WaitLog("keys listing end");
                Assert.Contains(@"\\FS01\DOCS|a.doc", log);
                Assert.Contains("該当の短パスなし", log);
                Assert.Contains(" 1 keys listing end", log);
            }
        }

        [Fact]
        public void 登録_同じホストは更新し別のホストにはstatusofputで持ち主を返す()
        {
            using (サーバー s = new サーバー())
            {
                s.Start();
                s.Send(@"pc01|CLIENT|1.0|putdocumentinfo|\\fs01\docs|a.doc|c1|c2|ID1");
                // The same key from a different host: the server is expected to refuse the update
                // and reply to the sender with the owner's stored entry.
                s.Send(@"pc02|CLIENT|1.0|putdocumentinfo|\\fs01\docs|a.doc|x1|x2|ID1");
                // The reply begins with a timestamp prefix, so only its end is compared.
                Assert.EndsWith(@"|pc01|CLIENT|1.0|statusofput|\\fs01\docs|a.doc|c1|c2|ID1", s.Receive());
                // The owner may overwrite its own entry, so the list must show c9 and still only
                // one entry.
                s.Send(@"pc01|CLIENT|1.0|putdocumentinfo|\\fs01\docs|a.doc|c9|c2|ID1");
                s.Send("pc01|COMND|1.0|list");
                string log = s.WaitLog("entries listing end");
                // Appending NewLine makes the match run to the end of the listed line, so an extra
                // trailing field would fail it.
                Assert.Contains(@"|pc01|CLIENT|1.0|putdocumentinfo|\\fs01\docs|a.doc|c9|c2|ID1" + Environment.NewLine, log);
                Assert.Contains(" 1 entries listing end", log);
            }
        }

        [Fact]
        public void 照会_getdocumentinfoとgetdocumentname()
        {
            using (サーバー s = new サーバー())
            using (UdpClient watch = new UdpClient(new IPEndPoint(IPAddress.Loopback, s.暫定監視ポート)))
            {
                s.Start();
                string entry = @"|pc01|CLIENT|1.0|putdocumentinfo|\\fs01\docs|a.doc|c1|c2|ID1";
                // Substring drops the leading pipe because Send adds its own separator after the
                // timestamp.
                s.Send(entry.Substring(1));
                // A WATCH lookup from a subfolder path should find the entry registered on the
                // parent folder.
                s.Send(@"pc02|WATCH|1.0|getdocumentinfo|\\fs01\docs\sub|a.doc");
                Assert.EndsWith(entry, s.Receive(watch));
                s.Send(@"pc02|CLIENT|1.0|getdocumentinfo|\\fs01\docs|a.doc");
                // The CLIENT reply is not read from the socket; the test only waits for the entry
                // text to appear a second time in the log.
                s.WaitLog(entry, 2);
                // Lookup by the ID field; the reply goes back to the sender's socket.
                s.Send("pc02|CLIENT|1.0|getdocumentname|ID1");
                Assert.EndsWith(entry, s.Receive());
            }
        }

        [Fact]
        public void 変更_chgdocumentnameとreplacecomment()
        {
            using (サーバー s = new サーバー())
            {
                s.Start();
                s.Send(@"pc01|CLIENT|1.0|putdocumentinfo|\\fs01\docs|a.doc|c1|c2|ID1");
                s.Send(@"pc01|CLIENT|1.0|chgdocumentname|\\fs01\docs|a.doc|b.doc");
                // Renaming a name that is not in the table should log "not changed" and leave the
                // table unchanged.
                s.Send(@"pc01|CLIENT|1.0|chgdocumentname|\\fs01\docs|x.doc|y.doc");
                // replacecomment on b.doc with a subfolder path should match the renamed entry.
                // x.doc has no entry, which gives "no changable comment".
                s.Send(@"pc01|CLIENT|1.0|replacecomment|\\fs01\docs\sub|b.doc|new1|new2");
                s.Send(@"pc01|CLIENT|1.0|replacecomment|\\fs01\docs|x.doc|new1|new2");
                s.Send("pc01|COMND|1.0|list");
                string log = s.WaitLog("entries listing end");
                Assert.Contains("not changed", log);
                Assert.Contains("comment changed", log);
                Assert.Contains("no changable comment", log);
                // The one remaining entry has the new name, both new comments and ID1.
                Assert.Contains(@"|putdocumentinfo|\\fs01\docs|b.doc|new1|new2|ID1" + Environment.NewLine, log);
                Assert.Contains(" 1 entries listing end", log);
            }
        }

        [Fact]
        public void 削除_持ち主かCOMNDだけが消せて欄が足りなければ断る()
        {
            using (サーバー s = new サーバー())
            {
                s.Start();
                s.Send(@"pc01|CLIENT|1.0|putdocumentinfo|\\fs01\docs|a.doc|c1|c2|ID1");
                s.Send(@"pc01|CLIENT|1.0|putdocumentinfo|\\fs01\docs|b.doc|c1|c2|ID2");
                // pc02 is not the owner, x.doc does not exist, and the third datagram lacks the
                // name field. None of these removes an entry, so the count stays 2.
                s.Send(@"pc02|CLIENT|1.0|deldocumentinfo|\\fs01\docs|a.doc");
                s.Send(@"pc01|CLIENT|1.0|deldocumentinfo|\\fs01\docs|x.doc");
                s.Send(@"pc01|CLIENT|1.0|deldocumentinfo|\\fs01\docs");
                s.Send("pc01|COMND|1.0|count");
                string log = s.WaitLog("table entry count is");
                Assert.Contains("table entry count is 2", log);
                Assert.Contains("not deleted", log);
                Assert.Contains("deldocumentinfoのパラメータ不足です", log);
                // The owner deletes a.doc, and a COMND sender from an unrelated host deletes
                // b.doc, which empties the table.
                s.Send(@"pc01|CLIENT|1.0|deldocumentinfo|\\fs01\docs|a.doc");
                s.Send(@"pc09|COMND|1.0|deldocumentinfo|\\fs01\docs|b.doc");
                s.Send("pc01|COMND|1.0|count");
                // Waits for the second count line, because the first is still in the log.
                log = s.WaitLog("table entry count is", 2);
                Assert.Contains("table entry count is 0", log);
            }
        }

        [Fact]
        public void 確認_各コマンドと知らないコマンド()
        {
            using (サーバー s = new サーバー())
            {
                s.Start();
                // All commands go out at once. Waiting for the last, unknown command relies on the
                // server handling them in order, so the earlier replies are already logged.
                foreach (string command in new[] { "count", "list", "listkey", "version", "help", "stat", "hello" })
                {
                    s.Send("pc01|COMND|1.0|" + command);
                }
                string log = s.WaitLog("command case error!: hello");
                Assert.Contains("table entry count is 0", log);
                Assert.Contains(" 0 entries listing end", log);
                Assert.Contains(" 0 keys listing end", log);
                Assert.Contains("version is 1.0.0.0", log);
                Assert.Contains(" stat, terminate, abort, connect, disconnect", log);
                // The stat output is prefixed with the machine name.
                Assert.Contains(Environment.MachineName + " stat", log);
            }
        }

        [Fact]
        public void コマンドマネージャ_connectの間だけログが届く()
        {
            using (サーバー s = new サーバー())
            {
                s.Start();
                // After connect, the server should forward log lines to the sender's UDP endpoint.
                // Lines are read until the count reply arrives or a 5 s timeout returns null.
                s.Send("pc01|COMND|1.0|connect");
                s.Send("pc01|COMND|1.0|count");
                string line;
                do
                {
                    line = s.Receive();
                } while (line != null && line != "table entry count is 0");
                Assert.Equal("table entry count is 0", line);
                s.Send("pc01|COMND|1.0|disconnect");
                s.WaitLog("disconnected");
                // Drains datagrams sent before the disconnect took effect and stops after 500 ms
                // without any.
                while (s.Receive(null, 500) != null)
                {
                }
                s.Send("pc01|COMND|1.0|count");
                // The count reply still reaches the log, but no datagram may arrive.
                s.WaitLog("table entry count is 0", 2);
                Assert.Null(s.Receive(null, 500));
            }
        }

        [Fact]
        public void 保存_受信数とsaveで書き次の起動で読む()
        {
            // 保存までの受信数 2 sets the reception count that triggers an automatic save.
            using (サーバー s = new サーバー(("保存までの受信数", "2")))
            {
                s.Start();
                string saved = Path.Combine(s.Folder, "SavedRcvData.xml");
                s.Send(@"pc01|CLIENT|1.0|putdocumentinfo|\\fs01\docs|a.doc|c1|c2|ID1");
                s.Send(@"pc01|CLIENT|1.0|putdocumentinfo|\\fs01\docs|a.doc|c2|c2|ID1");
                s.Send(@"pc01|CLIENT|1.0|putdocumentinfo|\\fs01\docs|a.doc|c3|c2|ID1");
                s.Send("pc01|COMND|1.0|count");
                s.WaitLog("table entry count is 1");
                // After three puts of one key no save file exists yet; the fourth put triggers a
                // save that holds the c4 comment.
                Assert.False(File.Exists(saved));
                s.Send(@"pc01|CLIENT|1.0|putdocumentinfo|\\fs01\docs|a.doc|c4|c2|ID1");
                s.WaitLog("saved. entry count was 1.");
                Assert.Contains("a.doc|c4|", File.ReadAllText(saved));
                s.Send(@"pc01|CLIENT|1.0|putdocumentinfo|\\fs01\docs|b.doc|c1|c2|ID2");
                // save writes the table at once, without waiting for the reception count.
                s.Send("pc01|COMND|1.0|save");
                s.WaitLog("saved. entry count was 2.");
                // Terminate followed by Start in the same folder reloads the saved file, so both
                // entries come back.
                Assert.True(s.Terminate());
                s.Start();
                string log = s.WaitLog("dictionary set count was 2.");
                Assert.Contains("entry count in load file is 2.", log);
            }
        }

        [Fact]
        public void パージ_保存日数を過ぎた登録を消す()
        {
            using (サーバー s = new サーバー(("保存日数", "10")))
            {
                s.Start();
                // Sent with a timestamp 20 days back, which is older than 保存日数 10, so purge
                // removes only old.doc.
                s.Send(@"pc01|CLIENT|1.0|putdocumentinfo|\\fs01\docs|old.doc|c1|c2|ID1", DateTime.Now.AddDays(-20));
                s.Send(@"pc01|CLIENT|1.0|putdocumentinfo|\\fs01\docs|new.doc|c1|c2|ID2");
                s.Send("pc01|COMND|1.0|purge");
                string log = s.WaitLog("dictionary entry count is");
                Assert.Contains("purge count is 1.", log);
                Assert.Contains("dictionary entry count is 1.", log);
            }
        }

        [Fact]
        public void ログ_今月のファイルに移り保存月数前のものを消す()
        {
            using (サーバー s = new サーバー(("ログ保存月数", "3")))
            {
                // With ログ保存月数 3, the log from three months back must be deleted at startup and the
                // one from two months back kept.
                string expired = Path.Combine(s.Folder, "messageLog" + DateTime.Today.AddMonths(-3).ToString("yyyyMM") + ".TXT");
                string kept = Path.Combine(s.Folder, "messageLog" + DateTime.Today.AddMonths(-2).ToString("yyyyMM") + ".TXT");
                File.WriteAllText(expired, "old");
                File.WriteAllText(kept, "old");
                s.Start();
                Assert.Contains("電子文書追跡管理サーバ version", s.Log());
                Assert.False(File.Exists(expired));
                Assert.True(File.Exists(kept));
                // No log file with a zero year-month may be created.
                Assert.False(File.Exists(Path.Combine(s.Folder, "messageLog000000.TXT")));
            }
        }

        [Fact]
        public void 終了_terminateは変更を保存して終わる()
        {
            using (サーバー s = new サーバー())
            {
                s.Start();
                s.Send(@"pc01|CLIENT|1.0|putdocumentinfo|\\fs01\docs|a.doc|c1|c2|ID1");
                s.Send(@"pc01|CLIENT|1.0|putdocumentinfo|\\fs01\docs|a.doc|c9|c2|ID1");
                // terminate saves the changed entry before exiting, so the file must hold the c9
                // update.
                Assert.True(s.Terminate());
                Assert.Contains("a.doc|c9|", File.ReadAllText(Path.Combine(s.Folder, "SavedRcvData.xml")));
                string log = s.Log();
                Assert.Contains("saved. entry count was 1.", log);
                // Ending with the finish line shows nothing was logged after the main thread
                // ended.
                Assert.EndsWith("main thread finished." + Environment.NewLine, log);
            }
        }

        [Fact]
        public void 障害_abortは保存し障害メールを送り15秒後に再起動する()
        {
            using (サーバー s = new サーバー())
            {
                s.Start();
                s.Send(@"pc01|CLIENT|1.0|putdocumentinfo|\\fs01\docs|a.doc|c1|c2|ID1");
                s.Send(@"pc01|CLIENT|1.0|putdocumentinfo|\\fs01\docs|a.doc|c9|c2|ID1");
                // abort should save the table, mail the failure address and restart the server in
                // the same folder.
                s.Send("pc01|COMND|1.0|abort");
                Assert.Single(mail.メール(s.障害通知アドレス, 1));
                // The 40 s timeout allows for the restart delay. A second start marker shows that
                // the restarted server is receiving.
                string log = s.WaitLog("receiving thread started.", 2, 40);
                Assert.Contains("table saved before error fin.", log);
                Assert.Contains("上記エラーが発生したためリスタートします。", log);
                s.Send("pc01|COMND|1.0|list");
                log = s.WaitLog("entries listing end");
                // The restarted server reloads the table saved before the abort, so the c9 update
                // is listed.
                Assert.Contains("dictionary set count was 1.", log);
                Assert.Contains("a.doc|c9|", log);
                // One start mail from each run, and still only one failure mail.
                Assert.Equal(2, mail.メール(s.開始通知アドレス, 2).Count);
                Assert.Single(mail.メール(s.障害通知アドレス, 1));
                Assert.True(s.Terminate());
            }
        }
    }
}
