/*
 * Validates and maintains a license certificate: a text file of Base64 lines, each an encrypted
 * "Key=Value" pair for Version, ProductName, SetTime or SetMac. The three-argument
 * CheckCertificate first reconciles the program-side file with the system-path copy, copying the
 * program file over when the copy is missing, incomplete or of lower version, then validates the
 * system copy. Validation requires all four keys, then checks product name, time window and MAC
 * list in that order, stopping at the first failure. A passing certificate is rewritten with a
 * fresh start time and this machine's MACs. Messages go out only through OnPrintMsg.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
namespace LockDll
{
    public class CertificateVerification
    {
        //最好不要使用中文，可能会有编码问题
        private static string universalProductName = "job";
        /// <summary>
        /// 日志信息输出
        /// </summary>
        public static event Action<string> OnPrintMsg;
        /// <summary>
        /// Twelve-character stamp (year, month, day, hour, minute) used for SetTime parts,
        /// time-based versions and all parsing here; CheckTime relies on that length.
        /// </summary>
        static string timeFormat = "yyyyMMddHHmm";
        /// <summary>
        /// Cache of this machine's normalized MAC addresses, filled by CheckMac on its first call
        /// and reused afterwards.
        /// </summary>
        static List<string> localMacAddress = new List<string>();
        /// <summary>
        /// Keys every certificate must contain before it is checked; CheckDict takes this array as
        /// its params list.
        /// </summary>
        private static string[] keysList = new string[] { "Version", "ProductName", "SetTime", "SetMac" };

        
        /// <summary>
        /// 检查证书，将检查程序证书和本地证书，版本号低或不正确则将其替换，检查本地证书的ProductName、Time、Mac
        /// </summary>
        /// <param name="programPath"></param>
        /// <param name="systemPath"></param>
        /// <param name="productName"></param>
        /// <returns></returns>
        public static bool CheckCertificate(string programPath, string systemPath, string productName)
        {
            bool proExist = File.Exists(programPath);//程序下的证书文件是否存在
            bool sysExist = File.Exists(systemPath);//系统下的证书文件是否存在
            //获取证书里的信息
            Dictionary<string, string> proCert = GetCertificateInfo(programPath);
            // Both dictionaries are read before any copy, so the decisions below use the contents
            // as they were on entry; a missing file yields an empty dictionary.
            Dictionary<string, string> sysCert = GetCertificateInfo(systemPath);
            if (proExist && sysExist)
            {
                // An incomplete program certificate is only logged; it is still used as the copy
                // source below.
                if (!CheckDict(proCert, keysList))
                    Debug("程序证书文件错误");

                if (!CheckDict(sysCert, keysList))
                {
                    Debug("系统证书文件错误");
                    CopyFile(programPath, systemPath);
                }

                //确保版本号是正确的
                double proVersion = -1;
                // -1 marks a missing Version key; if the key is present but unparsable,
                // double.TryParse sets the value to 0 instead, which still counts as a valid
                // version below.
                double sysVersion = -1;
                if (proCert.ContainsKey("Version"))
                    double.TryParse(proCert["Version"], out proVersion);
                if (sysCert.ContainsKey("Version"))
                    double.TryParse(sysCert["Version"], out sysVersion);

                // Copies only for a strictly higher program version, e.g. program 2 over system
                // 1.5 copies, while equal versions or a missing key on either side leave the copy
                // alone.
                if (proVersion > sysVersion && proVersion >= 0 && sysVersion >= 0)
                {
                    CopyFile(programPath, systemPath);
                }
            }
            else if ((!proExist && sysExist))
            {
                //什么都不用处理
            }
            else if (proExist && !sysExist)
            {
                // When neither file exists no branch runs; the final check reports the missing
                // file and returns false.
                CopyFile(programPath, systemPath);
            }//非上述情况无论谁也不存在,当然这种情况连程序证书都没就可以结束了
            // Whatever the branch, the result comes from validating the system-path copy, which
            // that call may also rewrite.
            return CheckCertificate(systemPath, productName);
        }
        /// <summary>
        /// 传入路径，检查证书，版本号、时间、地址、项目名都需要检查正确
        /// </summary>
        /// <param name="path"></param>
        /// <param name="productName"></param>
        /// <returns></returns>
        public static bool CheckCertificate(string path, string productName)
        {
            //先确保文件存在
            bool exists = File.Exists(path);
            if (!exists)
            {
                Debug("未找到文件");
                return false;
            }
            //输出证书信息
            Dictionary<string, string> CertDict = GetCertificateInfo(path);
            // Missing any of the four keys fails here, so the dictionary lookups below cannot
            // throw KeyNotFoundException.
            if(!CheckDict(CertDict,keysList))
            {
                Debug("证书文件不完整");
                return false;
            }
            Debug("开始检查，Version:" + CertDict["Version"]);

            //检查产品名
            if (CertDict["ProductName"] == productName || CertDict["ProductName"] == universalProductName)
                Debug("项目名检查成功,当前项目名:" + productName);
            else
            {
                Debug("项目名检查失败,当前项目名:" + productName + ",文件内项目名:" + CertDict["ProductName"]);
                return false;
            }

            //检查时间
            bool timeOk = CheckTime(CertDict["SetTime"]);
            if (timeOk)
                Debug("时间检查成功,时间范围:" + CertDict["SetTime"]);
            else
            {
                Debug("时间检查失败,时间范围:" + CertDict["SetTime"] + "当前时间:" + GetNowTimeStr());
                return false;
            }

            //检查Mac
            bool macOk = CheckMac(Mac2List(CertDict["SetMac"]));
            if (macOk)
                Debug("Mac检查成功");
            else
            {
                Debug("Mac检查失败");
                return false;
            }
            //创建新的证书
            string version = CertDict["Version"];
            string productName_ = productName;
            // Keeps only the end of the window; CheckTime has already required exactly two parts,
            // so index 1 exists.
            string endTime = CertDict["SetTime"].Split('-')[1];

            // The rewritten certificate lists this machine's MACs instead of the stored list, so
            // one accepted through the universal MAC or product name becomes bound to this machine
            // and to the caller's product name.
            List<string> macList = GetLocalMac();

            // Rewriting sets the start time to now, so each successful check moves the window
            // start forward while the end stays fixed.
            CreateCertificate(path, version, productName_, endTime, macList);
            return true;
        }
        /// <summary>
        /// 获取证书信息
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static Dictionary<string, string> GetCertificateInfo(string path)
        {
            Dictionary<string, string> dict = new Dictionary<string, string>();
            // A missing file gives an empty dictionary rather than an exception; callers detect
            // this through CheckDict.
            if (File.Exists(path))
            {
                string[] arr = File.ReadAllLines(path);
                dict = GetCertificateInfo(arr);
            }
            return dict;
        }
        /// <summary>
        /// 被加密前的数组
        /// </summary>
        /// <param name="infos"></param>
        /// <returns></returns>
        public static Dictionary<string, string> GetCertificateInfo(string[] infos)
        {
            Dictionary<string, string> dict = new Dictionary<string, string>();
            foreach (string str in infos)
            {
                string decryptString;
                try
                {
                    // Lines that are not valid Base64 or fail decryption become an empty string,
                    // which matches no key and is skipped.
                    decryptString = Encryption.Decrypt(str);
                }
                catch (Exception)
                {
                    decryptString = "";
                }
                // Keys are tested in this order with Contains, and Replace strips every occurrence
                // of the prefix; if a key appears on several lines, the last one wins.
                if (decryptString.Contains("Version="))
                    dict["Version"] = decryptString.Replace("Version=", "");
                else if (decryptString.Contains("ProductName="))
                    dict["ProductName"] = decryptString.Replace("ProductName=", "");
                else if (decryptString.Contains("SetTime="))
                    dict["SetTime"] = decryptString.Replace("SetTime=", "");
                else if (decryptString.Contains("SetMac="))
                    dict["SetMac"] = decryptString.Replace("SetMac=", "");
            }
            return dict;
        }
        /// <summary>
        /// 创建一个永久的证书
        /// </summary>
        /// <param name="path"></param>
        /// <param name="productName"></param>
        public static void CreateForeverCertificate(string path, string productName)
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            string dirPath = Path.GetDirectoryName(path);
            if (!Directory.Exists(dirPath))
            {
                Directory.CreateDirectory(dirPath);
            }
            // The current time stamp is stored as the version, and the universal MAC lets the MAC
            // check pass on any machine.
            CreateCertificate(path, GetNowTimeStr(), productName, "312301020304", new List<string>() { universalMac });
        }
        /// <summary>
        /// 创建证书，
        /// </summary>
        /// <param name="path"></param>
        /// <param name="version"></param>
        /// <param name="productName"></param>
        /// <param name="setEndTime"></param>
        /// <param name="setMacList"></param>
        public static void CreateCertificate(string path, string version, string productName, string setEndTime, List<string> setMacList)
        {
            List<string> certList = new List<string>();
            certList.Add(Encryption.Encrypt("Version=" + version));
            certList.Add(Encryption.Encrypt("ProductName=" + productName));

            // The start is always the moment of writing; only the end is supplied, so the stored
            // window runs from now to setEndTime.
            certList.Add(Encryption.Encrypt("SetTime=" + GetNowTimeStr() + "-" + setEndTime));
            // An empty list yields an empty SetMac value, which Mac2List later turns into a single
            // empty entry.
            certList.Add(Encryption.Encrypt("SetMac=" + Mac2String(setMacList)));

            WriteFile(path, certList.ToArray());
        }
        
        /// <summary>
        /// 通过字符串创建证书
        /// </summary>
        /// <param name="path"></param>
        /// <param name="encryptString"></param>
        public static void CreateCertificate(string path, string encryptString)
        {
            // Expects already-encrypted lines joined by CRLF; blank lines are dropped and nothing
            // is decrypted or validated here.
            string[] infos = encryptString.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            WriteFile(path, infos);
        }
        /// <summary>
        /// 通过字典创建证书
        /// </summary>
        /// <param name="path"></param>
        /// <param name="dict"></param>
        public static void CreateCertificate(string path, Dictionary<string, string> dict)
        {
            List<string> encryptStrList = new List<string>();
            foreach (var i in dict)
            {
                // Each pair is encrypted as Key=Value in enumeration order; GetCertificateInfo
                // does not depend on order but reads back only the four known keys.
                encryptStrList.Add(Encryption.Encrypt(i.Key + "=" + i.Value));
            }
            WriteFile(path, encryptStrList.ToArray());
        }

        /// <summary>
        /// 输出日志信息
        /// </summary>
        private static void Debug(string msg)
        {
            // Does nothing when no handler is attached.
            OnPrintMsg?.Invoke(msg);
        }
        /// <summary>
        /// 拷贝证书文件
        /// </summary>
        /// <param name="sourceFileName"></param>
        /// <param name="destFileName"></param>
        private static void CopyFile(string sourceFileName, string destFileName)
        {
            string dirPath = Path.GetDirectoryName(destFileName);
            if (!Directory.Exists(dirPath))
                Directory.CreateDirectory(dirPath);
            // Overwrites an existing destination file.
            File.Copy(sourceFileName, destFileName, true);
        }
        /// <summary>
        /// 写入数据到硬盘
        /// </summary>
        /// <param name="path"></param>
        /// <param name="arr"></param>
        private static void WriteFile(string path, string[] arr)
        {
            string dirPath = Path.GetDirectoryName(path);
            if (!Directory.Exists(dirPath))
                Directory.CreateDirectory(dirPath);
            if (File.Exists(path))
                File.Delete(path);
            File.WriteAllLines(path, arr);
        }
        /// <summary>
        /// 检查字典里的完整性
        /// </summary>
        /// <param name="dict"></param>
        /// <param name="keys"></param>
        /// <returns></returns>
        private static bool CheckDict(Dictionary<string, string> dict, params string[] keys)
        {
            // An empty keys array makes this return true.
            for (int i = 0; i < keys.Length; i++)
            {
                if (!dict.ContainsKey(keys[i]))
                {
                    return false;
                }
            }
            return true;
        }
        public static DateTime GetNowTimeDateTime()
        {
            return DateTime.Now;
        }
        public static string GetNowTimeStr()
        {
            return DateTime.Now.ToString(timeFormat);
        }
        /// <summary>
        /// 通过字符串转时间
        /// </summary>
        /// <param name="time"></param>
        /// <returns></returns>
        public static DateTime String2DateTime(string time)
        {
            DateTime dateTime;
            // On a parse failure TryParseExact leaves DateTime.MinValue, so a bad start counts as
            // already passed and a bad end as already past.
            DateTime.TryParseExact(time, timeFormat, CultureInfo.CurrentCulture, DateTimeStyles.None, out dateTime);
            return dateTime;
        }
        public static string DateTime2String(DateTime time)
        {
            return time.ToString(timeFormat);
        }
        public static string GetUniversalProductName() { return universalProductName; }
        /// <summary>
        /// 证书检查
        /// </summary>
        /// <param name="startDataTime"></param>
        /// <param name="endDataTime"></param>
        /// <returns></returns>
        private static bool CheckTime(DateTime startDataTime, DateTime endDataTime)
        {
            DateTime now = GetNowTimeDateTime();
            // Both bounds are inclusive, at the minute precision the stamps carry.
            if (now >= startDataTime && now <= endDataTime)
                return true;
            else return false;
        }
        /// <summary>
        /// 证书检查
        /// </summary>
        /// <param name="time"></param>
        /// <returns></returns>
        private static bool CheckTime(string time)
        {
            if (string.IsNullOrEmpty(time))
            {
                return false;
            }
            // A valid window is two 12-character stamps joined by '-', so splitting must give
            // exactly two parts; anything else fails.
            string[] timeArr = time.Split('-');
            if (timeArr.Length != 2)
            {
                return false;
            }
            if (timeArr[0].Length != 12 || timeArr[1].Length != 12)
            {
                return false;
            }

            DateTime timeStart = String2DateTime(timeArr[0]);
            DateTime timeEnd = String2DateTime(timeArr[1]);
            if (CheckTime(timeStart, timeEnd))
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// 获取本机物理地址
        /// </summary>
        /// <returns></returns>
        public static List<string> GetLocalMac()
        {
            List<string> macs = new List<string>();
            NetworkInterface[] nets = NetworkInterface.GetAllNetworkInterfaces();
            foreach (NetworkInterface net in nets)
            {
                string mac = net.GetPhysicalAddress().ToString();//取出mac地址
                // Interfaces with no hardware address give an empty string and are skipped.
                if (!string.IsNullOrEmpty(mac))
                {
                    mac = GetHandledMac(mac);
                    macs.Add(mac);
                }
            }
            return macs;
        }
        /// <summary>
        /// 获取处理后的Mac地址
        /// </summary>
        /// <param name="originalMAC"></param>
        /// <returns></returns>
        public static string GetHandledMac(string originalMAC)
        {
            // Turns a full-width colon into ':', keeps only the text before the first colon, then
            // removes dashes and spaces; for example "AA-BB-CC-DD-EE-FF" becomes "AABBCCDDEEFF",
            // the separator-free form PhysicalAddress.ToString produces.
            return originalMAC.Replace("：", ":").Split(':')[0].Replace("-", "").Replace(" ", "");
        }
        /// <summary>
        /// Mac地址以,分割转换成一个长的string
        /// </summary>
        /// <param name="macList"></param>
        /// <returns></returns>
        public static string Mac2String(List<string> macList)
        {
            // Joins with commas and no trailing comma, e.g. [A, B] gives "A,B"; an empty list
            // gives an empty string.
            string str = "";
            for (int i = 0; i < macList.Count; i++)
            {
                str += macList[i];
                if (i != macList.Count - 1)
                    str += ",";
            }
            return str;
        }
        /// <summary>
        /// 将MacStr以,分割成一个List
        /// </summary>
        /// <param name="macStr"></param>
        /// <returns></returns>
        public static List<string> Mac2List(string macStr)
        {
            List<string> list = new List<string>();
            // Split returns at least one element, so an empty string gives a list holding one
            // empty entry.
            list = macStr.Split(',').ToList();
            return list;
        }


        /// <summary>
        /// 获取通用Mac地址
        /// </summary>
        /// <returns></returns>
        private static string universalMac = "000000000000";
        /// <summary>
        /// A certificate listing this MAC passes CheckMac on any machine.
        /// </summary>
        public static string GetUniversalMac() { return universalMac; }
        /// <summary>
        /// 主MAC检查
        /// </summary>
        /// <param name="setMac"></param>
        /// <returns></returns>
        private static bool CheckMac(List<string> setMac)
        {
            if (setMac == null) return false;
            // Local MACs are gathered once and cached, so interfaces added later are not seen;
            // with none found the lookup repeats on every call.
            if (localMacAddress.Count == 0)
                localMacAddress = GetLocalMac();
            // Succeeds on the first entry that matches a local MAC or the universal MAC;
            // comparison is exact and case-sensitive after normalization.
            for (int i = 0; i < setMac.Count; i++)
            {
                setMac[i] = GetHandledMac(setMac[i]);
                if (localMacAddress.Contains(setMac[i]))
                {
                    return true;
                }
                if (setMac[i] == GetHandledMac(universalMac))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
