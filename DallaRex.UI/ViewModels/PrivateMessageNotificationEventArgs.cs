using System;

namespace DallaRex.UI.ViewModels;

/// <summary>Event data for a private chat message notification.</summary>
public class PrivateMessageNotificationEventArgs : EventArgs
{
    /// <summary>
    /// Defaults to empty so handlers see no null unless a sender sets one.
    /// </summary>
    public string SenderName { get; set; } = string.Empty;
    public string SenderComputerName { get; set; } = string.Empty;
    public string MessageText { get; set; } = string.Empty;
}
