using System.Net;

namespace AppUpdater;

/// <summary>
/// The Pi's own MCP server on the Services page (shown only on HOMELAB-PI): whether it answers with
/// this PC's token, start and restart it through the MCP keeper, copy its pairing code, and leave
/// that code for another PC's Homelab Link to pick up.
/// </summary>
public sealed class McpPiStatusPanel : FlowLayoutPanel
{
    private readonly Label _status, _checked;
    private readonly ContextMenuStrip _pcs = new();

    public McpPiStatusPanel()
    {
        AutoSize = true;
        FlowDirection = FlowDirection.TopDown;
        WrapContents = false;
        Margin = new Padding(0, 0, 0, 8);

        _status = new Label { AutoSize = true, Font = Theme.Ui(10f, FontStyle.Bold), Margin = new Padding(0, 4, 0, 0) };
        _checked = new Label { AutoSize = true, ForeColor = Theme.TextDim };

        var start = new Button { Text = Localization.T("McpPiStartPiMCP") };
        var restart = new Button { Text = Localization.T("McpPiRestartPiMCP") };
        var copy = new Button { Text = Localization.T("McpPiCopyPiPairingCode") };
        var link = new Button { Text = Localization.T("McpPiLinkAnotherPC") };
        Theme.Secondary(start, 150); Theme.Secondary(restart, 150); Theme.Secondary(copy, 190); Theme.Secondary(link, 170);

        async Task Op(Func<Task<string?>> action)
        {
            // Both go off together so a start and a restart never overlap.
            start.Enabled = restart.Enabled = false;
            try
            {
                var problem = await action();
                if (problem != null) Box(Localization.T("SelfStatusMcpActionFailed") + problem, MessageBoxIcon.Warning);
                await RefreshAsync();
            }
            finally { start.Enabled = restart.Enabled = true; }
        }
        start.Click += async (_, _) => await UiGuard.RunAsync(this, "ui.mcp.start", () => Op(McpHostService.StartAsync));
        restart.Click += async (_, _) =>
        {
            if (UiGuard.Box(this, Localization.T("McpPiRestartThePiMCP"), restart.Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            await UiGuard.RunAsync(this, "ui.mcp.restart", () => Op(McpHostService.RestartAsync));
        };
        copy.Click += (_, _) =>
        {
            if (McpService.PairingCode() is not { } code) { Box(Localization.T("McpPiMCPPairingIsNot"), MessageBoxIcon.Information); return; }
            // The clipboard can be held by another program.
            try { Clipboard.SetText(code); Box(Localization.T("McpPiPiPairingCodeCopied"), MessageBoxIcon.Information); }
            catch (Exception ex) { Box(ex.Message, MessageBoxIcon.Warning); }
        };
        link.Click += async (_, _) => await UiGuard.RunAsync(this, "ui.mcp.link", async () =>
        {
            if (McpService.PairingCode() is not { } code) { Box(Localization.T("McpPiMCPPairingIsNot"), MessageBoxIcon.Information); return; }
            var nasRoot = RemoteReleasesService.NasReleasesRoot;
            var pcs = await Task.Run(() => HomelabLinkService.LinkablePcs(nasRoot));
            if (pcs.Count == 0) { Box(Localization.T("McpPiNoPCHasA"), MessageBoxIcon.Information); return; }
            // One menu entry per PC set up for Homelab Link; picking one leaves the code for it.
            _pcs.Items.Clear();
            foreach (var pc in pcs)
                _pcs.Items.Add(pc, null, async (_, _) =>
                {
                    var err = await Task.Run(() => HomelabLinkService.RequestLink(nasRoot, pc, code));
                    Box(err ?? string.Format(Localization.T("McpPiWillLinkItselfTo"), pc), err == null ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                });
            _pcs.Show(link, new Point(0, link.Height));
        });

        var buttons = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 6, 0, 0) };
        buttons.Controls.AddRange(new Control[] { start, restart, copy, link });
        Controls.Add(_status);
        Controls.Add(_checked);
        Controls.Add(buttons);
        // The first check runs once the panel is on screen.
        HandleCreated += async (_, _) => await UiGuard.RunAsync(this, "ui.mcp.pi", RefreshAsync);
    }

    /// <summary>Asks the server with this PC's saved address and token.</summary>
    private async Task RefreshAsync()
    {
        var url = McpService.ReadUrl();
        var token = McpService.ReadToken();
        HttpStatusCode? answer = url == null || token == null ? null : await McpService.ProbeStatusAsync(url, token);
        if (IsDisposed) return;
        (_status.Text, _status.ForeColor) = (url, token, answer) switch
        {
            (null, _, _) or (_, null, _) => (Localization.T("McpPiMCPPairingIsNot"), Theme.Pending),
            (_, _, HttpStatusCode.OK) => (Localization.T("McpPiMCPAuthenticatedAndResponding"), Theme.Ok),
            (_, _, HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden) => (Localization.T("McpPiAuthenticationRejectedCheckPairing"), Theme.Missing),
            _ => (Localization.T("McpPiMCPNotResponding"), Theme.Missing),
        };
        _checked.Text = Localization.T("McpPiChecked") + DateTime.Now.ToString("HH:mm:ss");
    }

    private void Box(string text, MessageBoxIcon icon) => UiGuard.Box(this, text, Localization.T("PiMcpTitle"), icon: icon);

    protected override void Dispose(bool disposing)
    {
        if (disposing) _pcs.Dispose();
        base.Dispose(disposing);
    }
}
