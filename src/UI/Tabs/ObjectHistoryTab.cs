/*
 * Shows the stored version history of the one Rhino object currently selected, including rows
 * inherited from its lineage ancestors, and lets the user preview or restore any restorable
 * version. Rhino selection events schedule a deferred refresh. The refresh requires exactly one
 * selected live object, reads its persistent id, loads direct rows from the SQLite store, appends
 * ancestor rows found by a breadth-first walk, and binds them to the grid. Selecting a grid row
 * updates the Restore button, rebuilds a semantic and geometry diff against the next row in
 * `_historyRows`, and drives the viewport preview service. The host must call OnPanelShown,
 * OnPanelHidden and OnPanelClosing so the static Rhino and preview-service handlers are attached
 * and detached in step with visibility.
 */
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.DocObjects;
using RhinoGit.Core;
using RhinoGit.Models;
using RhinoGit.Storage;
using RhinoGit.UI;
using Environment = System.Environment;
using Font = Eto.Drawing.Font;

namespace RhinoGit.UI.Tabs;

public sealed class ObjectHistoryTab : Panel
{
    /// <summary>
    /// ErrorColor has the same RGB value as BeforeSwatchColor, so error status text and the
    /// "before" swatch render in the same red.
    /// </summary>
    private static readonly Color ErrorColor = Color.FromArgb(220, 70, 70);
    private static readonly Color BeforeSwatchColor = Color.FromArgb(220, 70, 70);
    private static readonly Color AfterSwatchColor = Color.FromArgb(60, 130, 230);
    private static readonly Color GeometryAccentColor = Color.FromArgb(70, 120, 190);
    private static readonly Color MutedTextColor = Color.FromArgb(120, 120, 120);

    /// <summary>
    /// 2-cell swatch-plus-label inline legend ("■ before  ■ after") used above the
    /// red/blue colored diff lines so the color convention is self-documenting.
    /// </summary>
    private sealed class BeforeAfterLegend : StackLayout
    {
        /// <summary>
        /// Items run left to right as swatch, label, spacer, swatch, label; both labels use one
        /// point below the system default font size so the legend reads as secondary text.
        /// </summary>
        public BeforeAfterLegend(Color before, Color after)
        {
            Orientation = Orientation.Horizontal;
            Spacing = 4;
            VerticalContentAlignment = VerticalAlignment.Center;

            Items.Add(new Panel { Size = new Size(10, 10), BackgroundColor = before });
            Items.Add(new Label
            {
                Text = "before",
                Font = SystemFonts.Default(size: SystemFonts.Default().Size - 1),
                TextColor = MutedTextColor
            });
            // An empty 12×1 panel only provides the horizontal gap between the "before" pair and
            // the "after" pair.
            Items.Add(new Panel { Size = new Size(12, 1) });
            Items.Add(new Panel { Size = new Size(10, 10), BackgroundColor = after });
            Items.Add(new Label
            {
                Text = "after",
                Font = SystemFonts.Default(size: SystemFonts.Default().Size - 1),
                TextColor = MutedTextColor
            });
        }
    }


    /// <summary>
    /// Invoked on every refresh, preview, diff and restore instead of caching a document, so the
    /// tab follows whichever document the host returns; a null result leads to the no-document
    /// state or an early return.
    /// </summary>
    private readonly Func<RhinoDoc?> _resolveDocument;

    private readonly Label _selectionSectionLabel;
    private readonly Label _selectionTypeLabel;
    private readonly Label _selectionMetaLabel;
    private readonly Label _selectionIdLabel;

    private readonly Label _historySectionLabel;
    private readonly Label _gridHintLabel;
    private readonly Label _emptyStateLabel;
    private readonly GridView _historyGrid;

    private readonly Label _diffSectionLabel;
    private readonly Label _diffHintLabel;
    private readonly StackLayout _diffStack;
    private readonly Scrollable _diffScroll;

    private readonly Label _statusLabel;
    private readonly Button _refreshButton;
    private readonly Button _restoreButton;
    private readonly RadioButtonList _displayModeSelector;
    private readonly Panel _gridContainer;

    /// <summary>
    /// Makes SubscribeSelectionEvents and UnsubscribeSelectionEvents idempotent, so repeated
    /// show/hide calls attach and detach the static RhinoDoc handlers at most once each.
    /// </summary>
    private bool _selectionEventsSubscribed;
    /// <summary>
    /// Rows currently bound to the grid, with direct versions first in store order and ancestor
    /// rows after them, newest first. UpdateDiffPreview treats the row at index i+1 as the "before"
    /// of row i, so this order decides what each diff compares against.
    /// </summary>
    private IReadOnlyList<ObjectHistoryRow> _historyRows = Array.Empty<ObjectHistoryRow>();

