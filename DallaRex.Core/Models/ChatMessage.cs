using System.Text.Json.Serialization;

namespace DallaRex.Core.Models;

/// <summary>
/// One chat message as the chat server sends it, with the same snake_case names as
/// ChatMessagesResponse. An empty TargetComputer means the public channel.
/// </summary>
public class ChatMessage
{
    [JsonPropertyName("id")]
    public long Id { get; set; }

    [JsonPropertyName("sender_computer")]
    public string SenderComputer { get; set; } = string.Empty;

    [JsonPropertyName("sender_user")]
    public string SenderUser { get; set; } = string.Empty;

    [JsonPropertyName("target_computer")]
    public string TargetComputer { get; set; } = string.Empty;

    [JsonPropertyName("message")]
    public string Message { get; set; } = string.Empty;

    [JsonPropertyName("file_name")]
    public string FileName { get; set; } = string.Empty;

    [JsonPropertyName("file_url")]
    public string FileUrl { get; set; } = string.Empty;

    [JsonPropertyName("timestamp")]
    public long Timestamp { get; set; }
}
