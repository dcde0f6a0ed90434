/*
 * Fetches a small signed JSON description of the newest release, checks it, downloads the package
 * it names and stages the contained executable for a later in-place swap. Check runs ParseInfo and
 * Verify and stores the accepted result in Latest. Download then fetches the zip, checks its size
 * and SHA-256 against that info, and writes ReadyExe and ReadyInfo into Dir. ReadyVersion reads
 * those two files back, ApplyAndRestart swaps the running executable for the staged one and starts
 * it, and CleanupOld deletes the leftover ".old" file later. LastError holds the latest failure
 * message from Check, Download or ApplyAndRestart.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace ClipStock
{
    // ---------------------------------------------------------------
    // アップデート確認。決まった配置先の update.json だけを読む。
    // 有効な署名つきの更新情報だけを採用する。
    // ---------------------------------------------------------------
    public static partial class Updater
    {
        /// <summary>
        /// Check uses this address as is; only the package URL inside the JSON is tested against
        /// AllowedPrefix.
        /// </summary>
        public const string InfoUrl = "https://updates.example/kopipe/update.json";

        // やり取りを許可する配置先
        private const string AllowedPrefix = "https://updates.example/kopipe/";

        // 自動で取りに行ってよい大きさの上限（超えたら知らせるだけに留める）
        public const long SmallUpdateBytes = 5 * 1024 * 1024;

        // ネットワークの高額回線／従量課金を示す INetworkCostManager のフラグ
        private const uint COST_UNRESTRICTED = 0x00000001;   // 制限なし
        private const uint COST_FIXED = 0x00000002;          // 定額（データ上限あり）
        private const uint COST_VARIABLE = 0x00000004;       // 従量課金
        private const uint COST_OVERDATALIMIT = 0x00010000;  // データ上限超過
        private const uint COST_ROAMING = 0x00040000;        // ローミング
        private const uint COST_APPROACHING = 0x00080000;    // 上限に近い

        // 自動確認で参照した最終日時
        public static DateTime CheckedUtc { get; private set; }

        // 今の回線で自動的に更新を持っていってよいか。
        // 回線の種類が取れないときは安全側に倒して「従量」扱い。
        public static bool IsMetered()
        {
            // Declared outside the try so that finally can release the COM object even when the
            // cast or GetCost throws.
            object mgr = null;
            try
            {
                mgr = new NetworkListManagerClass();
                uint cost;
                ((INetworkCostManager)mgr).GetCost(out cost, IntPtr.Zero);
                // Any of these five bits means metered, even when COST_UNRESTRICTED is also set;
                // e.g. 0x00040001 (unrestricted plus roaming) returns true.
                if ((cost & (COST_FIXED | COST_VARIABLE | COST_OVERDATALIMIT | COST_ROAMING | COST_APPROACHING)) != 0)
                {
                    return true;
                }
                // Reached only when none of the limiting bits is set: 0x00000001 returns false,
                // while 0 returns true.
                return (cost & COST_UNRESTRICTED) == 0;   // 「制限なし」と言えないものは従量扱い
            }
            catch (Exception ex)
            {
                Util.Log("回線の種類を確認できません: " + ex.Message);
                return true;   // 分からないときは取りに行かない
            }
            finally
            {
                if (mgr != null)
                {
                    // Release errors are ignored so they cannot replace the value already being
                    // returned.
                    try { Marshal.ReleaseComObject(mgr); } catch { }
                }
            }
        }

        // 差し替え手順の置き場。%LocalAppData% の下（読み書きできる）
        private static string Dir
        {
            get { return Path.Combine(Util.LocalAppDir, "update"); }
        }
        private static string ReadyExe { get { return Path.Combine(Dir, "ClipStock.new.exe"); } }
        private static string ReadyInfo { get { return Path.Combine(Dir, "ready.json"); } }

        // いまの版（MainForm.Version）より新しいか
        public static bool NewerThanCurrent(string v)
        {
            Version nv, cv;
            // Both strings go through Version.TryParse, so parts compare as numbers: "1.10.0"
            // counts as newer than "1.9.2". An unparsable argument or current version gives false.
            return Version.TryParse(v, out nv) && Version.TryParse(MainForm.Version, out cv) && nv > cv;
        }

        // ------------------------------------------------------------
        // 最新情報を取りに行く
        // ------------------------------------------------------------
        public static UpdateInfo Latest { get; private set; }
        public static string LastError { get; private set; }

        public static UpdateInfo Check()
        {
            // Stamped before the request, so it records every attempt, including failed ones.
            CheckedUtc = DateTime.UtcNow;
            try
            {
                // OR-ing adds TLS 1.2 to the protocols already enabled without removing any of
                // them.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                string json;
                using (WebClient wc = new WebClient())
                {
                    wc.Encoding = Encoding.UTF8;
                    wc.Headers[HttpRequestHeader.UserAgent] = "kopipe-update/1.5.3";
                    json = wc.DownloadString(InfoUrl);
                }
                // The limit counts characters of the decoded string, not bytes.
                if (json.Length > 20000) throw new Exception(Lang.T("お知らせが大きすぎます"));

                UpdateInfo info = ParseInfo(json);
                if (info == null) throw new Exception(Lang.T("お知らせの形式が正しくありません"));
                // Latest is set only for info that passed both ParseInfo and Verify; on any
                // failure it keeps its earlier value.
                if (!Verify(info)) throw new Exception(Lang.T("電子署名が一致しません（改ざんのおそれ）"));

                Latest = info;
                LastError = null;
                return info;
            }
            catch (WebException e)
            {
                LastError = e.Message;
                // Network errors set LastError but, unlike the general catch below, are not
                // logged.
                return null;   // オフラインなどは黙って無視する
            }
            catch (Exception e)
            {
                LastError = e.Message;
                Util.Log("アップデートの確認: " + e.Message);
                return null;
            }
        }

        // ------------------------------------------------------------
        // json の読み取り
        // ------------------------------------------------------------
        public static UpdateInfo ParseInfo(string json)
        {
            JavaScriptSerializer ser = new JavaScriptSerializer();
            // A JSON array or bare value gives null here; malformed text throws, and Check turns
            // that into LastError.
            var map = ser.DeserializeObject(json) as Dictionary<string, object>;
            if (map == null) return null;

            UpdateInfo u = new UpdateInfo();
            u.Version = StringOf(map, "version");
            u.Url = StringOf(map, "url");
            u.Sha256 = StringOf(map, "sha256");
            u.Notes = StringOf(map, "notes") ?? "";
            u.Signature = StringOf(map, "signature");

            long size;
            // StringOf turns a JSON number or string into invariant-culture text, so 1048576 and
            // "1048576" both parse. A missing or non-integer size rejects the whole description.
            if (!Int64.TryParse(StringOf(map, "size"), NumberStyles.Integer, CultureInfo.InvariantCulture, out size))
                return null;
            u.Size = size;

            Version v;
            if (u.Version == null || !Version.TryParse(u.Version, out v)) return null;
            // Ordinal, case-sensitive prefix match, so the package can only be fetched from under
            // AllowedPrefix.
            if (u.Url == null || !u.Url.StartsWith(AllowedPrefix, StringComparison.Ordinal)) return null;
            // Only the length is checked here; Download compares the lowercased value with the
            // computed digest.
            if (u.Sha256 == null || u.Sha256.Length != 64) return null;
            if (u.Signature == null) return null;
            // Size must lie between 1 byte and 50 MiB; Download later compares it exactly with the
            // file length.
            if (u.Size <= 0 || u.Size > 50L * 1024 * 1024) return null;
            // Notes over 300 characters are cut to the first 300 rather than rejected.
            if (u.Notes.Length > 300) u.Notes = u.Notes.Substring(0, 300);

            return u;
        }

        private static string StringOf(Dictionary<string, object> d, string k)
        {
            object o;
            // Missing keys and JSON null both become null; numbers and booleans are turned into
            // text.
            return (d.TryGetValue(k, out o) && o != null) ? Convert.ToString(o, CultureInfo.InvariantCulture) : null;
        }

        // ------------------------------------------------------------
        // 署名の確認（SignedText を SHA256 + RSA で検証する）
        // ------------------------------------------------------------
        public static bool Verify(UpdateInfo u)
        {
            try
            {
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                {
                    // Only modulus and exponent are loaded, so this instance can verify signatures
                    // but not make them.
                    rsa.FromXmlString(UpdateKey.PublicXml);
                    byte[] data = Encoding.UTF8.GetBytes(u.SignedText);
                    byte[] sig = Convert.FromBase64String(u.Signature);
                    using (SHA256 sha = SHA256.Create())
                    {
                        // SignedText is hashed as UTF-8 with SHA-256, and the PKCS#1 v1.5
                        // signature is checked against that hash.
                        return rsa.VerifyHash(sha.ComputeHash(data), CryptoConfig.MapNameToOID("SHA256"), sig);
                    }
                }
            }
            catch
            {
                // Any exception, such as a Signature that is not valid Base64 or a null
                // SignedText, counts as a failed check.
                return false;
            }
        }

        // ------------------------------------------------------------
        // ダウンロードしてきて、中身の確認を済ませておく
        // ------------------------------------------------------------
        public static bool Download(UpdateInfo u)
        {
            string zipPath = Path.Combine(Dir, "update.zip");
            try
            {
                Directory.CreateDirectory(Dir);
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                using (WebClient wc = new WebClient())
                {
                    wc.Headers[HttpRequestHeader.UserAgent] = "kopipe-update/1.5.3";
                    wc.DownloadFile(u.Url, zipPath);
                }

                FileInfo fi = new FileInfo(zipPath);
                // The length is compared first, a cheap test before hashing the whole file.
                if (fi.Length != u.Size) throw new Exception(Lang.T("ファイルの大きさが違います"));

                string digest;
                using (FileStream fs = File.OpenRead(zipPath))
                using (SHA256 sha = SHA256.Create())
                {
                    // BitConverter yields dash-separated uppercase pairs such as "AB-0F"; dropping
                    // the dashes and lowercasing gives 64 hex characters, so the letter case of
                    // sha256 in the JSON does not matter.
                    digest = BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
                }
                if (digest != u.Sha256.ToLowerInvariant()) throw new Exception(Lang.T("ファイルの中身が一致しません（改ざん・破損のおそれ）"));

                // ZIP から exe だけを取り出す
                if (File.Exists(ReadyExe)) File.Delete(ReadyExe);
                using (ZipArchive za = ZipFile.OpenRead(zipPath))
                {
                    ZipArchiveEntry found = null;
                    foreach (ZipArchiveEntry e in za.Entries)
                    {
                        // Name is the file-name part of the entry path, so the first ClipStock.exe
                        // in any folder of the archive is taken, ignoring case.
                        if (e.Name.Equals("ClipStock.exe", StringComparison.OrdinalIgnoreCase)) { found = e; break; }
                    }
                    if (found == null) throw new Exception(Lang.T("ZIP に ClipStock.exe がありません"));
                    // Extraction happens only after both the size and the hash have matched.
                    found.ExtractToFile(ReadyExe, true);
                }

                // Version on the first line, notes after it, UTF-8 without a byte-order mark;
                // ReadyVersion reads back only the first line.
                File.WriteAllText(ReadyInfo, u.Version + "\n" + (u.Notes ?? ""), new UTF8Encoding(false));
                LastError = null;
                return true;
            }
            catch (Exception e)
            {
                LastError = e.Message;
                Util.Log("アップデートのダウンロード: " + e.Message);
                // Removes any executable extracted during this failed attempt.
                try { if (File.Exists(ReadyExe)) File.Delete(ReadyExe); } catch { }
                return false;
            }
            finally
            {
                // The zip is deleted on success and on failure alike; only the extracted
                // executable is kept.
                try { if (File.Exists(zipPath)) File.Delete(zipPath); } catch { }
            }
        }

        // ダウンロード済みで、差し替え待ちのバージョン（無ければ null）
        public static string ReadyVersion
        {
            get
            {
                try
                {
                    if (!File.Exists(ReadyExe) || !File.Exists(ReadyInfo)) return null;
                    // Trim removes a trailing '\r' or spaces. A staged version no newer than the
                    // running one reports null.
                    string v = File.ReadAllText(ReadyInfo).Split('\n')[0].Trim();
                    return NewerThanCurrent(v) ? v : null;
                }
                catch { return null; }
            }
        }

        // なるべくその場で入れ替える。入れ替えに成功した場合は true。
        public static bool ApplyAndRestart(Action beforeExit)
        {
            string exe = Application.ExecutablePath;
            string oldExe = exe + ".old";
            try
            {
                // Nothing is renamed unless both staged files exist and hold a newer version.
                if (ReadyVersion == null) return false;

                // 動いている exe は消せないが名前は変えられる
                if (File.Exists(oldExe)) File.Delete(oldExe);
                // From here until Copy succeeds, no executable sits at the original path.
                File.Move(exe, oldExe);
                try
                {
                    File.Copy(ReadyExe, exe, true);
                }
                catch
                {
                    // Restores the original name before rethrowing, so the outer catch returns
                    // false with the old executable back in place.
                    File.Move(oldExe, exe);   // 失敗したら元に戻す
                    throw;
                }
                try
                {
                    File.Delete(ReadyExe);
                    File.Delete(ReadyInfo);
                }
                catch { }

                // Runs after the new executable is in place and before it is started; the ".old"
                // file stays until CleanupOld deletes it.
                if (beforeExit != null) beforeExit();
                Process.Start(exe, "/updated");
                return true;
            }
            catch (Exception e)
            {
                LastError = e.Message;
                Util.Log("アップデートの入れ替え: " + e.Message);
                return false;
            }
        }

        // 古い exe の掃除（起動のたびに呼ぶ）
        public static void CleanupOld()
        {
            try
            {
                string oldExe = Application.ExecutablePath + ".old";
                // Errors are swallowed, e.g. while the old process still holds the file; a later
                // call tries again.
                if (File.Exists(oldExe)) File.Delete(oldExe);
            }
            catch { }
        }

        // Microsoft のネットワーク一覧サービスから回線の種類を得る（明示的な GUID 付き COM）
        [ComImport]
        [Guid("DCB00008-570F-4A9B-8D69-199FDBA5723B")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface INetworkCostManager
        {
            /// <summary>
            /// Passing IntPtr.Zero asks for the cost of the machine's connectivity as a whole, not
            /// for one destination address.
            /// </summary>
            void GetCost(out uint pCost, IntPtr pDestIPAddr);
        }
    }

    // 更新情報の署名を確かめる公開鍵
    internal static class UpdateKey
    {
        /// <summary>
        /// RSA key XML with a Base64 modulus and exponent; only signatures made with the matching
        /// private key pass Verify, so replacing it makes every existing signed description fail.
        /// </summary>
        public const string PublicXml = "<RSAKeyValue><Modulus>0RXm80Ca/8uN9i1B3flDJCse+VVy3uTmoDo3Dh4/51pC6lRdYqtYeZrQ28XYJiA+3gJyqF6Nm55nt+FAwSczFsCTqogf4sSkqM/xR3t4rJD56zjmNg27zDjF5YBtYJcYTaQ7JObre398shukTtCz8uGa9AZ4Z/rKGpBPQhq1jd2KCX0num6AxsT4EMzVVPDmF2SB4fHWk0h3wWFCEAOZOp7A3TqRV0Pz6MfF79OXLotj9bFQqtfxcW8mYEVjtdrXM7Y5JgLjMtbGre4R5mdb1uj4TJPgXXKO2Yv5CyEyddxCkOz+D3wVZzSszKLmNOA5C1rq8BVnHqcN4/yfh2vnJ718dmNoRlO9mP6QFeV8rf3f5SY4LFISshLI4ht1ZPdMnE/JLbredxh2huNi3FHYlu2vaJ4uDZ94/gRgWwaZRAUjnAapP9jSucw5HI9eZRHzij2nUTK6C/ScjZ2xuthZIHhMv0B3vj8JR55X1ylIBaYKvg4xR/4Ltweq0zeyyyPh</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    }
}
