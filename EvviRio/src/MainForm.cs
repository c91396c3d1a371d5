/*
 * Runs the main window: an agent web view on the left of a split container and a browser pane on
 * the right that starts collapsed. It wires the two view controllers' callbacks to its own
 * methods, starts a control server and a browser bridge on load, and stops them again when
 * closing. The agent list lives in Settings; each method that changes it rebuilds the agent menu,
 * reloads through LoadActiveAgent and refreshes the title through PollAgentHealth, which a
 * 10-second timer also calls. Local-agent flows such as setup, cloud linking and sign-in move
 * forward through callbacks from LocalAgent.Shared. The Agents menu is rebuilt every time it
 * opens, so its enabled states match the current state.
 */
namespace EvviRio
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Drawing;
    using System.Linq;
    using System.Media;
    using System.Net.Http;
    using System.Threading.Tasks;
    using System.Windows.Forms;
    public sealed class MainForm : Form
    {
        /// <summary>
        /// These three are assigned in BuildUi, which the constructor calls, so they are set before
        /// any handler can read them.
        /// </summary>
        private SplitContainer _split = null!;
        private AgentViewController _agentVC = null!;
        private BrowserPaneController _browserVC = null!;
        private ControlServer? _server;
        private BrowserBridge? _bridge;
        /// <summary>
        /// Last value reported by the bridge's OnState. The title poll, About and the BridgeState
        /// dictionary read it.
        /// </summary>
        private bool _bridgeUp;
        private System.Windows.Forms.Timer? _healthTimer;
        private SetupWindow? _setupWindow;
        private ToolStripMenuItem? _agentsMenu;
        /// <summary>
        /// Stays false until OnShown has placed the splitter and collapsed the pane, so
        /// SplitterMoved events raised during that layout do not overwrite the saved distance.
        /// </summary>
        private bool _splitReady = false;
        private static LocalAgent Local => LocalAgent.Shared;
        /// <summary>
        /// Set only by the menu's update check, so the up-to-date dialog appears once for a manual
        /// check and stays hidden for background checks.
        /// </summary>
        private bool _manualCheck;
        /// <summary>
        /// Set by the cloud install path in setup; LocalAgentReady consumes it and starts the cloud
        /// link once the agent is up.
        /// </summary>
        private bool _pendingCloudLink;
        /// <summary>
        /// While this is non-null it owns the window title; PollAgentHealth and PollHealthAsync
        /// leave Text alone until the link flow clears it.
        /// </summary>
        private string? _cloudLinkNotice;
        private AgentsWindow? _agentsWindow;
        /// <summary>
        /// Remembers, per conversation key, whether the browser pane should be open. Conversation
        /// switches and agent activity consult it.
        /// </summary>
        private readonly BrowserPaneMemory _paneMemory = new BrowserPaneMemory();

        public MainForm()
        {
            Text = "Bratania Agent";
            // Falls back to a 1560×940 area when no primary screen is reported. The client size is
            // capped 40 px inside the work area, so a 1366×728 area gives a 1326×688 client.
            Rectangle work = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1560, 940);
            ClientSize = new Size(Math.Min(1560, work.Width - 40), Math.Min(940, work.Height - 40));
            // Minimum is 900×600, or the whole work area when the screen is smaller than that.
            MinimumSize = new Size(Math.Min(900, work.Width), Math.Min(600, work.Height));
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.Font;
            // If the icon cannot be extracted from the executable, the form keeps its default
            // icon.
            try
            {
                Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!);
            }
            catch
            {
            }
            Ui.Anchor = this;
            // BuildUi runs first because the menu handlers call into the controllers and the split
            // it creates.
            BuildUi();
            BuildMenu();
        }

        private void BuildUi()
        {
            Settings.SeedBrowserPaneDefaults();
            _agentVC = new AgentViewController();
            _browserVC = new BrowserPaneController();
            // Links from the agent view open as user tabs. ShowBrowserPane records the open pane
            // for the viewed conversation, so the choice survives conversation switches.
            _agentVC.OpenInBrowserPane = url =>
            {
                _browserVC.OpenUserTab(url);
                ShowBrowserPane(true);
            };
            _agentVC.OnSwitchAgent = SwitchAgent;
            _agentVC.OnAddAgent = AddAgent;
            _agentVC.OnRemoveAgent = RemoveCurrentAgent;
            _agentVC.OnManageAgents = ShowAgentsWindow;
            _agentVC.OnSettings = () => SettingsWindow.Present(this);
            // The title bar styling is applied once the window handle exists and again on every
            // appearance change.
            HandleCreated += (_, _) => AppAppearance.Shared.ApplyTitleBar(this);
            AppAppearance.Shared.Changed += () => AppAppearance.Shared.ApplyTitleBar(this);
            _agentVC.OnToggleBrowser = ToggleBrowserPane;
            // When the agent view reports trust, the bridge reconnects and the title is refreshed
            // straight away, without waiting for the timer.
            _agentVC.OnTrusted = () =>
            {
                _bridge?.Reconnect();
                PollAgentHealth();
            };
            // FixedPanel.Panel1 keeps the agent panel's width when the window resizes, so the
            // browser panel takes up the change.
            _split = new SplitContainer
            {
                Orientation = Orientation.Vertical,
                SplitterWidth = 6,
                Size = ClientSize,
                FixedPanel = FixedPanel.Panel1,
            };
            // This distance is only provisional; OnShown sets the real one once the split has its
            // final width.
            _split.SplitterDistance = ClientSize.Width / 2;
            _split.Panel1MinSize = 400;
            _split.Panel2MinSize = 420;
            _split.Dock = DockStyle.Fill;
            _split.Panel1.Controls.Add(_agentVC);
            _split.Panel2.Controls.Add(_browserVC);
            // A position is saved only after startup layout and while the pane is open, so
            // collapsing or initial sizing never stores a distance.
            _split.SplitterMoved += (_, _) =>
            {
                if (_splitReady && !_split.Panel2Collapsed)
                {
                    Settings.SplitterDistance = _split.SplitterDistance;
                }
            };
            Controls.Add(_split);
        }

        /// <summary>
        /// Goes through ShowBrowserPane, so a share chosen from the menu also counts as the user
        /// opening the pane.
        /// </summary>
        private void GiveBrowserRoom(double share)
        {
            ShowBrowserPane(true, share);
        }

        /// <summary>
        /// The share is the browser's fraction of the width. For a width of 1500 and a share of
        /// 0.6, the distance is 1500×0.4 = 600, clamped to [400, 1500−420−6 = 1074], which gives
        /// 600; the result is saved and zoom is applied again to all tabs.
        /// </summary>
        private void SetBrowserShare(double share)
        {
            // Before layout the split can have no width, and then there is nothing to divide.
            if (_split.Width <= 0)
            {
                return;
            }
            int min = _split.Panel1MinSize;
            int max = _split.Width - _split.Panel2MinSize - _split.SplitterWidth;
            // When the window is too narrow for both minimum sizes, the splitter stays where it
            // is.
            if (max <= min)
            {
                return;
            }
            _split.SplitterDistance = Math.Clamp((int)(_split.Width * (1.0 - share)), min, max);
            Settings.SplitterDistance = _split.SplitterDistance;
            _browserVC.ApplyZoomToAll();
        }

        /// <summary>
        /// Runs after layout has given the split its real width. It uses the saved distance, or 40%
        /// of the width, clamped like SetBrowserShare: with a width of 1200 and nothing saved, that
        /// is 480 within [400, 774]. The pane is collapsed afterwards, and _splitReady is set last
        /// so these changes are not saved.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            int min = _split.Panel1MinSize;
            int max = _split.Width - _split.Panel2MinSize - _split.SplitterWidth;
            if (max > min)
            {
                _split.SplitterDistance = Math.Clamp(Settings.SplitterDistance ?? (int)(_split.Width * 0.4), min, max);
            }
            _split.Panel2Collapsed = true;
            _splitReady = true;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // The process start time, in UTC, is handed to a background sweep so the UI thread
            // does not wait for it.
            DateTime started = Process.GetCurrentProcess().StartTime.ToUniversalTime();
            _ = Task.Run(() => BrowserDownloads.SweepLeftovers(started));
            // A missing runtime only raises a warning; startup continues.
            if (!WebEnv.RuntimeAvailable(out _))
            {
                _ = MessageBox.Show(this, "Bratania Agent needs the Microsoft Edge WebView2 runtime, which is not installed on this PC.\r\n\r\nInstall the Evergreen WebView2 Runtime from Microsoft, then start Bratania Agent again.", "WebView2 runtime missing", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            // The server is created first because the bridge is built on it. The BridgeState
            // lambda reads the fields each time it is called, so it reports the current bridge
            // state.
            _server = new ControlServer(Settings.ControlPort, _browserVC);
            _server.Start();
            _bridge = new BrowserBridge(_server)
            {
                OnState = up =>
                {
                    _bridgeUp = up;
                    _agentVC.SetBridge(up);
                    PollAgentHealth();
                },
            };
            _server.BridgeState =
                () =>
                    new Dictionary<string, object?>
                    {
                        ["connected"] = _bridgeUp,
                        ["agent"] = Settings.AgentApiBase,
                        ["lastStatus"] = _bridge?.LastStatus ?? 0,
                        ["client"] = _bridge?.ClientId ?? string.Empty,
                        ["poll_age_seconds"] = (int)(_bridge?.PollAgeSeconds ?? 0),
                    };
            // Switching conversation shows that conversation's tabs and restores the pane
            // visibility remembered for it.
            _agentVC.OnConversationChange = key =>
            {
                _browserVC.ShowConversation(key);
                SetPaneVisible(_paneMemory.IsOpen(key));
            };
            // A null conversation means the one being viewed. The pane opens on its own only when
            // the pane memory accepts the agent's browsing, the activity belongs to the viewed
            // conversation and the pane is collapsed; true tells the caller that this call opened
            // it.
            _browserVC.OnAgentActivity = (conversation, explicitSession) =>
            {
                var key = conversation ?? ViewedKey;
                if (_paneMemory.AgentBrowsed(key, explicitSession) && key == ViewedKey && _split.Panel2Collapsed)
                {
                    SetPaneVisible(true);
                    return true;
                }
                return false;
            };
            // A present request counts as a user choice to open the pane for that conversation.
            // Attention is requested when no form of the app is active, and the return value says
            // whether the pane is now visible.
            _browserVC.OnPresentRequest = conversation =>
            {
                _paneMemory.UserSet(conversation ?? ViewedKey, true);
                if (_split.Panel2Collapsed)
                {
                    SetPaneVisible(true);
                }
                if (Form.ActiveForm == null)
                {
                    Ui.RequestAttention(this);
                }
                return !_split.Panel2Collapsed;
            };
            // The bridge starts only after every callback above is wired, so its first state
            // changes reach the controllers.
            _bridge.Start();
            // Local agent state reaches the agent view only when the active agent is the local
            // one. A failure is passed to the setup window if one is open, and the title is
            // refreshed in every case.
            Local.OnState =
                state =>
                {
                    if (LocalAgent.IsLocal(Settings.Current))
                    {
                        _agentVC.ShowLocalAgentState(state);
                    }
                    if (state.Kind == LocalAgent.Kind.Failed)
                    {
                        _setupWindow?.Fail(state.Message);
                    }
                    PollAgentHealth();
                };
            Local.OnReady = LocalAgentReady;
            // When the local agent is installed, the terminal command is installed on every
            // launch, on a background task.
            if (Local.IsInstalled)
            {
                _ = Task.Run(Local.InstallTerminalCommand);
            }
            // Autostart first upgrades the install, then makes sure the agent list has the local
            // entry, and only then starts the agent.
            if (Local.IsInstalled && Settings.LocalAgentAutostart)
            {
                Local.UpgradeIfNewer();
                EnsureLocalEntry();
                Local.Start();
            }
            // On a first run with no agents and no local install, setup opens without a cancel
            // option.
            if (!Settings.HasAgents && !Local.IsInstalled)
            {
                ShowSetup(false);
            }
            // Health is polled every 10 seconds and once right away, so the title is correct from
            // the start.
            _healthTimer = new System.Windows.Forms.Timer { Interval = 10_000 };
            _healthTimer.Tick += (_, _) => PollAgentHealth();
            _healthTimer.Start();
            PollAgentHealth();
            // Update phases drive the agent view's update indicator. A failure shows a dialog;
            // up-to-date is announced only after a manual check, and the flag is cleared so it is
            // announced once.
            AppUpdater.Shared.OnPhase =
                phase =>
                {
                    _agentVC.SetUpdate(phase);
                    if (phase.Stage == AppUpdater.Stage.Failed)
                    {
                        MessageBox.Show(this, phase.Text, "Update failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    if (phase.Stage == AppUpdater.Stage.UpToDate && _manualCheck)
                    {
                        _manualCheck = false;
                        Dialogs.Info(this, "Bratania Agent is up to date", $"Version {Settings.AppVersion}.");
                    }
                };
            // Tapping the update indicator installs the update that AppUpdater has found.
            _agentVC.OnUpdateTap = () => AppUpdater.Shared.Install();
            AppUpdater.SyncInstallRegistration();
            AppUpdater.Shared.ReportPreviousFailure();
            // OnPhase is assigned before Start, so phases raised by the start already reach the
            // view.
            AppUpdater.Shared.Start();
        }

        private void CheckForUpdates()
        {
            // The flag is set before Check so that the OnPhase handler can see it.
            _manualCheck = true;
            AppUpdater.Shared.Check(true);
        }

        /// <summary>
        /// Shutdown runs in this order: cancel the downloads of every tab, stop the health timer,
        /// bridge and server, pause ChromeConnection, stop the local agent, and remove the
        /// file-drag items.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            BrowserDownloads.CancelForQuit(_browserVC.Tabs.Select(t => t.Downloads));
            _healthTimer?.Stop();
            _bridge?.Stop();
            _server?.Stop();
            ChromeConnection.Shared.PauseOnQuit();
            Local.Stop();
            FileDrag.RemoveAll();
        }

        /// <summary>
        /// Loads the active agent into the agent view. With no URL it shows a placeholder. A local
        /// agent must be running and signed in first; a remote agent loads directly. Each path that
        /// loads also reconnects the bridge.
        /// </summary>
        private void LoadActiveAgent()
        {
            var cur = Settings.Current;
            if (string.IsNullOrEmpty(cur.Url))
            {
                _agentVC.ShowPlaceholder();
                _bridge?.Reconnect();
                return;
            }
            if (LocalAgent.IsLocal(cur))
            {
                if (Local.IsRunning && Local.CurrentState == LocalAgent.State.Running)
                {
                    // The first login failure is retried once after 1.5 s. The page then loads
                    // whatever the second result is, so the view does not stay blank.
                    Local.Login(ok =>
                    {
                        if (ok)
                        {
                            _agentVC.LoadUrl(cur.Url);
                            _bridge?.Reconnect();
                        }
                        else
                        {
                            Ui.After(1.5, () => Local.Login(_ =>
                            {
                                _agentVC.LoadUrl(cur.Url);
                                _bridge?.Reconnect();
                            }));
                        }
                    });
                }
                else
                {
                    // When the local agent is not running, its state is shown in place of the
                    // page; autostart restarts it only from the Stopped state.
                    _agentVC.ShowLocalAgentState(Local.CurrentState);
                    if (Local.CurrentState == LocalAgent.State.Stopped && Settings.LocalAgentAutostart)
                    {
                        Local.Start();
                    }
                }
                return;
            }
            _agentVC.LoadUrl(cur.Url);
            _bridge?.Reconnect();
        }

        /// <summary>
        /// Called when the local agent becomes ready. It resumes ChromeConnection, makes sure the
        /// local entry exists, reloads if the local agent is active, closes setup and refreshes the
        /// title. A pending cloud link then starts 1.5 s later and skips the integration offer;
        /// otherwise the offer is made 2 s later if the local agent is still active and running.
        /// </summary>
        private void LocalAgentReady()
        {
            ChromeConnection.Shared.Perform("resume");
            EnsureLocalEntry();
            if (LocalAgent.IsLocal(Settings.Current))
            {
                LoadActiveAgent();
            }
            if (_setupWindow != null)
            {
                _setupWindow.Close();
                _setupWindow = null;
            }
            PollAgentHealth();
            if (_pendingCloudLink)
            {
                _pendingCloudLink = false;
                Ui.After(1.5, StartCloudLink);
                return;
            }
            Ui.After(2.0, () =>
            {
                if (LocalAgent.IsLocal(Settings.Current) && Local.IsRunning)
                {
                    ChromeIntegration.OfferIfNeeded(this);
                }
            });
        }

        /// <summary>
        /// Beeps and does nothing unless the local agent is installed and running. Without a
        /// session cookie it logs in first, and the link starts whatever the login result.
        /// </summary>
        private void StartCloudLink()
        {
            if (!Local.IsInstalled || !Local.IsRunning)
            {
                SystemSounds.Beep.Play();
                return;
            }
            if (string.IsNullOrEmpty(Local.SessionCookie))
            {
                Local.Login(_ => StartCloudLinkNow());
                return;
            }
            StartCloudLinkNow();
        }

        /// <summary>
        /// An error clears the title notice and shows a warning. On success the response's
        /// "pending" object supplies verify_url, which opens in a browser tab, and its code goes
        /// into the title notice. With no URL, nothing further happens.
        /// </summary>
        private void StartCloudLinkNow()
        {
            Local.CloudLinkStart((r, err) =>
            {
                if (err != null)
                {
                    _cloudLinkNotice = null;
                    _ = MessageBox.Show(this, err, "Could not start the cloud link", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                var pending = r != null && r.TryGetValue("pending", out var p) ? p as Dictionary<string, object?> : null;
                var url = Json.Str(pending, "verify_url");
                if (string.IsNullOrEmpty(url))
                {
                    return;
                }
                _browserVC.OpenUserTab(url);
                ShowBrowserPane(true);
                _cloudLinkNotice = $"Bratania Agent — approve the cloud link in the browser (code {Json.Str(pending, "code")})";
                Text = _cloudLinkNotice;
                WatchCloudLink();
            });
        }

        /// <summary>
        /// Polls the cloud status every 3 s. A null response, or any status other than the ones
        /// handled below, schedules another poll, so polling goes on until the agent reports linked
        /// or one of those statuses arrives.
        /// </summary>
        private void WatchCloudLink()
        {
            Ui.After(3.0, () => Local.CloudStatus((r, _) =>
            {
                if (r == null)
                {
                    WatchCloudLink();
                    return;
                }
                var pending = r.TryGetValue("pending", out var p) ? p as Dictionary<string, object?> : null;
                var status = Json.Str(pending, "status") ?? "";
                // Either the linked flag or an approved pending status ends the flow. The notice
                // is cleared before PollAgentHealth runs, so the title goes back to the health
                // text.
                if (Json.Bool(r, "linked") || status == "approved")
                {
                    _cloudLinkNotice = null;
                    PollAgentHealth();
                    if (LocalAgent.IsLocal(Settings.Current))
                    {
                        LoadActiveAgent();
                    }
                    Dialogs.Info(this, "Connected to Bratania Cloud", "The agent now uses your cloud workspace's models; every call is billed there and the agent shows in your dashboard.");
                }
                else if (status == "denied" || status == "expired" || status == "error")
                {
                    _cloudLinkNotice = null;
                    PollAgentHealth();
                    Dialogs.Info(this, "Cloud link not completed", $"Status: {status}. {Json.Str(pending, "error")}\r\nYou can try again from Agents ▸ Local Agent.");
                }
                else
                {
                    WatchCloudLink();
                }
            }));
        }

        /// <summary>
        /// Same pattern as StartCloudLink: it logs in first when there is no session cookie, then
        /// makes the call whatever the login result.
        /// </summary>
        private void CloudUseEngine()
        {
            if (string.IsNullOrEmpty(Local.SessionCookie))
            {
                Local.Login(_ => CloudUseEngineNow());
                return;
            }
            CloudUseEngineNow();
        }

        private void CloudUseEngineNow()
        {
            // Whether the call succeeds or fails, the menu is rebuilt and the title refreshed,
            // since the engine state may have changed.
            Local.CloudUseEngine((r, err) =>
            {
                if (err != null)
                {
                    Dialogs.Info(this, "Could not switch to the cloud engine", err);
                }
                else
                {
                    Dialogs.Info(this, "Bratania Cloud is the engine again", $"Model: {(r != null ? Json.Str(r, "model") : null)} — every request now goes through your cloud workspace.");
                }
                _agentVC.RebuildAgentMenu();
                PollAgentHealth();
            });
        }

        /// <summary>
        /// Puts the local agent's entry at the top of the list if no entry is local yet. Stale
        /// entries carrying a local label and a loopback address are dropped first. The active
        /// agent is then found again by URL: if it was at index 2 and survives, it is now at index
        /// 3; if it was removed, FindIndex gives −1 and Math.Max makes it 0. An empty active URL
        /// also gives 0.
        /// </summary>
        private void EnsureLocalEntry()
        {
            if (!Local.IsInstalled)
            {
                return;
            }
            var agents = Settings.Agents;
            var local = Local.Entry;
            if (agents.Exists(LocalAgent.IsLocal))
            {
                return;
            }
            var active = Settings.Current;
            var localNames = new HashSet<string> { "Local agent (this PC)", local.Label };
            _ = agents.RemoveAll(a => localNames.Contains(a.Label) && (a.Url.StartsWith("http://127.0.0.1:") || a.Url.StartsWith("https://127.0.0.1:")));
            agents.Insert(0, local);
            Settings.Agents = agents;
            Settings.ActiveAgent = string.IsNullOrEmpty(active.Url) ? 0 : Math.Max(0, agents.FindIndex(a => a.Url == active.Url));
            _agentVC.RebuildAgentMenu();
        }

        private void SwitchAgent(int index)
        {
            var agents = Settings.Agents;
            // An out-of-range index is ignored, which leaves both the settings and the view
            // unchanged.
            if (index < 0 || index >= agents.Count)
            {
                return;
            }
            Settings.ActiveAgent = index;
            _agentVC.RebuildAgentMenu();
            LoadActiveAgent();
            PollAgentHealth();
        }

        private void AddAgent()
        {
            AddAgent(this);
        }

        private void AddAgent(IWin32Window owner)
        {
            // A null result means the dialog was cancelled. The name is trimmed before use.
            var added = Dialogs.AgentPrompt(owner, "Add an agent", "The agent's web UI address, e.g. https://203.0.113.10:18669/ui/ (agents serve HTTPS; the certificate is approved on first contact). The name is what the list shows; empty uses the address.");
            if (added != null)
            {
                ConnectRemote(added.Value.Url, added.Value.Name?.Trim());
            }
        }

        /// <summary>
        /// Normalizes the address and rejects anything that is not an absolute URI with a host,
        /// without any message. An address that matches an existing entry after normalization
        /// switches to that entry and is not added twice. A new entry is appended and becomes
        /// active.
        /// </summary>
        private void ConnectRemote(string raw, string? label = null)
        {
            var entry = AgentEntry.Normalize(raw, label);
            if (!Uri.TryCreate(entry.Url, UriKind.Absolute, out var uri) || string.IsNullOrEmpty(uri.Host))
            {
                return;
            }
            var agents = Settings.Agents;
            var dup = agents.FindIndex(a => a.Url == entry.Url);
            if (dup >= 0)
            {
                SwitchAgent(dup);
                return;
            }
            agents.Add(entry);
            Settings.Agents = agents;
            _agentVC.RebuildAgentMenu();
            SwitchAgent(agents.Count - 1);
        }

        private void EditAgentUrl()
        {
            EditAgentAddress(Settings.ActiveAgent, this);
        }

        private void EditAgentAddress(int index, IWin32Window owner)
        {
            var agents = Settings.Agents;
            if (index < 0 || index >= agents.Count)
            {
                return;
            }
            var current = agents[index];
            // A null result means cancel. An address whose host comes out empty beeps and is not
            // saved.
            var raw = Dialogs.Prompt(owner, $"Edit the address of {current.Label}", "The agent's web UI address. The certificate approval stays if the host is unchanged.", current.Url, "Save");
            if (raw == null)
            {
                return;
            }
            var entry = AgentEntry.Normalize(raw, null);
            if (string.IsNullOrEmpty(entry.Host))
            {
                SystemSounds.Beep.Play();
                return;
            }
            Settings.ReplaceUrl(index, entry.Url);
            _agentVC.RebuildAgentMenu();
            // The view is reloaded only when the edited entry is the active one; other edits just
            // change the menu.
            if (index == Settings.ActiveAgent)
            {
                LoadActiveAgent();
                PollAgentHealth();
            }
        }

        private void ShowAgentsWindow()
        {
            // A single agents window is reused until it is disposed, and is then created again
            // with the same callbacks.
            if (_agentsWindow == null || _agentsWindow.IsDisposed)
            {
                _agentsWindow = new AgentsWindow
                {
                    OnConnect = SwitchAgent,
                    OnAdd = AddAgent,
                    OnEditAddress = EditAgentAddress,
                    OnRemove = RemoveAgent,
                    OnRenamed = () =>
                    {
                        _agentVC.RebuildAgentMenu();
                        PollAgentHealth();
                    },
                };
            }
            _agentsWindow.Present(this);
        }

        private void RenameCurrentAgent()
        {
            var i = Settings.ActiveAgent;
            var agents = Settings.Agents;
            if (i < 0 || i >= agents.Count)
            {
                return;
            }
            var current = agents[i];
            // A null result means cancel. An empty entry is still passed to Rename.
            var entered = Dialogs.Prompt(this, $"Name for {current.Label}", $"Shown in the list at the top and in the Agents menu instead of the address ({current.Host}). Leave empty for the default.", current.Label, "Save");
            if (entered == null)
            {
                return;
            }
            Settings.Rename(i, entered);
            _agentVC.RebuildAgentMenu();
            PollAgentHealth();
        }

        private void ForgetCertificate()
        {
            // Passing null for the current host removes its pinned certificate. The view's
            // decisions are cleared and the agent reloaded, so it connects without the old pin.
            Settings.Pin(Settings.Current.Host, null);
            _agentVC.ClearCertificateDecisions();
            LoadActiveAgent();
        }

        private void RemoveCurrentAgent()
        {
            RemoveAgent(Settings.ActiveAgent, this);
        }

        private void RemoveAgent(int i, IWin32Window owner)
        {
            var agents = Settings.Agents;
            // The last remaining agent cannot be removed, and a bad index beeps in the same way.
            if (agents.Count <= 1 || i < 0 || i >= agents.Count)
            {
                SystemSounds.Beep.Play();
                return;
            }
            var removed = agents[i];
            var detail = LocalAgent.IsLocal(removed)
                ? "Removes it from the list; the local agent keeps running until you stop it (Agents ▸ Local Agent)."
                : "Removes it from the list. Its sign-in cookies stay on this PC.";
            if (!Dialogs.Confirm(owner, $"Disconnect from {removed.Label}?", detail, "Disconnect", "Cancel"))
            {
                return;
            }
            // Keeps the active index pointing at the same agent. Removing the active agent
            // switches to the same index or the new last one: with [A,B,C], active 2, removing 2
            // switches to 1. Removing an earlier entry shifts the index down: active 2, removing
            // 0, gives 1.
            var was = Settings.ActiveAgent;
            agents.RemoveAt(i);
            Settings.Agents = agents;
            if (i == was)
            {
                _agentVC.RebuildAgentMenu();
                SwitchAgent(Math.Min(i, agents.Count - 1));
            }
            else
            {
                Settings.ActiveAgent = i < was ? was - 1 : was;
                _agentVC.RebuildAgentMenu();
            }
        }

        /// <summary>
        /// Only one setup window exists at a time; a second call only brings it to the front.
        /// </summary>
        private void ShowSetup(bool canCancel)
        {
            if (_setupWindow != null)
            {
                _setupWindow.Activate();
                return;
            }
            var window = new SetupWindow(canCancel);
            // Install errors are shown inside the setup window. On success the local entry goes
            // first, replacing any other local entries, becomes active and gets autostart;
            // LocalAgentReady later closes the window.
            window.OnInstallLocal =
                engine =>
                {
                    try
                    {
                        Local.Install(engine);
                    }
                    catch (Exception err)
                    {
                        window.Fail(err.Message);
                        return;
                    }
                    window.Progress("Starting the agent…");
                    var rest = Settings.Agents.Where(a => !LocalAgent.IsLocal(a)).ToList();
                    rest.Insert(0, Local.Entry);
                    Settings.Agents = rest;
                    Settings.ActiveAgent = 0;
                    Settings.LocalAgentAutostart = true;
                    _agentVC.RebuildAgentMenu();
                    _agentVC.ShowLocalAgentState(LocalAgent.State.Starting);
                    Local.Start();
                };
            // Same as the local install but with an empty Provider. _pendingCloudLink is set
            // before Start so that LocalAgentReady starts the link once the agent is ready.
            window.OnInstallCloud =
                (name) =>
                {
                    var cloudEngine = new LocalAgent.Engine { Provider = "", AgentName = name };
                    try
                    {
                        Local.Install(cloudEngine);
                    }
                    catch (Exception err)
                    {
                        window.Fail(err.Message);
                        return;
                    }
                    window.Progress("Starting the agent…");
                    var rest = Settings.Agents.Where(a => !LocalAgent.IsLocal(a)).ToList();
                    rest.Insert(0, Local.Entry);
                    Settings.Agents = rest;
                    Settings.ActiveAgent = 0;
                    Settings.LocalAgentAutostart = true;
                    _agentVC.RebuildAgentMenu();
                    _agentVC.ShowLocalAgentState(LocalAgent.State.Starting);
                    _pendingCloudLink = true;
                    Local.Start();
                };
            window.OnConnectRemote =
                url =>
                {
                    ConnectRemote(url);
                    window.Close();
                    _setupWindow = null;
                };
            // Cleared only if the field still points at this window, so closing an old window
            // cannot unset a newer one.
            window.FormClosed += (_, _) =>
            {
                if (ReferenceEquals(_setupWindow, window))
                {
                    _setupWindow = null;
                }
            };
            _setupWindow = window;
            window.Show(this);
            window.Activate();
        }

        private string ViewedKey => _browserVC.ViewedConversation ?? "";

        private void ToggleBrowserPane()
        {
            // A collapsed pane is shown and a visible one is hidden.
            ShowBrowserPane(_split.Panel2Collapsed);
        }

        /// <summary>
        /// Records the user's choice for the viewed conversation, then applies it. Automatic
        /// opening goes straight to SetPaneVisible and does not record a choice.
        /// </summary>
        private void ShowBrowserPane(bool visible, double? share = null)
        {
            _paneMemory.UserSet(ViewedKey, visible);
            SetPaneVisible(visible, share);
        }

        private void SetPaneVisible(bool visible, double? share = null)
        {
            // Nothing happens when the pane is already in the requested state and no share is
            // asked for.
            if (visible == !_split.Panel2Collapsed && share == null)
            {
                return;
            }
            // The very first time the pane is ever opened, it gets a 60% share; later opens keep
            // the splitter where it was unless a share is passed.
            var firstOpen = visible && _split.Panel2Collapsed && !Settings.BrowserPaneOpenedBefore;
            _split.Panel2Collapsed = !visible;
            if (!visible)
            {
                return;
            }
            Settings.BrowserPaneOpenedBefore = true;
            if ((share ?? (firstOpen ? 0.6 : null)) is { } wanted)
            {
                SetBrowserShare(wanted);
            }
        }

        /// <summary>
        /// Picks the browser's find bar only while the pane is visible, and only if that bar is
        /// already open or, with the agent bar closed, focus sits inside the browser. In every
        /// other case it picks the agent's bar.
        /// </summary>
        private FindBar ActiveFindBar
        {
            get
            {
                if (!_split.Panel2Collapsed)
                {
                    if (_browserVC.Find.IsOpen)
                    {
                        return _browserVC.Find;
                    }
                    if (!_agentVC.Find.IsOpen && _browserVC.Contains(DeepestActive()))
                    {
                        return _browserVC.Find;
                    }
                }
                return _agentVC.Find;
            }
        }

        /// <summary>
        /// Follows ActiveControl through nested containers down to the control that actually has
        /// focus.
        /// </summary>
        private Control DeepestActive()
        {
            Control deepest = this;
            while (deepest is ContainerControl c && c.ActiveControl != null)
            {
                deepest = c.ActiveControl;
            }
            return deepest;
        }

        private void BuildMenu()
        {
            var menu = new MenuStrip();
            var app = new ToolStripMenuItem("&Bratania Agent");
            _ = app.DropDownItems.Add(Item("About Bratania Agent", (_, _) => About()));
            _ = app.DropDownItems.Add(Item("Check for Updates…", (_, _) => CheckForUpdates()));
            // The custom display strings replace the key names WinForms would otherwise show for
            // these OEM keys.
            var settings = Item("Settings…", (_, _) => SettingsWindow.Present(this), Keys.Control | Keys.Oemcomma);
            settings.ShortcutKeyDisplayString = "Ctrl+,";
            _ = app.DropDownItems.Add(settings);
            _ = app.DropDownItems.Add(new ToolStripSeparator());
            _ = app.DropDownItems.Add(Item("Hide Bratania Agent", (_, _) => WindowState = FormWindowState.Minimized, Keys.Control | Keys.H));
            _ = app.DropDownItems.Add(Item("Quit Bratania Agent", (_, _) => Close(), Keys.Control | Keys.Q));
            var edit = new ToolStripMenuItem("&Edit");
            // Edit commands act only on a focused text box (see EditCommand).
            _ = edit.DropDownItems.Add(Item("Undo", (_, _) => EditCommand("undo"), Keys.Control | Keys.Z));
            _ = edit.DropDownItems.Add(Item("Redo", (_, _) => EditCommand("redo"), Keys.Control | Keys.Y));
            _ = edit.DropDownItems.Add(new ToolStripSeparator());
            _ = edit.DropDownItems.Add(Item("Cut", (_, _) => EditCommand("cut"), Keys.Control | Keys.X));
            _ = edit.DropDownItems.Add(Item("Copy", (_, _) => EditCommand("copy"), Keys.Control | Keys.C));
            _ = edit.DropDownItems.Add(Item("Paste", (_, _) => EditCommand("paste"), Keys.Control | Keys.V));
            _ = edit.DropDownItems.Add(Item("Select All", (_, _) => EditCommand("selectall"), Keys.Control | Keys.A));
            _ = edit.DropDownItems.Add(new ToolStripSeparator());
            // Find commands go to the bar chosen by ActiveFindBar at the moment of the click.
            _ = edit.DropDownItems.Add(Item("Find…", (_, _) => ActiveFindBar.Open(), Keys.Control | Keys.F));
            _ = edit.DropDownItems.Add(Item("Find Next", (_, _) => ActiveFindBar.FindNext(), Keys.Control | Keys.G));
            _ = edit.DropDownItems.Add(Item("Find Previous", (_, _) => ActiveFindBar.FindPrevious(), Keys.Control | Keys.Shift | Keys.G));
            _agentsMenu = new ToolStripMenuItem("&Agents");
            // The menu's contents are rebuilt each time it opens. The disabled placeholder gives
            // the item a drop-down that can be opened the first time.
            _agentsMenu.DropDownOpening += (_, _) => RebuildAgentsMenu();
            _ = _agentsMenu.DropDownItems.Add(Item("…", null));
            var view = new ToolStripMenuItem("&View");
            _ = view.DropDownItems.Add(Item("Reload Agent UI", (_, _) => LoadActiveAgent(), Keys.Control | Keys.R));
            _ = view.DropDownItems.Add(new ToolStripSeparator());
            // Zoom goes to whichever pane holds focus.
            var zoomIn = Item("Zoom In", (_, _) => ZoomActivePane(1), Keys.Control | Keys.Oemplus);
            zoomIn.ShortcutKeyDisplayString = "Ctrl++";
            _ = view.DropDownItems.Add(zoomIn);
            var zoomOut = Item("Zoom Out", (_, _) => ZoomActivePane(-1), Keys.Control | Keys.OemMinus);
            zoomOut.ShortcutKeyDisplayString = "Ctrl+-";
            _ = view.DropDownItems.Add(zoomOut);
            _ = view.DropDownItems.Add(Item("Actual Size", (_, _) => ZoomActivePane(0), Keys.Control | Keys.D0));
            _ = view.DropDownItems.Add(new ToolStripSeparator());
            _ = view.DropDownItems.Add(Item("Toggle Browser Pane", (_, _) => ToggleBrowserPane(), Keys.Control | Keys.B));
            _ = view.DropDownItems.Add(Item("Browser: 60% of the Window", (_, _) => GiveBrowserRoom(0.6), Keys.Control | Keys.Shift | Keys.B));
            _ = view.DropDownItems.Add(Item("Browser: Half the Window", (_, _) => GiveBrowserRoom(0.5)));
            // Item disables entries that have no handler, so the item is enabled again here and its
            // Click handler attached below.
            var cursor = Item("Show Agent Cursor", null);
            cursor.Enabled = true;
            cursor.Checked = Settings.ShowAgentCursor;
            cursor.Click += (_, _) =>
            {
                // Turning the cursor off also hides any cursor already shown in the browser.
                Settings.ShowAgentCursor = !Settings.ShowAgentCursor;
                cursor.Checked = Settings.ShowAgentCursor;
                if (!Settings.ShowAgentCursor)
                {
                    _browserVC.HideAgentCursor();
                }
            };
            _ = view.DropDownItems.Add(cursor);
            _ = view.DropDownItems.Add(Item("Focus Address Bar", (_, _) =>
            {
                ShowBrowserPane(true);
                _browserVC.FocusAddressBar();
            }, Keys.Control | Keys.L));
            _ = view.DropDownItems.Add(Item("New Browser Tab", (_, _) =>
            {
                // New tabs open on a fixed start page and show the pane.
                _browserVC.OpenUserTab("https://www.google.com");
                ShowBrowserPane(true);
            }, Keys.Control | Keys.T));
            _ = view.DropDownItems.Add(Item("Close Browser Tab", (_, _) => _browserVC.CloseCurrentTab(), Keys.Control | Keys.W));
            var window = new ToolStripMenuItem("&Window");
            _ = window.DropDownItems.Add(Item("Minimize", (_, _) => WindowState = FormWindowState.Minimized, Keys.Control | Keys.M));
            menu.Items.AddRange([app, edit, _agentsMenu, view, window]);
            MainMenuStrip = menu;
            Controls.Add(menu);
        }

        /// <summary>
        /// A direction of 0 resets zoom, and ±1 steps it. The browser is targeted only when its
        /// pane is visible and holds focus; otherwise the agent view is.
        /// </summary>
        private void ZoomActivePane(int direction)
        {
            var inBrowser = !_split.Panel2Collapsed && _browserVC.ContainsFocus;
            if (direction == 0)
            {
                if (inBrowser)
                {
                    _browserVC.ZoomReset();
                }
                else
                {
                    _agentVC.ZoomReset();
                }
                return;
            }
            if (inBrowser)
            {
                _browserVC.Zoom(direction);
            }
            else
            {
                _agentVC.Zoom(direction);
            }
        }

        /// <summary>
        /// Items with no handler come out disabled; status lines and placeholders use this.
        /// </summary>
        private static ToolStripMenuItem Item(string title, EventHandler? onClick, Keys shortcut = Keys.None)
        {
            var item = new ToolStripMenuItem(title);
            if (onClick != null)
            {
                item.Click += onClick;
            }
            else
            {
                item.Enabled = false;
            }
            if (shortcut != Keys.None)
            {
                item.ShortcutKeys = shortcut;
            }
            return item;
        }

        /// <summary>
        /// Does nothing unless the focused control is a TextBoxBase.
        /// </summary>
        private void EditCommand(string what)
        {
            if (DeepestActive() is not TextBoxBase field)
            {
                return;
            }
            switch (what)
            {
                case "undo":
                    field.Undo();
                    break;
                case "redo":
                    break;
                case "cut":
                    field.Cut();
                    break;
                case "copy":
                    field.Copy();
                    break;
                case "paste":
                    field.Paste();
                    break;
                case "selectall":
                    field.SelectAll();
                    break;
            }
        }

        /// <summary>
        /// Rebuilt on each opening, so the enabled and checked states reflect the moment the menu
        /// opens.
        /// </summary>
        private void RebuildAgentsMenu()
        {
            var dropDown = _agentsMenu!.DropDown;
            dropDown.Items.Clear();
            dropDown.ShowItemToolTips = true;
            var agents = Settings.Agents;
            for (int i = 0; i < agents.Count; i++)
            {
                int idx = i;
                // The first nine agents get Ctrl+1 to Ctrl+9: Keys.D1 + 0 is D1 and Keys.D1 + 8 is
                // D9. Later agents get no shortcut.
                var agentItem = Item(agents[i].Label, (_, _) => SwitchAgent(idx), i < 9 ? Keys.Control | (Keys.D1 + i) : Keys.None);
                agentItem.Checked = i == Settings.ActiveAgent;
                agentItem.ToolTipText = agents[i].Url;
                _ = dropDown.Items.Add(agentItem);
            }
            if (agents.Count == 0)
            {
                _ = dropDown.Items.Add(Item("No agent configured", null));
            }
            _ = dropDown.Items.Add(new ToolStripSeparator());
            _ = dropDown.Items.Add(Item("Manage Agents…", (_, _) => ShowAgentsWindow(), Keys.Control | Keys.Shift | Keys.A));
            var rename = Item("Rename Current Agent…", (_, _) => RenameCurrentAgent());
            rename.Enabled = Settings.HasAgents;
            _ = dropDown.Items.Add(rename);
            _ = dropDown.Items.Add(Item("Add Agent…", (_, _) => AddAgent(), Keys.Control | Keys.N));
            var remove = Item("Disconnect Current Agent", (_, _) => RemoveCurrentAgent());
            // Matches RemoveAgent, which refuses to remove the only agent.
            remove.Enabled = agents.Count > 1;
            _ = dropDown.Items.Add(remove);
            _ = dropDown.Items.Add(new ToolStripSeparator());
            var editUrl = Item("Edit Agent URL…", (_, _) => EditAgentUrl());
            // The local agent's address comes from its own entry, so it cannot be edited here.
            editUrl.Enabled = Settings.HasAgents && !LocalAgent.IsLocal(Settings.Current);
            _ = dropDown.Items.Add(editUrl);
            var forget = Item("Forget This Agent's Certificate", (_, _) => ForgetCertificate());
            // Enabled only when the current agent has a pinned certificate.
            forget.Enabled = Settings.Current.CertSha256 != null;
            _ = dropDown.Items.Add(forget);
            _ = dropDown.Items.Add(new ToolStripSeparator());
            var localAgent = new ToolStripMenuItem("Local Agent");
            var installed = Local.IsInstalled;
            _ = localAgent.DropDownItems.Add(Item($"Status: {LocalAgent.Describe(Local.CurrentState)}", null));
            _ = localAgent.DropDownItems.Add(new ToolStripSeparator());
            _ = localAgent.DropDownItems.Add(Item(installed ? "Change Engine / Re-run Setup…" : "Set Up Local Agent…", (_, _) => ShowSetup(true)));
            var start = Item("Start", (_, _) =>
            {
                EnsureLocalEntry();
                Local.Start();
            });
            // Start and Stop depend only on the install and running flags read while building the
            // menu.
            start.Enabled = installed && !Local.IsRunning;
            var stop = Item("Stop", (_, _) =>
            {
                Local.Stop();
                if (LocalAgent.IsLocal(Settings.Current))
                {
                    _agentVC.ShowLocalAgentState(LocalAgent.State.Stopped);
                }
            });
            stop.Enabled = Local.IsRunning;
            var restart = Item("Restart", (_, _) => Local.Restart());
            restart.Enabled = Local.IsRunning;
            _ = localAgent.DropDownItems.Add(start);
            _ = localAgent.DropDownItems.Add(stop);
            _ = localAgent.DropDownItems.Add(restart);
            var linked = Local.IsCloudLinked;
            var cloudLink = Item(linked ? "Connected to Bratania Cloud ✓" : "Connect to Bratania Cloud…", (_, _) => StartCloudLink());
            cloudLink.Enabled = installed && Local.IsRunning && !linked;
            _ = localAgent.DropDownItems.Add(cloudLink);
            // Shown only when the agent is linked to the cloud but is not using the cloud engine.
            if (linked && !Local.IsCloudEngine)
            {
                var bypass = Item("⚠ Requests bypass Bratania Cloud — use the cloud engine", (_, _) => CloudUseEngine());
                bypass.Enabled = Local.IsRunning;
                _ = localAgent.DropDownItems.Add(bypass);
            }
            var autostart = Item("Start with the App", (_, _) => Settings.LocalAgentAutostart = !Settings.LocalAgentAutostart);
            autostart.Checked = Settings.LocalAgentAutostart;
            autostart.Enabled = installed;
            _ = localAgent.DropDownItems.Add(autostart);
            _ = localAgent.DropDownItems.Add(new ToolStripSeparator());
            // When the local agent is active, LoadActiveAgent logs in and reloads; otherwise only
            // a login runs and the view stays as it is.
            var signIn = Item("Sign In Again", (_, _) =>
            {
                if (LocalAgent.IsLocal(Settings.Current))
                {
                    LoadActiveAgent();
                }
                else
                {
                    Local.Login(_ => { });
                }
            });
            signIn.Enabled = Local.IsRunning;
            var creds = Item("Show Sign-in Details…", (_, _) => ShowLocalCredentials());
            creds.Enabled = installed;
            _ = localAgent.DropDownItems.Add(signIn);
            _ = localAgent.DropDownItems.Add(creds);
            var terminal = Item("Terminal Command…", (_, _) => ShowTerminalCommand());
            terminal.Enabled = installed;
            _ = localAgent.DropDownItems.Add(terminal);
            _ = localAgent.DropDownItems.Add(new ToolStripSeparator());
            var logItem = Item("Open Agent Log", (_, _) => OpenPath(LocalAgent.LogPath));
            logItem.Enabled = installed;
            var folder = Item("Show Agent Folder", (_, _) => RevealInExplorer(LocalAgent.ConfigPath));
            folder.Enabled = installed;
            var work = Item("Show Workspace Folder", (_, _) => OpenPath(LocalAgent.WorkspaceDir));
            work.Enabled = installed;
            _ = localAgent.DropDownItems.Add(logItem);
            _ = localAgent.DropDownItems.Add(folder);
            _ = localAgent.DropDownItems.Add(work);
            _ = dropDown.Items.Add(localAgent);
        }

        private void About()
        {
            // Builds a summary of the app version, update base, active agent, local agent, bridge
            // and control port.
            var local = Local.IsInstalled ? $"Local agent: {LocalAgent.Describe(Local.CurrentState)} (v{Local.InstalledVersion ?? "?"}, port {Local.Port})" : $"Local agent: not installed (bundled v{LocalAgent.BundledVersion ?? "?"})";
            Dialogs.Info(this, "Bratania Agent v" + Settings.AppVersion, $"Bratania Agent v{Settings.AppVersion}\r\n\r\nUpdates: {AppUpdater.Base}\r\nActive agent: {Settings.AgentUrl}\r\n{local}\r\nBrowser bridge: {(_bridgeUp ? "connected" : "waiting")}\r\nLocal control API: http://127.0.0.1:{Settings.ControlPort}\r\n{Settings.Agents.Count} agent(s) configured.");
        }

        private void ShowLocalCredentials()
        {
            // The user name and password are read from the local agent's config; the password is
            // also passed on its own as the dialog's last argument.
            var config = Local.Config;
            var password = Json.Str(config, "webui_password") ?? "";
            Dialogs.Credentials(this, "Local agent sign-in", $"Address: {Local.Entry.Url}\r\nUsername: {Json.Str(config, "webui_user")}\r\nPassword: {password}\r\n\r\nThe app signs in by itself; these are for signing in from another browser on this PC. They live in {LocalAgent.ConfigPath}.", password);
        }

        /// <summary>
        /// The install runs off the UI thread; the rest continues back on the UI thread after the
        /// await. An incomplete setup shows the direct tui command and offers no copy button.
        /// </summary>
        private async void ShowTerminalCommand()
        {
            var report = await Task.Run(Local.InstallTerminalCommand);
            var command = TerminalCommand.Current;
            string title;
            string message;
            if (report.Ready)
            {
                title = "Bratania in your terminal";
                message = $"Open a new terminal window and type bratania-agent. {(report.Managed ? "It opens the terminal workspace with this PC's conversations and settings; arguments go to the agent (bratania-agent config, bratania-agent version)." : "Your existing command was kept; it works as it did before.")}\r\n\r\nA terminal that is already open still has its old PATH. In PowerShell, paste:\r\n\r\n{command.ActivateInPowerShell}\r\n\r\nIn Command Prompt:\r\n\r\n{command.ActivateInCmd}\r\n\r\nThe command: {command.CommandPath}";
            }
            else
            {
                title = "The terminal command needs attention";
                message = $"The setup is not complete. You can still open the terminal workspace directly:\r\n\r\n\"{LocalAgent.BinaryPath}\" tui";
            }
            // Any issues are appended to either message.
            if (report.Issues.Count > 0)
            {
                message += "\r\n\r\n" + string.Join("\r\n", report.Issues);
            }
            if (!report.Ready)
            {
                Dialogs.Info(this, title, message);
                return;
            }
            if (Dialogs.Confirm(this, title, message, "Copy the PowerShell command", "Close"))
            {
                // A clipboard failure is ignored, so the dialog closes quietly.
                try
                {
                    Clipboard.SetText(command.ActivateInPowerShell);
                }
                catch
                {
                }
            }
        }

        private static void OpenPath(string path)
        {
            try
            {
                // Shell execute opens the path with its associated program. Failures go to the
                // control server log and are not shown to the user.
                _ = Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
            catch (Exception err)
            {
                ControlServer.LogLine($"[ui] cannot open {path}: {err.Message}");
            }
        }

        private static void RevealInExplorer(string path)
        {
            try
            {
                // The /select switch opens the folder with the file highlighted.
                _ = Process.Start("explorer.exe", $"/select,\"{path}\"");
            }
            catch (Exception err)
            {
                ControlServer.LogLine($"[ui] cannot reveal {path}: {err.Message}");
            }
        }

        /// <summary>
        /// Title priority: the cloud link notice first, then no agent, then a local agent that is
        /// not running; only otherwise is an HTTP health query made, without awaiting it.
        /// </summary>
        private void PollAgentHealth()
        {
            if (_cloudLinkNotice != null)
            {
                Text = _cloudLinkNotice;
                return;
            }
            var cur = Settings.Current;
            if (string.IsNullOrEmpty(cur.Url))
            {
                Text = "Bratania Agent — no agent configured";
                return;
            }
            if (LocalAgent.IsLocal(cur) && Local.CurrentState != LocalAgent.State.Running)
            {
                Text = $"Bratania Agent — local agent {LocalAgent.Describe(Local.CurrentState)}";
                return;
            }
            _ = PollHealthAsync(cur);
        }

        /// <summary>
        /// One shared client with a 4-second timeout serves every health poll.
        /// </summary>
        private static readonly HttpClient Http = AgentTrust.NewClient(TimeSpan.FromSeconds(4), true);

        /// <summary>
        /// The offline title stands unless the health call succeeds, and any exception keeps it.
        /// </summary>
        private async Task PollHealthAsync(AgentEntry cur)
        {
            var title = $"Bratania Agent — {cur.Label}: offline";
            try
            {
                using var response = await Http.GetAsync($"{cur.ApiBase}/health");
                if (response.RequestMessage?.RequestUri?.Scheme == "https" && cur.Url.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                {
                    var i = Settings.Agents.FindIndex(a => a.Url == cur.Url);
                    if (i >= 0)
                    {
                        Settings.ReplaceUrl(i, "https://" + cur.Url.Substring("http://".Length));
                        ControlServer.LogLine($"[trust] {cur.Host} moved to HTTPS — entry upgraded");
                        Ui.Post(LoadActiveAgent);
                    }
                }
                if (response.IsSuccessStatusCode)
                {
                    var body = Json.ParseObject(await response.Content.ReadAsStringAsync());
                    var version = Json.Str(body, "version") ?? "";
                    var browser = _bridgeUp ? "browser bridged ✓" : $"browser :{Settings.ControlPort}";
                    title = $"Bratania Agent — {cur.Label} v{version} · {browser}";
                }
            }
            catch
            {
            }
            // The title is set on the UI thread. It is skipped if the form is disposed or a cloud
            // link notice appeared while the request was running.
            Ui.Post(() =>
            {
                if (!IsDisposed && _cloudLinkNotice == null)
                {
                    Text = title;
                }
            });
        }
    }
}
