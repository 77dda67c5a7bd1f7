/*
 * Hands a prepared file in the per-process work folder to the application the shell associates
 * with it, then lets the caller poll whether the user has saved or finished with it. OpenFile
 * renames the work file and starts the process. It records the process name and baselines for the
 * file's write time, size and open time. ProcessChk and GetFileStat read those fields, so OpenFile
 * must run first. ProcessChk moves tracking to another process with the same name when the
 * original id is gone, and GetFileStat combines a write-time comparison, a write-open lock test,
 * lock-owner files and a 60-second timer into one status code.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.IO;
using System.Text;

namespace WizTmpUp
{
    /// <summary>
    /// 対象文書クラス
    /// </summary>
    public class TgtFile
    {
        // プロセスオブジェクト
        private Process p;
        /// <summary>
        /// Process name captured after the start; ProcessChk and GetFileStat compare processes
        /// against it.
        /// </summary>
        private string pName = "";
        private string fpath;
        private string fname;
        /// <summary>
        /// Becomes true once the file has been seen locked or 60 s have passed since opening. After
        /// that, an unlocked file ends the session in GetFileStat, and for .XLS the baseline is no
        /// longer refreshed.
        /// </summary>
        private bool chkEdit = false;
        // プロセス起動がURLか
        private bool urlflg = false;

        // 基準ファイル時刻
        DateTime ftm_base;
        // 基準ファイルサイズ
        long flsize_base;
        // 文書オープン時刻
        DateTime otm_base;

        /// <summary>
         /// アプリケーション識別
         /// </summary>
         /// <param name="lpFile"></param>
         /// <param name="lpDirectory"></param>
         /// <param name="lpResult"></param>
         /// <returns></returns>
        [DllImport("shell32.dll")]
        private static extern int FindExecutable(string lpFile, string lpDirectory, StringBuilder lpResult);

        /// <summary>
        /// workdir clear
        /// </summary>
        public void ClearWork()
        {
            Syslib.DbgOut("ClearWork START");

            // Deletes each file in the per-process folder, logging and skipping any that fail;
            // subfolders are left in place.
            DirectoryInfo wkdir = new System.IO.DirectoryInfo(Syslib.GetWorkProcDir());
            foreach (FileInfo fi in wkdir.GetFiles())
            {
                try
                {
                    fi.Delete();
                }
                catch (Exception ex)
                {
                    Syslib.DbgOut("ERROR:");
                    Syslib.DbgOut("Message" + "\n" + ex.Message);
                    Syslib.DbgOut("Source" + "\n" + ex.Source);
                    Syslib.DbgOut("StackTrace" + "\n" + ex.StackTrace);
                    Syslib.DbgOut("InnerException" + "\n" + ex.InnerException);
                }
            }


            Syslib.DbgOut("ClearWork END");

        }

        /// <summary>
        /// 文書加工　プロセス起動準備
        /// </summary>
        /// <param name="tmpid"></param>
        /// <param name="tgtfname"></param>
        /// <returns></returns>
        public int OpenFile(string tmpid, string tgtfname)
        {

            Syslib.DbgOut("OpenFile START");

            // tmpid and tgtfname both name files inside WORK\<handle>\, and the file is renamed
            // from the first to the second. If a file named tgtfname already exists, File.Move
            // throws and the method returns -1.
            String srcpath = Syslib.GetWorkProcDir() + tmpid;
            chkEdit = false;

            fname = tgtfname;
            fpath = Syslib.GetWorkProcDir() + fname;

            try
            {
                string wkdirpath = Syslib.GetWorkProcDir();
                // Names that resolve outside the work folder, such as ones containing ..\, are
                // rejected before anything is moved or started.
                if (!IsInDir(srcpath, wkdirpath) || !IsInDir(fpath, wkdirpath))
                {
                    Syslib.DbgOut("ERROR:path out of workdir:" + srcpath + "," + fpath);
                    return -1;
                }

                Syslib.DbgOut("File.Move:" + srcpath + "," + fpath);
                File.Move(srcpath, fpath);

                Syslib.DbgOut("Process.Start:" + fpath);

                // .URL files are always started through the shell by path alone and are not
                // tracked afterwards.
                if( System.IO.Path.GetExtension(fpath).ToUpper() == ".URL")
                {
                    urlflg = true;
                }

                StringBuilder rtn = new StringBuilder(255);
                // FindExecutable writes the associated program's path into rtn. If rtn yields no
                // file name, the file is started by its quoted path instead of being passed to a
                // program.
                FindExecutable(fpath, null, rtn);

                string aname = Path.GetFileName(rtn.ToString());
                string fnpth = rtn.ToString();

                if( urlflg)
                {
                    aname = "";
                }

                Syslib.DbgOut("APName:" + aname);
                Syslib.DbgOut("exePath:" + rtn.ToString());

                if( aname != "")
                {

                    // The path is quoted so that spaces in it reach the program as a single
                    // argument.
                    p = Process.Start(fnpth, "\"" + fpath + "\"");

                }
                else
                {
                    p = Process.Start("\"" + fpath + "\"");
                }

                Syslib.DbgOut("Process　START");

            }
            catch (System.Exception ex)
            {
                Syslib.DbgOut("ERROR:");
                Syslib.DbgOut("Message" + "\n" + ex.Message);
                Syslib.DbgOut("Source" + "\n" + ex.Source);
                Syslib.DbgOut("StackTrace" + "\n" + ex.StackTrace);
                Syslib.DbgOut("InnerException" + "\n" + ex.InnerException);

                return -1;
            }

            // For URLs, or when Process.Start returned null, the method returns 0 without
            // recording baselines, and GetFileStat then reports -1.
            if (urlflg)
            {
                Syslib.DbgOut("URLオープン");
                return 0;
            }

            if( p == null )
            {
                Syslib.DbgOut("プロセス終了");
                return 0;
            }

            Syslib.DbgOut("プロセスチェック");
            // WaitForInputIdle throws for a process that has already exited or has no graphical
            // message loop; that case returns 1 and records no baselines.
            try
            {
                // 起動直後に終了したプロセスは例外
                p.WaitForInputIdle();
                // MonoのWaitForInputIdleは待たずに戻るため、起動直後のプロセス名が起動元(mono)のままのことがある
                // プロセス名確認まで起動完了を待つ
                if (Type.GetType("Mono.Runtime") != null)
                {
                    System.Threading.Thread.Sleep(500);
                }

                pName = p.ProcessName;
            }
            catch (Exception ex)
            {
                Syslib.DbgOut("ERROR:");
                Syslib.DbgOut("Message" + "\n" + ex.Message);
                Syslib.DbgOut("Source" + "\n" + ex.Source);
                Syslib.DbgOut("StackTrace" + "\n" + ex.StackTrace);
                Syslib.DbgOut("InnerException" + "\n" + ex.InnerException);

                return 1;
            }
            Syslib.DbgOut("プロセスID:" + p.Id);

            Syslib.DbgOut("プロセス名:" + p.ProcessName);

            pName = p.ProcessName;

            Syslib.DbgOut("XLSチェック");
            // プロセス起動確認
            if (Path.GetExtension(fpath).ToUpper() == ".XLS")
            {
                // ExcelのProcessNameの検出はOfficeのバージョンによりタイミングが異なる
                // Excel2013でProcessNameの検出は6secAPP起動後になってからの環境があった。
                // 確認する所までのタイミングをさらに長くする
                System.Threading.Thread.Sleep(3000);
            }

            // ファイルの最終修正時刻を保管し更新チェック
            otm_base = DateTime.Now;
            // These baselines are taken after any extra wait. GetFileStat reports an edit only
            // when the write time moves past ftm_base, and otm_base starts the 60-second timer.
            ftm_base = File.GetLastWriteTime(fpath);
            Syslib.DbgOut("ftm_base:" + ftm_base);
            flsize_base = new System.IO.FileInfo(fpath).Length;
            Syslib.DbgOut("flsize_base:" + flsize_base);

            Syslib.DbgOut("OpenFile END");

            return 0;
        }

        /// <summary>
        /// パスがディレクトリ配下か
        /// </summary>
        /// <param name="path"></param>
        /// <param name="dir"></param>
        /// <returns></returns>
        private static bool IsInDir(string path, string dir)
        {
            // Both paths are made absolute and the folder gets a trailing separator, so the match
            // is by whole folder names and ignores case. With folder W\5: W\5\a.txt passes,
            // W\5\..\6\a.txt resolves to W\6\a.txt and fails, W\55\a.txt fails the prefix test,
            // and W\5 itself fails the length test.
            string full = Path.GetFullPath(path);
            string basedir = Path.GetFullPath(dir);
            if (!basedir.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                basedir += Path.DirectorySeparatorChar;
            }
            return full.Length > basedir.Length && full.StartsWith(basedir, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// アプリケーション実行状態
        /// </summary>
        /// <returns></returns>
        public int ProcessChk()
        {
            // The first pass looks for the tracked process by name and id; a process whose name
            // cannot be read throws, and the error is only logged.
            Syslib.DbgOut("プロセス存在チェック");

            // OfficeAPﾌﾟﾛｾｽ別プロセスで再起動の場合あり
            // プロセス名から検索して同じプロセス中を探索

            System.Diagnostics.Process[] objProcesses = System.Diagnostics.Process.GetProcesses();
            // 同一プロセスチェック
            // Process命令で起動プロセスが異なる場合あり
            bool prflg = false;
            foreach (System.Diagnostics.Process psk in objProcesses)
            {
                try
                {
                    if (psk.ProcessName == pName && psk.Id == p.Id)
                    {
                        prflg = true;
                    }

                    if (psk.ProcessName == pName)
                    {
                        Syslib.DbgOut("プロセスID:" + psk.Id);
                    }

                }

                catch (Exception ex)
                {
                    Syslib.DbgOut("ERROR:");
                    Syslib.DbgOut("Message" + "\n" + ex.Message);
                    Syslib.DbgOut("Source" + "\n" + ex.Source);
                    Syslib.DbgOut("StackTrace" + "\n" + ex.StackTrace);
                    Syslib.DbgOut("InnerException" + "\n" + ex.InnerException);
                }
            }

            // 異なるプロセスの場合、入れ替える
            // Officeサーバープロセスにて起動する場合があるため
            if (prflg == false)
            {
                Syslib.DbgOut("プロセス変更");
                // With no match, the first other process with the same name becomes the tracked
                // one, so later HasExited checks follow it; the method returns 0 in every case.
                foreach (System.Diagnostics.Process psk in objProcesses)
                {
                    try
                    {
                        if (psk.ProcessName == pName && psk.Id != p.Id)
                        {
                            p = psk;
                            Syslib.DbgOut("プロセス変更　" + pName);
                            Syslib.DbgOut("プロセスID　" + p.Id);
                            break;
                        }
                    }

                    catch (Exception ex)
                    {
                        Syslib.DbgOut("ERROR:");
                        Syslib.DbgOut("Message" + "\n" + ex.Message);
                        Syslib.DbgOut("Source" + "\n" + ex.Source);
                        Syslib.DbgOut("StackTrace" + "\n" + ex.StackTrace);
                        Syslib.DbgOut("InnerException" + "\n" + ex.InnerException);
                    }

                }

            }

            return 0;
        }

        /// <summary>
        /// 編集状態　最終修正時刻
        /// </summary>
        /// <returns></returns>
        public int GetFileStat()
        {

            // Officeの場合は起動後に処理を行うので最終修正時刻を補完　※書き込み処理で最終修正時刻が更新されることがあるため
            if( chkEdit == false && System.IO.Path.GetExtension(fpath).ToUpper() == ".XLS")
            {
                // 終了直前に更新時刻確認
                ftm_base = File.GetLastWriteTime(fpath);
                // Until chkEdit is set, each call moves the .XLS baseline to the current write
                // time, so writes made before then are absorbed and do not count as edits in the
                // comparison below.
                Syslib.DbgOut("UP ftm_base:" + ftm_base);

            }
            // プロセスが空かどうか
            if (urlflg == true || p == null)
            {
                // URLs and untracked starts return -1 at once, the same code as a finished
                // session.
                return -1;
            }

            // 最終修正時刻
            DateTime ftm = File.GetLastWriteTime(fpath);
            // ファイルサイズ
            Int64 flsize = new System.IO.FileInfo(fpath).Length;

            // A write time later than the baseline returns 1 at once, before any process or lock
            // check.
            if (ftm > ftm_base)
            {
                Syslib.DbgOut("ftm:" + ftm);
                Syslib.DbgOut("flsize:" + flsize);
                return 1;
            }
            // ﾌﾟﾛｾｽｽﾃｰﾀｽﾁｪｯｸ
            if ( pName.ToUpper() == "CMVWEB" && p.HasExited)
            {
                // A tracked process named CMVWEB, in any case, is judged only by HasExited; while
                // it is running, the method returns 0.
                Syslib.DbgOut("GetFileStat:HasExited");
                return -1;
            }
            else
            {
                if( pName.ToUpper() != "CMVWEB")
                {
                    // Opening for write succeeds only when no other handle blocks writing, and
                    // that is taken to mean the program no longer holds the file; a failure goes
                    // to the catch and sets chkEdit.
                    try
                    {
                        // ファイルオープン出来たら編集終了してみることにする
                        using (FileStream f = new System.IO.FileStream(fpath, System.IO.FileMode.Open, System.IO.FileAccess.Write))
                        {
                        }

                        // tｷｰが有る場合の動作不具合対策
                        int wbkCount = 0;
                        // For the two named processes, a lock-owner file named ~$ plus the file
                        // name in the work folder also counts as still open, and the call then
                        // returns 0.
                        if (pName == "EXCEL" || pName == "WINWORD")
                        {
                            // ファイル名を利用して無人操作・誤操作を防止する回避策はファイル保存ダイアログ表示中に有効
                            wbkCount = Directory.GetFiles(Syslib.GetWorkProcDir(), "~$" + fname).Length;
                        }

                        if (wbkCount == 0)
                        {
                            // With the file free and chkEdit already set, the session is over and
                            // -1 is returned; the write time and size read here are only logged.
                            if (chkEdit)
                            {
                                // ここに来たらプロセス起動直後の操作無しはここにこないので終了させる
                                Syslib.DbgOut("GetFileStat:File.Open");

                                // ファイルサイズが変わるケースあり
                                // Excelでセルを指定后終了しているケース
                                ftm = File.GetLastWriteTime(fpath);
                                Syslib.DbgOut("ftm:" + ftm);
                                flsize = new System.IO.FileInfo(fpath).Length;
                                Syslib.DbgOut("flsize:" + flsize);

                                return -1;
                            }
                            else
                            {
                                // プロセス起動時は編集チェック画面
                                // 1分毎経過でも同様
                                ftm = DateTime.Now;
                                // Otherwise the first 60 seconds after OpenFile return 0, and
                                // after that chkEdit is set. For a program that never locks the
                                // file, calls return 0 until about 60 s after opening, and the
                                // call after that returns -1.
                                if ((ftm - otm_base).TotalSeconds > 60)
                                {
                                    Syslib.DbgOut("FileOpen1mOver");
                                    chkEdit = true;
                                }
                            }
                        }

                    }
                    catch
                    {
                        // ファイルにロックが掛かっていたらファイル開けない(単一ファイルを別アプリで読み込む場合は制限かからない)
                        // ファイルサイズ可変はエラーにならないが更新チェック
                        if (!chkEdit)
                        {
                            Syslib.DbgOut("GetFileStat:chkEdit " + chkEdit);
                        }
                        // A locked file sets chkEdit, so the first call after the lock is released
                        // returns -1, unless the write time has moved, in which case 1 comes
                        // first.
                        chkEdit = true;
                    }
                }
            }
            return 0;
        }
    }
}
