/*
 * Renders release history into a scrolling top-down panel of cards. Fill empties the host, sorts
 * the releases by parsed version and adds a heading for each release. Under each heading, Card
 * builds either one card per listed change (category, text and optional reason) or a single card
 * for the release's notes paragraph. Cats supplies the English and French label and the colour for
 * each known category id.
 */
namespace AppUpdater;

/// <summary>What changed, as cards. Two shapes from the same renderer: a detailed entry in CHANGES.json
/// ({category, text, why}) or one rich paragraph.</summary>
internal static class ChangeCards
{
    /// <summary>
    /// Category ids are matched exactly and case-sensitively in Card. An id missing from this table
    /// still shows, as its raw text in the dim colour.
    /// </summary>
    private static readonly (string Id, string En, string Fr, Color Color)[] Cats =
    {
        ("security", "Security", "Sécurité", Color.FromArgb(200, 60, 60)),
        ("privacy", "Privacy", "Confidentialité", Color.FromArgb(150, 80, 170)),
        ("fix", "Bug fix", "Correction", Color.FromArgb(40, 140, 70)),
        ("reliability", "Reliability", "Fiabilité", Color.FromArgb(30, 130, 140)),
        ("optimisation", "Optimisation", "Optimisation", Color.FromArgb(200, 120, 20)),
        ("design", "Design", "Design", Color.FromArgb(60, 100, 200)),
        ("accessibility", "Accessibility", "Accessibilité", Color.FromArgb(90, 90, 200)),
        ("compatibility", "Compatibility", "Compatibilité", Color.FromArgb(110, 110, 110)),
        ("feature", "New feature", "Nouveauté", Color.FromArgb(20, 150, 110)),
    };

    /// <summary>
    /// Rebuilds the host from scratch on every call, so calling it again replaces the earlier cards
    /// rather than adding to them.
    /// </summary>
    public static void Fill(FlowLayoutPanel host, IEnumerable<ReleaseEntry> releases)
    {
        host.SuspendLayout();
        // The controls are copied to a list before Clear, because Clear detaches them without
        // disposing them; disposing each one afterwards frees their handles.
        var old = host.Controls.Cast<Control>().ToList();
        host.Controls.Clear();
        foreach (var o in old) o.Dispose();
        host.FlowDirection = FlowDirection.TopDown;
        host.WrapContents = false;
        host.AutoScroll = true;
        host.BackColor = Theme.Page;
        host.Padding = new Padding(Theme.Px(4), Theme.Px(4), Theme.Px(4), Theme.Px(4));
        // Card width follows the host's current width, leaving room for a scroll bar, with a
        // floor. If Px returns its argument, a host 500 wide with a 17-pixel scroll bar gives 500
        // - 17 - 24 = 459, while a host 200 wide gets the floor of 300.
        int w = Math.Max(Theme.Px(300), host.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - Theme.Px(24));
        // Newest first, independent of CHANGES.json order; entries whose version does not parse are left out.
        foreach (var r in releases.Select(r => (r, Semver: VersionUtil.TryParse(r.Version))).Where(x => x.Semver is not null)
                                   .OrderByDescending(x => x.Semver).Select(x => x.r).ToList())
        {
            var heading = new Label
            {
                Text = $"{r.Version}   {r.Date}", Font = Theme.Ui(12, FontStyle.Bold), ForeColor = Theme.Accent,
                AutoSize = true, Margin = new Padding(0, Theme.Px(10), 0, Theme.Px(6)),
            };
            host.Controls.Add(heading);
            // A release whose change list is null or empty falls back to one card built from its
            // notes.
            if (r.Changes is { Count: > 0 })
                foreach (var change in r.Changes) host.Controls.Add(Card(change.Category, change.LocalizedText, change.LocalizedWhy, w));
            else
            {
                string notes = r.LocalizedNotes;
                // The null category leaves this card without a label and with regular text, and
                // the empty reason hides the reason line.
                host.Controls.Add(Card(null, string.IsNullOrWhiteSpace(notes) ? Localization.T("NoNotes") : notes.Trim(), "", w));
            }
        }
        host.ResumeLayout();
    }

    private static Control Card(string? category, string text, string why, int width)
    {
        var card = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink, MinimumSize = new Size(width, 0),
            BackColor = Theme.Surface, Padding = new Padding(Theme.Px(12), Theme.Px(8), Theme.Px(12), Theme.Px(8)),
            Margin = new Padding(0, 0, 0, Theme.Px(8)),
        };
        if (category is not null)
        {
            // When no entry matches, FirstOrDefault returns the default tuple, whose Id is null;
            // the checks below test for that case.
            var cat = Cats.FirstOrDefault(x => x.Id == category);
            card.Controls.Add(new Label
            {
                Text = (cat.Id is null ? category : Localization.IsFrench ? cat.Fr : cat.En).ToUpperInvariant(),
                Font = Theme.Ui(8, FontStyle.Bold), ForeColor = cat.Id is null ? Theme.TextDim : cat.Color,
                AutoSize = true, Margin = new Padding(0, 0, 0, 2),
            });
        }
        // MaximumSize has a height of 0, so only the width is capped and the text wraps onto as
        // many lines as it needs.
        card.Controls.Add(new Label
        {
            Text = text, ForeColor = Theme.Text, Font = Theme.Ui(10, category is null ? FontStyle.Regular : FontStyle.Bold),
            AutoSize = true, MaximumSize = new Size(width - Theme.Px(30), 0), Margin = new Padding(0, 0, 0, 2),
        });
        // The reason line appears only when there is visible reason text, so blank or
        // whitespace-only reasons add nothing.
        if (!string.IsNullOrWhiteSpace(why))
            card.Controls.Add(new Label
            {
                Text = Localization.T("WhyPrefix") + why, ForeColor = Theme.TextDim,
                Font = Theme.Ui(9.5F), AutoSize = true, MaximumSize = new Size(width - Theme.Px(30), 0),
            });
        return card;
    }
}