    public ObjectHistoryTab(Func<RhinoDoc?> resolveDocument)
    {
        _resolveDocument = resolveDocument ?? throw new ArgumentNullException(nameof(resolveDocument));

        _selectionTypeLabel = new Label
        {
            Text = "No selection",
            Font = SystemFonts.Bold(size: SystemFonts.Default().Size + 1)
        };

        _selectionMetaLabel = new Label
        {
            Text = "Select one live object in the viewport."
        };

        _selectionIdLabel = new Label
        {
            Text = string.Empty,
            Font = MonospaceFont(SystemFonts.Default().Size - 1)
        };

        _refreshButton = new Button
        {
            Text = "Refresh",
            MinimumSize = new Size(96, 0),
            ToolTip = "Reload history for the current selection."
        };
        // The button goes through RefreshFromSelection, which updates the status line, unlike the
        // event-driven refresh.
        _refreshButton.Click += (_, _) => RefreshFromSelection();

        // Starts disabled; UpdateRestoreButtonState enables it only while a restorable row is
        // selected.
        _restoreButton = new Button
        {
            Text = "Restore selected version",
            Enabled = false,
            MinimumSize = new Size(180, 0),
            ToolTip = "Writes the chosen snapshot back to the live object as a new commit (see command line for conflicts)."
        };
        _restoreButton.Click += OnRestoreClicked;

        _displayModeSelector = new RadioButtonList
        {
            Orientation = Orientation.Vertical,
            Spacing = new Size(2, 0)
        };
        // Keys are enum member names, so the SelectedKeyChanged handler can turn them back into
        // CommitDiffDisplayMode with Enum.TryParse; a key that fails to parse is ignored.
        _displayModeSelector.Items.Add(new ListItem { Text = "Wires", Key = nameof(CommitDiffDisplayMode.Wireframe) });
        _displayModeSelector.Items.Add(new ListItem { Text = "Shaded", Key = nameof(CommitDiffDisplayMode.Shaded) });
        _displayModeSelector.Items.Add(new ListItem { Text = "Ghost", Key = nameof(CommitDiffDisplayMode.Ghost) });
        // The initial key is set before the change handler is attached, so this default is not
        // pushed to the preview service from here.
        _displayModeSelector.SelectedKey = nameof(CommitDiffDisplayMode.Wireframe);
        _displayModeSelector.SelectedKeyChanged += (_, _) =>
        {
            if (Enum.TryParse(_displayModeSelector.SelectedKey, out CommitDiffDisplayMode mode))
            {
                RhinoGitPlugin.Instance.RestorePreviewService.SetDisplayMode(mode);
            }
        };
        _displayModeSelector.ToolTip = "Viewport preview style while a restorable row is selected.";

        _selectionSectionLabel = SectionHeading("Selection");
        _historySectionLabel = SectionHeading("Version history");
        _gridHintLabel = new Label
        {
            Text = "Columns: Time · Change · Command · Version · Content hash · Bounding box",
            Font = SystemFonts.Default(size: SystemFonts.Default().Size - 1),
            TextColor = MutedTextColor,
            Wrap = WrapMode.Word
        };

        _historyGrid = new GridView
        {
            AllowMultipleSelection = false,
            ShowHeader = true,
            GridLines = GridLines.Horizontal
        };
        // Each TextBoxCell binds by property name to a string property of ObjectHistoryRow; nameof
        // keeps the binding in step if those properties are renamed.
        _historyGrid.Columns.Add(CreateColumn("Time", nameof(ObjectHistoryRow.TimestampText), width: 138));
        _historyGrid.Columns.Add(CreateColumn("Change", nameof(ObjectHistoryRow.ChangeTypeText), width: 88));
        _historyGrid.Columns.Add(CreateColumn("Command", nameof(ObjectHistoryRow.CommandText), width: 126));
        _historyGrid.Columns.Add(CreateColumn("Version", nameof(ObjectHistoryRow.VersionText), width: 100));
        _historyGrid.Columns.Add(CreateColumn("Content hash", nameof(ObjectHistoryRow.ObjectHashText), width: 108));
        _historyGrid.Columns.Add(CreateColumn("Bounding box", nameof(ObjectHistoryRow.BoundingBoxText), width: 210));
        // All three updates read `_historyGrid.SelectedItem`. Button state and diff run first,
        // then the viewport preview, which may overwrite the status line.
        _historyGrid.SelectionChanged += (_, _) =>
        {
            UpdateRestoreButtonState();
            UpdateDiffPreview();
            UpdateRestorePreview();
        };

        _emptyStateLabel = new Label
        {
            Text = "Select one live object in the viewport to see its versioned history.",
            TextAlignment = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Wrap = WrapMode.Word
        };

        // The container's content is swapped among the empty-state label, the grid, the
        // missing-database panel and the no-history panel, depending on the outcome of the last
        // refresh.
        _gridContainer = new Panel
        {
            Content = _emptyStateLabel,
            Padding = new Padding(0)
        };

        _diffSectionLabel = SectionHeading("Compare to previous version");
        _diffHintLabel = new Label
        {
            Text = "Semantic diff uses the next-newer row in the grid. Red and blue swatches mark before → after. Geometry metrics are derived from stored snapshots when blobs are available.",
            Font = SystemFonts.Default(size: SystemFonts.Default().Size - 1),
            TextColor = MutedTextColor,
            Wrap = WrapMode.Word
        };

        _diffStack = new StackLayout
        {
            Orientation = Orientation.Vertical,
            Spacing = 6,
            HorizontalContentAlignment = HorizontalAlignment.Stretch
        };
        // The minimum height of 112 keeps space reserved for the diff even while only a
        // placeholder label is shown.
        _diffScroll = new Scrollable
        {
            Content = _diffStack,
            Border = BorderType.Line,
            ExpandContentWidth = true,
            MinimumSize = new Size(0, 112)
        };

        _statusLabel = new Label
        {
            Text = "Ready.",
            Wrap = WrapMode.Word
        };

        var selectionSummary = new StackLayout
        {
            Orientation = Orientation.Vertical,
            Spacing = 2,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Items =
            {
                _selectionTypeLabel,
                _selectionMetaLabel,
                _selectionIdLabel
            }
        };

        // The expanding null item absorbs the free width, pushing the Restore button to the right
        // edge.
        var actions = new StackLayout
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalContentAlignment = VerticalAlignment.Center,
            Items =
            {
                _refreshButton,
                _displayModeSelector,
                new StackLayoutItem(null, expand: true),
                _restoreButton
            }
        };

        var layout = new DynamicLayout
        {
            Padding = UiConstants.PanelPadding,
            Spacing = UiConstants.LayoutSpacing
        };
        layout.Add(_selectionSectionLabel);
        layout.Add(selectionSummary);
        layout.Add(actions);
        layout.Add(_historySectionLabel);
        layout.Add(_gridHintLabel);
        // yscale gives the grid container the extra vertical space when the panel grows; the other
        // rows keep their natural height.
        layout.Add(_gridContainer, yscale: true);
        layout.Add(_diffSectionLabel);
        layout.Add(_diffHintLabel);
        layout.Add(_diffScroll);
        layout.Add(_statusLabel);

