// Stand-in for the maker's ProtectedAPC library: the key its cloud-scan uploader sends.
using System.Security;

namespace ProtectedAPC
{
    public static class ApcUploader
    {
        public static SecureString AviraApiKey { get; set; }
    }
}
