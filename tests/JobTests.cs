/*
 * xUnit tests that drive whole jobs: a full window run from open to close, the work-folder life
 * cycle, KML to KMLB/WKML conversion, the no-edit KML and the log file. Parallel runs are disabled
 * because the tests share Syslib's static state (cmdlist, myhandle, DBGMode) and the one viewer
 * process name. Input files are built byte by byte with the Kml helper.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WizTmpUp.Tests
{
    /// <summary>
    /// ジョブ毎のテスト
    /// </summary>
    public class JobTests
    {
        // 起動: KMLをビューアで開き、保存でKMLB・WKML・編集不可KML、ChkProc削除で終了・ワーク削除
        [Fact]
        public void StartOpensKmlConvertsItOnceSavedAndClosesOnChkProc()
        {
            // Dir resets WORK\11 and sets myhandle to 11, matching the handle passed to the window
            // in cmdlist.
            string dir = Kml.Dir(11);
            // t1 is the TMPID file that the window opens under the name a.kml.
            Kml.Write(dir + "t1", Kml.Blk(0x0801, 0, Kml.Str("氏名\x01山田\x01\0")));
            Syslib.cmdlist.Clear();
            Syslib.cmdlist.AddRange(new[] { "11", "t1", "a.kml" });
            // The expected version comes from the single Ver= line of cmvweb.ini in the parent of
            // the base directory. Single throws unless exactly one such line exists.
            string ini = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "cmvweb.ini");
            string ver = File.ReadAllLines(ini).Single(l => l.StartsWith("Ver=")).Substring(4);

            // Stray viewers are killed first so the process check below only sees the one this run
            // starts.
            Kml.KillViewers();

            MainWindow win = new MainWindow();
            bool opened = false, converted = false;
            string title = "", msg = "";
            // Title and messages are captured in FormClosed, while the form is still usable.
            // Controls[0] is txtMsg, the only control added.
            win.FormClosed += (s, e) => { title = win.Text; msg = win.Controls[0].Text; };
            // A background task drives the scenario while Application.Run holds the UI thread.
            Task.Run(() =>
            {
                try
                {
                    opened = Kml.Wait(() => win.Controls[0].Text.Contains("文書監視開始")) && Process.GetProcessesByName("cmvweb").Length > 0;
                    // The rewrite adds a 0x1001 block so that MakeNoEditKml sets its flag and the
                    // log shows "真正証明:あり".
                    Kml.Write(dir + "a.kml", Kml.Blk(0x0801, 0, Kml.Str("氏名\x01山田\x01\0")), Kml.Blk(0x1001, 0, Kml.Str("abc")));
                    // The write time is moved a minute ahead so that GetFileStat reports a save
                    // (stat 1), as RuleTests also checks.
                    File.SetLastWriteTime(dir + "a.kml", DateTime.Now.AddMinutes(1));
                    converted = Kml.Wait(() => File.Exists(dir + "a.kmlb") && File.Exists(dir + "a.wkml") && win.Controls[0].Text.Contains("真正証明"));
                    // Deleting ChkProc makes Syslib.ChkProc false on the next tick, so the window
                    // logs "起動元終了" and closes.
                    File.Delete(dir + "ChkProc");
                }
                finally
                {
                    // 閉じなければテスト側で閉じる (失敗)
                    if (!Kml.Wait(() => win.IsDisposed))
                    {
                        // Close has to run on the UI thread. Posting it lets Application.Run
                        // return, so the asserts can fail instead of the test hanging.
                        win.BeginInvoke((Action)win.Close);
                    }
                }
            });
            Application.Run(win);
            Kml.KillViewers();

            Assert.Equal("WizTmpUp " + ver, title);
            Assert.True(opened);
            Assert.True(converted);
            Assert.Contains("KMLB・WKML作成:OK", msg);
            Assert.Contains("真正証明:あり", msg);
            Assert.Contains("起動元終了", msg);
            // The whole work folder is gone because ClrProc runs in FormClosed.
            Assert.False(Directory.Exists(dir));
        }

        // 作業フォルダ: InitProc・SetProc・ChkProc・ClrProc (6時間より古いワークも削除)
        [Fact]
        public void WorkFolderIsMadeCheckedAndCleared()
        {
            // Two sibling work folders are made: old is aged past six hours so ClrProc prunes it,
            // while fresh must survive.
            string old = Syslib.GetWorkDir() + "old", fresh = Syslib.GetWorkDir() + "fresh";
            Directory.CreateDirectory(old);
            Directory.CreateDirectory(fresh);
            // Mono ではフォルダの CreationTime は LastWriteTime に従う
            Directory.SetLastWriteTime(old, DateTime.Now.AddHours(-7));

            Syslib.InitProc(12);
            // 保持中と異なるハンドルでも、そのハンドルのワークへ
            Syslib.myhandle = 0;
            Syslib.SetProc(12);
            string dir = Syslib.GetWorkProcDir();
            // SetProc writes the handle as text into ChkProc.
            Assert.Equal("12", File.ReadAllText(dir + "ChkProc"));
            Assert.True(Syslib.ChkProc());
            // ChkProc only passes while the file still holds this process's handle. Writing 13
            // makes it fail.
            File.WriteAllText(dir + "ChkProc", "13");
            Assert.False(Syslib.ChkProc());

            Syslib.ClrProc();
            Assert.False(Directory.Exists(dir));
            Assert.False(Directory.Exists(old));
            Assert.True(Directory.Exists(fresh));
            // fresh is removed by hand because it sits in the shared work folder.
            Directory.Delete(fresh);
        }

        // KML → KMLB (XML Shift-JIS) と WKML (更新テキストを末尾に集約)
        [Fact]
        public void MakeKmlBWritesXmlAndGathersUpdateTexts()
        {
            string dir = Kml.Dir(13);
            // The 0x0401 block is assembled from fixed-width Str and Num fields.
            byte[] doc = Kml.Blk(0x0401, 0, Kml.Str("文書", 32), Kml.Str("", 64), Kml.Num(0, 2), Kml.Num(1, 2),
                Kml.Num(0, 4), Kml.Num(0, 2), Kml.Num(4, 2), Kml.Str("氏名"), new byte[10]);
            byte[] kyx = Kml.Blk(0x0201, 0, Kml.Str("表\x01kyx0.xls\x01\0"));
            // Seal text is a list of KEY=VALUE pairs separated by commas, with ';' ending each
            // record.
            byte[] seal = Kml.Str("UID=u1,NAME=山田,PAGE=2;");
            // Layout: 32-byte name, 64-byte label, 4-byte length, then the seal text. A 0x0701
            // block appears under kind NEW.
            byte[] han = Kml.Blk(0x0701, 0, Kml.Str("印", 32), Kml.Str("作成者", 64), Kml.Num(seal.Length, 4), seal);
            byte[] other = Kml.Blk(0x0C01, 0, Kml.Str("xyz"));
            byte[] adtxt = Kml.Blk(0x0801, 0, Kml.Str("氏名\x01山田\x01\0"));
            Kml.Write(dir + "a.kml", doc, kyx, adtxt, han, other);

            Assert.True(new KmlBUpLib().MakeKmlB(dir + "a.kml", dir + "a.kmlb", dir + "a.wkml"));

            Assert.Contains("encoding=\"SHIFT_JIS\"", File.ReadAllText(dir + "a.kmlb"));
            XmlDocument x = new XmlDocument();
            x.Load(dir + "a.kmlb");
            // The filesize attribute is the byte length of the source KML.
            Assert.Equal(new FileInfo(dir + "a.kml").Length.ToString(), x.DocumentElement.GetAttribute("filesize"));
            XmlElement hane = (XmlElement)x.SelectSingleNode("/kml/押印情報[@kind='NEW']/押印データ");
            Assert.Equal("u1", hane.GetAttribute("UID"));
            Assert.Equal("山田", hane.GetAttribute("NAME"));
            // The 0x0801 text "氏名\x01山田\x01\0" becomes one 更新テキスト element. kyxfname is the second
            // field of the 0x0201 block.
            XmlElement txt = (XmlElement)x.SelectSingleNode("/kml/更新テキスト情報/更新テキスト");
            Assert.Equal("氏名", txt.GetAttribute("項目名"));
            Assert.Equal("kyx0.xls", txt.GetAttribute("kyxfname"));
            Assert.Equal("山田", txt.InnerText);

            // The WKML matches the source with the 0x0801 block moved to the end, while all other
            // blocks keep their order.
            Kml.Write(dir + "b.kml", doc, kyx, han, other, adtxt);
            Assert.Equal(File.ReadAllBytes(dir + "b.kml"), File.ReadAllBytes(dir + "a.wkml"));
        }

        // 編集不可KML: 0x1001 を除いて書き換え、真正証明の有無
        [Fact]
        public void MakeNoEditKmlDropsCertificationBlock()
        {
            string dir = Kml.Dir(14);
            byte[] adtxt = Kml.Blk(0x0801, 0, Kml.Str("氏名\x01山田\x01\0"));
            byte[] other = Kml.Blk(0x0C01, 0, Kml.Str("xyz"));
            // a.kml has the 0x1001 block between the other two, and b.kml does not.
            Kml.Write(dir + "a.kml", adtxt, Kml.Blk(0x1001, 0, Kml.Str("abc")), other);
            Kml.Write(dir + "b.kml", adtxt, other);
            byte[] plain = File.ReadAllBytes(dir + "b.kml");

            KmlBUpLib ka = new KmlBUpLib();
            // The rewrite happens in place. The result is b.kml's bytes, and the flag is set
            // because the block was found.
            Assert.True(ka.MakeNoEditKml(dir + "a.kml"));
            Assert.True(ka.GetSvrflg());
            Assert.Equal(plain, File.ReadAllBytes(dir + "a.kml"));

            KmlBUpLib kb = new KmlBUpLib();
            Assert.True(kb.MakeNoEditKml(dir + "b.kml"));
            Assert.False(kb.GetSvrflg());
            // With no 0x1001 block the file is left byte-identical and the flag stays false.
            Assert.Equal(plain, File.ReadAllBytes(dir + "b.kml"));

            // KMLでない文書は書き換えない
            File.WriteAllText(dir + "c.kml", "text");
            Assert.False(new KmlBUpLib().MakeNoEditKml(dir + "c.kml"));
            Assert.Equal("text", File.ReadAllText(dir + "c.kml"));
        }

        // ログ: exe と同じフォルダに LOG がある時だけ LOG\yyyyMM_DBGOUT.TXT へ
        [Fact]
        public void WorkIsLoggedOnlyWithLogFolder()
        {
            // The log folder is deleted first to show that InitProc does not create it.
            string log = AppDomain.CurrentDomain.BaseDirectory + "LOG";
            if (Directory.Exists(log))
            {
                Directory.Delete(log, true);
            }
            Syslib.InitProc(15);
            Assert.False(Directory.Exists(log));

            Directory.CreateDirectory(log);
            Syslib.DBGMode = true;
            Syslib.InitProc(16);
            // The file name is the current year and month followed by _DBGOUT.TXT.
            string file = log + "/" + DateTime.Now.ToString("yyyyMM") + "_DBGOUT.TXT";
            string txt = File.ReadAllText(file);
            Assert.Contains("InitProc START", txt);
            Assert.Contains("handle:16", txt);

            // ログが他で書き込み中(ロック)でも処理は止まらない
            using (new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                // The log file is held exclusively, and DbgOut must still return within five
                // seconds.
                Assert.True(Task.Run(() => Syslib.DbgOut("locked")).Wait(5000));
            }
        }
    }
}
