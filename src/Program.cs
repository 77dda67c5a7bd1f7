/*
 * Adds the command-line arguments to the shared Syslib.cmdlist, then runs MainWindow with visual
 * styles on an STA thread.
 */
using System;
using System.Windows.Forms;

namespace WizTmpUp
{
    static class Program
    {
        /// <summary>
        /// アプリケーションのメイン エントリ ポイント
        /// 引数: HANDLE TMPID FILENAME
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // Arguments are added before MainWindow is constructed, so they are already in cmdlist
            // when it is created.
            Syslib.cmdlist.AddRange(args);

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainWindow());
        }
    }
}
