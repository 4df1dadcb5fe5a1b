/*
 * Shows ultrasonic echograms for each channel of an URM device in stacked rows under a toolbar,
 * and reads them on demand through a reader obtained from the injected factory. Button clicks set
 * the view mode (all channels or one) and then start ReadManuallyAsync, which runs
 * ReadSelectedChannelsAsync over the channels that mode selects. A channel's view holding a frame
 * acts as a cache: plain reads skip such channels and only Refresh re-reads them. The _isReading
 * flag, the cancellation source and the connection state together decide which toolbar buttons are
 * enabled, and losing the connection cancels a running read and clears every view.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using HartLevelMonitor.Core.Devices.Urm;
using HartLevelMonitor.UI.Controls;
using HartLevelMonitor.UI.Helpers;
using HartLevelMonitor.UI.Modules.Urm.Services;

namespace HartLevelMonitor.UI.Modules.Urm.Controls
{
    /// <summary>
    /// Панель эхограмм УРМ: тулбар (Считать каналы / Канал N / Обновить) и три преобразователя
    /// в одном виде, по вертикали, на всю ширину вкладки.
    /// По «Считать каналы» — последовательно все три; по «Канал N» — только один, и только если
    /// для него ещё нет считанной эхограммы. «Обновить» считывает выбранные каналы заново.
    /// </summary>
    public sealed class UrmEchogramTabControl : BaseTabControl
    {
        /// <summary>
        /// Called anew at the start of each read, so the reader in use follows the current
        /// connection; a null result is treated as "not connected".
        /// </summary>
        private readonly Func<IUrmEchogramReader?> _getReader;
        /// <summary>
        /// Indexed by channel number minus one; ViewOf is the only lookup that does this
        /// conversion.
        /// </summary>
        private readonly UrmEchogramChannelView[] _channelViews = new UrmEchogramChannelView[UrmEchogramChannelView.ChannelsCount];
        private readonly List<Button> _channelButtons = new(UrmEchogramChannelView.ChannelsCount);

        private TableLayoutPanel _channelsLayout = null!;
        private Button _readAllButton = null!;
        private Button _refreshButton = null!;
        private CheckBox _forwardCheckBox = null!;
        private CheckBox _reverseCheckBox = null!;
        /// <summary>
        /// Non-null only while a manual read is running, so OnConnectionUpdated and Dispose can
        /// cancel it; ReadManuallyAsync owns and disposes the source.
        /// </summary>
        private CancellationTokenSource? _manualReadCts;
        private bool _isReading;
        /// <summary>
        /// Null means all channels are shown and selected; a value from 1 to ChannelsCount means
        /// only that channel is.
        /// </summary>
        private int? _singleChannel;

        public UrmEchogramTabControl(Func<IUrmEchogramReader?> getReader)
        {
            _getReader = getReader ?? throw new ArgumentNullException(nameof(getReader));
            BuildUi();
        }

        protected override void OnConnectionUpdated()
        {
            base.OnConnectionUpdated();
            // On any connection update every view is cleared, with a "нет связи" status when
            // offline, so frames read earlier are dropped and the next "Считать каналы" reads all
            // channels again.
            if (!IsInteractionAvailable())
            {
                _manualReadCts?.Cancel();
                ClearAllViews("нет связи");
            }
            else
            {
                ClearAllViews(null);
            }

            RefreshToolbarState();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Cancels an in-flight read; the read loop also checks IsDisposed after each await
                // before touching views.
                _manualReadCts?.Cancel();
            }

            base.Dispose(disposing);
        }

        private async void OnReadChannelsClick(object sender, EventArgs e)
        {
            // The mode is switched to all channels before the check, so HasUnreadSelection sees
            // all of them: with channels 1 and 3 already read, only channel 2 is requested.
            SetViewMode(null);
            if (HasUnreadSelection())
            {
                await ReadManuallyAsync(force: false).ConfigureAwait(true);
            }
        }

        private async void OnSingleChannelClick(int channelNumber)
        {
            SetViewMode(channelNumber);
            // A channel that already has a frame is only brought to full height, with no device
            // access.
            if (!ViewOf(channelNumber).HasFrame)
            {
                await ReadManuallyAsync(force: false).ConfigureAwait(true);
            }
        }

        private async void OnRefreshClick(object sender, EventArgs e)
        {
            // Uses the current mode: after "Канал 2", Refresh re-reads only channel 2, ignoring
            // its cached frame.
            await ReadManuallyAsync(force: true).ConfigureAwait(true);
        }

        private async Task ReadManuallyAsync(bool force)
        {
            // Checked here as well as in ReadSelectedChannelsAsync so a second call cannot replace
            // _manualReadCts while the first read still owns it.
            if (_isReading)
            {
                return;
            }

            using var cts = new CancellationTokenSource();
            _manualReadCts = cts;
            try
            {
                await ReadSelectedChannelsAsync(cts.Token, force).ConfigureAwait(true);
            }
            finally
            {
                _manualReadCts = null;
            }
        }

        private async Task ReadSelectedChannelsAsync(CancellationToken cancellationToken, bool force)
        {
            if (_isReading)
            {
                return;
            }

            // The reader is fetched once per read; _isReading is set only after this check, so a
            // failed check leaves the toolbar unchanged.
            IUrmEchogramReader? reader = _getReader();
            if (reader is null || !IsInteractionAvailable())
            {
                AppendLog("⚠️ Эхограмма: нет подключения к прибору.");
                return;
            }

            _isReading = true;
            RefreshToolbarState();
            try
            {
                foreach (int channelNumber in SelectedChannels())
                {
                    // Cancellation is checked between channels as well as passed to the reader, so
                    // a cancel stops the loop before the next channel starts.
                    cancellationToken.ThrowIfCancellationRequested();
                    UrmEchogramChannelView view = ViewOf(channelNumber);
                    if (!force && view.HasFrame)
                    {
                        continue;
                    }

                    view.SetStatus("чтение…");
                    // Progress<T> created on the UI thread posts its callbacks back to that
                    // thread, so the view can be updated directly; a report may still arrive after
                    // disposal, hence the IsDisposed guard.
                    var progress = new Progress<string>(stage =>
                    {
                        if (!IsDisposed)
                        {
                            view.SetStatus(stage);
                        }
                    });

                    UrmOperationResult<UrmEchogramFrame> result =
                        await reader.ReadChannelAsync(channelNumber, progress, cancellationToken).ConfigureAwait(true);
                    if (IsDisposed)
                    {
                        return;
                    }

                    // A success without a value is shown as a read error, with the result's
                    // message.
                    if (result.Success && result.Value is not null)
                    {
                        view.ShowFrame(result.Value);
                        if (!string.IsNullOrEmpty(result.Value.WaveGap))
                        {
                            view.ShowWaveGap(result.Value.WaveGap);
                        }
                    }
                    else
                    {
                        view.ShowReadError(result.Message);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // ручное чтение отменено — тихо
            }
            finally
            {
                // Reset in finally so that an exception or cancel still re-enables the toolbar.
                _isReading = false;
                if (!IsDisposed)
                {
                    RefreshToolbarState();
                }
            }
        }

        /// <summary>
        /// «Считать каналы» читает только незакэшированные каналы. False, если все уже считаны.
        /// </summary>
        private bool HasUnreadSelection()
        {
            foreach (int channelNumber in SelectedChannels())
            {
                if (!ViewOf(channelNumber).HasFrame)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Каналы, выбранные режимом: «Считать каналы» — все; «Канал N» — только он.
        /// </summary>
        private IEnumerable<int> SelectedChannels()
        {
            // The mode is read once, when enumeration starts; the toolbar is disabled during a
            // read, so the mode does not change while a loop is iterating.
            if (_singleChannel.HasValue)
            {
                yield return _singleChannel.Value;
                yield break;
            }

            for (int channel = 1; channel <= UrmEchogramChannelView.ChannelsCount; channel++)
            {
                yield return channel;
            }
        }

        private UrmEchogramChannelView ViewOf(int channelNumber)
        {
            // Expects a number from 1 to ChannelsCount; anything else falls outside the array.
            return _channelViews[channelNumber - 1];
        }

        /// <summary>
        /// Режим отображения: null — все три канала (равные доли высоты), номер — только он
        /// (остальные скрыты, ряды схлопнуты, выбранный занимает всю высоту).
        /// </summary>
        private void SetViewMode(int? singleChannel)
        {
            _singleChannel = singleChannel;
            // Layout is suspended so the row changes are applied in one pass instead of after each
            // row.
            _channelsLayout.SuspendLayout();
            for (int idx = 0; idx < UrmEchogramChannelView.ChannelsCount; idx++)
            {
                // Example for single channel 2: rows 1 and 3 get height 0 and are hidden, row 2
                // gets 100% and fills the panel; with null all rows get 100, which the percent
                // rows share equally.
                bool visible = singleChannel is null || singleChannel.Value == idx + 1;
                _channelViews[idx].Visible = visible;
                _channelsLayout.RowStyles[idx].SizeType = SizeType.Percent;
                _channelsLayout.RowStyles[idx].Height = visible ? 100f : 0f;
            }

            _channelsLayout.ResumeLayout(performLayout: true);
        }

        private void ClearAllViews(string? status)
        {
            foreach (UrmEchogramChannelView view in _channelViews)
            {
                view.Clear(status);
            }
        }

        private void OnTraceVisibilityChanged(object sender, EventArgs e)
        {
            // Хотя бы один флажок должен быть включён.
            if (!_forwardCheckBox.Checked && !_reverseCheckBox.Checked && sender is CheckBox changed)
            {
                // Setting Checked raises CheckedChanged again; that nested call passes this guard
                // and pushes the restored state to the views, so returning here skips nothing.
                changed.Checked = true;
                return;
            }

            foreach (UrmEchogramChannelView view in _channelViews)
            {
                view.SetTraceVisibility(_forwardCheckBox.Checked, _reverseCheckBox.Checked);
            }
        }

        private void RefreshToolbarState()
        {
            // Only the buttons are disabled during a read; the trace checkboxes stay usable.
            bool enabled = IsInteractionAvailable() && !_isReading;
            _readAllButton.Enabled = enabled;
            _refreshButton.Enabled = enabled;
            SetButtonListEnabled(_channelButtons, enabled);
        }

        private void BuildUi()
        {
            SuspendLayout();
            BackColor = SystemColors.Control;

            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Padding = DpiPadding(4)
            };
            // The toolbar row has a fixed DPI-scaled height, and the channels row takes the rest.
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, Dpi(40)));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            root.Controls.Add(BuildToolbar(), 0, 0);
            root.Controls.Add(BuildChannelsLayout(), 0, 1);
            Controls.Add(root);

            ResumeLayout(false);
            // Runs after the layout exists and replaces the initial 100/ChannelsCount row heights
            // with the 100-per-row scheme used by SetViewMode.
            SetViewMode(null);
            RefreshToolbarState();
        }

        private Control BuildToolbar()
        {
            var toolbar = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false
            };

            _readAllButton = new Button
            {
                Text = "Считать каналы",
                AutoSize = true,
                Font = AppTheme.ButtonBold
            };
            _readAllButton.Click += OnReadChannelsClick;
            toolbar.Controls.Add(_readAllButton);

            for (int idx = 0; idx < UrmEchogramChannelView.ChannelsCount; idx++)
            {
                // Copied into a local declared inside the loop body so each click handler captures
                // its own channel number rather than the shared loop variable.
                int channel = idx + 1;
                Button button = new()
                {
                    Text = $"Канал {channel}",
                    AutoSize = true,
                    Font = AppTheme.Button,
                    Margin = new Padding(Dpi(4), 0, 0, 0)
                };
                button.Click += (_, _) => OnSingleChannelClick(channel);
                _channelButtons.Add(button);
                toolbar.Controls.Add(button);
            }

            _refreshButton = new Button
            {
                Text = "Обновить",
                AutoSize = true,
                Font = AppTheme.Button,
                Margin = new Padding(Dpi(12), 0, 0, 0)
            };
            _refreshButton.Click += OnRefreshClick;
            toolbar.Controls.Add(_refreshButton);

            _forwardCheckBox = CreateTraceCheckBox(
                "Прямой ход", UrmEchogramChannelView.ForwardColor, leftMargin: 16);
            toolbar.Controls.Add(_forwardCheckBox);

            _reverseCheckBox = CreateTraceCheckBox(
                "Обратный ход", UrmEchogramChannelView.ReverseColor, leftMargin: 4);
            toolbar.Controls.Add(_reverseCheckBox);

            return toolbar;
        }

        private CheckBox CreateTraceCheckBox(string text, Color color, int leftMargin)
        {
            var checkBox = new CheckBox
            {
                Text = text,
                Checked = true,
                AutoSize = true,
                Font = AppTheme.Button,
                ForeColor = color,
                Margin = new Padding(Dpi(leftMargin), Dpi(6), 0, 0)
            };
            // Subscribed after Checked is set in the initializer, so building the checkbox does
            // not raise the handler.
            checkBox.CheckedChanged += OnTraceVisibilityChanged;
            return checkBox;
        }

        private Control BuildChannelsLayout()
        {
            _channelsLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = UrmEchogramChannelView.ChannelsCount
            };
            for (int idx = 0; idx < UrmEchogramChannelView.ChannelsCount; idx++)
            {
                // Equal percent shares at construction; SetViewMode later rewrites these same
                // RowStyles by index, so one style per row must exist in channel order.
                _channelsLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f / UrmEchogramChannelView.ChannelsCount));
                // The view receives its 1-based channel number, matching its slot idx in
                // _channelViews and its row in the layout.
                var view = new UrmEchogramChannelView(channelNumber: idx + 1)
                {
                    Dock = DockStyle.Fill,
                    Margin = DpiPadding(0, 0, 0, 2)
                };
                _channelViews[idx] = view;
                _channelsLayout.Controls.Add(view, 0, idx);
            }

            return _channelsLayout;
        }
    }
}