        Content = layout;
        // The diff area starts with the same placeholder that UpdateDiffPreview shows when no row
        // is selected.
        SetDiffPlaceholder("Select a history row to see the diff against its previous version.");
    }

    /// <summary>
    /// Subscribes first, then refreshes immediately so the tab reflects the current selection
    /// without waiting for the next selection event.
    /// </summary>
    public void OnPanelShown()
    {
        SubscribeSelectionEvents();
        RhinoGitPlugin.Instance.RestorePreviewService.PreviewAutoHidden += OnRestorePreviewAutoHidden;
        RefreshFromSelection();
    }

    /// <summary>
    /// Hiding detaches both event sources and hides the preview, so no viewport preview lingers
    /// while the tab is not visible.
    /// </summary>
    public void OnPanelHidden()
    {
        UnsubscribeSelectionEvents();
        RhinoGitPlugin.Instance.RestorePreviewService.PreviewAutoHidden -= OnRestorePreviewAutoHidden;
        RhinoGitPlugin.Instance.RestorePreviewService.Hide();
    }

    /// <summary>
    /// Performs the same teardown as OnPanelHidden.
    /// </summary>
    public void OnPanelClosing()
    {
        UnsubscribeSelectionEvents();
        RhinoGitPlugin.Instance.RestorePreviewService.PreviewAutoHidden -= OnRestorePreviewAutoHidden;
        RhinoGitPlugin.Instance.RestorePreviewService.Hide();
    }

    private void OnRestorePreviewAutoHidden()
    {
        // The preview service invokes us from a Rhino event handler (ObjectModified).
        // UI updates must run on the Eto UI thread; AsyncInvoke is safe even when
        // we are already on the UI thread (it just defers by one tick).
        try
        {
            Application.Instance?.AsyncInvoke(() =>
            {
                // Unselecting fires the grid's SelectionChanged, which disables Restore, resets
                // the diff placeholder and, through UpdateRestorePreview, calls Hide on the
                // preview service.
                _historyGrid.UnselectAll();
                SetStatus("Preview auto-hidden because the object was edited. Pick a row again to preview.");
            });
        }
        catch
        {
            // No Eto Application context (rare, mostly during shutdown). Swallow.
        }
    }

    /// <summary>
    /// The user-facing refresh updates the status line; on any exception the grid is emptied and
    /// the exception message is shown in error color.
    /// </summary>
    public void RefreshFromSelection()
    {
        try
        {
            RefreshFromSelectionCore(updateStatusMessage: true);
        }
        catch (Exception ex)
        {
            ClearHistory();
            SetStatus($"refresh failed: {ex.Message}", isError: true);
        }
    }

    /// <summary>
    /// RhinoDoc selection events are static, so they must be detached when the panel hides;
    /// otherwise the tab keeps refreshing.
    /// </summary>
    private void SubscribeSelectionEvents()
    {
        if (_selectionEventsSubscribed) return;
        RhinoDoc.SelectObjects += OnRhinoSelectionChanged;
        RhinoDoc.DeselectObjects += OnRhinoSelectionChanged;
        RhinoDoc.DeselectAllObjects += OnRhinoDeselectAll;
        _selectionEventsSubscribed = true;
    }

    private void UnsubscribeSelectionEvents()
    {
        if (!_selectionEventsSubscribed) return;
        RhinoDoc.SelectObjects -= OnRhinoSelectionChanged;
        RhinoDoc.DeselectObjects -= OnRhinoSelectionChanged;
        RhinoDoc.DeselectAllObjects -= OnRhinoDeselectAll;
        _selectionEventsSubscribed = false;
    }

    private void OnRhinoSelectionChanged(object? sender, Rhino.DocObjects.RhinoObjectSelectionEventArgs e)
    {
        // While the plugin's EventGuard reports IsActive, selection changes schedule no refresh.
        if (RhinoGitPlugin.Instance.EventGuard.IsActive) return;
        ScheduleRefresh();
    }

    /// <summary>
    /// DeselectAllObjects uses a different event-args type, so it needs its own handler, but it
    /// follows the same guard-then-schedule logic.
    /// </summary>
    private void OnRhinoDeselectAll(object? sender, Rhino.DocObjects.RhinoDeselectAllObjectsEventArgs e)
    {
        if (RhinoGitPlugin.Instance.EventGuard.IsActive) return;
        ScheduleRefresh();
    }

    /// <summary>
    /// Selection events fire on the UI thread already, but the SelectObjects event
    /// is sometimes fired pre-UpdateContents. Defer one tick so RhinoObject.IsSelected
    /// reflects the new state when we read it.
    /// </summary>
    private void ScheduleRefresh()
    {
        try
        {
            Application.Instance?.AsyncInvoke(() =>
            {
                try
                {
                    // Event-driven refreshes pass false so routine clicks do not overwrite the
                    // status line; only an exception writes a status here.
                    RefreshFromSelectionCore(updateStatusMessage: false);
                }
                catch (Exception ex)
                {
                    SetStatus($"auto refresh failed: {ex.Message}", isError: true);
                }
            });
        }
        catch
        {
            // No Eto Application context (rare, mostly during shutdown). Swallow silently.
        }
    }

    /// <summary>
    /// Each stage that fails returns after clearing the grid: no document, then not exactly one
    /// selected object, then no persistent id. Only when all pass does LoadHistory run. Status text
    /// is written only when updateStatusMessage is true.
    /// </summary>
    private void RefreshFromSelectionCore(bool updateStatusMessage)
    {
        RhinoDoc? doc = _resolveDocument();
        if (doc == null)
        {
            ShowEmptySelection("No active Rhino document.", "Open a Rhino document to inspect its objects.");
            ClearHistory();
            if (updateStatusMessage) SetStatus("No active Rhino document is available.", isError: true);
            return;
        }

        // Selection is the authority for this tab. If the user has nothing picked
        // or multiple things picked, we show that state rather than guessing.
        if (!TryGetSelectedLiveObject(doc, out RhinoObject? rhinoObject, out string selectionReason))
        {
            ShowEmptySelection("No selection", selectionReason);
            ClearHistory();
            if (updateStatusMessage) SetStatus(selectionReason);
            return;
        }

        var identityService = RhinoGitPlugin.Instance.ObjectIdentityService;
        string persistentId = identityService.GetPersistentId(rhinoObject!);
        // The summary is shown before the id check, so an untracked object still shows its type,
        // layer and name with "(not assigned yet)".
        ShowSelectionSummary(doc, rhinoObject!, persistentId);

        if (string.IsNullOrWhiteSpace(persistentId))
        {
            ClearHistory();
            if (updateStatusMessage)
            {
                SetStatus("This object has no RhinoGit.PersistentId yet. Edit it once to start tracking.", isError: true);
            }
            return;
        }

        LoadHistory(doc, persistentId, updateStatusMessage);
    }

    /// <summary>
    /// Resolves repository paths, checks that the database file exists, reads direct and ancestor
    /// rows, and rebinds the grid. It also runs after a restore, with updateStatusMessage false, so
    /// the restore message is kept.
    /// </summary>
    private void LoadHistory(RhinoDoc doc, string persistentId, bool updateStatusMessage)
    {
        var plugin = RhinoGitPlugin.Instance;
        var resolver = plugin.RepositoryResolver;
        var sqlite = plugin.SqliteStore;

        if (!resolver.TryResolve(doc, out RhinoGitPaths? paths, out string? resolveError))
        {
            ClearHistory();
            if (updateStatusMessage)
            {
                SetStatus(resolveError ?? "Repository could not be resolved.", isError: true);
            }
            return;
        }

        // A missing database file replaces the grid with the init/status button panel instead of
        // querying the store.
        if (!File.Exists(paths!.DatabasePath))
        {
            ClearHistory();
            _gridContainer.Content = BuildMissingDatabaseState();
            if (updateStatusMessage)
            {
                SetStatus("Repository database not found. Run RhinoGitInit first.", isError: true);
            }
            return;
        }

        // Direct history is capped at 100 entries; ancestor rows have their own per-ancestor cap
        // in LoadAncestorHistoryRows.
        var rows = sqlite
            .GetObjectHistory(paths!, persistentId, limit: 100)
            .Select(entry => new ObjectHistoryRow(entry))
            .ToList();

        var ancestorRows = LoadAncestorHistoryRows(plugin, paths!, persistentId);
        var combinedRows = new List<ObjectHistoryRow>(rows.Count + ancestorRows.Count);
        combinedRows.AddRange(rows);
        combinedRows.AddRange(ancestorRows);
        // Ancestor rows are appended after every direct row regardless of timestamp, so the oldest
        // direct row's "before" in the diff is the newest ancestor row, when there is one.
        _historyRows = combinedRows.ToArray();

        // With no rows, a message panel replaces the grid rather than showing an empty grid.
        if (_historyRows.Count == 0)
        {
            _gridContainer.Content = BuildEmptyState($"No persisted history yet for {ShortText(persistentId, 16)}.\nMake an edit to record the first version.");
        }
        else
        {
            _gridContainer.Content = _historyGrid;
            _historyGrid.DataStore = _historyRows;
        }

        // Button state and diff are recomputed against the new rows; the viewport preview is not
        // touched here.
        UpdateRestoreButtonState();
        UpdateDiffPreview();

        if (!updateStatusMessage)
        {
            return;
        }

        // For example, 3 direct and 2 ancestor rows give "Loaded 3 direct version(s) + 2 ancestor
        // version(s) for " followed by the first 16 characters of the id.
        if (_historyRows.Count == 0)
        {
            SetStatus($"No persisted history yet for {ShortText(persistentId, 16)}.");
        }
        else if (ancestorRows.Count > 0)
        {
            SetStatus($"Loaded {rows.Count} direct version(s) + {ancestorRows.Count} ancestor version(s) for {ShortText(persistentId, 16)}.");
        }
        else
        {
            SetStatus($"Loaded {rows.Count} version(s) for {ShortText(persistentId, 16)}.");
        }
    }

    /// <summary>
    /// Walks the lineage edges backward (breadth-first, up to 8 hops deep) from the
    /// live persistent id, fetching the recent object-history rows for every
    /// upstream parent.
    /// </summary>
    private static List<ObjectHistoryRow> LoadAncestorHistoryRows(RhinoGitPlugin plugin, RhinoGitPaths paths, string livePersistentId)
    {
        // `visited` is seeded with the live id, so a lineage edge pointing back to it is never
        // queued, and each parent id is queued at most once even when reached along several paths.
        var rows = new List<ObjectHistoryRow>();
        var visited = new HashSet<string>(StringComparer.Ordinal) { livePersistentId };
        var queue = new Queue<(string Id, string? Relationship, int Depth)>();

        foreach (var edge in plugin.SqliteStore.GetLineageForChild(paths, livePersistentId))
        {
            if (visited.Add(edge.ParentPersistentId))
            {
                // The relationship kept for a parent is the one on the first edge that reached it,
                // and it labels every row fetched for that parent.
                queue.Enqueue((edge.ParentPersistentId, edge.Relationship.ToWireString(), 1));
            }
        }

        const int maxAncestorDepth = 8;
        while (queue.Count > 0)
        {
            var (id, relationship, depth) = queue.Dequeue();
            // Parents are queued before this depth check, so a parent at depth 9 is dequeued and
            // skipped, and its own parents are never looked up. For a chain of single parents,
            // ancestors at depths 1 through 8 contribute rows.
            if (depth > maxAncestorDepth) continue;

            // At most 25 entries per ancestor; for example, 8 ancestors give at most 200 rows.
            var history = plugin.SqliteStore.GetObjectHistory(paths, id, limit: 25);
            foreach (var entry in history)
            {
                rows.Add(new ObjectHistoryRow(entry, isAncestor: true, ancestorRelationship: relationship));
            }

            foreach (var edge in plugin.SqliteStore.GetLineageForChild(paths, id))
            {
                if (visited.Add(edge.ParentPersistentId))
                {
                    queue.Enqueue((edge.ParentPersistentId, edge.Relationship.ToWireString(), depth + 1));
                }
            }
        }

        // Ancestor rows from different parents are interleaved into one newest-first order by
        // TimestampUtc.
        rows.Sort((a, b) => b.Entry.TimestampUtc.CompareTo(a.Entry.TimestampUtc));
        return rows;
    }

    /// <summary>
    /// After this the grid has no selection, so UpdateDiffPreview falls back to the placeholder and
    /// the Restore button is disabled.
    /// </summary>
    private void ClearHistory()
    {
        _historyRows = Array.Empty<ObjectHistoryRow>();
        _historyGrid.DataStore = _historyRows;
        UpdateRestoreButtonState();
        UpdateDiffPreview();
    }

    private void UpdateRestoreButtonState()
    {
        // Tombstone rows and rows without an object hash keep the button disabled because
        // IsRestorable is false for them.
        _restoreButton.Enabled = _historyGrid.SelectedItem is ObjectHistoryRow row && row.IsRestorable;
    }

    private void UpdateRestorePreview()
    {
        var plugin = RhinoGitPlugin.Instance;
        // Every failed precondition (no restorable row, no document, not exactly one selected
        // object) hides the preview, so a stale preview never remains for the wrong row or object.
        if (_historyGrid.SelectedItem is not ObjectHistoryRow row || !row.IsRestorable)
        {
            plugin.RestorePreviewService.Hide();
            return;
        }

        var doc = _resolveDocument();
        if (doc == null)
        {
            plugin.RestorePreviewService.Hide();
            return;
        }

        if (!TryGetSelectedLiveObject(doc, out RhinoObject? rhinoObject, out _))
        {
            plugin.RestorePreviewService.Hide();
            return;
        }

        plugin.RestorePreviewService.Show(doc, rhinoObject!, row.Entry);

        // Show may leave the service inactive, so status text is written only when it reports
        // IsActive. The conflict check uses RevertService's preview, which changes nothing in the
        // document.
        if (plugin.RestorePreviewService.IsActive)
        {
            var revertPreview = plugin.RevertService.PreviewRevertObject(doc, rhinoObject!, row.Entry);
            if (revertPreview.HasConflict)
            {
                SetStatus(
                    $"CONFLICT: Previewing {ShortText(row.Entry.VersionId, 12)}. {revertPreview.Reason}",
                    isError: true);
            }
            else
            {
                SetStatus(
                    $"Previewing {ShortText(row.Entry.VersionId, 12)}. Click Restore to apply, pick another row to switch, or close the panel to discard.");
            }
        }
    }

    private void UpdateDiffPreview()
    {
        if (_historyGrid.SelectedItem is not ObjectHistoryRow row)
        {
            SetDiffPlaceholder("Select a history row to see the diff against its previous version.");
            return;
        }

        var entry = row.Entry;
        // The selected row is found by reference in `_historyRows`, and its "before" is the next
        // row. For rows [v3, v2, v1], selecting v2 at index 1 compares v1 → v2, and selecting v1
        // at the last index gives a null before entry.
        int selectedIndex = -1;
        for (int i = 0; i < _historyRows.Count; i++)
        {
            if (ReferenceEquals(_historyRows[i], row))
            {
                selectedIndex = i;
                break;
            }
        }
        ObjectHistoryEntry? beforeEntry = selectedIndex >= 0 && selectedIndex + 1 < _historyRows.Count
            ? _historyRows[selectedIndex + 1].Entry
            : null;

        // DiffService receives null as the before entry for the last row, and RebuildDiffContent
        // then labels it as the first recorded version.
        var diff = RhinoGitPlugin.Instance.DiffService.Compare(beforeEntry, entry);

        // Geometry metrics are computed from the stored snapshot blobs so the diff
        // is useful on its own without having to restore.
        var doc = _resolveDocument();
        // Without a document the repository cannot be resolved, so the geometry section is left
        // out and only the semantic diff is shown.
        var geometryLines = doc != null
            ? BuildGeometryMetricLines(doc, beforeEntry, entry)
            : new List<string>();

        RebuildDiffContent(beforeEntry, entry, diff, geometryLines);
    }

    /// <summary>
    /// Replaces all diff content with one wrapping label; it is used both at construction and
    /// whenever no row is selected.
    /// </summary>
    private void SetDiffPlaceholder(string message)
    {
        _diffStack.Items.Clear();
        _diffStack.Items.Add(new Label
        {
            Text = message,
            Wrap = WrapMode.Word,
            VerticalAlignment = VerticalAlignment.Top
        });
    }

    /// <summary>
    /// The diff pane is rebuilt from scratch in a fixed order: comparison heading, then either the
    /// legend with one mono line per change or the summary alone, then the geometry section only if
    /// there are lines.
    /// </summary>
    private void RebuildDiffContent(ObjectHistoryEntry? beforeEntry, ObjectHistoryEntry afterEntry, SemanticDiff diff, IReadOnlyList<string> geometryLines)
    {
        _diffStack.Items.Clear();

        string versionLabel = beforeEntry == null
            ? "Compared to: (first recorded version — no older row)."
            : $"Compared to previous row: {ShortText(beforeEntry.VersionId, 12)}.";
        _diffStack.Items.Add(new Label
        {
            Text = versionLabel,
            Font = SystemFonts.Bold(size: SystemFonts.Default().Size - 0.5f),
            Wrap = WrapMode.Word
        });

        // The legend is shown only when there are per-field lines; otherwise only `diff.Summary`
        // appears, in the same monospace style.
        if (diff.HasChanges)
        {
            // Show one unified legend (red = before, blue = after) and then a
            // single line per changed field.
            _diffStack.Items.Add(new BeforeAfterLegend(BeforeSwatchColor, AfterSwatchColor));

            foreach (string line in diff.Lines)
            {
                _diffStack.Items.Add(CreateMonoLabel(line));
            }
        }
        else
        {
            _diffStack.Items.Add(CreateMonoLabel(diff.Summary));
        }

        // Geometry metrics from stored snapshots — shown separately so the
        // semantic diff stays terse and the geometry comparison is colored.
        if (geometryLines.Count > 0)
        {
            _diffStack.Items.Add(new Label
            {
                Text = "Geometry metrics (snapshot)",
                Font = SystemFonts.Bold(size: SystemFonts.Default().Size - 0.5f),
                TextColor = GeometryAccentColor,
                Wrap = WrapMode.Word
            });

            foreach (string line in geometryLines)
            {
                _diffStack.Items.Add(CreateGeometryLabel(line));
            }
        }
    }

    /// <summary>
    /// Reads the persisted before/after blobs and reconstructs their geometry
    /// metrics so users see geometry changes even before they click Restore.
    /// </summary>
    private List<string> BuildGeometryMetricLines(RhinoDoc doc, ObjectHistoryEntry? before, ObjectHistoryEntry after)
    {
        var lines = new List<string>();
        var plugin = RhinoGitPlugin.Instance;

        // Returns an empty list, so no geometry section is shown, when the repository can't be
        // resolved, when the after row is a tombstone, or when both rows have the same non-blank
        // geometry hash.
        if (!plugin.RepositoryResolver.TryResolve(doc, out var paths, out string? resolveError))
        {
            return lines;
        }

        if (after.IsTombstone)
        {
            return lines;
        }

        // If identical hashes, there's nothing interesting to compare.
        if (before != null && !before.IsTombstone &&
            !string.IsNullOrWhiteSpace(before.GeometryHash) &&
            !string.IsNullOrWhiteSpace(after.GeometryHash) &&
            string.Equals(before.GeometryHash, after.GeometryHash, StringComparison.Ordinal))
        {
            return lines;
        }

        GeometryMetrics? beforeMetrics = null;
        GeometryMetrics? afterMetrics = null;

        // Before metrics are read only for a non-tombstone entry whose object hash is non-empty
        // and present in the blob store; any exception while reading or computing leaves the
        // metrics null.
        if (before != null && !before.IsTombstone &&
            before.ObjectHash is { Length: > 0 } beforeHash &&
            plugin.BlobStore.Exists(paths!, beforeHash))
        {
            try
            {
                var beforePayload = plugin.BlobStore.ReadPayload(paths!, beforeHash);
                plugin.SnapshotService.TryComputeGeometryMetrics(beforePayload, out beforeMetrics);
            }
            catch { }
        }

        // After metrics follow the same rule, so a missing or unreadable blob on either side only
        // makes that side null.
        if (!string.IsNullOrWhiteSpace(after.ObjectHash) && plugin.BlobStore.Exists(paths!, after.ObjectHash!))
        {
            try
            {
                var afterPayload = plugin.BlobStore.ReadPayload(paths!, after.ObjectHash!);
                plugin.SnapshotService.TryComputeGeometryMetrics(afterPayload, out afterMetrics);
            }
            catch { }
        }

        // Null before or after metrics are passed through; GeometryMetricsDiff decides which lines
        // to emit for that case.
        GeometryMetricsDiff.AppendMetricLines(beforeMetrics, afterMetrics, lines);

        return lines;
    }

    private static Label CreateMonoLabel(string text) => new()
    {
        Text = text,
        Font = MonospaceFont(SystemFonts.Default().Size),
        Wrap = WrapMode.Word
    };

    private static Label CreateGeometryLabel(string text) => new()
    {
        Text = text,
        Font = MonospaceFont(SystemFonts.Default().Size - 0.5f),
        TextColor = GeometryAccentColor,
        Wrap = WrapMode.Word
    };

    private static Label SectionHeading(string text) => new()
    {
        Text = text,
        Font = SystemFonts.Bold(size: SystemFonts.Default().Size + 1)
    };

    /// <summary>
    /// Shown in place of the grid when the database file is missing; both buttons start actions
    /// elsewhere rather than changing this tab's state.
    /// </summary>
    private Control BuildMissingDatabaseState()
    {
        var message = new Label
        {
            Text = "No RhinoGit database found next to this document. Save the .3dm if needed, then initialize the repository.",
            TextAlignment = TextAlignment.Center,
            Wrap = WrapMode.Word
        };

        var initButton = new Button
        {
            Text = "Run RhinoGitInit",
            MinimumSize = new Size(160, 0),
            ToolTip = "Runs the RhinoGitInit command in the command line."
        };
        // Runs the init command through Rhino's script interface with echo off; the tab is not
        // refreshed afterwards, so Refresh or a new selection is needed to see the result.
        initButton.Click += (_, _) => RhinoApp.RunScript("_RhinoGitInit ", false);

        var openStatusButton = new Button
        {
            Text = "Open Status tab",
            MinimumSize = new Size(160, 0),
            ToolTip = "Switch to the Status tab for paths and manual Initialize."
        };
        openStatusButton.Click += (_, _) =>
        {
            // Falls back to RhinoDoc.ActiveDoc when the resolver returns null; with neither
            // available, the click does nothing.
            var doc = _resolveDocument() ?? RhinoDoc.ActiveDoc;
            if (doc != null)
            {
                RhinoGitPanels.OpenStatusTab(doc);
            }
        };

        var buttonRow = new StackLayout
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Items =
            {
                initButton,
                openStatusButton
            }
        };

        return new StackLayout
        {
            Orientation = Orientation.Vertical,
            Spacing = 10,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Padding(12),
            Items =
            {
                message,
                buttonRow
            }
        };
    }

    /// <summary>
    /// Hides the preview before anything else so the viewport shows the live object during
    /// confirmation. It then requires a restorable row, a document, one selected object with a
    /// persistent id, and confirmation before reverting and reloading history.
    /// </summary>
    private void OnRestoreClicked(object? sender, EventArgs e)
    {
        var plugin = RhinoGitPlugin.Instance;
        plugin.RestorePreviewService.Hide();

        if (_historyGrid.SelectedItem is not ObjectHistoryRow row)
        {
            SetStatus("Select a version to restore.", isError: true);
            return;
        }

        if (!row.IsRestorable)
        {
            SetStatus("This row is a tombstone and cannot be restored.", isError: true);
            return;
        }

        var doc = _resolveDocument();
        if (doc == null)
        {
            SetStatus("No Rhino document is available for restore.", isError: true);
            return;
        }

        if (!TryGetSelectedLiveObject(doc, out RhinoObject? rhinoObject, out string restoreSelectionError))
        {
            // Restore needs a single live object to target. If the user clicked
            // Restore with multiple/no selections, refuse cleanly with the same
            // message that the auto-refresh path shows.
            SetStatus(restoreSelectionError, isError: true);
            return;
        }

        var targetPersistentId = plugin.ObjectIdentityService.GetPersistentId(rhinoObject!);
        if (string.IsNullOrWhiteSpace(targetPersistentId))
        {
            SetStatus("Selected live object has no PersistentId. Click Refresh.", isError: true);
            return;
        }

        // Ancestor rows skip the conflict check and always ask, defaulting to OK; direct rows ask
        // only when PreviewRevertObject reports a conflict, defaulting to Cancel.
        if (row.IsAncestor)
        {
            // Confirm before the live object adopts an ancestor's snapshot.
            var confirm = MessageBox.Show(
                this,
                $"You are about to restore the live object using a snapshot from an ancestor object ({ShortText(row.Entry.PersistentId, 12)}).\n\nThe live object will keep its identity but its geometry/attributes will be replaced with the ancestor's historical state. Continue?",
                "Restore via lineage",
                MessageBoxButtons.OKCancel,
                MessageBoxType.Question,
                MessageBoxDefaultButton.OK);
            if (confirm != DialogResult.Ok)
            {
                SetStatus("Restore cancelled.");
                return;
            }
        }
        else
        {
            var preview = plugin.RevertService.PreviewRevertObject(doc, rhinoObject!, row.Entry);
            if (preview.HasConflict)
            {
                var confirm = MessageBox.Show(
                    this,
                    $"This object has {preview.IntermediateVersionCount} newer version(s) than the selected one ({ShortText(row.Entry.VersionId, 12)}).\n\nRestoring will overwrite those edits. Continue?",
                    "Restore - conflict detected",
                    MessageBoxButtons.OKCancel,
                    MessageBoxType.Warning,
                    MessageBoxDefaultButton.Cancel);

                if (confirm != DialogResult.Ok)
                {
                    SetStatus("Restore cancelled.");
                    return;
                }
            }
        }

        var revertResult = plugin.RevertService.RevertObject(doc, rhinoObject!, row.Entry);
        string statusMessage = BuildRestoreStatusMessage(revertResult);

        // Only a Success result gets the undo hint; any other command result marks the final
        // status as an error.
        if (revertResult.CommandResult == Rhino.Commands.Result.Success)
        {
            // Rhino's undo reverts the change in the viewport but not the recorded
            // commit entry. Tell the user explicitly.
            statusMessage += $"{Environment.NewLine}Tip: press Ctrl+Z in Rhino to undo the revert in the viewport (the SQLite commit entry stays).";
        }

        bool hadFailures = revertResult.CommandResult != Rhino.Commands.Result.Success;

        // Re-read the latest persisted state so the panel and grid reflect reality.
        try
        {
            // After restoring from an ancestor, the live object keeps its own identity, so history
            // reloads for the target id; for a direct row the entry's own persistent id is used.
            string refreshPersistentId = row.IsAncestor ? targetPersistentId : row.Entry.PersistentId;

            // Look the live object up again; fall back to a search by persistent id
            // when its id no longer maps to the expected persistent id.
            var refreshLive = doc.Objects.FindId(rhinoObject!.Id);
            // If the object found by Rhino id has been replaced or now reports a different
            // persistent id, a scan by persistent id looks for the current object.
            if (refreshLive == null || !string.Equals(plugin.ObjectIdentityService.GetPersistentId(refreshLive), refreshPersistentId, StringComparison.Ordinal))
            {
                refreshLive = FindLiveObjectByPersistentId(doc, refreshPersistentId);
            }

            if (refreshLive != null)
            {
                ShowSelectionSummary(doc, refreshLive, refreshPersistentId);
            }

            // Reloads without status so the revert message assembled above is the one finally
            // shown; a reload exception is appended to that message instead.
            LoadHistory(doc, refreshPersistentId, updateStatusMessage: false);
        }
        catch (Exception ex)
        {
            statusMessage += $"{Environment.NewLine}History refresh failed: {ex.Message}";
            hadFailures = true;
        }

        // Restore results go both to the label and, line by line, to the Rhino command line, where
        // the button's tooltip points for conflict details.
        SetStatus(statusMessage, isError: hadFailures, writeToCommandLine: true);
    }

    /// <summary>
    /// Fills the three summary labels; a blank name shows "(unnamed)" and a blank id shows "(not
    /// assigned yet)".
    /// </summary>
    private void ShowSelectionSummary(RhinoDoc doc, RhinoObject rhinoObject, string persistentId)
    {
        _selectionTypeLabel.Text = rhinoObject.ObjectType.ToString();

        string nameText = string.IsNullOrWhiteSpace(rhinoObject.Attributes.Name)
            ? "(unnamed)"
            : rhinoObject.Attributes.Name;
        string layerName = ResolveLayerName(doc, rhinoObject.Attributes.LayerIndex);

        _selectionMetaLabel.Text = $"Layer: {layerName}    Name: {nameText}";
        _selectionIdLabel.Text = string.IsNullOrWhiteSpace(persistentId)
            ? "PersistentId: (not assigned yet)"
            : $"PersistentId: {persistentId}";
    }

    /// <summary>
    /// Used for the no-document and no-single-selection states; it clears the id line so no stale
    /// persistent id remains.
    /// </summary>
    private void ShowEmptySelection(string title, string detail)
    {
        _selectionTypeLabel.Text = title;
        _selectionMetaLabel.Text = detail;
        _selectionIdLabel.Text = string.Empty;
    }

    private void SetStatus(string message, bool isError = false, bool writeToCommandLine = false)
    {
        _statusLabel.Text = message;
        // The system's control text colour restores the label's normal text colour after an error.
        _statusLabel.TextColor = isError ? ErrorColor : SystemColors.ControlText;

        if (!writeToCommandLine) return;

        // CRLF is turned into LF before splitting so no stray carriage returns reach the command
        // line; for example "Done\r\nWarnings:" becomes two lines, each prefixed with "RhinoGit:
        // ", and blank lines are dropped.
        var normalized = message.Replace("\r\n", "\n");
        foreach (string line in normalized.Split('\n'))
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            RhinoApp.WriteLine("RhinoGit: " + line);
        }
    }

    /// <summary>
    /// The 20-pixel padding keeps the centered message off the container edges.
    /// </summary>
    private static Control BuildEmptyState(string text) => new Panel
    {
        Content = new Label
        {
            Text = text,
            TextAlignment = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Wrap = WrapMode.Word
        },
        Padding = new Padding(20)
    };

    /// <summary>
    /// Cells are read-only; the grid only displays the precomputed strings on ObjectHistoryRow.
    /// </summary>
    private static GridColumn CreateColumn(string headerText, string propertyName, int width) => new()
    {
        HeaderText = headerText,
        Width = width,
        Editable = false,
        DataCell = new TextBoxCell(propertyName)
    };

    /// <summary>
    /// Enumerates active, non-deleted objects including hidden, locked and reference ones, and
    /// counts those with IsSelected(false) &gt; 0. It stops at the second match with "Select
    /// exactly one live object."; no match gives "Select one live object in the viewport."; success
    /// returns an empty message.
    /// </summary>
    private static bool TryGetSelectedLiveObject(RhinoDoc doc, out RhinoObject? rhinoObject, out string message)
    {
        ArgumentNullException.ThrowIfNull(doc);

        // Count selected objects across the whole doc and refuse when more than
        // one is picked, instead of trusting the first hit.
        RhinoObject? single = null;
        int count = 0;

        var settings = CreateActiveObjectEnumeratorSettings();
        foreach (var candidate in doc.Objects.GetObjectList(settings))
        {
            if (candidate is null) continue;
            // IsSelected returns 0 for unselected objects and a positive value when selected, so
            // zero or less is skipped.
            if (candidate.IsSelected(false) <= 0) continue;

            count++;
            if (count == 1) single = candidate;
            else
            {
                rhinoObject = null;
                message = "Select exactly one live object.";
                return false;
            }
        }

        if (single is null)
        {
            rhinoObject = null;
            message = "Select one live object in the viewport.";
            return false;
        }

        rhinoObject = single;
        message = string.Empty;
        return true;
    }

    /// <summary>
    /// Linear scan with the same enumerator settings, returning the first object whose persistent
    /// id matches ordinally, or null if none does.
    /// </summary>
    private static RhinoObject? FindLiveObjectByPersistentId(RhinoDoc doc, string persistentId)
    {
        var identityService = RhinoGitPlugin.Instance.ObjectIdentityService;
        var settings = CreateActiveObjectEnumeratorSettings();
        foreach (var rhinoObject in doc.Objects.GetObjectList(settings))
        {
            if (rhinoObject is null) continue;
            if (string.Equals(identityService.GetPersistentId(rhinoObject), persistentId, StringComparison.Ordinal))
            {
                return rhinoObject;
            }
        }

        return null;
    }

    private static ObjectEnumeratorSettings CreateActiveObjectEnumeratorSettings() => new()
    {
        ActiveObjects = true,
        DeletedObjects = false,
        HiddenObjects = true,
        LockedObjects = true,
        NormalObjects = true,
        ReferenceObjects = true
    };

    /// <summary>
    /// An out-of-range index, such as -1, or a null layer gives "(none)"; otherwise the layer's
    /// full path is preferred, with its plain name as fallback.
    /// </summary>
    private static string ResolveLayerName(RhinoDoc doc, int layerIndex)
    {
        if (layerIndex < 0 || layerIndex >= doc.Layers.Count)
        {
            return "(none)";
        }

        Layer? layer = doc.Layers[layerIndex];
        if (layer is null)
        {
            return "(none)";
        }

        return string.IsNullOrWhiteSpace(layer.FullPath)
            ? layer.Name
            : layer.FullPath;
    }

    /// <summary>
    /// With no warnings only the message is returned; with two warnings the result is the message,
    /// a "Warnings:" line, and two lines prefixed "- ".
    /// </summary>
    private static string BuildRestoreStatusMessage(RevertObjectResult revertResult)
    {
        if (revertResult.Warnings.Count == 0)
        {
            return revertResult.Message;
        }

        return $"{revertResult.Message}{Environment.NewLine}Warnings:{Environment.NewLine}{string.Join(Environment.NewLine, revertResult.Warnings.Select(w => $"- {w}"))}";
    }

    /// <summary>
    /// Returns a prefix of at most `length` characters; null or empty input gives an empty string,
    /// so a 40-character hash shortened to 12 keeps only its first 12 characters.
    /// </summary>
    private static string ShortText(string value, int length)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        return value.Length <= length ? value : value.Substring(0, length);
    }

    /// <summary>
    /// If creating the monospace family throws, the system default font at the same size is used,
    /// so labels still render.
    /// </summary>
    private static Font MonospaceFont(float size)
    {
        try
        {
            return new Font(FontFamilies.Monospace, size);
        }
        catch
        {
            return SystemFonts.Default(size);
        }
    }

    /// <summary>
    /// Each row keeps its original ObjectHistoryEntry for diff, preview and restore, and
    /// precomputes every grid string once when the row is built.
    /// </summary>
    private sealed class ObjectHistoryRow
    {
        public ObjectHistoryRow(ObjectHistoryEntry entry, bool isAncestor = false, string? ancestorRelationship = null)
        {
            Entry = entry;
            IsAncestor = isAncestor;
            VersionText = ShortId(entry.VersionId, 12);
            // A default timestamp shows "(unknown)"; otherwise the UTC time is converted to local
            // time and formatted to the second.
            TimestampText = entry.TimestampUtc == default
                ? "(unknown)"
                : entry.TimestampUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
            // Ancestor-sourced rows are marked with an arrow and carry the
            // lineage relationship when one is known.
            string baseChange = FormatChangeType(entry.ChangeType, entry.IsTombstone);
            // A direct row shows just the formatted change; an ancestor row shows "↪ Modified", or
            // "↪ Modified (" followed by the relationship and ")" when one is known.
            ChangeTypeText = isAncestor
                ? ancestorRelationship == null
                    ? $"↪ {baseChange}"
                    : $"↪ {baseChange} ({ancestorRelationship})"
                : baseChange;
            CommandText = string.IsNullOrWhiteSpace(entry.CommandName) ? "(unknown)" : entry.CommandName;
            // Tombstones and entries without an object hash both show "(tombstone)", the same
            // condition that makes IsRestorable false.
            ObjectHashText = entry.IsTombstone || string.IsNullOrWhiteSpace(entry.ObjectHash)
                ? "(tombstone)"
                : ShortId(entry.ObjectHash, 12);
            // "(none)" only when both bounds are blank; if only one bound is null it shows as "?"
            // inside its brackets.
            BoundingBoxText = string.IsNullOrWhiteSpace(entry.BoundingBoxMin) && string.IsNullOrWhiteSpace(entry.BoundingBoxMax)
                ? "(none)"
                : $"[{entry.BoundingBoxMin ?? "?"}] -> [{entry.BoundingBoxMax ?? "?"}]";
            // Restore, preview and the Restore button all depend on this flag; it requires a
            // non-tombstone entry with a non-blank object hash.
            IsRestorable = !entry.IsTombstone && !string.IsNullOrWhiteSpace(entry.ObjectHash);
        }

        public ObjectHistoryEntry Entry { get; }

        /// <summary>The row comes from an upstream ancestor, not the originally tracked object.</summary>
        public bool IsAncestor { get; }

        public string VersionText { get; }

        public string TimestampText { get; }

        public string ChangeTypeText { get; }

        public string CommandText { get; }

        public string ObjectHashText { get; }

        public string BoundingBoxText { get; }

        public bool IsRestorable { get; }

        /// <summary>
        /// Tombstone takes precedence over changeType, and a blank changeType shows "Modified";
        /// otherwise the first letter is uppercased and the rest lowercased, so "ADDED" becomes
        /// "Added".
        /// </summary>
        private static string FormatChangeType(string? changeType, bool isTombstone)
        {
            if (isTombstone)
            {
                return "Deleted";
            }

            if (string.IsNullOrWhiteSpace(changeType))
            {
                return "Modified";
            }

            return char.ToUpperInvariant(changeType[0]) + changeType[1..].ToLowerInvariant();
        }

        /// <summary>
        /// Unlike ShortText, no null or empty check is made here; the value is truncated to its
        /// first `length` characters.
        /// </summary>
        private static string ShortId(string value, int length)
        {
            return value.Length <= length ? value : value.Substring(0, length);
        }
    }
}
