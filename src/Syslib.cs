/*
 * Static helpers for INI access through kernel32, a per-process work folder under the
 * application's WORK directory, a marker file tying that folder to a handle, cleanup of old work
 * folders, the installed version and debug logging. myhandle is the shared state: InitProc or
 * SetProc must set it before GetWorkProcDir, ChkProc or ClrProc are used, since each builds
 * WORK\<handle>\ from it. SetProc writes the marker, ChkProc compares it with myhandle, and
 * ClrProc removes it together with the folder. Every method logs through DbgOut, which never lets
 * a write failure escape.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;

namespace WizTmpUp
{
    public static class Syslib
    {
        // iniファイルアクセス
        // ２バイト文字対応の場合、文字列長をGetPrivateProfileString→uint→int
        [DllImport("KERNEL32.DLL")]
        public static extern uint GetPrivateProfileString(
            string lpAppName,       // セクションの名前
            string lpKeyName,       // キーの名前
            string lpDefault,       // キーが見つからない場合に返す文字列
            StringBuilder lpReturnedString, // 取得した文字列の格納先
            uint nSize,             // 格納先の用意したバッファのサイズ
            string lpFileName       // INIファイルのファイル名
            );

        [DllImport("KERNEL32.DLL")]
        public static extern uint GetPrivateProfileInt(
            string lpAppName,       // セクションの名前
            string lpKeyName,       // キーの名前
            int nDefault,           // 既定値
            string lpFileName       // INIファイルのファイル名
            );

        [DllImport("kernel32.dll")]
        private static extern int WritePrivateProfileString(
            string lpApplicationName,   // セクション名
            string lpKeyName,           // キー名
            string lpstring,            // 設定する値
            string lpFileName           // iniファイルのパス
            );


        // コマンドリスト
        public static List<string> cmdlist = new List<string>();

        // 起動元プロセス
        public static int myhandle = 0;

        // ログ出力
        public static bool DBGMode = true;

        public static string cmvwebini = "";

        /// <summary>
        /// 親ウインドウハンドル
        /// </summary>
        private static MainWindow mwin = null;
        /// <summary>
        /// Registers the window that DbgMsg forwards to; until it is set, DbgMsg does nothing.
        /// </summary>
        public static void SetMainWindow(MainWindow xwin)
        {
            mwin = xwin;
        }

        /// <summary>
        ///  MainWindowプロセス内の処理
        /// </summary>
        /// <param name="str"></param>
        public static void DbgMsg(string str)
        {
            if (mwin != null)
            {
                mwin.DbgMsgOut(str);
            }
        }

        /// <summary>
        /// ワークディレクトリ取得
        /// </summary>
        /// <returns></returns>
        public static string GetWorkDir()
        {
            return AppDomain.CurrentDomain.BaseDirectory +"WORK\\";
        }

        /// <summary>
        /// プロセスワークディレクトリ取得
        /// </summary>
        /// <returns></returns>
        public static string GetWorkProcDir()
        {
            // Per-process folder: handle 1234 gives WORK\1234\ under the application directory. It
            // uses whatever value myhandle holds at the time of the call.
            return GetWorkDir() + myhandle.ToString() +"\\";
        }

        /// <summary>
        /// プロセス関連初期化
        /// 起動直後に実施　※CMVWebをkillされた場合、ディレクトリが残るので
        /// </summary>
        public static void InitProc(int handle)
        {
            DbgOut("InitProc START");

            // Creates the folder if it is missing but keeps its existing contents, so files from
            // an earlier run with the same handle remain until they are deleted.
            myhandle = handle;

            string wrkpath = GetWorkDir() + myhandle.ToString();

            DbgOut("handle:" + handle);

            if (!Directory.Exists(wrkpath))
            {
                DbgOut("CreateDirectory:" + wrkpath);

                Directory.CreateDirectory(wrkpath);
            }

            DbgOut("InitProc END");

        }

        /// <summary>
        /// プロセスハンドル設定
        /// </summary>
        /// <param name="handle"></param>
        public static void SetProc(int handle)
        {
            DbgOut("SetProc START");

            myhandle = handle;
            // The marker file holds the handle as decimal text and is recreated on every call.
            string cpath = GetWorkProcDir() + "ChkProc";

            try
            {
                // ブラウザ立ち上げ
                if (File.Exists(cpath))
                {
                    DbgOut("File.Delete:" + cpath);

                    File.Delete(cpath);
                }
                File.WriteAllText(cpath, handle.ToString());

                DbgOut("handle:" + handle);
            }
            catch (Exception ex)
            {
                DbgOut("SetProc ERROR:");
                DbgOut("Message" + "\n" + ex.Message);
                DbgOut("Source" + "\n" + ex.Source);
                DbgOut("StackTrace" + "\n" + ex.StackTrace);
                DbgOut("InnerException" + "\n" + ex.InnerException);
            }

            DbgOut("SetProc END");

        }


        /// <summary>
        /// プロセスハンドルチェック
        /// </summary>
        /// <returns></returns>
        public static bool ChkProc()
        {
            try
            {
                // Any read failure, such as a missing marker, returns false, the same result as a
                // mismatch.
                string cpath = GetWorkProcDir() + "ChkProc";
                string chk = File.ReadAllText(cpath);

                if (String.Compare(myhandle.ToString(), chk) != 0)
                {
                    return false;
                }

            }
            catch (Exception ex)
            {
                DbgOut("ChkProc ERROR:");
                DbgOut("Message" + "\n" + ex.Message);
                DbgOut("Source" + "\n" + ex.Source);
                DbgOut("StackTrace" + "\n" + ex.StackTrace);
                DbgOut("InnerException" + "\n" + ex.InnerException);
                return false;
            }
            return true;
        }

        /// <summary>
        /// OCCWorkDirクリア
        /// </summary>
        public static void ClrProc()
        {
            DbgOut("ClrProc START");

            // The marker is deleted only if it still matches myhandle, but the whole per-process
            // folder is deleted recursively either way.
            try
            {
                // ブラウザ終了
                if (ChkProc() == true)
                {
                    string cpath = GetWorkProcDir() + "ChkProc";
                    if (File.Exists(cpath))
                    {
                        DbgOut("File.Delete:" + cpath);

                        File.Delete(cpath);
                    }

                }

                if (Directory.Exists(GetWorkProcDir()))
                {
                    Directory.Delete(GetWorkProcDir(), true);
                }

                // 古いワーク削除
                DateTime dltm = DateTime.Now.AddHours(-6);
                // 対象フォルダ内のディレクトリ情報を取得する
                DirectoryInfo dirInfo = new DirectoryInfo(GetWorkDir());
                // Every subfolder of WORK created more than six hours ago is removed, whatever
                // handle it belongs to; the first exception ends the sweep because the catch is
                // outside the loop.
                foreach (DirectoryInfo di in dirInfo.GetDirectories())
                {

                    if (di.CreationTime < dltm)
                    {
                        di.Delete(true);
                        DbgOut("deldir:" + di.ToString());
                    }
                }


            }
            catch (Exception ex)
            {
                DbgOut("ClrProc ERROR:");
                DbgOut("Message" + "\n" + ex.Message);
                DbgOut("Source" + "\n" + ex.Source);
                DbgOut("StackTrace" + "\n" + ex.StackTrace);
                DbgOut("InnerException" + "\n" + ex.InnerException);
            }


            DbgOut("ClrProc END");
        }


        /// <summary>
        /// バージョン番号取得
        /// </summary>
        /// <returns>バージョン</returns>
        public static string GetVerno()
        {
            DirectoryInfo dinfo = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // Reads key Ver in section Inst of cmvweb.ini, in the parent of the application
            // directory, into a 256-character buffer; a zero return, meaning nothing was copied,
            // gives an empty string.
            string dfn = dinfo.Parent.FullName;

            StringBuilder rtnBuffer = new StringBuilder(256);
            DbgOut(dfn + "\\cmvweb.ini");
            
            uint rtn = Syslib.GetPrivateProfileString("Inst", "Ver", "", rtnBuffer, Convert.ToUInt32(rtnBuffer.Capacity), dfn + "\\cmvweb.ini");
            string ret = "";
            if (0 < rtn)
            {
                ret = rtnBuffer.ToString();
            }

            return ret;
        }

        /// <summary>
        /// デバッグ出力
        /// </summary>
        /// <param name="msg"></param>
        public static void DbgOut(string msg)
        {
            // Logging needs a LOG folder under the application directory; once that folder is
            // found missing, DBGMode is switched off for the rest of the run.
            string logdir = AppDomain.CurrentDomain.BaseDirectory + "LOG";
            if (!Directory.Exists(logdir))
            {
                DBGMode = false;
            }

            if (DBGMode)
            {
                //ディレクトリが無ければ作成する
                // 書き込めない時は少し待って再試行 (10回まで)
                for (int retry = 0; retry < 10; retry++)
                {
                    // Appends to a monthly file named by year and month (yyyyMM) followed by
                    // _DBGOUT.TXT, prefixing each line with the local time in angle brackets. An
                    // IOException, such as another writer holding the file, is retried after 10 ms
                    // up to 10 times; any other exception drops the message.
                    try
                    {
                        if (!Directory.Exists(logdir))
                        {
                            Directory.CreateDirectory(logdir);
                        }
                        DateTime nw = DateTime.Now;
                        File.AppendAllText(logdir + "\\" + nw.ToString("yyyyMM") + "_DBGOUT.TXT", "<" + nw.ToString() + ">" + msg + "\n");
                        break;

                    }
                    catch (System.IO.IOException)
                    {
                        System.Threading.Thread.Sleep(10);
                        continue;
                    }
                    catch (Exception)
                    {
                        break;
                    }
                }
            }
        }
    }
}
