/*
 * Maps a JSON payload of status, count, server time and a list of chat messages onto properties,
 * using snake_case keys such as server_time.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DallaRex.Core.Models;

public class ChatMessagesResponse
{
    [JsonPropertyName("status")]
    public string Status { get; set; } = string.Empty;

    [JsonPropertyName("count")]
    public int Count { get; set; }

    [JsonPropertyName("messages")]
    public List<ChatMessage> Messages { get; set; } = new List<ChatMessage>();

    [JsonPropertyName("server_time")]
    public long ServerTime { get; set; }
}
