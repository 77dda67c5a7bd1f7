/*
 * Tests of the rules the jobs depend on: OpenFile's path limits, the three document states, how
 * update texts merge and are encoded, and seal-data fields with their defaults. Each test works in
 * its own handle folder, created through Kml.Dir.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml;
using Xunit;

namespace WizTmpUp.Tests
{
    /// <summary>
    /// ジョブが依拠する規則・分岐・エラー
    /// </summary>
    public class RuleTests
    {
        // 作業フォルダ外を指す TMPID・FILENAME、存在しない TMPID は開かない
        [Fact]
        public void OpenFileRefusesPathsOutOfWorkAndMissingTmpid()
        {
            // Folder 22 holds a file t that a path escaping folder 21 would reach.
            Kml.Dir(22);
            File.WriteAllText(Syslib.GetWorkProcDir() + "t", "x");
            string dir = Kml.Dir(21);
            File.WriteAllText(dir + "t", "x");
            Kml.KillViewers();

            // Three cases are refused: a TMPID pointing into a sibling handle's folder, a FILENAME
            // leaving the folder, and a TMPID that does not exist.
            Assert.Equal(-1, new TgtFile().OpenFile("..\\22\\t", "a.kml"));
            Assert.Equal(-1, new TgtFile().OpenFile("t", "..\\a.kml"));
            Assert.Equal(-1, new TgtFile().OpenFile("none", "b.kml"));

            // After the refusals nothing is copied, nothing is removed and no viewer starts.
            Assert.True(File.Exists(dir + "t"));
            Assert.False(File.Exists(Syslib.GetWorkDir() + "a.kml"));
            Assert.False(File.Exists(dir + "b.kml"));
            Assert.Empty(Process.GetProcessesByName("cmvweb"));
        }

        // 文書状態: 編集中 0、保存 1、未保存でビューア終了 -1
        [Fact]
        public void GetFileStatTellsOpenSavedAndClosed()
        {
            string dir = Kml.Dir(23);
            Kml.Write(dir + "t", Kml.Blk(0x0C01, 0, Kml.Str("xyz")));
            TgtFile tf = new TgtFile();
            // A return of 0 means the open succeeded, with t copied to s.kml and a viewer started.
            Assert.Equal(0, tf.OpenFile("t", "s.kml"));

            tf.ProcessChk();
            Assert.Equal(0, tf.GetFileStat());
            File.SetLastWriteTime(dir + "s.kml", DateTime.Now.AddMinutes(1));
            Assert.Equal(1, tf.GetFileStat());

            // The write time is moved back so the document is not seen as saved, and the viewer is
            // killed so the state turns -1.
            File.SetLastWriteTime(dir + "s.kml", DateTime.Now.AddMinutes(-10));
            Kml.KillViewers();
            // Mono は子プロセスの終了を非同期に受け取る (本体は1秒毎に確認)
            Assert.True(Kml.Wait(() => tf.GetFileStat() == -1));
            tf.ClearWork();
            // ClearWork leaves no files in the handle folder.
            Assert.Empty(Directory.GetFiles(dir));

            // ビューア以外のプログラムでは、1分より前に書かれた文書も開いた直後は編集中
            string bin = AppDomain.CurrentDomain.BaseDirectory, assoc = Path.Combine(bin, "assoc.ini");
            string org = File.ReadAllText(assoc);
            // A copy of the viewer is registered for .txt in assoc.ini. The original text is
            // restored in finally.
            File.Copy(Path.Combine(bin, "cmvweb"), Path.Combine(bin, "viewer"), true);
            File.AppendAllText(assoc, ".txt=viewer\n");
            try
            {
                File.WriteAllText(dir + "u", "x");
                File.SetLastWriteTime(dir + "u", DateTime.Now.AddMinutes(-10));
                TgtFile tu = new TgtFile();
                Assert.Equal(0, tu.OpenFile("u", "u.txt"));
                Assert.Equal(0, tu.GetFileStat());
                // The second call still returns 0, so an old write time alone does not count as a
                // save.
                Assert.Equal(0, tu.GetFileStat());
            }
            finally
            {
                File.WriteAllText(assoc, org);
                Kml.KillViewers("viewer");
            }
        }

        // 更新テキスト: 2ブロックに分かれた同じ項目は後勝ち、アンカー付き項目名、0x02→タブ・0x1F→CR
        [Fact]
        public void UpdateTextsMergeWithAnchorAndControlChars()
        {
            string dir = Kml.Dir(24);
            // In the second item, "A\x02東京\x1F1\x02丁目" yields the name "住所:A" and the text
            // "東京\r1\t丁目".
            Kml.Write(dir + "a.kml",
                Kml.Blk(0x0801, 0, Kml.Str("氏名\x01山田\x01住所\u0001A\u0002東京\u001F1\u0002丁目\x01\0")),
                Kml.Blk(0x0801, 0, Kml.Str("氏名\x01佐藤\x01\0")));

            Assert.True(new KmlBUpLib().MakeKmlB(dir + "a.kml", dir + "a.kmlb", dir + "a.wkml"));

            XmlDocument x = new XmlDocument();
            x.Load(new XmlTextReader(dir + "a.kmlb"));
            XmlNodeList txts = x.SelectNodes("/kml/更新テキスト情報/更新テキスト");
            // Only two entries remain: the second block's 氏名 replaces the first, and the items
            // keep their first-seen order.
            Assert.Equal(2, txts.Count);
            Assert.Equal("氏名", ((XmlElement)txts[0]).GetAttribute("項目名"));
            Assert.Equal("佐藤", txts[0].InnerText);
            Assert.Equal("住所:A", ((XmlElement)txts[1]).GetAttribute("項目名"));
            Assert.Equal("東京\r1\t丁目", txts[1].InnerText);

            // The WKML holds one merged 0x0801 block carrying the later 氏名 value.
            Kml.Write(dir + "b.kml", Kml.Blk(0x0801, 0, Kml.Str("氏名\x01佐藤\x01住所\u0001A\u0002東京\u001F1\u0002丁目\x01\0")));
            Assert.Equal(File.ReadAllBytes(dir + "b.kml"), File.ReadAllBytes(dir + "a.wkml"));
        }

        // 押印データ: 項目の読み取りと既定値、旧形式(0x0501)・新形式(0x0701)、通し番号
        [Fact]
        public void SealDataFieldsAndDefaults()
        {
            string dir = Kml.Dir(25);
            // The second record sets only UID and leaves PAGE empty, so its other fields show the
            // defaults.
            byte[] s1 = Kml.Str("UID=u1,NAME=山田,CMNT1=c1,CMNT2=c2,PAGE=3,CPOSX=10,CPOSY=20,TYPE=2,HKIND=1,PIX=p,PTIME=t;UID=u2,PAGE=;");
            byte[] s2 = Kml.Str("UID=u3;");
            Kml.Write(dir + "a.kml",
                Kml.Blk(0x0501, 0, Kml.Str("印", 32), Kml.Str("", 64), Kml.Num(s1.Length, 4), s1),
                Kml.Blk(0x0701, 0, Kml.Str("印", 32), Kml.Str("", 64), Kml.Num(s2.Length, 4), s2));

            Assert.True(new KmlBUpLib().MakeKmlB(dir + "a.kml", dir + "a.kmlb", dir + "a.wkml"));

            XmlDocument x = new XmlDocument();
            x.Load(dir + "a.kmlb");
            // 0x0501 blocks are listed as OLD and 0x0701 blocks as NEW. IDNUM counts across both:
            // 0, 1, 2.
            XmlNodeList old = x.SelectNodes("/kml/押印情報[@kind='OLD']/押印データ");
            Assert.Equal(2, old.Count);
            Assert.Equal("0|u1|山田|c1|c2|3|10|20|2|1|p|t", Attrs((XmlElement)old[0]));
            // Defaults are -1 for PAGE, 0 for CPOSX, CPOSY, TYPE and HKIND, and empty for the text
            // fields.
            Assert.Equal("1|u2||||-1|0|0|0|0||", Attrs((XmlElement)old[1]));
            XmlElement nw = (XmlElement)x.SelectSingleNode("/kml/押印情報[@kind='NEW']/押印データ");
            Assert.Equal("2|u3||||-1|0|0|0|0||", Attrs(nw));
        }

        /// <summary>
        /// Joins the twelve attributes in a fixed order with '|', so one string comparison checks a
        /// whole seal record.
        /// </summary>
        static string Attrs(XmlElement e)
        {
            return string.Join("|", new[] { "IDNUM", "UID", "NAME", "CMNT1", "CMNT2", "PAGE", "CPOSX", "CPOSY", "TYPE", "HKIND", "PIX", "PTIME" }
                .Select(a => e.GetAttribute(a)));
        }
    }
}
