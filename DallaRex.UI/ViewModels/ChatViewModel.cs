/*
 * A DispatcherTimer polls the chat server every 3 seconds for messages since the highest id seen,
 * adds each remote sender to Peers and raises PrivateMessageReceived for messages targeted at this
 * machine's name. _lastMessageId starts at -1 to mark the first poll, whose messages only seed the
 * peer list; after that poll it is at least 0. Files are posted as a multipart form with sender
 * and target fields, and an empty target means the public channel. Timer ticks and await
 * continuations run on the UI thread, so the _isPolling flag, not a lock, keeps polls from
 * overlapping.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using DallaRex.Core.Models;
using DallaRex.Services.Logging;
using DallaRex.UI.Common;

namespace DallaRex.UI.ViewModels;

/// <summary>
/// The LAN chat: the peers (public channel, this PC and every sender seen) and file sending through
/// the chat server. The server is polled every few seconds; a private message addressed to this PC
/// raises PrivateMessageReceived. Messages already on the server at the first poll only fill the
/// peer list.
/// </summary>
public class ChatViewModel : ViewModelBase
{
    /// <summary>
    /// The upload and message endpoints are formed by appending "/upload" and "/messages" to this
    /// base.
    /// </summary>
    private const string ChatServerUrl = "http://192.168.1.111/api/chat";

    private readonly IAppLogger? _logger;
    /// <summary>
    /// The 30-second timeout bounds each upload and poll; a poll that takes longer throws and is
    /// handled as a failed poll.
    /// </summary>
    private readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromSeconds(30) };
    private readonly DispatcherTimer _pollTimer;
    private readonly ChatPeer _broadcastPeer = new() { ComputerName = "Toate Calculatoarele", UserName = "Canal Public", IsBroadcastPeer = true };
    private readonly ChatPeer _localPeer = new() { ComputerName = Environment.MachineName, UserName = Environment.UserName, IsLocalPc = true };
    /// <summary>
    /// While no poll has succeeded this is -1, and the query sends Math.Max(0, -1) = 0.
    /// </summary>
    private long _lastMessageId = -1;
    /// <summary>
    /// A tick that fires while a slow request is still pending returns at once, since a request may
    /// take longer than the 3-second interval.
    /// </summary>
    private bool _isPolling;
    private bool _lastPollFailed;
    private ChatPeer? _selectedPeer;

    public ObservableCollection<ChatPeer> Peers { get; } = new();

    public ChatPeer? SelectedPeer
    {
        get => _selectedPeer;
        set => SetField(ref _selectedPeer, value);
    }

    public event EventHandler<PrivateMessageNotificationEventArgs>? PrivateMessageReceived;

    public ChatViewModel(IAppLogger? logger = null)
    {
        _logger = logger;
        Peers.Add(_broadcastPeer);
        Peers.Add(_localPeer);
        SelectedPeer = _broadcastPeer;

        _pollTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        _pollTimer.Tick += async (_, _) => await PollMessagesAsync();
        _pollTimer.Start();
    }

    /// <summary>
    /// Sends the file to the drop target, else to the selected peer, else to the public channel.
    /// This PC as target keeps the file in a private note to itself.
    /// </summary>
    public async void AttachFileFromPath(string path, ChatPeer? target)
    {
        // The target is chosen in this order: the explicit drop target, then the selected peer,
        // then the public channel.
        var peer = target ?? SelectedPeer ?? _broadcastPeer;
        try
        {
            using var form = new MultipartFormDataContent
            {
                { new StringContent(Environment.MachineName), "sender_computer" },
                { new StringContent(Environment.UserName), "sender_user" },
                { new StringContent(peer.IsBroadcastPeer ? string.Empty : peer.ComputerName), "target_computer" }
            };
            // The stream must stay open until PostAsync has sent it; the using declarations
            // dispose the file and the form when the try block ends.
            await using var file = File.OpenRead(path);
            form.Add(new StreamContent(file), "file", Path.GetFileName(path));
            using var response = await _httpClient.PostAsync(ChatServerUrl + "/upload", form);
            response.EnsureSuccessStatusCode();
            // Only after a successful upload does the selection move to the peer that received the
            // file.
            SelectedPeer = peer;
        }
        catch (Exception ex)
        {
            _logger?.LogError("ChatViewModel", "AttachFile", ex, path);
            // The method is async void, so no caller can catch its exceptions; every failure is
            // reported here with the peer's computer name.
            MessageBox.Show($"Fișierul '{Path.GetFileName(path)}' nu a putut fi trimis către {peer.ComputerName}:\n{ex.Message}",
                "Chat - Eroare Trimitere", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    public void SelectPeerByComputerName(string computerName)
    {
        // An unknown computer is added with an empty user name, so it can be selected before it
        // has sent anything.
        SelectedPeer = FindOrAddPeer(computerName, string.Empty);
    }

    private ChatPeer FindOrAddPeer(string computerName, string userName)
    {
        // Computer names match ignoring case, and the broadcast peer is excluded so its label
        // never matches a real computer; the first match wins.
        var peer = Peers.FirstOrDefault(p => !p.IsBroadcastPeer && p.ComputerName.Equals(computerName, StringComparison.OrdinalIgnoreCase));
        if (peer == null)
        {
            peer = new ChatPeer { ComputerName = computerName, UserName = userName };
            Peers.Add(peer);
        }
        return peer;
    }

    private async Task PollMessagesAsync()
    {
        if (_isPolling) return;
        _isPolling = true;
        try
        {
            // After messages up to id 42 the request carries since=42. The machine name is escaped
            // for the query string.
            string url = $"{ChatServerUrl}/messages?since={Math.Max(0, _lastMessageId)}&computer={Uri.EscapeDataString(Environment.MachineName)}";
            var response = await _httpClient.GetFromJsonAsync<ChatMessagesResponse>(url);
            // A null body leaves _lastMessageId and the failure flag unchanged; finally still
            // clears _isPolling.
            if (response == null) return;

            // This is captured before the loop, because the loop raises _lastMessageId above -1.
            bool firstPoll = _lastMessageId < 0;
            // Ordering by id raises the notifications in the order the server numbered the
            // messages.
            foreach (var message in response.Messages.OrderBy(m => m.Id))
            {
                // The id is recorded before the skip, so this PC's own messages and senderless
                // ones also advance the cursor.
                _lastMessageId = Math.Max(_lastMessageId, message.Id);
                if (string.IsNullOrEmpty(message.SenderComputer) || message.SenderComputer.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                    continue;

                FindOrAddPeer(message.SenderComputer, message.SenderUser);
                if (!firstPoll && message.TargetComputer.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                {
                    PrivateMessageReceived?.Invoke(this, new PrivateMessageNotificationEventArgs
                    {
                        SenderName = message.SenderUser,
                        SenderComputerName = message.SenderComputer,
                        MessageText = message.Message
                    });
                }
            }
            // An empty first response would otherwise leave -1 in place and keep later polls in
            // first-poll mode, which never notifies.
            if (_lastMessageId < 0) _lastMessageId = 0;
            // A success resets the flag, so the next failure is logged again.
            _lastPollFailed = false;
        }
        catch (Exception ex)
        {
            // Only the first failure of a run is logged, so an offline server does not flood the log.
            if (!_lastPollFailed) _logger?.LogWarning("ChatViewModel", "PollMessages", ex.Message);
            _lastPollFailed = true;
        }
        finally
        {
            // The flag is cleared after success, a null body or an exception alike, so one bad
            // poll never blocks later ticks.
            _isPolling = false;
        }
    }
}
