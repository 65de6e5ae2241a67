/*
 * Runs the server as two threads joined by a queue: messagereceive reads UDP datagrams, prefixes
 * each with the sender's "address+port" and queues it, and procedure dequeues them one at a time
 * and passes them to コマンド処理. Document records live in the Dic dictionary, keyed "path|name"; the
 * DataSet ds is used only to load, prune and write them to SavedRcvData.xml. The save and purge
 * timers do not touch that state themselves but send "save" and "purge" datagrams to the server's
 * own port, so every change happens on the process thread. A normal stop goes through 終了要求, and a
 * fatal error goes through errorcall, which restarts the application.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.IO;
using System.Diagnostics;
using System.Data;
using System.Reflection;

namespace 電子文書管理サーバー {
    class mainprocess {
        readonly int 受信ポート = 電子文書管理サーバー.Properties.Settings.Default.受信ポート;
        readonly string 暫定監視ポート = 電子文書管理サーバー.Properties.Settings.Default.暫定監視ポート;


        /// <summary>
        /// Number of counted changes that may pile up before the process thread writes the table to
        /// disk.
        /// </summary>
        readonly int 保存までの受信数 = 電子文書管理サーバー.Properties.Settings.Default.保存までの受信数;
        /// <summary>
        /// Kept as text and parsed as a whole number of days each time records are pruned.
        /// </summary>
        readonly string 保存日数 = 電子文書管理サーバー.Properties.Settings.Default.保存日数;
        readonly int ログ保存月数 = 電子文書管理サーバー.Properties.Settings.Default.ログ保存月数;
        readonly int パージ時刻 = 電子文書管理サーバー.Properties.Settings.Default.パージ時刻;
        readonly string 開始通知アドレス = 電子文書管理サーバー.Properties.Settings.Default.開始通知アドレス;
        readonly string 障害通知アドレス = 電子文書管理サーバー.Properties.Settings.Default.障害通知アドレス;
        readonly int 保存間隔_分 = 電子文書管理サーバー.Properties.Settings.Default.保存間隔_分;

        private string version;
         

        /// <summary>
        /// Hand-off from the receiving thread to the process thread; each item is
        /// "address+port|datagram text" and is enqueued and dequeued under a lock on the queue
        /// itself.
        /// </summary>
        private Queue<string> que = new Queue<string>();
        /// <summary>
        /// Set after every enqueue and at shutdown so that a waiting process thread wakes up and
        /// checks the queue and the done flag again.
        /// </summary>
        private AutoResetEvent dataEvent = new AutoResetEvent(false);
        private string rectext;
        private string command;
        private IPEndPoint endPoint = new IPEndPoint(IPAddress.Any, 0);
        private string hostname = Environment.MachineName;
        private Thread procedurethread;
        private Thread messagethread;
        /// <summary>
        /// Tracks logged-in clients: the key is sender type and host name, and the value is the
        /// timestamp and version from the "putLog start" message.
        /// </summary>
        private Dictionary<string, string> logined = new Dictionary<string, string>();
        /// <summary>
        /// Volatile because the receiving and process threads both loop on it while 終了要求 or
        /// errorcall sets it.
        /// </summary>
        private volatile bool done;
        private UdpClient UDP;
        private FileStream stm;
        private StreamWriter w;
        /// <summary>
        /// Counts changes since the last save; saveTable runs once it exceeds 保存までの受信数, and the
        /// timer and errorcall save only when it is above zero.
        /// </summary>
        private int 更新cnt = 0;

        private DataSet ds = new DataSet();
        private string savedtable;



        /// <summary>
        /// Live record store: the key is "path|name", and the value is the whole pipe-separated
        /// message, whose field 0 is the sender endpoint.
        /// </summary>
        private Dictionary<string, string> Dic = new Dictionary<string, string>();

        
        private Mutex objMutex;
        private TimerCallback SaveCallback;
        private Timer SaveTimer;
        
        private TimerCallback PurgeCallback;
        private Timer PurgeTimer;

        /// <summary>
        /// When set by the "connect" command, every log line is also sent to connectedRemotePoint.
        /// </summary>
        private bool connected = false;
        string myEndPoint;

        ShortPathList sht;
        private string quetext;
        private string connectedRemotePoint;



        /// <summary>
        /// Starts the server and blocks until the receiving thread ends, then closes the log and
        /// the mutex.
        /// </summary>
        public void main_p()
        {
            objMutex = new Mutex(false, "docsrv");
            // The named mutex "docsrv" allows one running instance; a second instance waits a
            // second and returns without doing anything.
            if (objMutex.WaitOne(0, false)==false)
            {
                Thread.Sleep(1000); //二重起動防止　スリープが必要
                return;
            }

            

            
            
            // Log
            stm = new FileStream(AppDomain.CurrentDomain.BaseDirectory + "messageLog000000.TXT", FileMode.Append);
            // The startup log file name ends in "000000", so the first log call never matches the
            // current year-month and switches at once to the monthly file.
            w = new StreamWriter(stm, Encoding.GetEncoding("Shift-Jis"));
            savedtable = AppDomain.CurrentDomain.BaseDirectory + "SavedRcvData.xml";
            version = Assembly.GetExecutingAssembly().GetName().Version.ToString();


            

            
            log("{0}電子文書追跡管理サーバ version {1} {2}",Environment.NewLine,version,DateTime.Now);
            
            log("port number {0} Using.",受信ポート);
            procedurethread = new Thread(procedure);
            procedurethread.Start(); // 通信処理用

            
            // Timer callbacks send commands to this address, so they are queued and run on the
            // process thread like any other message.
            myEndPoint = "localhost+" + 受信ポート;

            UDP = new UdpClient(受信ポート);
            

            messagethread = new Thread(messagereceive);
            messagethread.Priority = ThreadPriority.AboveNormal;
            messagethread.Start(); // 通信受信用

            // Both timers start after the receiving thread, because their callbacks send through
            // the UDP socket.
            setPurgeTimer();
            setSaveTimer();

            List<string> tos = new List<string> { 開始通知アドレス };
            メール.send(tos, "文書追跡管理サーバ開始", "" + Environment.NewLine);
            // The receiving thread joins the process thread before it ends, so when this returns
            // both threads have finished.
            messagethread.Join();
            log("main thread finished.");
            w.Close();
            stm.Close();
            objMutex.Close();
            Thread.Sleep(500);
        }

        private void setSaveTimer()
        {
            
            SaveCallback = new TimerCallback(SaveRoutine);
            // The interval setting is in minutes and is also used as the first delay; 10 gives
            // 600000 ms.
            SaveTimer = new System.Threading.Timer(SaveCallback, null, 保存間隔_分 * 60 * 1000, 保存間隔_分 * 60 * 1000);

        }

        private void SaveRoutine(object state)
        {
            
            // With no unsaved changes no message is sent; otherwise the "save" command makes the
            // process thread save right after handling it.
            if (更新cnt > 0)
            {

                // Uses the same field layout as client messages: timestamp, host, sender type
                // SERVR, version, command.
                udpsend(myEndPoint, DateTime.Now.ToString("MM/dd HH:mm:ss") + "|" + hostname + "|SERVR|" + version + "|save");
            }
        }

        private void setPurgeTimer()
        {
            PurgeCallback = new TimerCallback(PurgeRoutine);
            int temp;
            DateTime dttmp = DateTime.Now;
            dttmp = dttmp.AddDays(1).Date;
            // Delay until the next midnight plus パージ時刻 hours, then repeated every 24 hours: with
            // パージ時刻 = 3 at 22:00 the first purge is 5 hours later. Even at 01:00 the next midnight
            // is used, so the first purge comes 26 hours later.
            temp = Convert.ToInt32(dttmp.AddHours(パージ時刻).Subtract(DateTime.Now).TotalMilliseconds);
            PurgeTimer = new System.Threading.Timer(PurgeCallback, null, temp, 1000 * 60 * 60 * 24);
        }



        private void PurgeRoutine(object state)
        {
            udpsend(myEndPoint, DateTime.Now.ToString("MM/dd HH:mm:ss") + "|" + hostname + "|SERVR|" + version + "|purge");
        }

        /// <summary>
        /// Receiving thread: queues each datagram and signals the process thread, and on exit wakes
        /// that thread and waits for it to finish.
        /// </summary>
        public void messagereceive()
        {
            try
            {
                log("receiving thread started.");

                done = false;

                UDP.EnableBroadcast = true;

                while (!done)
                {
                    try
                    {
                        // Reset before each call; Receive fills in the sender's address and port.
                        endPoint.Address = IPAddress.Any;
                        endPoint.Port = 0;
                        Byte[] rcvBytes = UDP.Receive(ref endPoint);
                        rectext = Encoding.UTF8.GetString(rcvBytes, 0, rcvBytes.Length);

                        lock (que)
                        {
                            // Putting the sender endpoint first makes it field 0, which replies
                            // and the "connect" command use as the target.
                            que.Enqueue(endPoint.Address.ToString() + "+" + endPoint.Port.ToString() + "|" + rectext);
                        }
                        dataEvent.Set();
                    }
                    catch (SocketException e)
                    {
                        log("udp recieve ERROR " + e.Message + " " + e.ErrorCode);
                        // A failed receive does not end the loop; once 終了要求 has set done and
                        // closed the socket, the loop ends at its next check.
                        continue;
                    }
                }
                done = true;
                connected = false;
                // Wakes the process thread in case it is waiting on an empty queue, so it can see
                // done and finish before the Join.
                dataEvent.Set();
                procedurethread.Join();
                log("receiving thread finished.");
            }
            catch (Exception e)
            {
                errorcall(e);
            }
        }

        /// <summary>
        /// 通信処理実行スレッド
        /// </summary>
        private void procedure()
        {
            // Process thread: restores saved records, then handles queued messages in arrival
            // order until done is set.
            log("process thread started.");

            sht = ShortPathList.createInstance();

            if (File.Exists(savedtable))
            {
                // Stored records are pruned of expired entries before they are copied into Dic, so
                // stale documents never reach memory.
                ds.ReadXml(savedtable);
                if (ds.Tables.Count > 0)
                {
                    log("entry count in load file is {0}.", ds.Tables[0].Rows.Count);

                    
                    log("purge count is {0}.", 期限超過分削除inDS().ToString());
                    

                    datasetToDic();
                    log("dictionary set count was {0}.", Dic.Count);
                }
                else
                {
                    // A file without tables, like a missing file, gets an empty "RcvData" table
                    // with key and value columns, which dicToDS and saveTable rely on as
                    // Tables[0].
                    DataTable dt = new DataTable("RcvData");
                    ds.Tables.Add(dt);
                    dt.Columns.Add("key");
                    dt.Columns.Add("value");
                }

            }
            else
            {
                DataTable dt = new DataTable("RcvData");
                ds.Tables.Add(dt);
                dt.Columns.Add("key");
                dt.Columns.Add("value");
            }

            try
            {
                while (!done)
                {
                    if (que.Count == 0)
                    {
                        // AutoResetEvent wakes one wait per Set, and the loop checks the queue
                        // again after each wake-up.
                        dataEvent.WaitOne();
                    }
                    else
                    {
                        lock (que)
                        {
                            quetext = que.Dequeue();
                        }
                        log("⇒{0}", quetext);
                        コマンド処理(quetext);

                        // The done clause makes a terminate command write pending changes before
                        // the loop exits.
                        if (更新cnt > 保存までの受信数 || (done==true && 更新cnt>0))
                        {
                            saveTable();
                            更新cnt = 0;
                        }
                    }

                }
                log("process thread finished.");
            }
            catch (Exception e)
            {
                errorcall(e);
            }
        }
        /// <summary>
        /// Fields are split on "|": 0 sender endpoint, 1 timestamp, 2 host name, 3 sender type
        /// (WATCH, COMND, SERVR and so on), 4 version, 5 command, and command arguments from 6 on.
        /// </summary>
        private void コマンド処理(string quetext)
        {
            string[] t = quetext.Split('|');
            string d;
            string e;
            string h;
            string[] v;

            // A message with fewer than six fields throws here, and the process thread's catch
            // turns that into errorcall and a restart.
            command = t[5];

            switch (command)
            {
                // Field 6 is "start" or "fin"; a duplicate start or an unknown fin changes
                // nothing, and the empty catch drops messages that are missing field 6.
                case "putLog":
                    try
                    {
                        if (t[6] == "start")
                        {
                            if (logined.ContainsKey(t[3] + " " + t[2]) == false)
                            {
                                logined.Add(t[3] + " " + t[2], t[1] + " " + t[4]);
                            }
                        }
                        else if (t[6] == "fin")
                        {
                            if (logined.ContainsKey(t[3] + " " + t[2]) == true)
                            {
                                logined.Remove(t[3] + " " + t[2]);
                            }
                        }

                    }
                    catch
                    {

                    }
                    break;
                case "logincount":
                    log("logined count are now {0}.", logined.Count);
                    break;
                case "loginname":
                    if (logined.Count == 0)
                    {
                        log("no logined now");
                    }
                    else
                    {
                        foreach (string key in logined.Keys)
                        {
                            log(key + " " + logined[key]);
                        }
                        log("logined count are now {0}.", logined.Count);
                    }

                    break;
                // WATCH senders have their path cut to a configured short path and always
                // overwrite. Other senders may replace a record only when they come from the host
                // that stored it, and a new record from them is added without counting toward a
                // save.
                case "putdocumentinfo":
                    if (t[3] == "WATCH")
                    {
                        
                        // The stored key and record both hold the short path, so later lookups
                        // must use the same short form.
                        t[6] = sht.toShortPath(t[6]);
                        if (t[6] == "")
                        {
                            log("該当の短パスなし");
                            break;
                        }
                            
                        d = t[6] + "|" + t[7];
                        try
                        {
                            // Add throws on an existing key, and the catch then overwrites it, so
                            // the latest WATCH report wins; this branch does not count toward a
                            // save.
                            Dic.Add(d, deSplit(t, "|"));
                        }
                        catch
                        {
                            Dic[d] = deSplit(t, "|");
                        }

                    }
                    else
                    {
                        d = t[6] + "|" + t[7];
                        if (Dic.ContainsKey(d))
                        {
                            // Field 2 of the stored record is the host that stored it.
                            if (Dic[d].Split('|')[2] == t[2])
                            {
                                Dic[d] = quetext;
                                更新cnt++;
                            }
                            else
                            {

                                e = Dic[d];
                                e = e.Replace("putdocumentinfo", "statusofput");
                                // The other host gets the current record back with its command
                                // renamed to statusofput and its endpoint field removed.
                                udpsend(t[0],e.Substring(e.IndexOf("|")+1));
                            }
                        }
                        else
                        {
                            Dic.Add(d, quetext);
                        }
                    }
                    break;
                // A key matches when its path equals field 6 or is a parent folder of it: key path
                // "A" matches "A" and "A\sub". The name must also equal field 7. Only the first
                // match in dictionary order is used.
                case "getdocumentinfo":
                    
                    foreach (string key in Dic.Keys)
                    {
                        if (t[6] == key.Split('|')[0] || t[6].StartsWith(key.Split('|')[0] + @"\"))
                        {
                            if (t[7] == key.Split('|')[1])
                            {
                                e = Dic[key];
                                if (t[3]=="WATCH")
                                {
                                    // Replies to WATCH senders go to the configured 暫定監視ポート on the
                                    // sender's address, except when the sender's port is 2224.
                                    if(t[0].Split('+')[1] != "2224")
                                    {
                                        t[0] = t[0].Split('+')[0] + "+" + 暫定監視ポート;
                                    }
                                        
                                    udpsend(t[0], e.Substring(e.IndexOf("|") + 1));
                                }
                                else
                                {
                                    log(e);
                                }
                                break;
                            }


                        }
                    }
                    break;
                case "deldocumentinfo":
                    // Needs at least eight fields; the entry is removed when the sender's host
                    // stored it or the sender type is COMND, and a host mismatch removes nothing
                    // and logs nothing.
                    if (t.Length > 7)
                    {
                        d = t[6] + "|" + t[7];
                        if (Dic.ContainsKey(d))
                        {
                            if (Dic[d].Split('|')[2] == t[2] || t[3] == "COMND")
                            {
                                Dic.Remove(t[6] + "|" + t[7]);
                                log("deleted");
                                更新cnt++;
                            }
                        }
                        else
                        {
                            log("not deleted ");
                        }
                    }
                    else
                    {
                        log("deldocumentinfoのパラメータ不足です");
                    }
                    

                    break;
                // The record is re-keyed as "path|new name", and every occurrence of the old name
                // in the record text is replaced. If the new key already exists, the removed entry
                // is not added back and only the log line shows it.
                case "chgdocumentname":
                    bool flg = false;
                    foreach (string key in Dic.Keys)
                    {
                        if (t[6] == key.Split('|')[0] || t[6].StartsWith(key.Split('|')[0] + @"\"))
                        {
                            if (t[7] == key.Split('|')[1])
                            {
                                flg = true;
                                h = Dic[key];
                                Dic.Remove(key);
                                try
                                {
                                    Dic.Add(key.Split('|')[0] + "|" + t[8], h.Replace(t[7], t[8]));
                                }
                                catch (ArgumentException)
                                {
                                    log("duplicate key = " + key.Split('|')[0] + "|" + t[8]);
                                }
                                
                                更新cnt++;
                                log("changed");
                                // Leaving the loop right after changing Dic is needed, because
                                // continuing a foreach over a dictionary after changing it throws.
                                break;
                            }
                        }
                    }
                    if (flg == false) log("not changed");
                    break;
                // Finds the first record whose field 10 is non-empty and equal to field 6 of the
                // request, and sends it back without its endpoint field.
                case "getdocumentname":
                    foreach (string value in Dic.Values)
                    {
                        if (value.Split('|').Length > 10)
                        {
                            if ("" != value.Split('|')[10] && t[6] == value.Split('|')[10])
                            {
                                udpsend(t[0],value.Substring(value.IndexOf("|") + 1));
                                break;
                            }
                        }
                        
                    }
                    break;
                case "replacecomment":
                    flg = false;
                    foreach (string key in Dic.Keys)
                    {
                        if (t[6] == key.Split('|')[0] || t[6].StartsWith(key.Split('|')[0] + @"\"))
                        {
                            if (t[7] == key.Split('|')[1])
                            {
                                flg = true;
                                h = Dic[key];
                                v = h.Split('|');
                                // Fields 8 and 9 of the stored record are overwritten with fields
                                // 8 and 9 of the request; the key is unchanged.
                                v[8] = t[8];
                                v[9] = t[9];
                                Dic[key] = string.Join(@"|", v);
                                更新cnt++;
                                log("comment changed");
                                break;
                            }
                        }
                    }
                    if (flg == false) log("no changable comment ");
                    break;
                case "count":
                    log("table entry count is {0}", Dic.Count);
                    break;
                case "version":
                    log("version is {0}", version);
                    break;
                case "help":
                    log(" stat, terminate, abort, connect, disconnect, list, listkey, count, save, help, deldocumentinfo ff|nn, logincount, loginname, flush, version, purge");
                    break;
                case "abort":
                    log("{0} {1} aborted", DateTime.Now.ToString("MM/dd HH:mm:ss"), hostname);
                    // The exception leaves procedure's loop, so the server goes through errorcall:
                    // it saves, sends mail and restarts.
                    throw new Exception("abort");
                case "list":
                    foreach (string value in Dic.Values)
                    {
                        log("{0}", value);
                    }
                    log("");
                    log(" {0} entries listing end", Dic.Count);
                    break;
                case "listkey":
                    foreach (string key in Dic.Keys)
                    {
                        log("{0}", key);
                    }
                    log("");
                    log(" {0} keys listing end", Dic.Count);
                    break;
                case "stat":
                    log("{0} {1} stat", DateTime.Now.ToString("MM/dd HH:mm:ss"), hostname);
                    break;
                // Remembers the sender's endpoint so that log output from this point on is also
                // sent there.
                case "connect":
                    connected = true;
                    connectedRemotePoint = t[0];
                    log("{0} {1} connected", DateTime.Now.ToString("MM/dd HH:mm:ss"), hostname);
                    break;
                case "disconnect":
                    log("{0} {1} disconnected", DateTime.Now.ToString("MM/dd HH:mm:ss"), hostname);
                    connected = false;
                    break;
                // After this returns, procedure saves any pending changes in the same pass because
                // done is now true.
                case "terminate":
                    log("{0} {1} terminated", DateTime.Now.ToString("MM/dd HH:mm:ss"), hostname);
                    終了要求();
                    break;
                case "save":
                    // Pushes the counter over the threshold so that the check right after this
                    // command saves the table and resets the counter.
                    更新cnt = 保存までの受信数 + 1;
                    break;
                case "flush":
                    w.Flush();
                    break;
                case "purge":
                    // Pruning works on the DataSet, so the dictionary is copied out, pruned and
                    // read back in.
                    dicToDS();
                    log("purge count is {0}.", 期限超過分削除inDS().ToString());
                    datasetToDic();
                    log("dictionary entry count is {0}.", Dic.Count);
                    break;
                default:
                    log("command case error!: {0}", command);
                    break;
            }


        }
        /// <summary>
        /// Joins the parts with the separator and drops the trailing one: {"a","b"} gives "a|b",
        /// and an empty array gives "".
        /// </summary>
        private string deSplit(string[] phrases, string p)
        {
            StringBuilder sb = new StringBuilder();
            foreach (string phrase in phrases)
            {
                sb.Append(phrase);
                sb.Append(p);
            }
            sb.Length -= sb.Length == 0 ? 0 : 1;
            return sb.ToString();
        }

        /// <summary>
        /// The socket is closed last, after done is set, so the blocked Receive in messagereceive
        /// returns and that thread sees done and leaves its loop.
        /// </summary>
        private void 終了要求()
        {
            //通信強制終了
            PurgeTimer.Dispose();
            done = true;
            log("server program is now finishing..");
            connected = false;
            UDP.Close();
        }


        /// <summary>
        /// Rebuilds Dic from table 0, where column 0 is the key and column 1 the record, keeping
        /// the first row for any duplicate key.
        /// </summary>
        private void datasetToDic()
        {
            Dic.Clear();
            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
            {
                if (Dic.ContainsKey(ds.Tables[0].Rows[i][0].ToString()) == false)
                {
                    Dic.Add(ds.Tables[0].Rows[i][0].ToString(), ds.Tables[0].Rows[i][1].ToString());
                }
            }
        }

        /// <summary>
        /// Deletes rows whose record is more than 保存日数 days old and returns how many were deleted.
        /// The age comes from the "MM/dd" start of field 1, because records carry no year.
        /// </summary>
        private int 期限超過分削除inDS()
        {
            DataRowCollection drc = ds.Tables[0].Rows;
            int rtn = 0;
            // Counts down so that removing a row does not shift the rows still to be visited.
            for (int i = drc.Count - 1; i >= 0; i--)
            {
                string text = drc[i]["value"].ToString();


                string datetimetext;


                string monthday;
                string month;
                string year;
                string lastyear;

                
                DateTime dt;
                datetimetext = text.Split('|')[1];
                monthday = datetimetext.Remove(5);
                month = monthday.Remove(2);
                year = System.DateTime.Today.Year.ToString();
                lastyear = (System.DateTime.Today.Year - 1).ToString(); 
                // A month later than the current month is taken as last year: in month 02, a
                // record dated 11/30 counts as 11/30 of the previous year.
                if(Int16.Parse(month)>System.DateTime.Today.Month)
                {
                    datetimetext = lastyear + "/" + monthday;
                }
                else
                {
                    datetimetext = year + "/" + monthday;
                }
                
                TimeSpan ts = TimeSpan.FromDays(int.Parse(保存日数));
                dt = DateTime.Parse(datetimetext);
                // A record is deleted only on the day after its retention period ends: with 保存日数 =
                // 30, a record dated the 1st stays through the 31st.
                if (DateTime.Today > dt + ts)
                {
                    drc[i].Delete();
                    rtn++;
                }
            }
            return rtn;
        }

        /// <summary>
        /// Writes only table 0 to SavedRcvData.xml, after copying in the current dictionary.
        /// </summary>
        private void saveTable()
        {
            dicToDS();
            ds.Tables[0].WriteXml(savedtable);
            log("saved. entry count was {0}.", ds.Tables[0].Rows.Count);
        }

        private void dicToDS()
        {
            DataRow newDataRow;
            // Clear empties every table but keeps its columns, so the table can be refilled
            // straight from Dic.
            ds.Clear();
            foreach (string key in Dic.Keys)
            {
                newDataRow = ds.Tables[0].NewRow();
                newDataRow[0] = key;
                newDataRow[1] = Dic[key];
                ds.Tables[0].Rows.Add(newDataRow);

            }
        }
        /// <summary>
        /// The target is written "address+port", as in field 0 of queued messages; send errors are
        /// logged and not rethrown.
        /// </summary>
        private void udpsend(string IPaddressAndPort, params string[] text)
        {
            try
            {
                Byte[] bytes = Encoding.UTF8.GetBytes(string.Join("|", text));
                UDP.Send(bytes, bytes.Length, IPaddressAndPort.Split('+')[0], int.Parse(IPaddressAndPort.Split('+')[1]));
                log("←{0}←{1}", IPaddressAndPort, string.Join("|", text));
            }
            catch (Exception ex)
            {
                log("UDP send exception : " + ex.Message + Environment.NewLine);
            }

        }
        /// <summary>
        /// Forwards each line to a connected command manager, then writes it to the monthly log
        /// file, switching files first when the month has changed.
        /// </summary>
        private void log(string editstring, params object[] editvalue)
        {
            

            コマンドマネージャへ転送(editstring, editvalue);

            // Takes the six characters before ".TXT", the YYYYMM part of the current log file
            // name.
            string ym = stm.Name.Substring(stm.Name.Length - 10, 6);

            if (ym == (DateTime.Today.Year.ToString() + DateTime.Today.Month.ToString("00")))
            {
                w.WriteLine(editstring, editvalue);
            }
            else
            {
                w.WriteLine("log file switched");
                w.Dispose();
                stm.Dispose();
                stm = new FileStream(AppDomain.CurrentDomain.BaseDirectory + "messageLog" + DateTime.Today.Year.ToString() + DateTime.Today.Month.ToString("00") + ".TXT", FileMode.Append);
                w = new StreamWriter(stm, Encoding.GetEncoding("Shift-Jis"));
                w.WriteLine(editstring, editvalue);
                // On a switch it deletes the file from ログ保存月数 months back: with 3, switching into
                // month 05 deletes that year's month 02 file. Only that one file is deleted each
                // time.
                File.Delete(AppDomain.CurrentDomain.BaseDirectory + "messageLog" + DateTime.Today.AddMonths(-1 * ログ保存月数).Year.ToString() + DateTime.Today.AddMonths(-1 * ログ保存月数).Month.ToString("00") + ".TXT");
                // Removes the startup file once logging has moved to a monthly file.
                File.Delete(AppDomain.CurrentDomain.BaseDirectory + "messageLog000000.TXT");
            }


        }
        /// <summary>
        /// Send failures are ignored so that logging never stops because the remote endpoint is
        /// unreachable.
        /// </summary>
        private void コマンドマネージャへ転送(string editstring, params object[] editvalue)
        {
            if (connected == true)
            {
                try
                {
                    Byte[] bytes = Encoding.UTF8.GetBytes(string.Format(editstring, editvalue));
                    UDP.Send(bytes, bytes.Length, connectedRemotePoint.Split('+')[0], int.Parse(connectedRemotePoint.Split('+')[1]));
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Fatal error path: saves unsaved changes, mails the fault address, stops both loops,
        /// waits 15 seconds, then starts a new instance and throws so that this thread does not go
        /// on.
        /// </summary>
        private void errorcall(Exception ex)
        {
            if (更新cnt > 0)
            {
                saveTable();
                log("table saved before error fin.");

            }
            List<string> tos = new List<string>();
            tos.Add(障害通知アドレス);
            メール.send(tos, "文書追跡管理サーバー障害発生！！！！！！！"
, string.Format(@"{0}{2}{2}{1}",ex.Message,ex.StackTrace,Environment.NewLine));

            log("　{0}{2}{1}{2}　上記エラーが発生したためリスタートします。", ex.Message, ex.StackTrace, Environment.NewLine);
            
            // Log
            objMutex.Close();


            done = true;
            UDP.Close();
            // The 15-second pause gives the other thread time to leave its loop before the log
            // writer is closed.
            Thread.Sleep(15000);
            w.Close();
            System.Windows.Forms.Application.Restart();
            throw new Exception("リスタート後の強制終了");
        }
    }
}
