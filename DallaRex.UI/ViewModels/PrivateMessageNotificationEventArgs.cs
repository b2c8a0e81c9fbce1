using System;

namespace DallaRex.UI.ViewModels;

/// <summary>EventArgs für die Message-Benachrichtigung</summary>
public class PrivateMessageNotificationEventArgs : EventArgs
{
    /// <summary>
    /// Defaults to empty so handlers see no null unless a sender sets one.
    /// </summary>
    public string SenderName { get; set; } = string.Empty;
    public string SenderComputerName { get; set; } = string.Empty;
    public string MessageText { get; set; } = string.Empty;
}
