// Stand-in for the vendor's Avira.SavapiNET scanning library: its version, its error and the scan
// verdicts.
using System;

namespace Avira.SavapiNET
{
    public static class Savapi
    {
        public const string Version = "1.0.0";
    }

    public enum ScanStatus
    {
        Clean = 0
    }

    public class SavapiException : Exception
    {
        public SavapiException(int code, string message) : base(message)
        {
            Code = code;
        }

        public int Code { get; }
    }
}
