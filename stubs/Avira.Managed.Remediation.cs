// Stand-in for the vendor's Avira.Managed.Remediation library: the outcome of a malware-specific
// remediation.
namespace Avira.Managed.Remediation
{
    public enum RemediationStartResult
    {
        NotStarted,
        Started
    }

    public class RemediationResult
    {
        public RemediationStartResult Result { get; set; }
        public bool WasInMalwareTable { get; set; }
    }
}
