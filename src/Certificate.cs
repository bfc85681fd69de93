/*
 * Plain public fields for a certificate's version, product name, time range and MAC list.
 */
using System.Collections.Generic;

namespace LockDll
{
    public class Certificate
    {
        public ulong version;
        public string productName;
        public string startTime;
        public string endTime;
        public List<string> setMac;
    }
}
