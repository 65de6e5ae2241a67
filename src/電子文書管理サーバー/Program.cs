/*
 * Entry point; all server work runs inside mainprocess.main_p, which returns only when the server
 * stops.
 */
using System.Windows.Forms;

namespace 電子文書管理サーバー
{
    class Program
    {
        static void Main(string[] args)
        {
            mainprocess m = new mainprocess();
            m.main_p();


        }

    }
}
