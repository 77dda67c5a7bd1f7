/*
 * A window that watches one document for as long as its caller runs. On load it reads the handle,
 * TMPID and FILENAME from Syslib.cmdlist, prepares the work folder and opens the document through
 * TgtFile. A one-second timer then checks that the caller is still alive, and on the first save it
 * converts a .KML document with KmlBUpLib. The window closes when the caller's check fails or when
 * the viewer ends without saving. FormClosed stops the timer and clears the work folder, and
 * messages go to the text box.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace WizTmpUp
{
    /// <summary>
    /// メインウインドウ
    /// </summary>
    public class MainWindow : Form
    {
        // メッセージ表示
        private TextBox txtMsg = new TextBox();
        // 文書監視タイマー
        private Timer tmChk = new Timer();
        // 対象文書 (オープン失敗時はnull)
        private TgtFile tgt = null;
        /// <summary>
        /// Full path of the opened document inside this handle's work folder. It stays empty while
        /// tgt is null.
        /// </summary>
        private string fpath = "";
        // 保存後の処理済か
        private bool upflg = false;

        public MainWindow()
        {
            txtMsg.Multiline = true;
            txtMsg.ReadOnly = true;
            txtMsg.ScrollBars = ScrollBars.Vertical;
            txtMsg.Dock = DockStyle.Fill;
            Controls.Add(txtMsg);
            Width = 640;
            Height = 360;

            // The timer only starts at the end of Load, so the first check runs after the open
            // attempt has finished.
            tmChk.Interval = 1000;
            tmChk.Tick += TmChk_Tick;
            Load += MainWindow_Load;
            FormClosed += MainWindow_FormClosed;

            // This is registered in the constructor, before Load runs, so the DbgMsg calls made
            // during Load already have a window to reach.
            Syslib.SetMainWindow(this);
        }

        /// <summary>
        /// メッセージ出力
        /// </summary>
        /// <param name="str"></param>
        public void DbgMsgOut(string str)
        {
            txtMsg.AppendText(str + Environment.NewLine);
        }

        /// <summary>
        /// 起動時　ワーク準備・文書オープン
        /// </summary>
        private void MainWindow_Load(object sender, EventArgs e)
        {
            Syslib.DbgOut("MainWindow_Load START");

            // cmdlist must hold at least three entries: handle, TMPID and FILENAME. int.Parse
            // throws if the handle is not a number.
            int handle = int.Parse(Syslib.cmdlist[0]);
            Syslib.InitProc(handle);
            Syslib.SetProc(handle);
            Text = "WizTmpUp " + Syslib.GetVerno();
            Syslib.DbgMsg("起動 handle:" + handle);

            TgtFile tf = new TgtFile();
            Syslib.DbgMsg("文書オープン:" + Syslib.cmdlist[2]);
            // OpenFile returns -1 when it refuses the paths or the TMPID file is missing. In that
            // case tgt stays null and ticks only check the caller.
            if (tf.OpenFile(Syslib.cmdlist[1], Syslib.cmdlist[2]) == -1)
            {
                Syslib.DbgMsg("ERROR:文書オープン失敗 " + Syslib.cmdlist[1] + "," + Syslib.cmdlist[2]);
            }
            else
            {
                tgt = tf;
                // Plain concatenation works because GetWorkProcDir ends with a separator.
                fpath = Syslib.GetWorkProcDir() + Syslib.cmdlist[2];
                Syslib.DbgMsg("文書監視開始");
            }
            // The timer is started even when the open fails, so the window still closes once the
            // caller is gone.
            tmChk.Start();

            Syslib.DbgOut("MainWindow_Load END");
        }

        /// <summary>
        /// 起動元・文書の状態チェック (1秒毎)
        /// </summary>
        private void TmChk_Tick(object sender, EventArgs e)
        {
            // The caller check runs before the document check, so a window with no document can
            // still close.
            if (!Syslib.ChkProc())
            {
                Syslib.DbgMsg("起動元終了");
                Close();
                return;
            }
            if (tgt == null)
            {
                return;
            }

            tgt.ProcessChk();
            int stat = tgt.GetFileStat();
            // upflg is set before converting and is never reset here. Only the first tick that
            // reports a save converts, and later ticks with stat 1 do nothing.
            if (stat == 1 && !upflg)
            {
                upflg = true;
                Syslib.DbgMsg("文書保存:" + fpath);
                // The extension is upper-cased, so both a.kml and A.KML match. The outputs swap
                // the extension, giving a.kmlb and a.wkml.
                if (Path.GetExtension(fpath).ToUpper() == ".KML")
                {
                    bool rtn = new KmlBUpLib().MakeKmlB(fpath, Path.ChangeExtension(fpath, ".kmlb"), Path.ChangeExtension(fpath, ".wkml"));
                    Syslib.DbgMsg("KMLB・WKML作成:" + (rtn ? "OK" : "NG"));

                    // A separate instance is used because GetSvrflg reports what MakeNoEditKml
                    // found on this same object.
                    KmlBUpLib nkml = new KmlBUpLib();
                    rtn = nkml.MakeNoEditKml(fpath);
                    Syslib.DbgMsg("編集不可KML作成:" + (rtn ? "OK" : "NG"));
                    Syslib.DbgMsg("真正証明:" + (nkml.GetSvrflg() ? "あり" : "なし"));
                }
                else
                {
                    Syslib.DbgMsg("文書更新済");
                }
            }
            else if (stat == -1)
            {
                // Stat -1 means the viewer ended while the document was unsaved. The document
                // files are cleared before closing.
                Syslib.DbgMsg("文書終了(未保存)");
                tgt.ClearWork();
                Close();
            }
        }

        /// <summary>
        /// 終了時　ワーク削除
        /// </summary>
        private void MainWindow_FormClosed(object sender, FormClosedEventArgs e)
        {
            // The timer is stopped first so that no tick runs against the work folder after
            // ClrProc removes it.
            tmChk.Stop();
            Syslib.ClrProc();
            Syslib.DbgOut("MainWindow END");
        }
    }
}
