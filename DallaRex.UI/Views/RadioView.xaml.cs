/*
 * Hosts a web radio player page in an embedded WebView2 browser and lets a RadioViewModel control
 * it. On the first successful Loaded, the view creates a browser with its own profile folder. It
 * then registers two scripts that run on every new document: one restyles the page and adds a
 * timeline and volume controls, the other reports play and pause back to the host. After that it
 * navigates to the view model's embed URL or a built-in default. Reload, play-toggle and volume
 * requests from the view model are hooked whenever DataContext changes and become navigations or
 * script calls on the UI thread, while playing state flows back through web messages into
 * IsPlaying. Each request handler first checks that CoreWebView2 exists, so requests that arrive
 * before setup, or after setup failed and the fallback overlay is shown, do nothing.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;

namespace DallaRex.UI.Views
{
    public partial class RadioView : UserControl
    {
        /// <summary>
        /// Set only after every setup step has succeeded, so a repeated Loaded event (WPF raises it
        /// again whenever the control re-enters a visual tree) skips setup, while a failed attempt
        /// leaves it false and the next Loaded event retries.
        /// </summary>
        private bool _isInitialized = false;

        /// <summary>
        /// Only wires events here; the browser itself is started later, in RadioView_Loaded,
        /// because creating it is asynchronous and may fail.
        /// </summary>
        public RadioView()
        {
            // Creates RadioWebView and FallbackOverlay from the XAML; every handler below relies
            // on both fields being set.
            InitializeComponent();
            // Setup runs on Loaded rather than in the constructor so it can be awaited and can
            // read whatever DataContext the view holds by then to choose the starting URL.
            Loaded += RadioView_Loaded;
            // Because the view-model subscriptions live in this handler and not in the setup, a
            // DataContext assigned before or after Loaded is handled the same way.
            DataContextChanged += RadioView_DataContextChanged;
        }

        /// <summary>
        /// Moves the three request subscriptions from the previous view model to the new one, so
        /// only the current view model can steer the browser.
        /// </summary>
        private void RadioView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Detaching first stops an old view model from still driving this view, and stops its
            // event lists from keeping a reference to this control.
            if (e.OldValue is ViewModels.RadioViewModel oldVm)
            {
                oldVm.RequestReload -= OnRequestReload;
                oldVm.RequestTogglePlay -= OnRequestTogglePlay;
                oldVm.RequestSetVolume -= OnRequestSetVolume;
            }
            // A DataContext that is not a RadioViewModel, including null, leaves the view with no
            // subscriptions, so reload, play and volume requests stop reaching it until a
            // RadioViewModel is set again.
            if (e.NewValue is ViewModels.RadioViewModel newVm)
            {
                // Two handlers take sender and EventArgs, while the volume handler takes only the
                // new integer level, matching the three event signatures.
                newVm.RequestReload += OnRequestReload;
                newVm.RequestTogglePlay += OnRequestTogglePlay;
                newVm.RequestSetVolume += OnRequestSetVolume;
            }
        }

        /// <summary>
        /// Forwards a volume level from the view model to the page script, which owns the slider,
        /// the saved level and the audio elements.
        /// </summary>
        private void OnRequestSetVolume(int volume)
        {
            // Invoke moves the work onto the UI thread, where the WebView2 object must be used;
            // with an async lambda, Invoke returns once the script call has started, so the caller
            // does not wait for the page to apply the level.
            Dispatcher.Invoke(async () =>
            {
                // Any exception from the script call is discarded, and the request then has no
                // effect.
                try
                {
                    // CoreWebView2 is null until RadioView_Loaded has created the browser and
                    // stays null if creation failed, so early requests and requests after a failed
                    // setup are skipped.
                    if (RadioWebView.CoreWebView2 != null)
                    {
                        // Because volume is an int, the interpolated text is always a plain number
                        // literal. The guard skips pages where the injected script has not yet
                        // defined setPlayerVolume. That function clamps to 0..100, sets every
                        // audio element to value/100, mutes at 0, saves the value under
                        // radioVolume in localStorage and updates the injected slider, label and
                        // icon. For example, 150 becomes 100, and -5 becomes 0, which also mutes.
                        await RadioWebView.CoreWebView2.ExecuteScriptAsync($"if(window.setPlayerVolume) window.setPlayerVolume({volume});");
                    }
                }
                catch { }
            });
        }

        /// <summary>
        /// Plays the page's audio when it is paused and pauses it otherwise. The view model learns
        /// what the page then does from its playing and pause events (see RadioView_Loaded).
        /// </summary>
        private void OnRequestTogglePlay(object? sender, EventArgs e)
        {
            // Uses the same UI-thread dispatch and discarded errors as OnRequestSetVolume;
            // IsPlaying is never set here, only by the web message handler.
            Dispatcher.Invoke(async () =>
            {
                try
                {
                    if (RadioWebView.CoreWebView2 != null)
                    {
                        // Only the first audio element in the document is toggled; if the page has
                        // no audio element, the script returns and nothing changes.
                        await RadioWebView.CoreWebView2.ExecuteScriptAsync(
                            "(function(){const a=document.querySelector('audio');if(!a)return;if(a.paused)a.play();else a.pause();})();");
                    }
                }
                catch { }
            });
        }

        /// <summary>
        /// Navigating to EmbedUrl, rather than reloading, also returns the browser to the embed
        /// page if the page has moved elsewhere or if EmbedUrl has changed since the first load.
        /// </summary>
        private void OnRequestReload(object? sender, EventArgs e)
        {
            // The lambda is synchronous, so Invoke returns only after the navigation or reload has
            // been started on the UI thread.
            Dispatcher.Invoke(() =>
            {
                // Exceptions from Navigate, such as one for a string that is not a valid URI, are
                // discarded, and the browser keeps its current page.
                try
                {
                    if (RadioWebView.CoreWebView2 != null)
                    {
                        // DataContext is read at request time, so the current view model's URL is
                        // used. For example, an EmbedUrl of null or "   " counts as absent, and
                        // the request falls through to Reload.
                        if (DataContext is ViewModels.RadioViewModel vm && !string.IsNullOrWhiteSpace(vm.EmbedUrl))
                        {
                            RadioWebView.CoreWebView2.Navigate(vm.EmbedUrl);
                        }
                        else
                        {
                            // Reload repeats whatever page is loaded, which may be the default URL
                            // chosen in RadioView_Loaded.
                            RadioWebView.CoreWebView2.Reload();
                        }
                    }
                }
                catch { }
            });
        }

        /// <summary>
        /// Builds the browser once and starts the player. The order matters: the environment and
        /// browser come first, then the settings, then the document scripts and message handler,
        /// and only then navigation, so the very first page already receives both scripts. The
        /// handler is async void because it handles an event, so every failure is handled by the
        /// catch below.
        /// </summary>
        private async void RadioView_Loaded(object sender, RoutedEventArgs e)
        {
            // Returns early after a completed setup, so a later Loaded event cannot re-register
            // scripts or navigate away from the current page.
            if (_isInitialized) return;

            // An exception from the folder, environment, browser or navigation steps lands in the
            // catch, which leaves _isInitialized false.
            try
            {
                // Uses a profile folder under the user's local application data, so cookies and
                // localStorage, such as the saved radioVolume and radioTheme, persist between runs
                // in a folder used only by this view.
                string userDataFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "DallaRex",
                    "WebView2_Radio");

                // CreateDirectory does nothing when the folder already exists and also creates any
                // absent parent folders, so it can run on every launch.
                Directory.CreateDirectory(userDataFolder);

                // Passing null as the browser folder uses the installed WebView2 runtime. If the
                // runtime is missing, this throws and the fallback overlay is shown. The autoplay
                // argument lets the app's own button start playback, which the browser otherwise
                // refuses without a click inside the page. A retry after a later step failed keeps
                // the browser already created, which cannot take another environment.
                if (RadioWebView.CoreWebView2 == null)
                {
                    var environment = await CoreWebView2Environment.CreateAsync(null, userDataFolder,
                        new CoreWebView2EnvironmentOptions("--autoplay-policy=no-user-gesture-required"));
                    // Binds the control to the new environment and completes once the browser is
                    // ready; after this line CoreWebView2 is non-null unless creation threw.
                    await RadioWebView.EnsureCoreWebView2Async(environment);
                }

                // Checked again rather than assumed, so every later step runs only against a live
                // browser.
                if (RadioWebView.CoreWebView2 != null)
                {
                    // Disable the status bar, context menus and dev tools
                    RadioWebView.CoreWebView2.Settings.IsStatusBarEnabled = false;
                    RadioWebView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                    RadioWebView.CoreWebView2.Settings.AreDevToolsEnabled = false;

                    // Injectăm scriptul de stilizare și timer live înainte de navigare
                    // Registered before Navigate so the script runs at document creation on every
                    // later page too, including reloads and view-model navigations. The script
                    // reuses elements by id, so running it again does not duplicate the injected
                    // UI.
                    await RadioWebView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(GetProfessionalRadioScript());

                    // Each new document starts as not playing, then reports every audio element's
                    // playing and pause events, so IsPlaying follows the page whoever starts or
                    // stops the audio.
                    await RadioWebView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
                        "window.chrome?.webview?.postMessage(false);['playing','pause'].forEach(t=>document.addEventListener(t,e=>window.chrome?.webview?.postMessage(!e.target.paused),true));");
                    // The page posts booleans, which arrive as the JSON text true or false; any
                    // other message, such as the JSON string "true", is read as not playing. The
                    // lambda looks up DataContext on each message, so it follows view-model swaps
                    // without resubscribing.
                    RadioWebView.CoreWebView2.WebMessageReceived += (_, args) =>
                    {
                        // For example, a pause event posts false, so WebMessageAsJson is "false"
                        // and IsPlaying becomes false; when no RadioViewModel is set, the message
                        // is ignored.
                        if (DataContext is ViewModels.RadioViewModel model) model.IsPlaying = args.WebMessageAsJson == "true";
                    };

                    // Adăugam handler pentru NavigationCompleted ca sa aplicam garantat scriptul pe player-ul integrat
                    RadioWebView.NavigationCompleted -= RadioWebView_NavigationCompleted;
                    // Removing the handler before adding it keeps a single subscription if this
                    // block runs again after an earlier attempt failed past this point.
                    RadioWebView.NavigationCompleted += RadioWebView_NavigationCompleted;

                    // Navigate to the embed player URL, preferring the one from the view model
                    string initialUrl = "https://radio-host.example/public/embed.php";
                    // The view model is read only at load time; a later EmbedUrl change takes
                    // effect through OnRequestReload.
                    var vm = DataContext as ViewModels.RadioViewModel;
                    // For example, a null or blank EmbedUrl keeps the built-in default. Any other
                    // text is passed to Navigate as given, and one that is not a valid URI throws
                    // into the catch, which shows the overlay.
                    if (vm != null && !string.IsNullOrWhiteSpace(vm.EmbedUrl))
                    {
                        initialUrl = vm.EmbedUrl;
                    }

                    // Navigate returns without waiting for the page; when loading ends,
                    // NavigationCompleted runs the styling script once more on the finished
                    // document.
                    RadioWebView.CoreWebView2.Navigate(initialUrl);

                    // The overlay is hidden only after navigation has started, so a failure at any
                    // earlier step leaves it visible as set by the catch.
                    FallbackOverlay.Visibility = Visibility.Collapsed;
                    // Set last, so only a fully completed setup stops later Loaded events from
                    // retrying.
                    _isInitialized = true;
                }
            }
            catch (Exception)
            {
                // Shown for any failure, including an absent WebView2 runtime. Because
                // _isInitialized stays false, the next Loaded event tries again, and if the
                // browser was already created it skips straight to the settings and scripts.
                FallbackOverlay.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Runs after every navigation, including reloads and view-model navigations, whether or
        /// not the navigation succeeded. At document creation the head and .embed-app may not exist
        /// yet, so this gives the script another pass over the loaded page.
        /// </summary>
        private async void RadioWebView_NavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // Without a browser there is no page to run the script in, so the handler returns.
            if (RadioWebView.CoreWebView2 == null) return;
            try
            {
                // The script's return value is ignored, and any error from running it is discarded
                // by the catch.
                await RadioWebView.CoreWebView2.ExecuteScriptAsync(GetProfessionalRadioScript());
            }
            catch { }
        }

        /// <summary>
        /// Returns the page script used both at document creation and after each navigation. It
        /// saves a night theme and defines injectProfessionalPlayer. That function creates or
        /// updates one style element; inside .embed-app it adds a timeline bar after .embed-copy
        /// and a controls row holding the page's transport button and a volume box; and it defines
        /// window.setPlayerVolume. The script calls it immediately, on DOMContentLoaded, on load
        /// and every 1.5 s. It polls /api/now_playing.php every 4 s for listeners, title,
        /// requester, timing, next track and cover, and redraws progress every second.
        /// </summary>
        private static string GetProfessionalRadioScript()
        {
            // Each progress tick adds the whole seconds elapsed since the last poll. Example: a
            // poll reports duration 200 and elapsed 50, and 30.9 s later deltaSec is 30, so the
            // timer shows 01:20 / 03:20, the remaining label -02:00 and the bar 40%. Elapsed is
            // capped at duration, and nothing is redrawn while duration is 0. Volume is stored as
            // 0..100 under radioVolume, defaulting to 100. The icon switches between 0 and the
            // last nonzero level, and each poll resets any audio element whose volume is more than
            // 0.05 away from the stored fraction.
            return @"
            (function() {
                try {
                    localStorage.setItem('radioTheme', 'night');
                } catch(e) {}

                let liveTrack = {
                    duration: 0,
                    elapsed: 0,
                    lastSync: Date.now()
                };

                function formatTime(totalSec) {
                    if (isNaN(totalSec) || totalSec < 0) totalSec = 0;
                    const m = Math.floor(totalSec / 60);
                    const s = Math.floor(totalSec % 60);
                    return (m < 10 ? '0' : '') + m + ':' + (s < 10 ? '0' : '') + s;
                }

                function injectProfessionalPlayer() {
                    let styleEl = document.getElementById('dallarex-pro-radio');
                    if (!styleEl) {
                        styleEl = document.createElement('style');
                        styleEl.id = 'dallarex-pro-radio';
                        document.head.appendChild(styleEl);
                    }

                    styleEl.textContent = `
                        /* ======================================================== */
                        /* EXPANDED MODERN DARK GLASSMORPHISM RADIO PLAYER           */
                        /* ======================================================== */
                        :root {
                            --bg: #0B1120 !important;
                            --bg-card: rgba(15, 23, 42, 0.94) !important;
                            --border: rgba(59, 130, 246, 0.32) !important;
                            --accent: #3B82F6 !important;
                            --accent-glow: rgba(59, 130, 246, 0.5) !important;
                            --text-main: #FFFFFF !important;
                            --text-sub: #94A3B8 !important;
                        }

                        /* Strict zero-scroll viewport with deep dark theme */
                        html, body, html:has(body.radio-embed), body.radio-embed {
                            height: 100% !important;
                            max-height: 100vh !important;
                            width: 100% !important;
                            overflow: hidden !important;
                            margin: 0 !important;
                            padding: 0 !important;
                            background: radial-gradient(ellipse at 50% 30%, #0F172A 0%, #060913 100%) !important;
                            color: var(--text-main) !important;
                            font-family: 'Segoe UI', system-ui, -apple-system, sans-serif !important;
                            display: flex !important;
                            align-items: center !important;
                            justify-content: center !important;
                            user-select: none !important;
                        }

                        /* Sleek, expanded card layout - comfortably fits all elements and timers */
                        body.radio-embed .embed-app {
                            display: flex !important;
                            flex-direction: column !important;
                            align-items: center !important;
                            justify-content: center !important;
                            width: min(96%, 660px) !important;
                            height: auto !important;
                            max-height: 94vh !important;
                            margin: auto !important;
                            padding: 20px 28px 22px 28px !important;
                            background: var(--bg-card) !important;
                            border: 1px solid var(--border) !important;
                            border-radius: 22px !important;
                            box-shadow: 0 20px 50px rgba(0, 0, 0, 0.75), 0 0 35px rgba(37, 99, 235, 0.18) !important;
                            backdrop-filter: blur(18px) !important;
                            gap: 10px !important;
                            box-sizing: border-box !important;
                            overflow: hidden !important;
                        }

                        /* Sleek top header bar */
                        body.radio-embed .embed-top {
                            display: flex !important;
                            width: 100% !important;
                            justify-content: space-between !important;
                            align-items: center !important;
                            padding-bottom: 8px !important;
                            border-bottom: 1px solid rgba(255, 255, 255, 0.08) !important;
                            margin: 0 0 2px 0 !important;
                        }

                        body.radio-embed .embed-live {
                            background: rgba(239, 68, 68, 0.16) !important;
                            color: #F87171 !important;
                            border: 1px solid rgba(239, 68, 68, 0.35) !important;
                            font-size: 11px !important;
                            font-weight: 800 !important;
                            letter-spacing: 0.08em !important;
                            padding: 3px 10px !important;
                            border-radius: 999px !important;
                            display: inline-flex !important;
                            align-items: center !important;
                            gap: 6px !important;
                        }

                        body.radio-embed .embed-live::before {
                            content: '';
                            display: inline-block;
                            width: 7px;
                            height: 7px;
                            border-radius: 50%;
                            background: #EF4444;
                            box-shadow: 0 0 8px #EF4444;
                            animation: live-pulse 1.4s ease-in-out infinite alternate;
                        }

                        @keyframes live-pulse {
                            from { transform: scale(0.85); opacity: 0.7; }
                            to { transform: scale(1.25); opacity: 1; }
                        }

                        body.radio-embed .embed-station {
                            font-size: 14.5px !important;
                            font-weight: 800 !important;
                            color: #FFFFFF !important;
                        }

                        body.radio-embed .embed-listeners {
                            background: rgba(59, 130, 246, 0.16) !important;
                            color: #60A5FA !important;
                            border: 1px solid rgba(59, 130, 246, 0.35) !important;
                            font-size: 11px !important;
                            font-weight: 700 !important;
                            padding: 3px 11px !important;
                            border-radius: 999px !important;
                        }

                        body.radio-embed .embed-refresh {
                            display: none !important;
                        }

                        /* Artwork stage */
                        body.radio-embed .embed-art {
                            display: flex !important;
                            flex-direction: column !important;
                            align-items: center !important;
                            justify-content: center !important;
                            width: 100% !important;
                            height: auto !important;
                            min-height: 0 !important;
                            margin: 2px 0 !important;
                            padding: 0 !important;
                        }

                        body.radio-embed .player-frame,
                        body.radio-embed .radio-shell,
                        body.radio-embed .radio-deck {
                            display: flex !important;
                            flex-direction: column !important;
                            align-items: center !important;
                            justify-content: center !important;
                            width: auto !important;
                            height: auto !important;
                            margin: 0 !important;
                            padding: 0 !important;
                            border: none !important;
                            background: transparent !important;
                            box-shadow: none !important;
                        }

                        .art-stage {
                            width: 140px !important;
                            height: 140px !important;
                            min-height: 140px !important;
                            max-width: 140px !important;
                            max-height: 140px !important;
                            margin: 0 auto !important;
                            border-radius: 50% !important;
                            background-size: cover !important;
                            background-position: center !important;
                            box-shadow: 0 0 28px rgba(0, 0, 0, 0.85), 0 0 16px rgba(59, 130, 246, 0.45) !important;
                            position: relative !important;
                            display: flex !important;
                            align-items: center !important;
                            justify-content: center !important;
                        }

                        .vinyl {
                            width: 140px !important;
                            height: 140px !important;
                            max-width: 140px !important;
                            max-height: 140px !important;
                            margin: 0 auto !important;
                            border-radius: 50% !important;
                            border: 2px solid rgba(59, 130, 246, 0.55) !important;
                            display: flex !important;
                            align-items: center !important;
                            justify-content: center !important;
                            position: relative !important;
                        }

                        .vinyl-progress {
                            position: absolute !important;
                            top: 0 !important;
                            left: 0 !important;
                            width: 100% !important;
                            height: 100% !important;
                            pointer-events: none !important;
                        }

                        /* Center Vinyl Label with visible timers */
                        .vinyl-label {
                            display: flex !important;
                            flex-direction: column !important;
                            align-items: center !important;
                            justify-content: center !important;
                            background: rgba(11, 17, 32, 0.88) !important;
                            border-radius: 50% !important;
                            width: 68px !important;
                            height: 68px !important;
                            box-shadow: 0 0 14px rgba(0, 0, 0, 0.9) !important;
                            border: 1.5px solid rgba(59, 130, 246, 0.4) !important;
                            z-index: 5 !important;
                            text-align: center !important;
                        }

                        .vinyl-time-elapsed {
                            font-size: 11px !important;
                            font-weight: 700 !important;
                            color: #93C5FD !important;
                            line-height: 1.2 !important;
                            font-variant-numeric: tabular-nums !important;
                        }

                        .vinyl-time-remain {
                            font-size: 11px !important;
                            font-weight: 800 !important;
                            color: #F87171 !important;
                            line-height: 1.2 !important;
                            font-variant-numeric: tabular-nums !important;
                        }

                        /* Now playing copy box */
                        body.radio-embed .embed-copy {
                            display: flex !important;
                            flex-direction: column !important;
                            align-items: center !important;
                            width: 100% !important;
                            max-width: 540px !important;
                            margin: 2px 0 !important;
                            padding: 8px 16px !important;
                            background: rgba(30, 41, 59, 0.55) !important;
                            border: 1px solid rgba(255, 255, 255, 0.08) !important;
                            border-radius: 14px !important;
                            box-sizing: border-box !important;
                        }

                        body.radio-embed .embed-kicker {
                            margin: 0 !important;
                            color: #38BDF8 !important;
                            font-size: 10px !important;
                            font-weight: 800 !important;
                            letter-spacing: 0.1em !important;
                            text-transform: uppercase !important;
                        }

                        body.radio-embed #nowTitle {
                            margin: 4px 0 !important;
                            color: #FFFFFF !important;
                            font-family: 'Segoe UI', system-ui, sans-serif !important;
                            font-size: 16px !important;
                            font-weight: 700 !important;
                            line-height: 1.3 !important;
                            text-align: center !important;
                            white-space: nowrap !important;
                            overflow: hidden !important;
                            text-overflow: ellipsis !important;
                            max-width: 100% !important;
                        }

                        body.radio-embed #nowMeta {
                            margin: 0 !important;
                            color: #94A3B8 !important;
                            font-size: 11.5px !important;
                            text-align: center !important;
                        }

                        body.radio-embed .next-up {
                            margin-top: 5px !important;
                            background: rgba(15, 23, 42, 0.75) !important;
                            border: 1px solid rgba(255, 255, 255, 0.08) !important;
                            border-radius: 8px !important;
                            padding: 4px 10px !important;
                            font-size: 10.5px !important;
                            display: flex !important;
                            align-items: center !important;
                            gap: 6px !important;
                        }

                        /* ======================================================== */
                        /* DEDICATED LIVE TIMELINE BAR WITH CLEAR REMAINING TIME     */
                        /* ======================================================== */
                        .injected-timeline-bar {
                            display: flex !important;
                            flex-direction: column !important;
                            width: 100% !important;
                            max-width: 520px !important;
                            margin: 4px 0 2px 0 !important;
                            padding: 8px 14px !important;
                            background: rgba(15, 23, 42, 0.7) !important;
                            border: 1px solid rgba(255, 255, 255, 0.08) !important;
                            border-radius: 12px !important;
                            box-sizing: border-box !important;
                            gap: 6px !important;
                        }

                        .injected-timeline-info {
                            display: flex !important;
                            justify-content: space-between !important;
                            align-items: center !important;
                            width: 100% !important;
                        }

                        .injected-timeline-elapsed {
                            font-size: 12px !important;
                            font-weight: 700 !important;
                            color: #94A3B8 !important;
                            font-variant-numeric: tabular-nums !important;
                        }

                        .injected-timeline-remain {
                            font-size: 12.5px !important;
                            font-weight: 800 !important;
                            color: #38BDF8 !important;
                            background: rgba(56, 189, 248, 0.14) !important;
                            border: 1px solid rgba(56, 189, 248, 0.35) !important;
                            padding: 2px 9px !important;
                            border-radius: 6px !important;
                            font-variant-numeric: tabular-nums !important;
                            display: inline-flex !important;
                            align-items: center !important;
                            gap: 5px !important;
                        }

                        .injected-progress-track {
                            width: 100% !important;
                            height: 6px !important;
                            background: rgba(255, 255, 255, 0.12) !important;
                            border-radius: 999px !important;
                            overflow: hidden !important;
                            position: relative !important;
                        }

                        .injected-progress-fill {
                            height: 100% !important;
                            width: 0%;
                            background: linear-gradient(90deg, #3B82F6, #38BDF8) !important;
                            border-radius: 999px !important;
                            box-shadow: 0 0 10px rgba(56, 189, 248, 0.8) !important;
                            transition: width 0.35s ease !important;
                        }

                        /* Sleek Controls Bar: Play Button + Volume Slider Side-by-Side */
                        .injected-controls-row {
                            display: flex !important;
                            align-items: center !important;
                            justify-content: center !important;
                            gap: 14px !important;
                            width: 100% !important;
                            max-width: 520px !important;
                            margin-top: 4px !important;
                        }

                        /* Play/Pause Button */
                        body.radio-embed .embed-transport,
                        #embedTransport {
                            display: inline-flex !important;
                            align-items: center !important;
                            justify-content: center !important;
                            gap: 8px !important;
                            padding: 0 24px !important;
                            height: 42px !important;
                            min-width: 150px !important;
                            border-radius: 999px !important;
                            background: linear-gradient(135deg, #2563EB 0%, #1D4ED8 100%) !important;
                            color: #FFFFFF !important;
                            font-size: 13.5px !important;
                            font-weight: 800 !important;
                            text-transform: uppercase !important;
                            letter-spacing: 0.04em !important;
                            border: 1px solid rgba(255, 255, 255, 0.25) !important;
                            box-shadow: 0 4px 18px rgba(37, 99, 235, 0.6) !important;
                            cursor: pointer !important;
                            transition: all 0.2s ease !important;
                            margin: 0 !important;
                        }

                        #embedTransport:hover {
                            background: linear-gradient(135deg, #3B82F6 0%, #2563EB 100%) !important;
                            transform: translateY(-1px) scale(1.02) !important;
                            box-shadow: 0 6px 22px rgba(59, 130, 246, 0.8) !important;
                        }

                        #embedTransport .bi {
                            font-size: 20px !important;
                            line-height: 1 !important;
                        }

                        /* Injected Volume Slider Container */
                        .injected-volume-box {
                            display: flex !important;
                            align-items: center !important;
                            gap: 8px !important;
                            background: rgba(30, 41, 59, 0.7) !important;
                            border: 1px solid rgba(255, 255, 255, 0.12) !important;
                            border-radius: 999px !important;
                            padding: 4px 14px !important;
                            height: 42px !important;
                            box-sizing: border-box !important;
                        }

                        .injected-volume-box .vol-icon {
                            font-size: 15px !important;
                            cursor: pointer !important;
                            color: #94A3B8 !important;
                            transition: color 0.15s ease !important;
                            user-select: none !important;
                        }

                        .injected-volume-box .vol-icon:hover {
                            color: #38BDF8 !important;
                        }

                        .injected-volume-slider {
                            -webkit-appearance: none !important;
                            appearance: none !important;
                            width: 95px !important;
                            height: 5px !important;
                            background: rgba(255, 255, 255, 0.2) !important;
                            border-radius: 999px !important;
                            outline: none !important;
                            cursor: pointer !important;
                        }

                        .injected-volume-slider::-webkit-slider-thumb {
                            -webkit-appearance: none !important;
                            appearance: none !important;
                            width: 15px !important;
                            height: 15px !important;
                            border-radius: 50% !important;
                            background: #38BDF8 !important;
                            box-shadow: 0 0 8px rgba(56, 189, 248, 0.8) !important;
                            cursor: pointer !important;
                            transition: transform 0.15s ease !important;
                        }

                        .injected-volume-slider::-webkit-slider-thumb:hover {
                            transform: scale(1.2) !important;
                        }

                        .injected-volume-pct {
                            font-size: 11px !important;
                            font-weight: 700 !important;
                            color: #94A3B8 !important;
                            min-width: 34px !important;
                            text-align: right !important;
                            font-variant-numeric: tabular-nums !important;
                        }

                        /* Hide unneeded duplicate original clutter */
                        .deck-controls,
                        .deck-volume,
                        .deck-meter,
                        .top-actions,
                        .deck-glow {
                            display: none !important;
                        }
                    `;

                    // Ensure timeline bar, controls row and volume control exist inside .embed-app
                    const app = document.querySelector('.embed-app');
                    const copySection = document.querySelector('.embed-copy');
                    const transport = document.getElementById('embedTransport');

                    if (app) {
                        // 1. Injected Live Timeline Bar
                        let timelineBar = document.getElementById('injectedTimelineBar');
                        if (!timelineBar) {
                            timelineBar = document.createElement('div');
                            timelineBar.id = 'injectedTimelineBar';
                            timelineBar.className = 'injected-timeline-bar';
                            timelineBar.innerHTML = `
                                <div class='injected-timeline-info'>
                                    <span class='injected-timeline-elapsed' id='injectedTimelineElapsed'>\u23F1\uFE0F 00:00</span>
                                    <span class='injected-timeline-remain' id='injectedTimelineRemain'>\u23F3 Rămas: -00:00</span>
                                </div>
                                <div class='injected-progress-track'>
                                    <div class='injected-progress-fill' id='injectedProgressFill'></div>
                                </div>
                            `;
                            if (copySection && copySection.nextSibling) {
                                app.insertBefore(timelineBar, copySection.nextSibling);
                            } else {
                                app.appendChild(timelineBar);
                            }
                        }

                        // 2. Controls Row
                        let controlsRow = document.getElementById('injectedControlsRow');
                        if (!controlsRow) {
                            controlsRow = document.createElement('div');
                            controlsRow.id = 'injectedControlsRow';
                            controlsRow.className = 'injected-controls-row';
                            app.appendChild(controlsRow);
                        }

                        // Move transport into row if not already inside
                        if (transport && transport.parentElement !== controlsRow) {
                            controlsRow.appendChild(transport);
                        }

                        // Ensure volume control box exists
                        let volBox = document.getElementById('injectedVolumeBox');
                        if (!volBox) {
                            volBox = document.createElement('div');
                            volBox.id = 'injectedVolumeBox';
                            volBox.className = 'injected-volume-box';

                            const initialVol = parseInt(localStorage.getItem('radioVolume') || '100', 10);

                            volBox.innerHTML = `
                                <span class='vol-icon' id='injectedVolIcon' title='Comută sunet (Mute)'>\uD83D\uDD0A</span>
                                <input type='range' id='injectedDeckVolume' min='0' max='100' value='${initialVol}' class='injected-volume-slider' title='Ajustează volumul'>
                                <span class='injected-volume-pct' id='injectedVolPct'>${initialVol}%</span>
                            `;
                            controlsRow.appendChild(volBox);

                            const slider = document.getElementById('injectedDeckVolume');
                            const icon = document.getElementById('injectedVolIcon');
                            const pct = document.getElementById('injectedVolPct');

                            function updateVolUI(val) {
                                if (slider) slider.value = val;
                                if (pct) pct.textContent = val + '%';
                                if (icon) {
                                    if (val === 0) icon.textContent = '\uD83D\uDD07';
                                    else if (val < 50) icon.textContent = '\uD83D\uDD09';
                                    else icon.textContent = '\uD83D\uDD0A';
                                }
                            }

                            function applyVol(val) {
                                const fraction = Math.max(0, Math.min(100, val)) / 100;
                                const audios = document.querySelectorAll('audio');
                                audios.forEach(a => { a.volume = fraction; a.muted = (val === 0); });
                                localStorage.setItem('radioVolume', String(val));
                                updateVolUI(val);
                            }

                            slider?.addEventListener('input', (e) => {
                                const v = parseInt(e.target.value, 10);
                                applyVol(v);
                            });

                            let lastNonZero = initialVol > 0 ? initialVol : 100;
                            icon?.addEventListener('click', () => {
                                const cur = parseInt(slider?.value || '100', 10);
                                if (cur > 0) {
                                    lastNonZero = cur;
                                    applyVol(0);
                                } else {
                                    applyVol(lastNonZero);
                                }
                            });

                            // Apply initial volume
                            applyVol(initialVol);
                        }
                    }

                    // Global window method for WPF host to set volume
                    window.setPlayerVolume = function(val) {
                        try {
                            const v = Math.max(0, Math.min(100, parseInt(val, 10)));
                            const fraction = v / 100;
                            const audios = document.querySelectorAll('audio');
                            audios.forEach(a => { a.volume = fraction; a.muted = (v === 0); });
                            localStorage.setItem('radioVolume', String(v));

                            const slider = document.getElementById('injectedDeckVolume');
                            const pct = document.getElementById('injectedVolPct');
                            const icon = document.getElementById('injectedVolIcon');
                            if (slider) slider.value = v;
                            if (pct) pct.textContent = v + '%';
                            if (icon) {
                                if (v === 0) icon.textContent = '\uD83D\uDD07';
                                else if (v < 50) icon.textContent = '\uD83D\uDD09';
                                else icon.textContent = '\uD83D\uDD0A';
                            }
                        } catch(e) {}
                    };

                    document.body.dataset.theme = 'night';
                }

                // ========================================================
                // LIVE PLAYBACK PROGRESS & REMAINING COUNTDOWN (EVERY 1S)
                // ========================================================
                function updateLiveProgress() {
                    if (liveTrack.duration > 0) {
                        const now = Date.now();
                        const deltaSec = Math.floor((now - liveTrack.lastSync) / 1000);
                        const currentElapsed = Math.min(liveTrack.duration, liveTrack.elapsed + deltaSec);
                        const currentRemain = Math.max(0, liveTrack.duration - currentElapsed);

                        const pct = Math.min(100, Math.round((currentElapsed / liveTrack.duration) * 100));

                        const fill = document.getElementById('injectedProgressFill');
                        if (fill) fill.style.width = pct + '%';

                        const elTxt = document.getElementById('injectedTimelineElapsed');
                        if (elTxt) elTxt.textContent = '\u23F1\uFE0F ' + formatTime(currentElapsed) + ' / ' + formatTime(liveTrack.duration);

                        const remTxt = document.getElementById('injectedTimelineRemain');
                        if (remTxt) remTxt.innerHTML = '\u23F3 Rămas: -' + formatTime(currentRemain);

                        const vEl = document.getElementById('vinylElapsed');
                        if (vEl) vEl.textContent = formatTime(currentElapsed);

                        const vRem = document.getElementById('vinylRemain');
                        if (vRem) vRem.textContent = '-' + formatTime(currentRemain);
                    }
                }

                // ========================================================
                // SUBTLE LIVE METADATA REFRESH (NEVER TOUCHES AUDIO STREAM)
                // ========================================================
                async function subtleLiveMetadataRefresh() {
                    try {
                        const res = await fetch('/api/now_playing.php?t=' + Date.now());
                        if (!res.ok) return;
                        const data = await res.json();
                        if (!data || !data.ok) return;

                        // 1. Update online listeners pill
                        const listenersEl = document.getElementById('listenersOnline');
                        if (listenersEl && data.listeners_online !== undefined) {
                            listenersEl.textContent = data.listeners_online + (data.listeners_online === 1 ? ' ascultător online' : ' ascultători online');
                        }

                        // 2. Update song title & meta smoothly with fade
                        if (data.song && data.song.title) {
                            const nowTitleEl = document.getElementById('nowTitle');
                            const nowMetaEl = document.getElementById('nowMeta');
                            const nextUpEl = document.getElementById('nextUp');
                            const nextUpTitleEl = document.getElementById('nextUpTitle');

                            const newTitle = data.song.display_title || data.song.title;
                            if (nowTitleEl && nowTitleEl.textContent !== newTitle && newTitle) {
                                nowTitleEl.style.transition = 'opacity 0.25s ease';
                                nowTitleEl.style.opacity = '0.2';
                                setTimeout(() => {
                                    nowTitleEl.textContent = newTitle;
                                    nowTitleEl.style.opacity = '1';
                                }, 250);
                            }

                            if (nowMetaEl && data.song.requester_name) {
                                nowMetaEl.textContent = 'Cerută de: ' + data.song.requester_name;
                            }

                            // 3. Update timeline tracking data
                            if (data.song.duration_seconds > 0) {
                                liveTrack.duration = data.song.duration_seconds;
                                liveTrack.elapsed = data.song.elapsed_seconds || 0;
                                liveTrack.lastSync = Date.now();
                                updateLiveProgress();
                            }

                            // 4. Update upcoming track
                            if (data.upcoming && data.upcoming.title && nextUpTitleEl) {
                                nextUpTitleEl.textContent = data.upcoming.title;
                                if (nextUpEl) nextUpEl.hidden = false;
                            }

                            // 5. Update cover art smoothly
                            if (data.song.youtube_video_id) {
                                const stage = document.querySelector('#playerFrame .art-stage');
                                const coverUrl = 'https://img.youtube.com/vi/' + data.song.youtube_video_id + '/hqdefault.jpg';
                                if (stage && !stage.style.backgroundImage.includes(data.song.youtube_video_id)) {
                                    stage.style.backgroundImage = 'linear-gradient(180deg, rgba(15, 23, 42, 0.2), rgba(15, 23, 42, 0.7)), url(' + coverUrl + ')';
                                    stage.style.backgroundSize = 'cover';
                                    stage.style.backgroundPosition = 'center';
                                }
                            }
                        }

                        // 6. Ensure volume persists on active audio
                        const savedVol = parseInt(localStorage.getItem('radioVolume') || '100', 10);
                        const audios = document.querySelectorAll('audio');
                        audios.forEach(a => {
                            if (Math.abs(a.volume - (savedVol / 100)) > 0.05) {
                                a.volume = savedVol / 100;
                            }
                        });
                    } catch (e) {
                        // Silent catch so audio stream is never disrupted
                    }
                }

                try { injectProfessionalPlayer(); } catch(e) {}
                document.addEventListener('DOMContentLoaded', injectProfessionalPlayer);
                window.addEventListener('load', injectProfessionalPlayer);

                // Polling metadata subtil la fiecare 4 secunde
                setInterval(subtleLiveMetadataRefresh, 4000);
                setInterval(injectProfessionalPlayer, 1500);

                // Actualizare progres si numaratoare inversa in fiecare secunda
                setInterval(updateLiveProgress, 1000);
            })();
            ";
        }
    }
}
