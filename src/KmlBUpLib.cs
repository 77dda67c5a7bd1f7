/*
 * Converts a KML binary file, a stream of blocks each headed by a 2-byte command, a 2-byte
 * attribute and a 4-byte length, into two outputs: a rewritten binary copy and an XML summary.
 * MakeKmlB writes the 0x0B55/0x0001 header to the copy, and ReadBlock then walks the blocks. Every
 * block except 0x0801 is copied verbatim through WriteBlock, and stamp, document and
 * spreadsheet-link blocks are also parsed into XML elements or lists. Text-update blocks (0x0801)
 * are merged into adtxtList and emitted once, as a final block by WrtAdtxtInfoBlock and as XML by
 * SetAdtxtInfo. MakeNoEditKml instead copies every block except 0x1001, which it drops while
 * setting svrflg. All readers share one position in rfs and one EOF flag, and the lists persist
 * for the life of the instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Threading;
using System.IO;

namespace WizTmpUp
{

    /// <summary>
    /// 更新テキスト情報
    /// </summary>
    class ADTxtItem
    {
        /// <summary>
        /// Item key; together with acode it identifies an entry, so a later block with the same
        /// pair overwrites data instead of adding a new item.
        /// </summary>
        public string kcode;
        /// <summary>
        /// Sub-key taken from the text before the first \x02 in the value; it is empty when the
        /// value has no \x02.
        /// </summary>
        public string acode;
        /// <summary>
        /// Text value with the acode prefix removed; it may still hold \x02 and \x1F, which
        /// SetAdtxtInfo turns into tab and carriage return.
        /// </summary>
        public string data;

        public ADTxtItem(string kcode, string acode, string data)
        {
            this.kcode = kcode;
            this.acode = acode;
            this.data = data;
        }
    }   

    /// <summary>
    /// テキスト項目(巻)と表計算ファイル名
    /// </summary>
    class TxtKyxInfo
    {
        /// <summary>
        /// Item key that SetAdtxtInfo matches against ADTxtItem.kcode.
        /// </summary>
        public string kcode;
        /// <summary>
        /// Zero-based index into kyxflist, read as a signed short in GetDocInfo; only values of
        /// zero or more are stored.
        /// </summary>
        public int vnum;
        /// <summary>
        /// Filled by SetAdtxtInfo from kyxflist[vnum] after all blocks have been read.
        /// </summary>
        public string kyxfnm;
    }

    /// <summary>
    /// KMLバイナリ逆変換クラス
    /// </summary>
    class KmlBUpLib
    {
        //XMLドキュメント用
        private XmlDocument docXml = new XmlDocument();
        /// <summary>
        /// Created in MakeKmlB but appended to docXml only after parsing, so GetHanInfo and
        /// SetAdtxtInfo add children to it while it is still detached.
        /// </summary>
        private XmlElement rootElm;

        // 更新テキスト情報
        private List<ADTxtItem> adtxtList = new List<ADTxtItem>();

        // ソースファイル
        private FileStream rfs;

        // 表計算文書名称
        private string ksxfname = "";

        // 表計算ファイルリスト　巻項目リンク用
        private List<string> kyxflist = new List<string>();

        // 巻項目リンク用表計算ファイルリスト
        private List<TxtKyxInfo> tkyxlist = new List<TxtKyxInfo>();

        // kmlバージョン
        private int kmlver = 0;

        // EOF判定
        private bool EOF;

        //Hid:押印情報件数
        private int HanCnt = 0;

        // 出力先ファイル
        private FileStream wfs;
        /// <summary>
        /// Writer over wfs used by WriteBlock and WrtAdtxtInfoBlock; both public methods create it
        /// before any block is read.
        /// </summary>
        private BinaryWriter wfs_bw;

        // 真正証明フラグ
        private bool svrflg;


        /// <summary>
        /// KML→KMLB→WKML
        /// </summary>
        /// <param name="kmlpath"></param>
        /// <param name="kmlbpath"></param>
        /// <param name="wkmlpath"></param>
        /// <returns></returns>
        public bool MakeKmlB( string kmlpath, string kmlbpath, string wkmlpath )
        {
            Syslib.DbgOut("MakeKmlB START");

            // Returns false if the source still cannot be opened after the polling in
            // WaitCanFileOpen.
            if( !WaitCanFileOpen(kmlpath) )
            {
                return false;
            }

            try
            {
                // docXml and the lists are fields that are never reset, so a second call on the
                // same instance would carry over collected items, counters and document nodes.
                XmlDeclaration xmlDec = docXml.CreateXmlDeclaration("1.0", "SHIFT_JIS", null);
                docXml.AppendChild(xmlDec);

                // ドキュメントの作成
                rootElm = docXml.CreateElement("kml");
                // The source size in bytes is stored as the filesize attribute of the root.
                long fsize = new FileInfo(kmlpath).Length;
                rootElm.SetAttribute("filesize", fsize.ToString() );

                rfs = new FileStream(kmlpath, FileMode.Open, FileAccess.Read);

                if( File.Exists(wkmlpath))
                {
                    File.Delete(wkmlpath);
                }

                wfs = new FileStream(wkmlpath, FileMode.Create, FileAccess.Write);
                wfs_bw = new BinaryWriter(wfs);

                // Header of the copy: magic 0x0B55, then 0x0001, each written as a little-endian
                // Int16, which is the form ReadShort expects at the start of a KML file.
                wfs_bw.Write((System.Int16)0x0B55);
                wfs_bw.Write((System.Int16)0x0001);

                // ReadBlockからバッファ格納
                bool rtn = ReadBlock();

                // 更新テキスト構文生成
                SetAdtxtInfo();

                // Both streams are closed before rtn is checked, so the copy can be deleted;
                // SetAdtxtInfo has already run, but for a non-KML source nothing was collected.
                rfs.Dispose();
                wfs.Dispose();

                // KMLでなければ出力しない
                if (!rtn)
                {
                    // A source without the 0x0B55 magic leaves no copy and no XML file; kmlbpath
                    // is not written.
                    File.Delete(wkmlpath);
                    return false;
                }
                
                rootElm.SetAttribute("kmlver", kmlver.ToString());

                // The root is attached only now, so its 押印情報 children from ReadBlock come before
                // the 更新テキスト情報 element added by SetAdtxtInfo.
                docXml.AppendChild(rootElm);
                docXml.Save(kmlbpath);

            }
            catch (System.Exception ex)
            {
                Syslib.DbgOut("ERROR:");
                Syslib.DbgOut("Message" + "\n" + ex.Message);
                Syslib.DbgOut("Source" + "\n" + ex.Source);
                Syslib.DbgOut("StackTrace" + "\n" + ex.StackTrace);
                Syslib.DbgOut("InnerException" + "\n" + ex.InnerException);

                // Any exception ends here, including an out-of-range vnum in SetAdtxtInfo; streams
                // opened so far are closed and the partial copy at wkmlpath stays on disk.
                rfs?.Dispose();
                wfs?.Dispose();
                return false;
            }

            Syslib.DbgOut("MakeKmlB END");

            return true;
        }

        /// <summary>
        /// KML(CMVWEB出力)　⇒　穴埋めしない全データ含んだKML
        /// </summary>
        /// <param name="kmlpath"></param>
        /// <returns></returns>
        public bool MakeNoEditKml(string kmlpath)
        {
            // The copy is written beside the source with a trailing v (a.kml becomes a.kmlv) and
            // replaces the source only when the magic matched.
            string nfilepath = kmlpath + "v";

            try
            {
                if( File.Exists(nfilepath))
                {
                    File.Delete(nfilepath);
                }

                rfs = new FileStream(kmlpath, FileMode.Open, FileAccess.Read);
                wfs = new FileStream(nfilepath, FileMode.Create, FileAccess.Write);
                wfs_bw = new BinaryWriter(wfs);

                wfs_bw.Write((System.Int16)0x0B55);
                wfs_bw.Write((System.Int16)0x0001);

                bool rtn = ReadBlock_ForNoEdit();

                rfs.Dispose();
                wfs.Dispose();

                // KMLでなければ元のファイルを残す
                if (!rtn)
                {
                    File.Delete(nfilepath);
                    return false;
                }

                // Replaces the source with the filtered copy; if the delete or the move throws,
                // the catch returns false and the copy may remain at nfilepath.
                File.Delete(kmlpath);
                File.Move(nfilepath, kmlpath);

            }
            catch (System.Exception)
            {
                rfs?.Dispose();
                wfs?.Dispose();
                return false;
            }

            return true;
        }


        /// <summary>
        /// Same block walk as ReadBlock but without parsing: each block is copied as is except
        /// 0x1001, whose payload is skipped by moving rfs past it.
        /// </summary>
        private bool ReadBlock_ForNoEdit()
        {
            // KMLブロック
            int cmdcode = ReadShort();
            if (cmdcode != 0x0B55)
            {
                return false;
            }
            // The second header word is read and discarded; the copy already received 0x0001 from
            // the caller.
            ReadShort();

            while (!EOF)
            {
                // コマンドコード取得
                cmdcode = ReadShort();
                // ReadShort returns -1 when fewer than two bytes remain, which ends the walk at
                // end of file.
                if (cmdcode == -1)
                {
                    break;
                }

                // アトリビュート取得
                int atr = ReadShort();
                // バッファ長取得
                int blen = ReadLong();

                // 押下げ文字認識情報
                if (cmdcode == 0x1001)
                {
                    // Skips the payload without copying it and sets svrflg, which GetSvrflg
                    // reports afterwards.
                    rfs.Position = rfs.Position + blen;
                    svrflg = true;
                }
                else
                {
                    WriteBlock(cmdcode, atr, blen);
                }
            }

            return true;
        }

        /// <summary>
        /// 対象ファイルが存在するか
        /// </summary>
        /// <param name="kmlpath"></param>
        /// <returns></returns>
        private bool WaitCanFileOpen(string kmlpath)
        {
            // 10sec
            for ( int i = 0; i < 20; i++)
            {
                // Each of the 20 attempts opens and closes the file for reading and waits 500 ms
                // after a failure, about 10 s in total; any exception counts as not yet openable.
                bool exflg = false;
                try
                {
                    FileStream sw = new FileStream( kmlpath, FileMode.Open, FileAccess.Read);
                    sw.Dispose();
                }
                catch( System.Exception)
                {
                    exflg = true;
                }
                if( !exflg)
                {
                    return true;
                }
                Thread.Sleep(500);
            }
            return false;
        }

        /// <summary>
        /// ブロック読み出し
        /// </summary>
        /// <returns></returns>
        private bool ReadBlock()
        {
            // KMLブロック
            int cmdcode = ReadShort();
            // Only a file that starts with the little-endian short 0x0B55 is treated as KML;
            // otherwise nothing more is read and the caller discards the copy.
            if ( cmdcode != 0x0B55 )
            {
                return false;
            }
            ReadShort();

            while (!EOF)
            {
                // コマンドコード取得
                cmdcode = ReadShort();
                if ( cmdcode == -1 )
                {
                    break;
                }

                // アトリビュート取得
                int atr = ReadShort();
                // バッファ長取得
                int blen = ReadLong();

                // Every case except 0x0801 copies the block to the output through WriteBlock, some
                // after also parsing it; unknown commands are copied unchanged.
                switch (cmdcode)
                {
                    // Spreadsheet-link blocks: their payload holds a document name and file names,
                    // which GetKyxInfo adds to kyxflist.
                    case 0x0201:
                    case 0x0301:
                    case 0x0601:
                    case 0x0901:
                    case 0x0A01:
                    case 0x0B01:
                    case 0x1001:
                    case 0x1101:
                    case 0x1201:
                    case 0x1301:

                        Syslib.DbgOut("GetKyxInfo:cmd:" + cmdcode.ToString() + ",atr:" + atr.ToString() + ",blen:" + blen.ToString());
                        GetKyxInfo(cmdcode, atr, blen);
                        break;

                    // 文書情報
                    case 0x0401:
                        Syslib.DbgOut("GetDocInfo:cmd:" + cmdcode.ToString() + ",atr:" + atr.ToString() + ",blen:" + blen.ToString());
                        GetDocInfo(cmdcode, atr, blen);
                        break;

                    // 押印情報
                    case 0x0501:
                        // 0x0501 and 0x0701 share one parser; the kind attribute OLD or NEW keeps
                        // them apart in the XML.
                        Syslib.DbgOut("GetHanInfo");
                        GetHanInfo(cmdcode, atr, blen, "OLD");
                        break;

                    case 0x0701:
                        Syslib.DbgOut("GetHanInfo:cmd:" + cmdcode.ToString() + ",atr:" + atr.ToString() + ",blen:" + blen.ToString());
                        GetHanInfo(cmdcode, atr, blen, "NEW");
                        break;

                    // テキスト更新情報
                    case 0x0801:
                        Syslib.DbgOut("GetAdtxtInfo:cmd:" + cmdcode.ToString() + ",atr:" + atr.ToString() + ",blen:" + blen.ToString());
                        // Text updates are kept out of the copy here and written once, merged, by
                        // WrtAdtxtInfoBlock after the loop, so that block is always the last one
                        // in the copy, even when there are no entries.
                        GetAdtxtInfo(cmdcode, atr, blen);
                        break;
                    default:
                        Syslib.DbgOut("不明なコマンド" );
                        WriteBlock(cmdcode, atr, blen);
                        break;
                }
            }

            // 更新テキスト情報ブロック（穴埋めさせる)
            WrtAdtxtInfoBlock();

            return true;
        }

        // 押印情報
        private void GetHanInfo(int cmd, int atr, int blen, string kind )
        {
            // The block is copied first, which moves rfs forward by blen, and then rfs is rewound
            // to corg to parse the same bytes; cend restores the position however much the parse
            // consumed.
            long corg = rfs.Position;
            long cend = rfs.Position + blen;

            WriteBlock(cmd, atr, blen);

            // ファイル位置設定
            rfs.Position = corg;

            // Fixed fields: a 32-byte and a 64-byte Shift_JIS name with NUL characters removed,
            // then a 4-byte length and a string of that many bytes that holds the stamp entries.
            string han_name = ReadStr(32);  // 印影名称
            string com_name = ReadStr(64);  // 印影作成者
            // 可変パラメーター
            int stblen = ReadLong(); // 構造体長
            string haninfo = ReadStr(stblen);   // 印影情報

            XmlElement HaninfEl = docXml.CreateElement("押印情報");
            HaninfEl.SetAttribute("kind", kind);

            // Entries are separated by ';' and empty pieces, such as the one after a trailing ';',
            // are skipped; each entry becomes one 押印データ element, so "UID=a,PAGE=2;UID=b;" yields
            // two.
            foreach (string haninfk in haninfo.Split(';'))
            {
                if (haninfk != "")
                {
                    // 押印データ
                    XmlElement HandatEl = docXml.CreateElement("押印データ");
                    HanReg(haninfk, HandatEl);
                    HaninfEl.AppendChild(HandatEl);
                }
            }
            rootElm.AppendChild(HaninfEl);

            rfs.Position = cend;
        }
        /// <summary>
        /// Parses one entry of comma-separated KEY=value pairs into attributes, starting from
        /// defaults of PAGE -1, CPOSX, CPOSY, TYPE and HKIND 0, and empty strings. Every pair is
        /// offered to every key: a key given twice keeps its last value and unknown keys are
        /// ignored. Example: "NAME=x,PAGE=3,FOO=1" sets NAME to x and PAGE to 3 and leaves the rest
        /// at their defaults.
        /// </summary>
        private void HanReg(string haninfo, XmlElement handatEl)
        {
            // PAGE:ページ
            string PAGE = "-1";

            // CPOSX:位置
            string CPOSX = "0";

            // CPOSY:位置
            string CPOSY = "0";

            // TYPE:押印パターン  ※2,1,0,,-1
            // 2 日付　（元号）
            // 1 割印
            // 0 日付　（西暦） yymmdd
            // -1 不明
            string TYPE = "0";

            // 押印割合
            string HKIND = "0";

            // 押印先頭画像
            string PIX = "";

            string PTIME = "";

            string UID = "";
            string NAME = "";
            string CMNT1 = "";
            string CMNT2 = "";

            char[] delim = { ',' };
            foreach (string strk in haninfo.Split(delim))
            {
                HanRegX(strk, "UID", ref UID);
                HanRegX(strk, "NAME", ref NAME);
                HanRegX(strk, "CMNT1", ref CMNT1);
                HanRegX(strk, "CMNT2", ref CMNT2);
                HanRegX(strk, "PAGE", ref PAGE);
                HanRegX(strk, "CPOSX", ref CPOSX);
                HanRegX(strk, "CPOSY", ref CPOSY);

                HanRegX(strk, "TYPE", ref TYPE);
                HanRegX(strk, "HKIND", ref HKIND);
                HanRegX(strk, "PIX", ref PIX);
                HanRegX(strk, "PTIME", ref PTIME);
            }

            // IDNUM is this instance's running count of entries across all stamp blocks, starting
            // at 0, so it stays unique within one conversion.
            handatEl.SetAttribute("IDNUM", HanCnt.ToString());
            handatEl.SetAttribute("UID", UID);
            handatEl.SetAttribute("NAME", NAME);
            handatEl.SetAttribute("CMNT1", CMNT1);
            handatEl.SetAttribute("CMNT2", CMNT2);

            handatEl.SetAttribute("PAGE", PAGE);
            handatEl.SetAttribute("CPOSX", CPOSX);
            handatEl.SetAttribute("CPOSY", CPOSY);
            handatEl.SetAttribute("TYPE", TYPE);
            handatEl.SetAttribute("HKIND", HKIND);
            handatEl.SetAttribute("PIX", PIX);
            handatEl.SetAttribute("PTIME", PTIME);

            HanCnt++;
        }
        /// <summary>
        /// Sets outdt only when dt starts with key followed by '=' and at least one more character.
        /// With key PAGE, "PAGE=3" gives 3, "PAGE=" (5 characters, under the 6 needed) leaves outdt
        /// unchanged, and "PAGEX=1" does not match because '=' must follow the key directly.
        /// </summary>
        private void HanRegX(string dt, string key, ref string outdt)
        {
            int charlen = key.Length;
            if (dt.Length < (charlen + 2))
            {
                return;
            }
            if (dt.Substring(0, charlen + 1) == (key + "="))
            {
                outdt = dt.Substring(charlen + 1);

            }
        }


        // 更新テキスト情報
        private void GetAdtxtInfo(int cmd, int atr, int blen)
        {
            // The payload is a \x01-separated list read in key/value pairs. Example:
            // "A\x01x\x01B\x01c\x02y\x01" splits into A, x, B, c\x02y and a trailing empty piece;
            // A gets data x with an empty acode, B gets acode c and data y, and the empty key at
            // the end is skipped.
            long cend = rfs.Position + blen;

            string adata = ReadStr(blen);
            string[] param = adata.Split('\x01');
            for (int i = 0; i < param.Count(); i = i + 2)
            {
                string kcode = param[i];
                if (kcode != "")
                {
                    string data = param[i + 1];
                    string acode = "";
                    int px = data.IndexOf("\x02");
                    if (px >= 0)
                    {
                        acode = data.Substring(0, px);
                        data = data.Substring(px + 1);
                    }

                    // 繰り返しでデータが分割されていることがある
                    ADTxtItem aditem = adtxtList.Find(x => (x.kcode == kcode) && (x.acode == acode));
                    // An entry with the same kcode and acode is overwritten instead of duplicated,
                    // so it keeps the list position of its first appearance and the last value
                    // wins.
                    if (aditem == null)
                    {
                        // なし
                        ADTxtItem adx = new ADTxtItem(kcode, acode, data);
                        adtxtList.Add(adx);
                    }
                    else
                    {
                        // 更新(数回くる可能性があるため)
                        aditem.data = data;
                    }
                }
            }

            // ReadStr(blen) has already consumed the payload; cend was computed before reading.
            rfs.Position = cend;

        }
        private void GetKyxInfo(int cmd, int atr, int blen)
        {
            long corg = rfs.Position;
            long cend = rfs.Position + blen;

            WriteBlock(cmd, atr, blen);

            // ファイル位置設定
            rfs.Position = corg;

            // Piece 0 is the spreadsheet document name, and file names follow at odd indices 1, 3,
            // 5 and so on, skipping the even pieces between them; the first empty name ends the
            // list. Example: "d\x01f0\x01x\x01f1\x01y\x01\x01" gives ksxfname d and adds f0 and
            // f1. Several such blocks append to the same kyxflist, whose indices are the vnum
            // values used in SetAdtxtInfo, and each block overwrites ksxfname.
            string adata = ReadStr(blen);
            string[] param = adata.Split('\x01');
            ksxfname = param[0];
            for (int i = 1; i< param.Count(); i=i+2)
            {
                if ( param[i] == "")
                {
                    break;
                }
                kyxflist.Add(param[i]);
            }

            rfs.Position = cend;
        }
        // KML文書情報取得（小体文字の位置がおかしくなるので）
        private void GetDocInfo(int cmd, int atr, int blen)
        {
            // The block is copied and then rewound to be parsed. The 32-byte and 64-byte leading
            // fields are skipped first; a block with a nonzero attribute is only copied.
            long corg = rfs.Position;
            long cend = rfs.Position + blen;

            WriteBlock(cmd, atr, blen);

            // ファイルポインタを戻す
            rfs.Position = corg;

            ReadStr(32);
            ReadStr(64);
            if( atr != 0)
            {
                rfs.Position = cend;
                return;
            }

            // A discarded short comes first, then the item count. Each item holds 4-byte flags, a
            // signed short link index and a length-prefixed key.
            int dummy = ReadShort();
            int onkcnt = ReadShort();
            for (int i = 0; i < onkcnt; i++)
            {
                int param = ReadLong();
                int ctlof = ReadShort(1);
                string kseiri = ReadStr();

                // A negative index, for example 0xFFFF read as -1, means the item has no
                // spreadsheet link, so it is not recorded.
                if (ctlof >= 0)
                {
                    TxtKyxInfo txti = new TxtKyxInfo();
                    txti.kcode = kseiri;
                    txti.vnum = ctlof;
                    tkyxlist.Add(txti);
                }
                // ニヶ所があって名称がある項目（使用しないのでscip)
                if ( (param & 0x00000008) == 0x00000008)
                {
                    // Flag bit 0x8 adds a nested section that is read field by field only to move
                    // past it; none of its values are kept.
                    int copcnt = ReadShort();
                    for (int j = 0; j < copcnt; j++)
                    {
                        string acsname = ReadStr();
                    }
                    int nicnt = ReadShort();
                    for (int j = 0; j < nicnt; j++)
                    {
                        int atr2 = ReadShort();   // 属性
                    }
                    int dmmywk2 = ReadShort(1);
                    int dmmywk3 = ReadShort();
                    int dmmywk4 = ReadShort();
                    // 定型検索
                    int teikcnt = ReadShort();
                    for (int j = 0; j < teikcnt; j++)
                    {
                        int ltype = ReadLong();    // 帳票詳細タイプ
                        string lnam = ReadStr();   	// 帳票名称
                        int rsuu = ReadShort();    	// 抽出行数
                        for (int k = 0; k < rsuu; k++)
                        {
                            string lmoji = ReadStr();    // 抽出文字
                        }
                        string samp1 = ReadStr();	// 検索条件1
                        string samp2 = ReadStr();	// 検索条件2
                        int casuu = ReadShort();	// 置換文字列数
                        for (int k = 0; k < casuu; k++)
                        {
                            int onkit = ReadShort();    // 置換後記号ID
                        }
                        ReadShort();
                        int csuu = ReadShort();	// 抽出セル数
                        for (int k = 0; k < csuu; k++)
                        {
                            string cmoji = ReadStr(); // 抽出文字
                        }

                    }
                }
                // Every item ends with these five fields, read whether or not bit 0x8 was set, so
                // the next item starts at the right offset.
                string stxtf = ReadStr();	// 小体文字ｆｏｒｍａｔ
                string stxts = ReadStr();	// 小体文字抽出ｓｔａｒｔ
                string stxte = ReadStr();	// 小体文字抽出ｅｎｄ

                int stmc = ReadShort();		// 小体文字削除記号
                string sanker = ReadStr();	// 小体文字削除アンカー

            }

            // Reading past the end of the file during this parse sets EOF. Clearing it lets the
            // block loop continue from cend instead of stopping.
            EOF = false;

            rfs.Position = cend;

        }

        /// <summary>
        /// KML⇒XML 更新テキスト構文化
        /// </summary>
        private void SetAdtxtInfo()
        {

            // 表計算ファイル名
            // ソースをもとにファイル番号を埋める
            foreach (TxtKyxInfo txtki in tkyxlist)
            {
                // Resolves each link index to a file name; a vnum at or beyond kyxflist.Count
                // throws, and MakeKmlB's catch turns that into false.
                txtki.kyxfnm = kyxflist[txtki.vnum];
            }


            // 更新テキスト情報
            XmlElement txupe = docXml.CreateElement("更新テキスト情報");
            foreach (ADTxtItem txtitm in adtxtList)
            {
                // 更新テキスト
                XmlElement adte = docXml.CreateElement("更新テキスト");
                // The name attribute is kcode, or kcode:acode when a sub-key exists; K1 with acode
                // 2 gives K1:2.
                if (txtitm.acode == "")
                {
                    // テキスト項目名称
                    adte.SetAttribute("項目名", txtitm.kcode);
                }
                else
                {
                    // テキスト項目名称
                    adte.SetAttribute("項目名", txtitm.kcode + ":" + txtitm.acode);
                    // テキスト:アンカー	
                }

                // テキスト項目ファイル名	
                TxtKyxInfo kyki = tkyxlist.Find(x => (x.kcode == txtitm.kcode));
                // Uses the first tkyxlist entry with the same kcode; with no match, the kyxfname
                // attribute is omitted.
                if (kyki != null)
                {
                    adte.SetAttribute("kyxfname", kyki.kyxfnm);
                }

                // \x02 becomes tab and \x1F becomes carriage return, so a\x02b\x1Fc becomes a,
                // tab, b, CR, c.
                adte.InnerText = txtitm.data.Replace('\x02', '\t').Replace('\x1F', '\r');
                txupe.AppendChild(adte);
            }

            rootElm.AppendChild(txupe);
        }

        /// <summary>
        /// Rebuilds a single 0x0801 block from adtxtList in the same \x01/\x02 layout that
        /// GetAdtxtInfo parses, so each key pair appears once with its last value.
        /// </summary>
        private void WrtAdtxtInfoBlock()
        {
            string adata = "";

            foreach (ADTxtItem txtitm in adtxtList)
            {
                if (txtitm.acode == "")
                {
                    adata = adata + txtitm.kcode + "\x01" + txtitm.data + "\x01";
                }
                else
                {
                    adata = adata + txtitm.kcode + "\x01" + txtitm.acode + "\x02" + txtitm.data + "\x01";
                }
            }

            // The length counts the Shift_JIS bytes plus a trailing NUL. A 10-byte payload is
            // written with blen 11 and attribute 0, followed by the 10 bytes and 0x00.
            byte[] abuf = Encoding.GetEncoding("shift_jis").GetBytes(adata);
            int blen = abuf.Length + 1;
            wfs_bw.Write((System.Int16)0x0801);
            wfs_bw.Write((System.Int16)0x0000);
            wfs_bw.Write(blen);
            wfs_bw.Write(abuf, 0, blen - 1);
            wfs_bw.Write((System.Byte)0x00);

            return;
        }

        private void xxGetAdtxtInfo(int atr, int blen)
        {
            long cend = rfs.Position + blen;

            XmlElement txupe = docXml.CreateElement("更新テキスト情報");

            string adata = ReadStr(blen);
            string[] param = adata.Split('\x01');

            for (int i = 0; i < param.Count(); i = i + 2)
            {
                string kcode = param[i];
                if (kcode != "")
                {
                    string txtd = param[i + 1];
                    XmlElement adte = docXml.CreateElement("更新テキスト");
                    adte.SetAttribute("更新項目名", kcode);
                    if (txtd != "")
                    {
                        adte.InnerText = txtd;
                    }
                    txupe.AppendChild(adte);
                }
            }
            rootElm.AppendChild(txupe);

            rfs.Position = cend;
        }



        /// <summary>
        /// １バイト読み込み
        /// </summary>
        /// <returns></returns>
        private int ReadByte()
        {
            // A negative read sets the shared EOF flag, which stays set until GetDocInfo clears
            // it; every multi-byte reader goes through this method.
            int rdr = rfs.ReadByte();
            if (rdr < 0)
            {
                EOF = true;
            }
            return rdr;
        }

        /// <summary>
        /// ２バイト読み込み
        /// </summary>
        /// <returns></returns>
        private int ReadShort(int kind = 0)
        {
            // Reads a little-endian unsigned 16-bit value, so bytes 55 0B give 0x0B55. Kind 1
            // reinterprets it as signed, so FF FF gives -1. If either byte is missing, the result
            // is -1 in both modes.
            int a1 = ReadByte();
            int a2 = ReadByte();

            if (a1 < 0 || a2 < 0)
            {
                return -1;
            }

            int rtn = a2 * 256 + a1;
            if (kind == 1)
            {
                if (rtn >= 32768)
                {
                    rtn = rtn - 65536;
                }
            }

            return rtn;
        }

        /// <summary>
        /// ４バイト読み込み
        /// </summary>
        /// <returns></returns>
        private int ReadLong(int kind = 0)
        {
            // Reads a little-endian 32-bit value from four bytes, so 10 00 00 00 gives 16; if any
            // byte is missing, the result is -1.
            int k1 = ReadByte();
            int k2 = ReadByte();
            int k3 = ReadByte();
            int k4 = ReadByte();

            if (k1 < 0 || k2 < 0 || k3 < 0 || k4 < 0)
            {
                return -1;
            }

            long rtn = (((k4 * 256 + k3) * 256 + k2) * 256 + k1);
            if (kind == 1)
            {
                if (rtn > 2147483648)
                {
                    rtn = rtn - 4294967296;
                }
            }

            return (int)rtn;
        }

        /// <summary>
        /// fseek
        /// </summary>
        /// <param name="blen"></param>
        private void LSeek(int blen, SeekOrigin sorigin= SeekOrigin.Current)
        {
            rfs.Seek(blen,sorigin);
        }

        /// <summary>
        /// 文字列読み込み
        /// </summary>
        /// <returns></returns>
        private string ReadStr()
        {
            // Length-prefixed string: a 2-byte length followed by that many Shift_JIS bytes, with
            // NUL characters removed; a missing length gives an empty string.
            int blen = ReadShort();
            if (blen < 0)
            {
                return "";
            }
            byte[] agbuf = new byte[blen];

            rfs.Read(agbuf, 0, blen);
            string rdstr = Encoding.GetEncoding("shift_jis").GetString(agbuf);
            return rdstr.Replace("\0", "");
        }
        private string ReadStr(int blen)
        {
            // Fixed-width field of exactly blen bytes; a 32-byte name padded with zeros comes back
            // without the padding, because every NUL character is removed.
            byte[] agbuf = new byte[blen];

            rfs.Read(agbuf, 0, blen);
            string rdstr = Encoding.GetEncoding("shift_jis").GetString(agbuf);
            return rdstr.Replace("\0", "");
        }
        private string ReadStrX()
        {
            long corg = rfs.Position;

            int lngth = 0;
            while (!EOF)
            {
                byte rbyte = (byte)ReadByte();
                if (rbyte == 0)
                {
                    break;
                }
                lngth++;
            }
            if (lngth == 0 || EOF)
            {
                return "";
            }

            // ファイル位置設定
            rfs.Position = corg;

            byte[] agbuf = new byte[lngth];
            string rdstr = Encoding.GetEncoding("shift_jis").GetString(agbuf);
            ReadByte();

            return rdstr;
        }

        /// <summary>
        /// Writes the 8-byte header back with the same values, then copies blen payload bytes from
        /// rfs, leaving rfs just past the block; callers that parse the payload rewind first.
        /// </summary>
        private void WriteBlock(int cmd, int atr, int blen)
        {
            wfs_bw.Write((System.Int16)cmd);
            wfs_bw.Write((System.Int16)atr);
            wfs_bw.Write(blen);

            byte[] wrbuf = new byte[blen];
            rfs.Read(wrbuf, 0, blen);
            wfs_bw.Write(wrbuf, 0, blen);

            return;
        }

        // 真正証明
        public bool GetSvrflg()
        {
            // Only MakeNoEditKml sets this flag, when it drops a 0x1001 block, and it stays set
            // for the instance.
            return svrflg;
        }
    }
}
