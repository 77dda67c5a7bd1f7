/*
 * Test helpers that write KML files byte by byte. A file is a 0x0B55, 0x0001 header followed by
 * blocks of 2-byte command, 2-byte attribute, 4-byte data length and the data, all in
 * BitConverter's byte order. The class also resets a handle's work folder, polls a condition and
 * kills viewer processes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace WizTmpUp.Tests
{
    /// <summary>
    /// テスト用KML作成 (ヘッダ 0x0B55 0x0001、ブロック: コマンド・アトリビュート・長さ・データ)
    /// </summary>
    static class Kml
    {
        public static readonly Encoding SJ = Encoding.GetEncoding("shift_jis");

        public static byte[] Blk(int cmd, int atr, params byte[][] data)
        {
            // The data parts are flattened first, so the length field holds their total. For
            // example, Blk(0x0C01, 0, Str("xyz")) is 11 bytes with length 3.
            byte[] d = data.SelectMany(x => x).ToArray();
            return BitConverter.GetBytes((short)cmd).Concat(BitConverter.GetBytes((short)atr))
                .Concat(BitConverter.GetBytes(d.Length)).Concat(d).ToArray();
        }

        // 文字列 (Shift-JIS)、size指定時は固定長
        public static byte[] Str(string s, int size = 0)
        {
            byte[] b = SJ.GetBytes(s);
            // A fixed size is padded with zeros. Str("文書", 32) gives 4 Shift-JIS bytes plus 28
            // zeros, and a size below the encoded length throws.
            return size == 0 ? b : b.Concat(new byte[size - b.Length]).ToArray();
        }

        public static byte[] Num(int v, int size)
        {
            // Keeps the first size bytes of the 4-byte value, so Num(1, 2) is two bytes.
            return BitConverter.GetBytes(v).Take(size).ToArray();
        }

        public static void Write(string path, params byte[][] blocks)
        {
            File.WriteAllBytes(path, Num(0x0B55, 2).Concat(Num(0x0001, 2)).Concat(blocks.SelectMany(x => x)).ToArray());
        }

        // 空のワーク (WORK\handle\) 準備
        public static string Dir(int handle)
        {
            // myhandle is set first because GetWorkProcDir points at the folder for the current
            // handle.
            Syslib.myhandle = handle;
            if (Directory.Exists(Syslib.GetWorkProcDir()))
            {
                Directory.Delete(Syslib.GetWorkProcDir(), true);
            }
            Syslib.InitProc(handle);
            return Syslib.GetWorkProcDir();
        }

        // 条件成立まで待つ (最大15秒)
        public static bool Wait(Func<bool> cond)
        {
            // Polls up to 150 times, 100 ms apart. The final cond() call makes the result reflect
            // the last state.
            for (int i = 0; i < 150 && !cond(); i++)
            {
                Thread.Sleep(100);
            }
            return cond();
        }

        // KMLビューア代替 (またはその名前を変えた写し) の終了
        public static void KillViewers(string name = "cmvweb")
        {
            foreach (Process v in Process.GetProcessesByName(name))
            {
                // WaitForExit makes sure the process is gone before the caller counts processes
                // again.
                v.Kill();
                v.WaitForExit();
            }
        }
    }
}
