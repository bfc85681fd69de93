/*
 * Command-line entry that sends the library's messages to the console. It then either writes a
 * certificate bound to this machine's MAC addresses or checks a program certificate against a
 * system certificate. Exit code 0 means success, 1 a failed check and 2 unrecognised arguments.
 */
using System;
using LockDll;

namespace Example
{
    /// <summary>
    /// 示例：创建证书，或检查程序证书与系统证书
    /// </summary>
    public class Program
    {
        public static int Main(string[] args)
        {
            CertificateVerification.OnPrintMsg += Console.WriteLine;
            if (args.Length == 5 && args[0] == "create")
            {
                CertificateVerification.CreateCertificate(args[1], args[2], args[3], args[4], CertificateVerification.GetLocalMac());
                return 0;
            }
            if (args.Length == 4 && args[0] == "check")
            {
                bool ok = CertificateVerification.CheckCertificate(args[1], args[2], args[3]);
                Console.WriteLine(ok);
                return ok ? 0 : 1;
            }
            Console.WriteLine("usage: create <path> <version> <productName> <endTime yyyyMMddHHmm>");
            Console.WriteLine("       check <programCertPath> <systemCertPath> <productName>");
            return 2;
        }
    }
}
