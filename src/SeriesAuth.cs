/*
 * Checks signed license codes against this machine and keeps activation and trial state in a
 * per-user JSON file. GetMachineCode hashes the CPU id and the system disk serial into a short
 * code. VerifyXgCode strips the XG-/LG- prefix, decodes the body, verifies the RSA signature,
 * parses a v1 or v2 payload and returns a dictionary whose "status" value is an AuthStatus number.
 * Activate verifies a new code and writes the file. CheckActivated reverifies the stored code on
 * each call and refreshes last_used so that a clock set back can be detected. ConsumeTrial and
 * GetTrialRemaining count trial runs in the same file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Management;
using System.Security.Cryptography;
using System.Numerics;
using System.Text;
using System.Web.Script.Serialization;

namespace PureCleaner
{
    // ============================================================
    // 授权验证（授权码 XG-/LG-，载荷 v1 / v2）
    // 设备机器码：CPU ProcessorId + 系统盘 PhysicalDrive 序列号（SHA-256 取头 12 HEX）
    // 算法：RSA-PKCS1-v1.5 + SHA-256（本端只持模数+指数做验签）
    //   ① 终端使用期截止 = expiry + 8 天；permanent = "0"
    //   ② 授权码本体不改动，只更新本地 last_used（系统时间回拨检测）
    //   ③ ConsumeTrial 写回时 version="auth3"
    // ============================================================
    internal static class SeriesAuth
    {
        /// <summary>
        /// The stored license must carry this software_id, and it is the module number looked for
        /// in a code's modules list.
        /// </summary>
        internal const int SoftwareId = 1;    // S001
        internal const string SoftwareName = "S001";
        private const int MaxBind = 3;
        /// <summary>
        /// With 3, ConsumeTrial succeeds while trial_used is 0, 1 or 2, reporting 2, 1 and then 0
        /// remaining; the fourth call is refused.
        /// </summary>
        private const int TrialLimit = 3;
        internal const int KeyVer = 1;
        internal const int SchemaVerV2 = 2;
        internal const int GraceDays = 7;
        /// <summary>
        /// Decimal RSA modulus; GetPublicKey converts it to the big-endian byte array that
        /// RSAParameters expects.
        /// </summary>
        private const string PubN = "20249308675931477511216131478912483963353175855507902865304874740362771858615103442209345684368284629117009059013022939728227482230883302421047977064115686399585092366231639708326054447603158748085560088907766602194793607394813534245321325796822907859897317217475169482627381902395274902233966689171414257817705035988852542573722216005155972905390808339294943619714748895980409126315681209946393269404188616093486914320380500527012932253959245179233612447375549894119748691479934422524475608794463105280247657484957354313542766518996223943075761215871430467400393545190551320047593514156882936351857725346657295117723";
        private const int PubE = 65537;

        /// <summary>
        /// These numbers are stored as plain ints under "status" in VerifyXgCode results. INVALID
        /// is never stored there; a null result stands for it.
        /// </summary>
        internal enum AuthStatus
        {
            OK = 0,
            INVALID = 1,
            DEVICE_NOT_BOUND = 2,
            EXPIRED = 3,
            MODULE_LOCKED = 4,
        }

        internal static string LicenseFile
        {
            get
            {
                // Lives under the current user's roaming application data folder; WriteLicense
                // creates the folder if it does not exist.
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "VideoSplitter");
                return Path.Combine(dir, ".vsauth_" + SoftwareName + ".dat");
            }
        }

        // ---------- 机器码 ----------
        // 双源指纹：CPU ProcessorId + 系统盘 PhysicalDrive 序列号（无外设依赖）
        // 格式：XXXX-XXXX-XXXX（取 SHA-256 头 12 位 HEX）
        internal static string GetMachineCode()
        {
            // Only a successful result is cached, so after an "MACHINE-ERR" result WMI is queried
            // again on the next call.
            if (_cachedMachineCode != null)
                return _cachedMachineCode;
            string cpu = GetCpuId().Trim();
            string disk = GetDiskSerial().Trim();
            // The fixed string "MACHINE-ERR" is returned instead of a hash, and callers compare it
            // against bound machines like any other code.
            if (cpu.Length == 0 || disk.Length == 0)
                return "MACHINE-ERR";
            string fp = cpu + "|" + disk;
            string sha = Sha256Hex(fp);
            // The first 12 of the 64 lowercase hex characters are uppercased and grouped in fours,
            // e.g. "a1b2c3d4e5f6" becomes "A1B2-C3D4-E5F6".
            string hex = sha.Substring(0, 12).ToUpperInvariant();
            _cachedMachineCode = hex.Substring(0, 4) + "-" + hex.Substring(4, 4) + "-" + hex.Substring(8, 4);
            return _cachedMachineCode;
        }

        private static string GetCpuId()
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher(@"root\CIMV2", "SELECT ProcessorId FROM Win32_Processor"))
                {
                    // The first processor reporting a non-empty ProcessorId wins. Any WMI
                    // exception is swallowed and "" is returned, which makes GetMachineCode report
                    // "MACHINE-ERR".
                    foreach (ManagementObject o in searcher.Get())
                    {
                        object v = o["ProcessorId"];
                        if (v != null)
                        {
                            string s = v.ToString().Trim();
                            if (s.Length > 0)
                                return s;
                        }
                    }
                }
            }
            catch { }
            return "";
        }

        private static string GetDiskSerial()
        {
            try
            {
                // 先找 C 盘所在物理盘 Index，再以 WHERE Index 取 SerialNumber
                string index = GetSystemDiskIndex();
                // When the disk holding C: cannot be resolved, disk index 0 is queried instead.
                string query = "SELECT SerialNumber FROM Win32_DiskDrive WHERE Index=" + (index ?? "0");
                using (var searcher = new ManagementObjectSearcher(@"root\CIMV2", query))
                {
                    foreach (ManagementObject o in searcher.Get())
                    {
                        object v = o["SerialNumber"];
                        if (v != null)
                        {
                            string s = v.ToString().Trim();
                            if (s.Length > 0)
                                return s;
                        }
                    }
                }
            }
            catch { }
            return "";
        }

        private static string GetSystemDiskIndex()
        {
            // ASSOCIATORS OF {Win32_LogicalDisk.DeviceID='C:'} WHERE AssocClass=Win32_LogicalDiskToPartition
            // 返回 DeviceID 如 "Disk #0, Partition #1" -> 取 # 后的数字
            try
            {
                using (var s1 = new ManagementObjectSearcher(@"root\CIMV2",
                    "ASSOCIATORS OF {Win32_LogicalDisk.DeviceID='C:'} WHERE AssocClass=Win32_LogicalDiskToPartition"))
                {
                    foreach (ManagementObject o in s1.Get())
                    {
                        object v = o["DeviceID"];
                        string dev = v == null ? "" : v.ToString();
                        // Trace: "Disk #1, Partition #0" gives rest "1, Partition #0", which is
                        // cut at the comma to "1" and returned as the string "1". DeviceIDs not
                        // starting with "Disk #" are ignored.
                        if (dev.StartsWith("Disk #"))
                        {
                            string rest = dev.Substring(6);
                            int comma = rest.IndexOf(',');
                            if (comma > 0)
                                rest = rest.Substring(0, comma);
                            int num;
                            if (int.TryParse(rest.Trim(), out num))
                                return num.ToString();
                        }
                    }
                }
            }
            catch { }
            return null;
        }

        private static string Sha256Hex(string s)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] b = sha.ComputeHash(Encoding.UTF8.GetBytes(s));
                return ToHex(b);
            }
        }

        private static string ToHex(byte[] bytes)
        {
            // Each byte becomes two lowercase hex digits, so a 32-byte SHA-256 hash becomes 64
            // characters.
            StringBuilder sb = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes)
                sb.Append(b.ToString("x2"));
            return sb.ToString();
        }

        // ---------- RSA 公钥 ----------
        static RSAParameters? _pubKey;

        private static RSAParameters GetPublicKey()
        {
            if (_pubKey.HasValue) return _pubKey.Value;
            BigInteger n = BigInteger.Parse(PubN);
            // BigInteger.ToByteArray is little-endian two's complement. Reversing it gives
            // big-endian order, and the extra leading zero byte that keeps the value positive is
            // removed so the modulus has its true length.
            byte[] nb = n.ToByteArray();
            Array.Reverse(nb);
            if (nb.Length > 0 && nb[0] == 0)
            {
                byte[] x = new byte[nb.Length - 1];
                Array.Copy(nb, 1, x, 0, x.Length);
                nb = x;
            }
            var rp = new RSAParameters();
            rp.Modulus = nb;
            // On a little-endian host 65537 (0x00010001) yields bytes 01 00 01 00. The first three
            // bytes, 01 00 01, read as big-endian are also 65537, which is the form Exponent
            // expects.
            byte[] eb = BitConverter.GetBytes(PubE);
            byte[] ebOut = new byte[] { eb[0], eb[1], eb[2] };
            rp.Exponent = ebOut;
            _pubKey = rp;
            return rp;
        }

        // ---------- base64url / 验签 ----------
        private static byte[] DecodeBase64Url(string s)
        {
            // Maps the URL-safe alphabet back to the standard one and restores the padding. A
            // length of 2 mod 4 needs "==" and 3 needs "=". A length of 1 mod 4 cannot come from
            // any byte count, so it is rejected, and 0 needs no padding.
            s = s.Replace('-', '+').Replace('_', '/');
            switch (s.Length % 4)
            {
                case 2: s += "=="; break;
                case 3: s += "="; break;
                case 1: throw new FormatException("invalid base64url");
            }
            return Convert.FromBase64String(s);
        }

        private static bool VerifyRsaSignature(byte[] data, byte[] signature)
        {
            try
            {
                // Any exception during key import or verification becomes false, so the caller
                // treats it like a bad signature and returns null.
                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.ImportParameters(GetPublicKey());
                    // Hashes data with SHA-256 and checks a PKCS#1 v1.5 signature against that
                    // hash.
                    return rsa.VerifyData(data, CryptoConfig.MapNameToOID("SHA256"), signature);
                }
            }
            catch
            {
                return false;
            }
        }

        internal static string NormalizeMachine(string m)
        {
            if (m == null) return "";
            // Removes hyphens and spaces and uppercases, so "a1b2-c3d4-e5f6" and "A1B2C3D4E5F6"
            // compare equal.
            return m.Replace("-", "").Replace(" ", "").ToUpperInvariant();
        }

        private static bool IsExpiredB(DateTime expDate, DateTime now)
        {
            // An expiry of day D counts as expired from midnight at the start of D+8, so D through
            // the end of D+7 still pass.
            return now >= expDate.AddDays(8);
        }

        // ---------- 载荷解析 ----------
        private static Dictionary<string, object> ParseV1Payload(string payload)
        {
            // Layout is keyver|software id|batch|expiry|machine…, with at least five fields. Empty
            // machine fields are skipped, so the machine list may end up empty. A v1 code is given
            // plan "single" with its own software id as its only module.
            string[] parts = payload.Split('|');
            if (parts.Length < 5) throw new FormatException("v1 字段不足");
            int kv; if (!int.TryParse(parts[0], out kv)) throw new FormatException("v1 keyver");
            int sw; if (!int.TryParse(parts[1], out sw)) throw new FormatException("v1 swid");
            int batch; if (!int.TryParse(parts[2], out batch)) throw new FormatException("v1 batch");
            string expiry = parts[3];
            List<string> machines = new List<string>();
            for (int i = 4; i < parts.Length; i++)
                if (parts[i].Length > 0) machines.Add(parts[i]);
            var payloadDict = new Dictionary<string, object> {
                { "schema_ver", 1 }, { "keyver", kv }, { "software_id", sw }, { "batch_id", batch },
                { "expiry", expiry }, { "plan", "single" }, { "modules", new int[] { sw } }, { "machines", machines.ToArray() }
            };
            return payloadDict;
        }

        private static bool IsIntObject(object o)
        {
            return o is int;
        }

        private static Dictionary<string, object> ParseV2Payload(string payload)
        {
            var ser = new JavaScriptSerializer();
            Dictionary<string, object> j;
            try { j = ser.DeserializeObject(payload) as Dictionary<string, object>; }
            catch { throw new FormatException("v2 JSON"); }
            if (j == null) throw new FormatException("v2 非对象");
            // JavaScriptSerializer yields int for JSON integers that fit in an int, so decimals,
            // larger numbers or quoted numbers fail IsIntObject and are rejected.
            if (j.ContainsKey("schemaVer"))
            {
                object sv = j["schemaVer"];
                if (!IsIntObject(sv) || (int)sv != 2) throw new FormatException("schemaVer≠2");
            }
            else throw new FormatException("缺 schemaVer");
            // A missing key leaves its variable null, and null fails the type checks below. The
            // exception is ts, which is optional and checked only when present.
            object keyver = null, swid = null, batch = null, plan = null, expiry = null, modules = null, machines = null, ts = null;
            j.TryGetValue("keyver", out keyver);
            j.TryGetValue("swid", out swid);
            j.TryGetValue("batch", out batch);
            j.TryGetValue("plan", out plan);
            j.TryGetValue("expiry", out expiry);
            j.TryGetValue("modules", out modules);
            j.TryGetValue("machines", out machines);
            j.TryGetValue("ts", out ts);
            if (ts != null && !IsIntObject(ts)) throw new FormatException("ts 非 int");
            if (!IsIntObject(keyver) || !IsIntObject(swid) || !IsIntObject(batch))
                throw new FormatException("keyver/swid/batch 非 int");
            string planStr = plan as string;
            if (planStr == null || (planStr != "single" && planStr != "combo" && planStr != "all"))
                throw new FormatException("plan 非法");
            string expiryStr = expiry as string;
            if (expiryStr == null) throw new FormatException("expiry 非 str");
            System.Collections.IEnumerable lm = modules as System.Collections.IEnumerable;
            if (lm == null) throw new FormatException("modules 非数组");
            List<int> modList = new List<int>();
            foreach (object ob in lm)
            {
                if (!IsIntObject(ob)) throw new FormatException("modules 元素非 int");
                modList.Add((int)ob);
            }
            System.Collections.IEnumerable lmach = machines as System.Collections.IEnumerable;
            if (lmach == null) throw new FormatException("machines 非数组");
            List<string> machList = new List<string>();
            foreach (object ob in lmach)
            {
                if (!(ob is string)) throw new FormatException("machines 元素非 str");
                machList.Add((string)ob);
            }
            if (machList.Count > 3) throw new FormatException("machines > 3");
            int keyverV = (int)keyver;
            int swidV = (int)swid;
            int batchV = (int)batch;
            // A single-plan code must list exactly one module, and that module must equal its own
            // swid.
            if (planStr == "single" && !(modList.Count == 1 && modList[0] == swidV))
                throw new FormatException("plan=single 防御校验");
            // Uses the same keys and value types as ParseV1Payload so that VerifyXgCode can cast
            // both results alike; ts is checked but not carried over.
            var payloadDict = new Dictionary<string, object> {
                { "schema_ver", (int)2 }, { "keyver", keyverV }, { "software_id", swidV },
                { "batch_id", batchV }, { "expiry", expiryStr }, { "plan", planStr },
                { "modules", modList.ToArray() }, { "machines", machList.ToArray() }
            };
            return payloadDict;
        }

        // ---------- 授权码验证 ----------
        private static Dictionary<string, object> VerifyXgCode(string code, int? softwareId, string machineCode)
        {
            code = (code ?? "").Trim();
            // Only "XG-" or "LG-" followed by a body is considered. Any other shape returns null,
            // which callers treat as INVALID.
            if (code.Length < 4 || code.Substring(2, 1) != "-" || (code.Substring(0, 2) != "XG" && code.Substring(0, 2) != "LG")) return null;
            byte[] body;
            try { body = DecodeBase64Url(code.Substring(3)); }
            catch { return null; }
            // The body is payload, then a zero byte, then the signature. The first zero byte is
            // the split point and may be neither the first nor the last byte, so both parts are
            // non-empty. Later zero bytes stay in the signature.
            int sep = Array.IndexOf(body, (byte)0);
            if (sep <= 0 || sep >= body.Length - 1) return null;
            byte[] payloadBytes = new byte[sep];
            Array.Copy(body, 0, payloadBytes, 0, sep);
            byte[] sigBytes = new byte[body.Length - sep - 1];
            Array.Copy(body, sep + 1, sigBytes, 0, sigBytes.Length);
            // The signature is checked before parsing, so the payload parsers only see signed
            // bytes.
            if (!VerifyRsaSignature(payloadBytes, sigBytes)) return null;
            string payload;
            try { payload = Encoding.UTF8.GetString(payloadBytes); }
            catch { return null; }
            Dictionary<string, object> pld;
            try
            {
                // A leading '{' selects the JSON v2 parser and anything else the pipe-delimited v1
                // parser. A parse failure stores its message in LastParseError and returns null.
                if (payload.Length > 0 && payload[0] == '{')
                    pld = ParseV2Payload(payload);
                else
                    pld = ParseV1Payload(payload);
            }
            catch (Exception e) { LastParseError = e.Message; return null; }
            int keyVer = (int)pld["keyver"];
            int payloadSwid = (int)pld["software_id"];
            int batchId = (int)pld["batch_id"];
            string expiry = (string)pld["expiry"];
            string plan = (string)pld["plan"];
            int[] modules = (int[])pld["modules"];
            string[] machines = (string[])pld["machines"];
            if (keyVer != KeyVer) return null;
            // Plan "all" unlocks every module; otherwise softwareId must appear in modules. A null
            // softwareId, as the test helpers pass, leaves moduleOk false, but status 4 is only
            // set when softwareId has a value.
            bool moduleOk = plan == "all";
            if (!moduleOk && softwareId.HasValue)
            {
                foreach (int m in modules)
                    if (m == softwareId.Value) { moduleOk = true; break; }
            }
            // A null machineCode skips the binding check, and machine_match is then null in the
            // result.
            bool machineOk = true;
            if (machineCode != null)
            {
                machineOk = false;
                foreach (string m in machines)
                    if (NormalizeMachine(m) == NormalizeMachine(machineCode)) { machineOk = true; break; }
            }
            var r = new Dictionary<string, object>
            {
                { "schema_ver", pld["schema_ver"] }, { "keyver", keyVer }, { "software_id", payloadSwid },
                { "batch_id", batchId }, { "expiry", expiry }, { "plan", plan }, { "modules", modules },
                { "bound_count", machines.Length }, { "machine_hashes", machines }
            };
            // The checks run in this order: binding (2), unparsable expiry (3), passed expiry (3),
            // then module (4). The first failure decides the status, so a code that is both
            // unbound and expired reports 2.
            if (machineCode != null && !machineOk)
            {
                r["status"] = 2; r["machine_match"] = false;
                return r;
            }
            DateTime expDate = DateTime.MinValue;
            // An empty expiry or "0" means no end date and skips both date checks.
            bool needDate = !String.IsNullOrEmpty(expiry) && expiry != "0";
            if (needDate && !DateTime.TryParseExact(expiry, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out expDate))
            {
                r["status"] = 3; r["machine_match"] = null; return r;
            }
            if (needDate && IsExpiredB(expDate, DateTime.Now))
            {
                r["status"] = 3; r["machine_match"] = null; return r;
            }
            if (softwareId.HasValue && !moduleOk)
            {
                r["status"] = 4; r["machine_match"] = null; return r;
            }
            r["status"] = 0;
            r["machine_match"] = machineCode != null ? (object)true : null;
            return r;
        }

        // ---------- 本地授权存储 ----------
        private class LicenseData
        {
            public bool activated;
            public int software_id;
            public int batch_id;
            public string machine_code;
            public int bound_count;
            public string[] machines;
            public string license_code;
            public string expiry;
            public int keyver;
            public int trial_used;
            public string activation_time;
            public string last_used;
            public string version;
            public string plan;
            public int[] modules;
            public int schema_ver;
        }

        private static LicenseData ReadLicense()
        {
            try
            {
                if (!File.Exists(LicenseFile)) return null;
                string json = File.ReadAllText(LicenseFile, Encoding.UTF8);
                var ser = new JavaScriptSerializer();
                return ser.Deserialize<LicenseData>(json);
            }
            catch { return null; }
        }

        private static void WriteLicense(LicenseData data)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LicenseFile));
            var ser = new JavaScriptSerializer();
            string json = ser.Serialize(data);
            File.WriteAllText(LicenseFile, json, Encoding.UTF8);
        }

        // ---------- 对外 API ----------
        internal static bool CheckActivated(out string machine, out LicenseInfo info)
        {
            machine = GetMachineCode();
            LicenseData lic = ReadLicense();
            info = null;
            // The stored code is reverified against this machine, so a license file copied to
            // another device returns DEVICE_NOT_BOUND here and the result is false.
            if (lic == null || !lic.activated || lic.software_id != SoftwareId) return false;
            var r = VerifyXgCode(lic.license_code, SoftwareId, machine);
            if (r == null) return false;
            int status = (int)r["status"];
            if (status == (int)AuthStatus.DEVICE_NOT_BOUND || status == (int)AuthStatus.INVALID) return false;
            DateTime lastUsed;
            // Clock rollback check: the check fails if now is more than 48 hours earlier than the
            // stored last_used. For example, last_used at 10:00 on day 5 and now 09:00 on day 3 is
            // 49 hours earlier, so false is returned. A missing or unparsable last_used skips this
            // check.
            if (DateTime.TryParse(lic.last_used, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out lastUsed) &&
                DateTime.Now < lastUsed.AddHours(-48)) return false;
            // Rewritten on every check that reaches this point, including expired and
            // module-locked codes; an I/O exception from WriteLicense reaches the caller.
            lic.last_used = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
            WriteLicense(lic);
            info = new LicenseInfo
            {
                BatchId = lic.batch_id,
                BoundCount = lic.bound_count,
                MachineHashes = lic.machines,
                Plan = (string)r["plan"],
                Modules = (int[])r["modules"],
                SchemaVer = (int)r["schema_ver"],
                Status = status,
            };
            // An expired code still returns true with Expired set, so callers must look at
            // info.Expired rather than the return value alone.
            if (status == (int)AuthStatus.EXPIRED)
            {
                info.Expired = true; info.InGrace = false;
                info.ExpireDate = ParseCodeExpiry(lic.expiry) ?? DateTime.MaxValue;
                return true;
            }
            if (status == (int)AuthStatus.MODULE_LOCKED) return false;
            DateTime? exp = ParseCodeExpiry(lic.expiry);
            if (exp.HasValue)
            {
                info.ExpireDate = exp.Value;
                info.Expired = IsExpiredB(exp.Value, DateTime.Now);
                // InGrace runs from midnight at the start of D+1 to midnight at the start of D+8
                // for expiry day D; from then on Expired is true instead.
                info.InGrace = DateTime.Now >= exp.Value.AddDays(1) && !info.Expired;
            }
            else
            {
                info.ExpireDate = DateTime.MaxValue; info.Expired = false; info.InGrace = false;
            }
            return true;
        }

        /// <summary>
        /// Returns -1 when not activated, 0 when expired and 99999 with no end date. Otherwise it
        /// returns the days left until expiry plus 8, rounded up, so 2.3 days gives 3. It goes
        /// through CheckActivated, which also rewrites last_used.
        /// </summary>
        internal static int GetDaysRemaining()
        {
            string mc;
            LicenseInfo info;
            if (!CheckActivated(out mc, out info)) return -1;
            if (info.Expired) return 0;
            if (info.ExpireDate == DateTime.MaxValue) return 99999;
            return (int)Math.Ceiling((info.ExpireDate.AddDays(8) - DateTime.Now).TotalDays);
        }

        /// <summary>
        /// Returns -1 once activated; otherwise TrialLimit minus the uses, floored at 0. A missing
        /// or unreadable file counts as zero uses.
        /// </summary>
        internal static int GetTrialRemaining()
        {
            LicenseData lic = ReadLicense();
            if (lic != null && lic.activated) return -1;
            int used = lic != null ? lic.trial_used : 0;
            return Math.Max(0, TrialLimit - used);
        }

        internal static bool ConsumeTrial(out int remaining)
        {
            // With no readable file a fresh record is built, so the first use writes a file with
            // activated false and trial_used 1.
            LicenseData lic = ReadLicense() ?? new LicenseData();
            if (lic.activated) { remaining = -1; return true; }
            if (lic.trial_used >= TrialLimit) { remaining = 0; return false; }
            lic.trial_used++;
            lic.version = "auth3";
            WriteLicense(lic);
            remaining = TrialLimit - lic.trial_used;
            return true;
        }

        /// <summary>
        /// Verifies against this machine and rejects, in order, unverifiable, expired,
        /// module-locked and unbound codes. A good code writes a new license record. ok reports
        /// success, and the returned text is the message for the user.
        /// </summary>
        internal static string Activate(string keyStr, out bool ok)
        {
            string machine = GetMachineCode();
            var r = VerifyXgCode(keyStr, SoftwareId, machine);
            if (r == null) { ok = false; return "注册码无效（签名验证失败或格式错误）。\n请确认是 XG- 开头的完整注册码。"; }
            int status = (int)r["status"];
            if (status == (int)AuthStatus.EXPIRED)
            {
                ok = false;
                string expS = (string)r["expiry"];
                // The date is shown only for an 8-character expiry other than "0".
                string expDesc = expS != null && expS != "0" && expS.Length == 8
                    ? "（" + expS + "）"
                    : "";
                return "该注册码已到期" + expDesc + "。\n请向软件提供者申请续期/免费续领新码。";
            }
            if (status == (int)AuthStatus.MODULE_LOCKED) { ok = false; return "该注册码不包含本软件（" + SoftwareName + "）。\n如需使用本软件，请购买对应授权（组合包需包含本软件）。"; }
            if (r["machine_match"] is bool && !(bool)r["machine_match"])
            {
                ok = false;
                return "该注册码未绑定本机（已绑定其他设备）。\n请把本机机器码 " + machine + " 发至 service@vendor.example 换取对应注册码";
            }
            string expiryStr = (string)r["expiry"];
            string displayExp;
            DateTime? exDate = ParseCodeExpiry(expiryStr);
            displayExp = exDate.HasValue ? exDate.Value.ToString("yyyy-MM-dd") : "永久";
            LicenseData oldLic = ReadLicense();
            // Re-entering the same trimmed code on an already activated machine returns success
            // without writing, so activation_time and last_used are left unchanged.
            if (oldLic != null && oldLic.activated && oldLic.machine_code == machine && oldLic.license_code == keyStr.Trim())
            {
                ok = true;
                return "此设备已激活且注册码相同，无需重复操作。";
            }
            var lic = new LicenseData
            {
                activated = true,
                software_id = SoftwareId,
                batch_id = (int)r["batch_id"],
                machine_code = machine,
                bound_count = (int)r["bound_count"],
                machines = (string[])r["machine_hashes"],
                license_code = keyStr.Trim(),
                expiry = expiryStr,
                keyver = (int)r["keyver"],
                trial_used = oldLic != null ? oldLic.trial_used : 0,
                activation_time = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"),
                last_used = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"),
                version = "auth3.1",
            };
            if (r.ContainsKey("plan")) lic.plan = (string)r["plan"];
            if (r.ContainsKey("modules")) lic.modules = (int[])r["modules"];
            if (r.ContainsKey("schema_ver")) lic.schema_ver = (int)r["schema_ver"];
            WriteLicense(lic);
            ok = true;
            // The batch id is printed as 4-digit uppercase hex, e.g. 26 becomes "001A".
            return "激活成功！软件 " + SoftwareName + " 批次 #" + ((int)r["batch_id"]).ToString("X4") + "，有效期至 " + displayExp + "（免费软件，到期前可免费续领新码）";
        }

        /// <summary>
        /// Returns null for an empty string, "0" or anything not in yyyyMMdd form; callers treat
        /// null as no end date.
        /// </summary>
        private static DateTime? ParseCodeExpiry(string expiry)
        {
            if (String.IsNullOrEmpty(expiry) || expiry == "0") return null;
            DateTime expDate;
            if (DateTime.TryParseExact(expiry, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out expDate))
                return expDate;
            return null;
        }

        private static string _cachedMachineCode = null;

        internal class LicenseInfo
        {
            /// <summary>
            /// Filled by CheckActivated; ExpireDate is DateTime.MaxValue when the stored code has
            /// no end date.
            /// </summary>
            internal int BatchId; internal int BoundCount; internal string[] MachineHashes;
            internal DateTime ExpireDate; internal bool Expired; internal bool InGrace;
            internal int Status; internal string Plan; internal int[] Modules; internal int SchemaVer;
        }

        // ---------- 自检 ----------
        internal static bool TestFakeReject()
        {
            // Passes when VerifyXgCode rejects this fixed malformed code by returning null.
            var r = VerifyXgCode("XG-QWxhZGRpbjpvcGVuIHNlc2FtZQ", SoftwareId, null);
            return r == null;
        }

        internal static Dictionary<string, object> TestVerifyPublic(string code)
        {
            // Passing null for both softwareId and machine makes VerifyXgCode skip the module and
            // binding checks, so only the signature, format and expiry decide the status.
            return VerifyXgCode(code, null, null);
        }

        internal static Dictionary<string, object> TestVerifyPublicSwid(string code, int swid)
        {
            return VerifyXgCode(code, swid, null);
        }

        internal static string TestVerifyStatus(string code, int? swid, string machine)
        {
            Dictionary<string, object> r = VerifyXgCode(code, swid, machine);
            if (r == null) return "INVALID";
            int st = (int)r["status"];
            switch (st)
            {
                case 0: return "OK";
                case 2: return "DEVICE_NOT_BOUND";
                case 3: return "EXPIRED";
                case 4: return "MODULE_LOCKED";
                default: return "INVALID";
            }
        }

        /// <summary>
        /// Builds a KEY=value report. Each probe code is expected to make VerifyXgCode return null,
        /// and the key probe expects a modulus of at least 200 bytes, which a 2048-bit key's 256
        /// bytes satisfies.
        /// </summary>
        internal static string SelfTest()
        {
            var sb = new StringBuilder();
            string mid = GetMachineCode();
            sb.AppendLine("FIXED-MACHINE-CODE=" + mid);
            string fakeCode = "XG-MQ==";
            bool fakeOk = VerifyXgCode(fakeCode, SoftwareId, mid) == null;
            sb.AppendLine("FAKE-FORMAT-REJECT=" + (fakeOk ? "OK" : "FAIL"));
            bool emptyOk = VerifyXgCode("", SoftwareId, mid) == null;
            sb.AppendLine("EMPTY-REJECT=" + (emptyOk ? "OK" : "FAIL"));
            bool noPkOk = VerifyXgCode("ABC-123", SoftwareId, mid) == null;
            sb.AppendLine("NOPREFIX-REJECT=" + (noPkOk ? "OK" : "FAIL"));
            var pub = GetPublicKey();
            sb.AppendLine("RSA-PUBKEY-READY=" + (pub.Modulus.Length >= 200 ? "OK" : "FAIL"));
            return sb.ToString();
        }

        /// <summary>
        /// Holds the message of the most recent payload parse failure and is not cleared when a
        /// later parse succeeds.
        /// </summary>
        internal static string LastParseError = "";
    }
}
