/*
 * Backs a radio player view by holding the embed address, status text, playback state and volume,
 * while the view does the actual playing in response to the RequestReload, RequestTogglePlay and
 * RequestSetVolume events. InitializeAsync fetches a JSON manifest once, or again when forced
 * through ReloadCommand, and takes the player page URL from it. It falls back to DefaultEmbedUrl
 * when the URL is missing, the status is not a success or any exception is thrown. Changes to
 * IsPlaying also notify the three derived play-button properties, and the browser commands open
 * addresses through the operating system shell.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows.Input;
using DallaRex.UI.Common;
using DallaRex.Services.Logging;

namespace DallaRex.UI.ViewModels
{
    public class RadioViewModel : ViewModelBase
    {
        private readonly IAppLogger? _logger;
        private readonly HttpClient _httpClient;

        private const string DefaultEmbedUrl = "https://player.example/public/embed.php";
        private const string ManifestUrl = "https://player.example/api/embed_manifest.php";

        private string _embedUrl = DefaultEmbedUrl;
        private bool _isLoading;
        private string _statusText = "Player pregătit (player.example)";
        private bool _isPlaying;
        private int _volume = 100;
        private string _nowPlaying = "Radio Zallenor Club Live";
        private bool _isInitialized;

        public string EmbedUrl { get => _embedUrl; set => SetField(ref _embedUrl, value); }
        public bool IsLoading { get => _isLoading; set => SetField(ref _isLoading, value); }
        public string StatusText { get => _statusText; set => SetField(ref _statusText, value); }

        public bool IsPlaying
        {
            get => _isPlaying;
            set
            {
                // Notification for the derived button properties is raised only when SetField
                // reports a change, so a repeated assignment of the same value triggers nothing.
                if (SetField(ref _isPlaying, value))
                {
                    OnPropertyChanged(nameof(PlayButtonText));
                    OnPropertyChanged(nameof(PlayButtonBrush));
                    OnPropertyChanged(nameof(PlayButtonIcon));
                }
            }
        }

        public string PlayButtonText => IsPlaying ? "Pauză Radio" : "Ascultă Radio Zallenor Live";
        public string PlayButtonIcon => IsPlaying ? "⏸" : "▶";
        public string PlayButtonBrush => IsPlaying ? "#EF4444" : "#2563EB"; // Blue if paused, Red if playing to allow pause

        public int Volume 
        { 
            get => _volume; 
            set 
            { 
                if (SetField(ref _volume, value)) 
                {
                    // The view is told the new volume only on a real change, and the value is
                    // forwarded as given without being clamped here.
                    RequestSetVolume?.Invoke(value);
                }
            } 
        }
        
        public string NowPlaying { get => _nowPlaying; set => SetField(ref _nowPlaying, value); }

        public ICommand OpenInBrowserCommand { get; }
        public ICommand OpenFullSiteCommand { get; }
        public ICommand ReloadCommand { get; }
        public ICommand TogglePlayPauseCommand { get; }

        public event EventHandler? RequestReload;
        public event EventHandler? RequestTogglePlay;
        public event Action<int>? RequestSetVolume;

        public RadioViewModel(IAppLogger? logger = null)
        {
            _logger = logger;
            // With an 8-second timeout, a slow manifest request throws and ends in the catch path
            // of InitializeAsync, which falls back to the default address.
            _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            _httpClient.DefaultRequestHeaders.Add("User-Agent", "DallaRex-Desktop/4.9.10 (Windows NT 10.0; Win64; x64)");

            OpenInBrowserCommand = new RelayCommand(_ => OpenUrl(EmbedUrl));
            OpenFullSiteCommand = new RelayCommand(_ => OpenUrl("https://player.example"));
            TogglePlayPauseCommand = new RelayCommand(_ => RequestTogglePlay?.Invoke(this, EventArgs.Empty));
            
            // The reload event fires first, so the view reloads with the current EmbedUrl, and a
            // manifest refresh may replace EmbedUrl afterwards. The task is discarded because
            // InitializeAsync catches its own exceptions.
            ReloadCommand = new RelayCommand(_ =>
            {
                RequestReload?.Invoke(this, EventArgs.Empty);
                _ = InitializeAsync(force: true);
            });
        }

        public async Task InitializeAsync(bool force = false)
        {
            // Without force, a successful earlier run makes this a no-op, and force: true always
            // refetches.
            if (_isInitialized && !force)
                return;

            try
            {
                IsLoading = true;
                StatusText = "Se încarcă manifestul Radio Zallenor...";

                using var response = await _httpClient.GetAsync(ManifestUrl);
                if (response.IsSuccessStatusCode)
                {
                    var content = await response.Content.ReadAsStringAsync();
                    var manifest = JsonSerializer.Deserialize<RadioManifestModel>(content, new JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true
                    });

                    // A URL that is null, empty or whitespace counts as absent. A present URL is
                    // trimmed, so " abc " becomes "abc".
                    if (manifest?.Page != null && !string.IsNullOrWhiteSpace(manifest.Page.Url))
                    {
                        EmbedUrl = manifest.Page.Url.Trim();
                        StatusText = "Conectat la Radio Zallenor Live (player.example)";
                    }
                    else
                    {
                        EmbedUrl = DefaultEmbedUrl;
                        StatusText = "Conectat la Radio Zallenor Live (fallback standard)";
                    }
                }
                else
                {
                    EmbedUrl = DefaultEmbedUrl;
                    StatusText = "Player online (player.example)";
                }

                // This flag is set only when no exception occurred, so after a failure a later
                // non-forced call tries the fetch again.
                _isInitialized = true;
            }
            catch (Exception ex)
            {
                // Failures such as a timeout, a network error or malformed JSON are logged as
                // warnings only, and the view model stays usable on the default address.
                _logger?.LogWarning("RadioZallenor", "GetManifest", ex.Message);
                EmbedUrl = DefaultEmbedUrl;
                StatusText = "Player pregătit (player.example)";
            }
            finally
            {
                IsLoading = false;
            }
        }

        private void OpenUrl(string url)
        {
            try
            {
                // UseShellExecute lets the operating system open the URL with its default handler,
                // and a failure to launch is logged rather than rethrown.
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                _logger?.LogError("RadioZallenor", "OpenBrowser", ex, url);
            }
        }

        /// <summary>
        /// These are deserialization targets for the manifest JSON, where JsonPropertyName fixes
        /// the lowercase keys and the options also allow other casing.
        /// </summary>
        private class RadioManifestModel
        {
            [JsonPropertyName("ok")]
            public bool Ok { get; set; }

            [JsonPropertyName("version")]
            public int Version { get; set; }

            [JsonPropertyName("name")]
            public string? Name { get; set; }

            [JsonPropertyName("page")]
            public RadioPageModel? Page { get; set; }
        }

        private class RadioPageModel
        {
            [JsonPropertyName("method")]
            public string? Method { get; set; }

            [JsonPropertyName("url")]
            public string? Url { get; set; }

            [JsonPropertyName("autoplay")]
            public bool Autoplay { get; set; }
        }
    }
}
