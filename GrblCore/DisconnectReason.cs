namespace GrblCore;

/// <summary>Why a connection ended.</summary>
public enum DisconnectReason
{
	/// <summary>The device is no longer present at the other end of the wire.</summary>
	PortRemoved,

	/// <summary>The device is present but the wire itself failed, e.g. a serial communications error.</summary>
	ReadError
}
