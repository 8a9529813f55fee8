/*
 * Serializable result for VPN IPC calls, carrying an error code and message. Unauthenticated
 * builds the failure with code -1 and a GetText-translated message.
 */
using System;
using System.Runtime.Serialization;

namespace Engine.Win.ipc.VPN
{
    [Serializable, DataContract]
	public class VpnIpcResult
    {
	    [DataMember] public int ErrorCode { get; set; }
	    [DataMember] public string ErrorMessage { get; set; }
	    public VpnIpcResult()
	    {
	    }

	    public static VpnIpcResult Unauthenticated()
	    {
		    return new VpnIpcResult
		    {
			    ErrorCode = -1,
			    ErrorMessage = GetText.L._("Unauthenticated")
		    };
		}
    }
}
