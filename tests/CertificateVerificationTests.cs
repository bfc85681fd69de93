/*
 * Exercises the certificate library end to end. Certificates are written through the
 * CreateCertificate overloads, read back with GetCertificateInfo and handed to CheckCertificate.
 * Each test asserts both whether the check passes and what it leaves in the files. Times are
 * 12-digit minute strings, so an expected start time is matched against the minute before and the
 * minute after the action.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace LockDll.Tests
{
    /// <summary>
    /// 证书的创建、读取、检查；库的状态是静态的，所以只有这一个测试类，每个测试使用自己的临时目录
    /// </summary>
    public class CertificateVerificationTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test and calls Dispose afterwards, so every test
        /// gets a fresh GUID-named directory that is deleted recursively when it ends.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "LockDllTests", Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Computed once for the whole class; an end two days ahead keeps every certificate built
        /// from it inside its valid range while the tests run.
        /// </summary>
        private static readonly string inTwoDays = CertificateVerification.DateTime2String(DateTime.Now.AddDays(2));

        public void Dispose()
        {
            if (Directory.Exists(dir))
                Directory.Delete(dir, true);
        }

        /// <summary>
        /// 从检查前到现在之间开始、到endTime结束的时间范围
        /// </summary>
        private static string[] SetTimesSince(string before, string endTime)
        {
            // Either minute is accepted, so the assertion still holds if the clock ticks over,
            // e.g. before "202612130905" and now "202612130906".
            return new string[] { before + "-" + endTime, CertificateVerification.GetNowTimeStr() + "-" + endTime };
        }

        [Fact]
        public void EncryptThenDecryptGivesTheLineBack()
        {
            // Encryption must change the text and decryption must restore it exactly.
            string encrypted = Encryption.Encrypt("ProductName=app");
            Assert.NotEqual("ProductName=app", encrypted);
            Assert.Equal("ProductName=app", Encryption.Decrypt(encrypted));
        }

        [Fact]
        public void CreateCertificateWritesFourLinesFromNowToTheEnd()
        {
            string path = Path.Combine(dir, "a", "cert.lic");
            string before = CertificateVerification.GetNowTimeStr();
            // Explicit MAC addresses keep this test independent of the machine's adapters.
            CertificateVerification.CreateCertificate(path, "3", "app", inTwoDays, new List<string>() { "AABBCCDDEEFF", "112233445566" });

            Dictionary<string, string> info = CertificateVerification.GetCertificateInfo(path);
            Assert.Equal(4, File.ReadAllLines(path).Length);
            Assert.Equal("3", info["Version"]);
            Assert.Equal("app", info["ProductName"]);
            Assert.Contains(info["SetTime"], SetTimesSince(before, inTwoDays));
            Assert.Equal("AABBCCDDEEFF,112233445566", info["SetMac"]);
        }

        [Fact]
        public void CreateCertificateFromEncryptedStringAndFromDictionary()
        {
            string fromString = Path.Combine(dir, "string.lic");
            // The string overload writes already-encrypted lines as given, joined by CRLF; the
            // trailing CRLF still reads back as two lines.
            CertificateVerification.CreateCertificate(fromString, Encryption.Encrypt("Version=1") + "\r\n" + Encryption.Encrypt("ProductName=app") + "\r\n");
            Assert.Equal(2, File.ReadAllLines(fromString).Length);
            Assert.Equal(new Dictionary<string, string>() { { "Version", "1" }, { "ProductName", "app" } }, CertificateVerification.GetCertificateInfo(fromString));

            string fromDict = Path.Combine(dir, "dict.lic");
            var dict = new Dictionary<string, string>() { { "Version", "2" }, { "SetMac", "000000000000" } };
            // The dictionary overload must round-trip exactly, adding no keys of its own.
            CertificateVerification.CreateCertificate(fromDict, dict);
            Assert.Equal(dict, CertificateVerification.GetCertificateInfo(fromDict));
        }

        [Fact]
        public void ForeverCertificateHasUniversalMacAndFarEndAndPasses()
        {
            string path = Path.Combine(dir, "forever", "cert.lic");
            CertificateVerification.CreateForeverCertificate(path, "app");

            Dictionary<string, string> info = CertificateVerification.GetCertificateInfo(path);
            Assert.Equal("app", info["ProductName"]);
            // The forever certificate is expected to use a fixed end value and the universal MAC,
            // and still pass the check on this machine.
            Assert.EndsWith("-312301020304", info["SetTime"]);
            Assert.Equal("000000000000", info["SetMac"]);
            Assert.True(CertificateVerification.CheckCertificate(path, "app"));
        }

        [Fact]
        public void GetCertificateInfoSkipsLinesThatDoNotDecrypt()
        {
            // A line that is not Base64, or Base64 that does not decrypt to a key=value pair, must
            // be skipped without throwing.
            string[] lines = new string[] { Encryption.Encrypt("Version=1"), "not base64!", Convert.ToBase64String(new byte[] { 1, 2, 3 }), Encryption.Encrypt("SetMac=AABBCCDDEEFF") };
            Assert.Equal(new Dictionary<string, string>() { { "Version", "1" }, { "SetMac", "AABBCCDDEEFF" } }, CertificateVerification.GetCertificateInfo(lines));
            // A missing file yields an empty dictionary rather than an exception.
            Assert.Empty(CertificateVerification.GetCertificateInfo(Path.Combine(dir, "missing.lic")));
        }

        [Fact]
        public void CheckCertificatePassesAndRewritesForThisProductAndMachine()
        {
            string path = Path.Combine(dir, "cert.lic");
            // The universal MAC is removed so that the certificate names only real adapters before
            // the check rewrites it.
            List<string> machineMacs = CertificateVerification.GetLocalMac().FindAll(mac => mac != CertificateVerification.GetUniversalMac());
            CertificateVerification.CreateCertificate(path, "5", "job", inTwoDays, machineMacs);
            string before = CertificateVerification.GetNowTimeStr();

            // The check is expected to rewrite the file: Version is kept, ProductName becomes the
            // checked name, the start moves to the check time and SetMac becomes the full local
            // MAC list.
            Assert.True(CertificateVerification.CheckCertificate(path, "app"));
            Dictionary<string, string> info = CertificateVerification.GetCertificateInfo(path);
            Assert.Equal("5", info["Version"]);
            Assert.Equal("app", info["ProductName"]);
            Assert.Contains(info["SetTime"], SetTimesSince(before, inTwoDays));
            Assert.Equal(CertificateVerification.Mac2String(CertificateVerification.GetLocalMac()), info["SetMac"]);
            // A second check proves that the rewritten file passes on its own.
            Assert.True(CertificateVerification.CheckCertificate(path, "app"));
        }

        /// <summary>
        /// Each row breaks one thing: no file, no SetMac key, another product, a range wholly in
        /// the past, a foreign MAC, a range with no dash, or a start that is not 12 digits. The
        /// {now}, {end} and {local} placeholders are filled in below.
        /// </summary>
        [Theory]
        [InlineData("file", "app", "{now}-{end}", "{local}")]
        [InlineData("SetMac", "app", "{now}-{end}", "{local}")]
        [InlineData("", "other", "{now}-{end}", "{local}")]
        [InlineData("", "app", "202001010000-202101010000", "{local}")]
        [InlineData("", "app", "{now}-{end}", "112233445566")]
        [InlineData("", "app", "{now}{end}", "{local}")]
        [InlineData("", "app", "2026-{end}", "{local}")]
        public void CheckCertificateFailsOnMissingFileOrKeyOrWrongField(string missing, string productName, string setTime, string setMac)
        {
            string path = Path.Combine(dir, "cert.lic");
            var dict = new Dictionary<string, string>()
            {
                { "Version", "1" },
                { "ProductName", productName },
                { "SetTime", setTime.Replace("{now}", CertificateVerification.GetNowTimeStr()).Replace("{end}", inTwoDays) },
                { "SetMac", setMac.Replace("{local}", CertificateVerification.Mac2String(CertificateVerification.GetLocalMac())) },
            };
            // With "" or "file" nothing is removed; for "file" the write is also skipped, so the
            // path never exists.
            dict.Remove(missing);
            if (missing != "file")
                CertificateVerification.CreateCertificate(path, dict);

            Assert.False(CertificateVerification.CheckCertificate(path, "app"));
        }

        /// <summary>
        /// Columns: whether the program file exists, the system version (null means no system
        /// file), whether the system file is complete, the expected result and the system version
        /// afterwards. A missing, incomplete or older system file is replaced by the program's
        /// version 2, a newer one is kept, and with no program file the system file decides alone.
        /// </summary>
        [Theory]
        [InlineData(true, null, true, true, "2")]
        [InlineData(false, "1", true, true, "1")]
        [InlineData(false, null, true, false, null)]
        [InlineData(true, "3", false, true, "2")]
        [InlineData(true, "1", true, true, "2")]
        [InlineData(true, "3", true, true, "3")]
        public void CheckProgramAndSystemCopiesProgramOverMissingBrokenOrOlderSystem(bool programExists, string systemVersion, bool systemComplete, bool expectedOk, string expectedVersion)
        {
            string program = Path.Combine(dir, "program", "cert.lic");
            string system = Path.Combine(dir, "system", "cert.lic");
            if (programExists)
                CertificateVerification.CreateCertificate(program, "2", "app", inTwoDays, CertificateVerification.GetLocalMac());
            if (systemVersion != null && systemComplete)
                CertificateVerification.CreateCertificate(system, systemVersion, "app", inTwoDays, CertificateVerification.GetLocalMac());
            else if (systemVersion != null)
                CertificateVerification.CreateCertificate(system, new Dictionary<string, string>() { { "Version", systemVersion } });

            Assert.Equal(expectedOk, CertificateVerification.CheckCertificate(program, system, "app"));
            // GetValueOrDefault gives null when the system file is absent, because
            // GetCertificateInfo then returns an empty dictionary.
            Assert.Equal(expectedVersion, CertificateVerification.GetCertificateInfo(system).GetValueOrDefault("Version"));
            // The check must neither create nor delete the program file.
            Assert.Equal(programExists, File.Exists(program));
        }

        [Fact]
        public void MacAndTimeHelpersConvertBothWays()
        {
            // Dash and space separators are both stripped.
            Assert.Equal("AABBCCDDEEFF", CertificateVerification.GetHandledMac("AA-BB-CC-DD-EE-FF"));
            Assert.Equal("AABBCCDDEEFF", CertificateVerification.GetHandledMac("AA BB CC DD EE FF"));
            Assert.NotEmpty(CertificateVerification.GetLocalMac());
            List<string> macs = new List<string>() { "AABBCCDDEEFF", "112233445566" };
            Assert.Equal("AABBCCDDEEFF,112233445566", CertificateVerification.Mac2String(macs));
            Assert.Equal(macs, CertificateVerification.Mac2List("AABBCCDDEEFF,112233445566"));

            DateTime time = new DateTime(2026, 12, 13, 9, 5, 0);
            Assert.Equal("202612130905", CertificateVerification.DateTime2String(time));
            Assert.Equal(time, CertificateVerification.String2DateTime("202612130905"));
            // Text that is not in yyyyMMddHHmm form yields DateTime.MinValue instead of throwing.
            Assert.Equal(DateTime.MinValue, CertificateVerification.String2DateTime("2026-12-13"));
        }

        [Fact]
        public void CheckReportsEachStepThroughOnPrintMsg()
        {
            string path = Path.Combine(dir, "cert.lic");
            CertificateVerification.CreateCertificate(path, "7", "app", inTwoDays, CertificateVerification.GetLocalMac());
            List<string> messages = new List<string>();
            // OnPrintMsg is static, so the handler is removed in finally; otherwise later tests
            // would keep adding to this list.
            Action<string> print = messages.Add;
            CertificateVerification.OnPrintMsg += print;
            try
            {
                Assert.True(CertificateVerification.CheckCertificate(path, "app"));
                Assert.False(CertificateVerification.CheckCertificate(path, "other"));
            }
            finally
            {
                CertificateVerification.OnPrintMsg -= print;
            }
            // The two checks must report six messages in a fixed order: the version comes first,
            // the end time third and the rejected product name last.
            Assert.Equal(6, messages.Count);
            Assert.Contains("Version:7", messages[0]);
            Assert.Contains(inTwoDays, messages[2]);
            Assert.Contains("other", messages[5]);
        }
    }
}
