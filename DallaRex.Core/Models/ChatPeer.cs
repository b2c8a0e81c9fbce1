namespace DallaRex.Core.Models;

/// <summary>
/// A chat destination: the public channel (IsBroadcastPeer), this PC (IsLocalPc) or another
/// computer on the LAN.
/// </summary>
public class ChatPeer
{
    public string ComputerName { get; set; } = string.Empty;
    public string UserName { get; set; } = string.Empty;
    public bool IsBroadcastPeer { get; set; }
    public bool IsLocalPc { get; set; }
}
