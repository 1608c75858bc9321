/*
 * Polls a depot instance on a timer and reports its status changes on the UI thread, and fetches a
 * JSON server status list to build one coloured label per server. StartDepotRefreshTimer drives
 * RefreshDepot on thread-pool ticks. Each tick calls Update, compares the result with the last
 * reported status and invokes OnDepotStateChanged through the dispatcher. FetchServersStatus
 * issues an asynchronous GET whose callback, OnServerStatus, fills UiBindServerTexts and asks the
 * view model to add an element bound to each entry by path.
 */
using ZaltaTor.Components.GameCard;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using IxvaZo.Depot;
using IxvaZo.Network;
using Newtonsoft.Json;

namespace ZaltaTor.Services
{
    public class GameCardService
    {
        private const string SERVERS_STATUS_ENDPOINT  = "https://game-portal.example/api/status.php";

        public DepotInstance DepotInstance { get; init; }
        public Dictionary<string, Dictionary<string, string>>? ServersStatus { get; set; }
        /// <summary>
        /// Keyed by the capitalised server name; the binding paths built in OnServerStatus index
        /// into this dictionary.
        /// </summary>
        public Dictionary<string, ServerBrushClass> UiBindServerTexts { get; set; } = new();

        /// <summary>
        /// Called on the UI thread with the new status first and the previously reported one
        /// second.
        /// </summary>
        public Action<DepotInstance.EStatus, DepotInstance.EStatus>? OnDepotStateChanged;

        private DepotInstance.EStatus m_PrevDepotStatus;
        private Timer? m_DepotRefreshTimer;
        private int m_Refreshing;

        public GameCardService(DepotInstance p_DepotInstance)
        {
            DepotInstance   = p_DepotInstance;
            // Seeded with the current status so that the first tick reports only a real change.
            m_PrevDepotStatus = DepotInstance.Status;
        }

        /// <summary>
        /// The depot is disposed only here, when the garbage collector finalizes the service.
        /// </summary>
        ~GameCardService()
        {
            DepotInstance?.Dispose();
        }

        public void StartDepotRefreshTimer()
        {
            // Fires once immediately and then every 33 ms on thread-pool threads, so RefreshDepot
            // can overlap itself, which m_Refreshing guards against.
            m_DepotRefreshTimer = new Timer(RefreshDepot, null, 0, 33);
        }

        private void RefreshDepot(object? e)
        {
            // A tick that starts while the previous one still runs, as when the UI thread is busy
            // and Invoke below waits, is skipped.
            if (Interlocked.Exchange(ref m_Refreshing, 1) == 1)
                return;

            try
            {
                DepotInstance.Update();

                // An unchanged status returns early, except NotOk and UpdateConsumed, which are
                // reported on every tick they persist; the finally block still clears the flag.
                if (DepotInstance.Status == m_PrevDepotStatus
                    && DepotInstance.Status != DepotInstance.EStatus.NotOk
                    && DepotInstance.Status != DepotInstance.EStatus.UpdateConsumed)
                    return;

                var l_Old           =  m_PrevDepotStatus;
                m_PrevDepotStatus   =  DepotInstance.Status;

                // Invoke blocks this thread until the handler has run on the UI thread.
                Application.Current.Dispatcher.Invoke(() => {
                    OnDepotStateChanged?.Invoke(DepotInstance.Status, l_Old);
                });
            }
            finally
            {
                Interlocked.Exchange(ref m_Refreshing, 0);
            }
        }

        public void FetchServersStatus(GameCardViewModel p_GameCardViewModel)
        {
            WebClientCore.GlobalClient.GetAsync(SERVERS_STATUS_ENDPOINT, CancellationToken.None, x => OnServerStatus(p_GameCardViewModel, x));
        }

        private void OnServerStatus(GameCardViewModel p_GameCardViewModel, WebResponse p_Response)
        {
            if (!p_Response.IsSuccessStatusCode)
                return;

            Dictionary<string, Dictionary<string, string>>? l_ServersStatus = null;

            try {
                // The body is an array and only its first object is used; an empty array throws
                // inside the try and ends the method just like bad JSON.
                l_ServersStatus = JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, string>>[]>(p_Response.BodyString)?[0];

                if (l_ServersStatus == null)
                    return;

            }
            catch (Exception) {
                return;
            }

            foreach (var serverNameKey in l_ServersStatus.Keys)
            {
                // The website and seasonal keys are not servers and get no label.
                if (string.Equals(serverNameKey, "website", StringComparison.InvariantCultureIgnoreCase) || string.Equals(serverNameKey, "seasonal", StringComparison.InvariantCultureIgnoreCase))
                    continue;

                var l_ServerName    = serverNameKey.ToLower();
                var l_StatusIsOnline = true;

                // Lowercases the name, then capitalises its first letter, so "EUROPE" becomes
                // "Europe"; a one-letter name stays lowercase.
                if (l_ServerName.Length > 1)
                    l_ServerName =  char.ToUpper(l_ServerName[0]) + l_ServerName.Substring(1, l_ServerName.Length - 1);

                // A server with a null sub-dictionary returns from the whole method, so keys after
                // it get no label.
                if (l_ServersStatus[serverNameKey]?.Keys == null)
                    return;

                foreach (var serverSubKey in l_ServersStatus[serverNameKey]?.Keys!)
                {
                    // Any sub-value other than Online, compared without case, marks the server
                    // offline; an empty sub-dictionary leaves it online.
                    if (string.Equals(l_ServersStatus[serverNameKey]![serverSubKey], "Online", StringComparison.InvariantCultureIgnoreCase))
                        continue;

                    l_StatusIsOnline = false;
                    break;
                }

                Application.Current.Dispatcher.Invoke(
                    () => {
                        // Online and offline labels differ by their leading glyph and by their
                        // colour.
                        var l_Icon      = l_StatusIsOnline? "\uF111  " + l_ServerName : "\uF10C  " + l_ServerName;
                        var l_Color     = l_StatusIsOnline? Color.FromRgb(22, 214, 180) : Color.FromRgb(255, 0, 0);
                        // For a server named Europe this gives
                        // "GameCardService.UiBindServerTexts[Europe].Text".
                        var l_NamePath  = $"{nameof(GameCardService)}.{nameof(UiBindServerTexts)}[{l_ServerName}].{nameof(ServerBrushClass.Text)}";
                        var l_ColorPath = $"{nameof(GameCardService)}.{nameof(UiBindServerTexts)}[{l_ServerName}].{nameof(ServerBrushClass.Color)}";

                        // Replaces any earlier entry that has the same name.
                        UiBindServerTexts[l_ServerName] = new ServerBrushClass()
                        {
                            Text  = l_Icon,
                            Color = new SolidColorBrush(l_Color)
                        };

                        p_GameCardViewModel.OnAddUiServerElementRequested(
                            new() {
                                Text                    = l_Icon,
                                ForegroundBrush         = new SolidColorBrush(l_Color),
                                NameBindingPath         = l_NamePath,
                                ForegroundBrushBindingPath = l_ColorPath,
                            }
                        );
                    }
                );
            }
        }

        public string GetVersionText()
        {
            return "1.425";
        }
        /// <summary>
        /// Text and brush for one server label, reached through the binding paths built above.
        /// </summary>
        public class ServerBrushClass
        {
            public string?           Text  { get; set; }
            public SolidColorBrush? Color { get; set; }
        }
    }
}
