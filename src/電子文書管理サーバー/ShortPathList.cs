/*
 * Turns a full document path into a short tracking path from the "追跡対象" entries in
 * CommonParameter.xml, which are loaded once into a single shared instance. toShortPath returns
 * the first configured entry that occurs in the path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Data;
using 電子文書管理サーバー;

namespace 電子文書管理サーバー
{
    class ShortPathList
    {
        readonly string commonFolder = 電子文書管理サーバー.Properties.Settings.Default.commonparameterの場所;




        private static ShortPathList instance;
        private List<string> list = new List<string>();
        /// <summary>
        /// Reads CommonParameter.xml from the configured common folder, or from the application's
        /// base directory when the setting is empty, and keeps the second column of every "追跡対象"
        /// row.
        /// </summary>
        private ShortPathList()
        {
            instance = this;
            using (DataSet ds = new DataSet())
            {

                string location = commonFolder == "" ? AppDomain.CurrentDomain.BaseDirectory : commonFolder;
                ds.ReadXml(Path.Combine(location, @"CommonParameter.xml"));
                for (int i = 0; i < ds.Tables["追跡対象"].Rows.Count; i++)
                {
                    list.Add(ds.Tables["追跡対象"].Rows[i].ItemArray[1].ToString());
                }
            }
        }
        public static ShortPathList createInstance()
        {
            if (instance != null) { return instance; }
            else
            {
                ShortPathList s = new ShortPathList();
                return s;
            }
        }
        /// <summary>
        /// Matching is a case-sensitive substring test in list order, and the match is returned
        /// uppercased: with entry "abc", the path "x\abc\y" gives "ABC". No match gives "", which
        /// the caller treats as an untracked path.
        /// </summary>
        public string toShortPath(string longPath)
        {
            for (int i = 0; i < list.Count; i++)
            {
                if (longPath.Contains(list[i])) return list[i].ToUpper();
            }
            return "";
        }
    }
}
