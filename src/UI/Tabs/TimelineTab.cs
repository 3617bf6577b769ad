/*
 * Builds the RhinoGit timeline panel, which lists recorded commits from the repository's SQLite
 * store, shows the changes of the selected commit, drives the plugin's commit diff preview and
 * reverts a commit. Refresh and LoadMore both go through LoadPage, which resolves the active
 * document and repository and appends the fetched commits to _rows; the grid is then rebound to a
 * copy of that list. Selecting a row rebuilds the changes pane, including conflict markers taken
 * from the revert service's preview, updates the buttons and shows or hides the preview.
 * OnPanelShown subscribes to the service's auto-hide event, and OnPanelHidden and OnPanelClosing
 * unsubscribe from it.
 */
using System.Collections.Generic;
using System;
using System.IO;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using RhinoGit.Models;
using RhinoGit.Storage;
using RhinoGit.Core;

namespace RhinoGit.UI.Tabs
{
    // Timeline tab for the Eto panel.
    //   * Diff preview delegates to ICommitDiffService.
    //   * Revert delegates to IRevertService.
    public sealed class TimelineTab : Panel
    {
        /// <summary>
        /// Number of commits asked for per GetRecentCommits call. A page that comes back with fewer
        /// rows than this turns Load more off.
        /// </summary>
        private const int PageSize = 50;
        /// <summary>
        /// Ceiling on how many rows Load more may accumulate. The check runs after a page is added:
        /// at 950 rows, one more page brings _rows to 1000, which is not below 1000, so the button
        /// is disabled.
        /// </summary>
        private const int MaxLoadedCommits = 1000;

        private static readonly Color ErrorColor = Color.FromArgb(220, 70, 70, 255);
        /// <summary>
        /// Uses the same colour values as ErrorColor. Together with AfterColor it feeds only the
        /// legend swatches; the viewport colours come from the diff service, and the status text
        /// describes them as red and blue.
        /// </summary>
        private static readonly Color BeforeColor = Color.FromArgb(220, 70, 70, 255);
        private static readonly Color AfterColor = Color.FromArgb(60, 130, 230, 255);

        /// <summary>
        /// Called again on every load, selection and action instead of being cached, so each step
        /// uses whichever document is current. It may return null, and every caller checks for that
        /// before going further.
        /// </summary>
        private readonly Func<RhinoDoc> _resolveDocument;

        private readonly GridView _commitGrid;
        private readonly GridView _changesGrid;
        private readonly Label _statusLabel;
        private readonly Button _refreshButton;
        private readonly Button _loadMoreButton;
        private readonly Button _previewButton;
        private readonly Button _revertCommitButton;
        private readonly CheckBox _autoPreviewCheck;
        private readonly RadioButtonList _displayModeSelector;
        private readonly Label _countLabel;
        private readonly Label _commitDetailHeaderLabel;
        private readonly Control _legend;
        private readonly Panel _gridContainer;
        private readonly Panel _changesContainer;

        /// <summary>
        /// Backing list for the commit grid. Its Count is the skip offset for the next page, so it
        /// must hold exactly the rows already fetched, in fetch order.
        /// </summary>
        private readonly List<TimelineRow> _rows = new List<TimelineRow>();
        /// <summary>
        /// Rebuilt from scratch on every selection change and bound to the changes grid as an array
        /// copy.
        /// </summary>
        private readonly List<ChangeRow> _changeRows = new List<ChangeRow>();

        public TimelineTab(Func<RhinoDoc> resolveDocument)
        {
            // A null resolver would fail later on every load, so it is rejected here, at
            // construction.
            if (resolveDocument == null)
                throw new ArgumentNullException(nameof(resolveDocument));

            _resolveDocument = resolveDocument;

            _refreshButton = new Button { Text = "Refresh", MinimumSize = new Size(96, 0) };
            _refreshButton.Click += delegate { Refresh(); };

            _loadMoreButton = new Button { Text = "Load more", Enabled = false, MinimumSize = new Size(110, 0) };
            _loadMoreButton.Click += delegate { LoadMore(); };

            _autoPreviewCheck = new CheckBox
            {
                Text = "Auto-preview on click",
                Checked = true
            };
            // Turning auto-preview on previews the current selection at once. Turning it off hides
            // any running preview rather than leaving it tied to a selection it no longer follows.
            _autoPreviewCheck.CheckedChanged += delegate
            {
                if (_autoPreviewCheck.Checked == true)
                {
                    ShowPreviewForSelectedCommit();
                }
                else
                {
                    RhinoGitPlugin.Instance.CommitDiffService.Hide();
                }
            };

            _countLabel = new Label
            {
                Text = string.Empty,
                VerticalAlignment = VerticalAlignment.Center
            };

            _commitGrid = new GridView
            {
                AllowMultipleSelection = false,
                ShowHeader = true,
                GridLines = GridLines.Horizontal
            };
            // Each column binds by property name through TextBoxCell. The nameof references keep
            // the bindings in step with the TimelineRow property names.
            _commitGrid.Columns.Add(CreateColumn("Time", nameof(TimelineRow.TimestampText), 144));
            _commitGrid.Columns.Add(CreateColumn("Command", nameof(TimelineRow.CommandText), 144));
            _commitGrid.Columns.Add(CreateColumn("Message", nameof(TimelineRow.MessageText), 280));
            _commitGrid.Columns.Add(CreateColumn("Changes", nameof(TimelineRow.ChangeCountText), 72));
            _commitGrid.Columns.Add(CreateColumn("Commit", nameof(TimelineRow.CommitIdText), 116));
            _commitGrid.Columns.Add(CreateColumn("Parent", nameof(TimelineRow.ParentIdText), 116));
            _commitGrid.SelectionChanged += delegate { OnCommitSelectionChanged(); };

            // Starts out as a placeholder. LoadPage swaps the real grid in only once at least one
            // row exists, and ShowGridEmpty puts a message panel back.
            _gridContainer = new Panel { Content = BuildEmptyState("Loading timeline...") };

            _commitDetailHeaderLabel = new Label
            {
                Text = "Select a commit above to inspect its changes.",
                Font = SystemFonts.Bold()
            };

            // The legend receives the same colour constants described in the preview status text,
            // so the swatches and the status text agree.
            _legend = new BeforeAfterLegend(BeforeColor, AfterColor);

            _changesGrid = new GridView
            {
                AllowMultipleSelection = false,
                ShowHeader = true,
                GridLines = GridLines.Horizontal
            };
            _changesGrid.Columns.Add(CreateColumn("Type", nameof(ChangeRow.ChangeTypeText), 92));
            _changesGrid.Columns.Add(CreateColumn("Object", nameof(ChangeRow.PersistentIdText), 200));
            _changesGrid.Columns.Add(CreateColumn("Before", nameof(ChangeRow.BeforeText), 110));
            _changesGrid.Columns.Add(CreateColumn("After", nameof(ChangeRow.AfterText), 110));
            _changesGrid.Columns.Add(CreateColumn("Status", nameof(ChangeRow.StatusText), 200));
            _changesGrid.Columns.Add(CreateColumn("Summary", nameof(ChangeRow.SummaryText), 240));

            _changesContainer = new Panel { Content = BuildEmptyState("No commit selected.") };

            _previewButton = new Button
            {
                Text = "Preview diff",
                Enabled = false,
                MinimumSize = new Size(120, 0)
            };
            _previewButton.Click += delegate { TogglePreview(); };

            _displayModeSelector = new RadioButtonList
            {
                Orientation = Orientation.Horizontal,
                Spacing = new Size(2, 0)
            };
            // Each item key is an enum member name, so OnDisplayModeChanged can turn the selected
            // key back into a CommitDiffDisplayMode with Enum.TryParse. The visible text is free
            // to differ from the key.
            _displayModeSelector.Items.Add(new ListItem { Text = "Wires", Key = nameof(CommitDiffDisplayMode.Wireframe) });
            _displayModeSelector.Items.Add(new ListItem { Text = "Shaded", Key = nameof(CommitDiffDisplayMode.Shaded) });
            _displayModeSelector.Items.Add(new ListItem { Text = "Ghost", Key = nameof(CommitDiffDisplayMode.Ghost) });
            // The initial key is set before the SelectedKeyChanged handler is attached, so this
            // assignment does not call SetDisplayMode on the diff service.
            _displayModeSelector.SelectedKey = nameof(CommitDiffDisplayMode.Wireframe);
            _displayModeSelector.SelectedKeyChanged += delegate { OnDisplayModeChanged(); };

            _revertCommitButton = new Button
            {
                Text = "Revert this commit",
                Enabled = false,
                MinimumSize = new Size(160, 0)
            };
            _revertCommitButton.Click += delegate { RevertSelectedCommit(); };

            _statusLabel = new Label
            {
                Text = "Click Refresh to load commits.",
                Wrap = WrapMode.Word
            };

            // Top row. The empty expanding item takes up the spare width, which pushes the count
            // label to the right edge.
            var top = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalContentAlignment = VerticalAlignment.Center,
                Items =
                {
                    _refreshButton,
                    _loadMoreButton,
                    new StackLayoutItem(null, expand: true),
                    _countLabel
                }
            };

            // Action row for the changes pane. The expanding spacer separates the preview controls
            // on the left from the legend and the revert button on the right.
            var diffActions = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalContentAlignment = VerticalAlignment.Center,
                Items =
                {
                    _previewButton,
                    _autoPreviewCheck,
                    _displayModeSelector,
                    new StackLayoutItem(null, expand: true),
                    _legend,
                    _revertCommitButton
                }
            };

            var changesPanel = new DynamicLayout
            {
                Padding = new Padding(0, 8, 0, 0),
                Spacing = new Size(6, 6)
            };
            changesPanel.Add(_commitDetailHeaderLabel);
            changesPanel.Add(diffActions);
            changesPanel.Add(_changesContainer, yscale: true);

            // The commit grid sits in the first pane and the changes panel in the second. Neither
            // pane has a fixed size, and the first starts at 55% of the split.
            var splitter = new Splitter
            {
                Orientation = Orientation.Vertical,
                FixedPanel = SplitterFixedPanel.None,
                RelativePosition = 0.55,
                Panel1 = _gridContainer,
                Panel2 = changesPanel
            };

            var layout = new DynamicLayout
            {
                Padding = UiConstants.PanelPadding,
                Spacing = new Size(8, 10)
            };
            layout.Add(top);
            layout.Add(splitter, yscale: true);
            layout.Add(_statusLabel);

            Content = layout;
        }

        // Panel lifecycle hooks

        public void OnPanelShown()
        {
            // Re-attach the diff service auto-hide handler and refresh.
            RhinoGitPlugin.Instance.CommitDiffService.PreviewAutoHidden += OnCommitDiffAutoHidden;
            // Reloads from the first page each time the panel is shown. The handler is attached
            // before this, so an auto-hide that happens during or after the load reaches this tab.
            Refresh();
        }

        /// <summary>
        /// Detaches the auto-hide handler and removes any preview, so nothing stays in the viewport
        /// while the panel is not visible.
        /// </summary>
        public void OnPanelHidden()
        {
            RhinoGitPlugin.Instance.CommitDiffService.PreviewAutoHidden -= OnCommitDiffAutoHidden;
            RhinoGitPlugin.Instance.CommitDiffService.Hide();
        }

        public void OnPanelClosing()
        {
            // Panel closed permanently; detach and hide the preview.
            RhinoGitPlugin.Instance.CommitDiffService.PreviewAutoHidden -= OnCommitDiffAutoHidden;
            RhinoGitPlugin.Instance.CommitDiffService.Hide();
        }

        private void OnCommitDiffAutoHidden()
        {
            // The service hid its preview; sync the local UI.
            try
            {
                // The UI update is queued through AsyncInvoke rather than run inside the event, so
                // it runs on the UI thread whatever context raised the event. If there is no
                // Application instance, the null-conditional skips the update.
                Application.Instance?.AsyncInvoke(delegate
                {
                    // UpdateActionButtons reads the service's IsActive state, so after an
                    // auto-hide the toggle button goes back to reading "Preview diff".
                    UpdateActionButtons(_commitGrid.SelectedItem as TimelineRow);
                    SetStatus("Diff preview auto-hidden because an object from this commit was edited.");
                });
            }
            catch
            {
                // The panel may be mid-teardown; ignore.
            }
        }

        // ----- Loading -----

        public void Refresh()
        {
            // On any failure the grid is emptied and Load more is disabled, so the tab never shows
            // a half-loaded list next to an error status.
            try
            {
                // Refresh always hides the diff preview.
                RhinoGitPlugin.Instance.CommitDiffService.Hide();

                _rows.Clear();
                // With append false, LoadPage starts at offset 0 and replaces the list instead of
                // extending it.
                LoadPage(append: false);
            }
            catch (Exception ex)
            {
                _rows.Clear();
                _commitGrid.DataStore = _rows.ToArray();
                _loadMoreButton.Enabled = false;
                SetStatus("Refresh failed: " + ex.Message, isError: true);
            }
        }

        private void LoadMore()
        {
            // A failure here leaves the rows already shown in place, because the store query runs
            // before _rows is changed.
            try
            {
                LoadPage(append: true);
            }
            catch (Exception ex)
            {
                SetStatus("Load more failed: " + ex.Message, isError: true);
            }
        }

        /// <summary>
        /// Shared path for both first and later pages. It resolves the document, resolves the
        /// repository paths, checks that the database file exists, fetches one page, then rebinds
        /// the grid and recomputes the Load more state, the count label and the status. Each early
        /// exit goes through ShowGridEmpty, which clears the rows and the changes pane.
        /// </summary>
        private void LoadPage(bool append)
        {
            RhinoDoc doc = _resolveDocument();
            if (doc == null)
            {
                ShowGridEmpty("No active Rhino document.");
                SetStatus("No active Rhino document.", isError: true);
                return;
            }

            RhinoGitPlugin plugin = RhinoGitPlugin.Instance;
            RhinoGitPaths paths;
            string error;
            if (!plugin.RepositoryResolver.TryResolve(doc, out paths, out error))
            {
                // TryResolve may report failure without a message, so a fixed fallback text is
                // used in both the placeholder and the status.
                ShowGridEmpty(error ?? "Repository could not be resolved.");
                SetStatus(error ?? "Repository could not be resolved.", isError: true);
                return;
            }

            // The file is checked before the store is queried, so a document that was never
            // initialised gets setup guidance instead of a storage error.
            if (!File.Exists(paths.DatabasePath))
            {
                ShowGridEmpty(
                    "No repository yet.\n" +
                    "Run RhinoGitInit (or open the Status tab) to start tracking.");
                SetStatus("Repository database not found.", isError: true);
                return;
            }

            // The offset equals the rows already loaded. With 50 rows shown, Load more asks for 50
            // commits while skipping 50, which gives the 51st to 100th entries of the store's
            // ordering.
            int skip = append ? _rows.Count : 0;
            System.Collections.Generic.IReadOnlyList<CommitRecord> commits =
                plugin.SqliteStore.GetRecentCommits(paths, PageSize, skip);

            // Clearing again here makes a non-append load replace the list even when the caller
            // did not clear it first.
            if (!append)
            {
                _rows.Clear();
            }

            foreach (CommitRecord commit in commits)
            {
                _rows.Add(new TimelineRow(commit));
            }

            // Only reachable when the store returned nothing and no earlier pages exist. An empty
            // later page still leaves rows in place and goes on to the rebinding below.
            if (_rows.Count == 0)
            {
                ShowGridEmpty("No commits yet.\nMake an edit in Rhino to record the first version.");
                _loadMoreButton.Enabled = false;
                _countLabel.Text = string.Empty;
                SetStatus("No commits yet.");
                return;
            }

            _gridContainer.Content = _commitGrid;
            // The grid gets a fresh array snapshot, not the live list, so later changes to _rows
            // take effect only on the next rebind.
            _commitGrid.DataStore = _rows.ToArray();
            // More pages are assumed only when this page was full and the cap has not been hit. If
            // the store holds exactly 50 commits, the button stays enabled after the first page;
            // the next click returns 0 rows, so commits.Count is 0 and the button turns off while
            // the 50 rows stay.
            _loadMoreButton.Enabled = commits.Count == PageSize && _rows.Count < MaxLoadedCommits;
            _countLabel.Text = _loadMoreButton.Enabled
                ? $"{_rows.Count} commits loaded (more available)"
                : $"{_rows.Count} commit(s) loaded";

            SetStatus(_loadMoreButton.Enabled
                ? $"Showing {_rows.Count} commit(s). Click Load more for older commits, or click a commit to inspect its changes."
                : $"Showing {_rows.Count} commit(s). Click a commit to inspect its changes.");
        }

        // ----- Selection / detail -----

        private void OnCommitSelectionChanged()
        {
            // The as-cast gives null when the grid has no selection, and the helpers below treat
            // null as "nothing selected".
            TimelineRow selected = _commitGrid.SelectedItem as TimelineRow;

            // The changes pane and the buttons update before the preview runs, so the preview's
            // own status message is the one left showing.
            UpdateChangesPane(selected);
            UpdateActionButtons(selected);

            // Preview follows the selection only when auto-preview is on.
            if (_autoPreviewCheck.Checked == true)
            {
                ShowPreviewForSelectedCommit();
            }
            else
            {
                // Selection changed to a different commit; tear down whatever
                // preview was running for the previous one.
                RhinoGitPlugin.Instance.CommitDiffService.Hide();
            }
        }

        /// <summary>
        /// Rebuilds the detail header and the changes grid for one commit. It loads that commit's
        /// change records from the store and asks the revert service for a preview, so that rows
        /// the revert would treat as conflicts can be marked. A null selection, a missing document,
        /// an unresolved repository or a commit with no changes each put a message panel in place
        /// of the grid.
        /// </summary>
        private void UpdateChangesPane(TimelineRow selected)
        {
            _changeRows.Clear();

            if (selected == null)
            {
                _commitDetailHeaderLabel.Text = "Select a commit above to inspect its changes.";
                _changesContainer.Content = BuildEmptyState("No commit selected.");
                return;
            }

            RhinoDoc doc = _resolveDocument();
            if (doc == null)
            {
                _commitDetailHeaderLabel.Text = "(no active document)";
                _changesContainer.Content = BuildEmptyState("No active Rhino document.");
                return;
            }

            RhinoGitPlugin plugin = RhinoGitPlugin.Instance;
            RhinoGitPaths paths;
            string error;
            if (!plugin.RepositoryResolver.TryResolve(doc, out paths, out error))
            {
                // The header shows at most the first 12 characters of the commit id. Math.Min
                // keeps Substring in range for shorter ids, which are shown whole.
                _commitDetailHeaderLabel.Text = "Commit " + selected.Commit.Id.Substring(0, Math.Min(12, selected.Commit.Id.Length));
                _changesContainer.Content = BuildEmptyState("Repository unavailable.");
                return;
            }

            System.Collections.Generic.IReadOnlyList<ChangeRecord> changes =
                plugin.SqliteStore.GetChangesForCommit(paths, selected.Commit.Id);

            string commandText = string.IsNullOrWhiteSpace(selected.Commit.CommandName)
                ? "(unknown command)"
                : selected.Commit.CommandName;
            string messageText = string.IsNullOrWhiteSpace(selected.Commit.Message)
                ? string.Empty
                : " — " + selected.Commit.Message;
            // The revert preview is computed here only to mark conflict rows; RevertSelectedCommit
            // computes its own preview again at click time.
            RevertCommitPreview preview =
                RhinoGitPlugin.Instance.RevertService.PreviewRevertCommit(doc, selected.Commit.Id);

            // Surface revert conflicts inline so the user can see why certain
            // rows are going to be skipped before they click.
            var conflictIndex = preview.Conflicts.ToDictionary(
                c => c.PersistentId, c => c.Reason, StringComparer.Ordinal);

            string conflictBadge =
                preview.ConflictCount > 0
                ? $" · {preview.ConflictCount} conflict(s)"
                : string.Empty;

            // For example, with id "abcdef0123456789", command "Move", 3 changes, 1 conflict and
            // message "fix" the header reads "Commit abcdef012345 · Move · 3 change(s) · 1
            // conflict(s) — fix".
            _commitDetailHeaderLabel.Text =
                $"Commit {selected.Commit.Id.Substring(0, Math.Min(12, selected.Commit.Id.Length))} · " +
                $"{commandText} · {changes.Count} change(s){conflictBadge}{messageText}";

            // The header is already filled in before this check, so a commit with no changes still
            // shows its id, command and counts above the message.
            if (changes.Count == 0)
            {
                _changesContainer.Content = BuildEmptyState(
                    "This commit has no recorded changes.");
                return;
            }

            foreach (ChangeRecord change in changes)
            {
                string conflictReason;
                // When the object has no conflict, TryGetValue leaves conflictReason null, and
                // ChangeRow then shows an empty status.
                conflictIndex.TryGetValue(change.PersistentId, out conflictReason);
                _changeRows.Add(new ChangeRow(change, conflictReason));
            }

            _changesContainer.Content = _changesGrid;
            _changesGrid.DataStore = _changeRows.ToArray();
        }

        /// <summary>
        /// Enabled state depends only on whether a row is selected. The toggle label follows the
        /// diff service's live state, so this must be called after every Show or Hide to keep the
        /// label correct.
        /// </summary>
        private void UpdateActionButtons(TimelineRow selected)
        {
            bool any = selected != null;
            _previewButton.Enabled = any;
            _revertCommitButton.Enabled = any;

            _previewButton.Text = RhinoGitPlugin.Instance.CommitDiffService.IsActive
                ? "Hide preview"
                : "Preview diff";
        }

        // ----- Diff preview -----

        private void ShowPreviewForSelectedCommit()
        {
            // With nothing selected, any running preview is hidden and both action buttons are
            // disabled.
            TimelineRow selected = _commitGrid.SelectedItem as TimelineRow;
            if (selected == null)
            {
                RhinoGitPlugin.Instance.CommitDiffService.Hide();
                UpdateActionButtons(null);
                return;
            }

            RhinoDoc doc = _resolveDocument();
            // Without a document it returns at once, leaving the current preview and status
            // untouched.
            if (doc == null)
            {
                return;
            }

            ICommitDiffService service = RhinoGitPlugin.Instance.CommitDiffService;
            // Success is judged after the call from IsActive. The before and after counts shown in
            // the status are read from the service only in that case.
            service.Show(doc, selected.Commit.Id);
            UpdateActionButtons(selected);

            if (service.IsActive)
            {
                SetStatus(
                    $"Diff preview active: red = before, blue = after. " +
                    $"{service.LastBeforeCount} before / {service.LastAfterCount} after geometry layer(s).");
            }
            else
            {
                SetStatus(
                    "Could not build diff preview for this commit (no resolvable geometry).",
                    isError: true);
            }
        }

        private void OnDisplayModeChanged()
        {
            // An empty key means no item is selected, and the service's display mode is left as it
            // is.
            if (string.IsNullOrEmpty(_displayModeSelector.SelectedKey))
            {
                return;
            }

            CommitDiffDisplayMode mode;
            // Keys that do not parse as a CommitDiffDisplayMode are ignored.
            if (Enum.TryParse(_displayModeSelector.SelectedKey, out mode))
            {
                RhinoGitPlugin.Instance.CommitDiffService.SetDisplayMode(mode);
            }
        }

        /// <summary>
        /// A running preview is hidden. Otherwise a preview is built for the current selection,
        /// which does nothing when no row is selected.
        /// </summary>
        private void TogglePreview()
        {
            ICommitDiffService service = RhinoGitPlugin.Instance.CommitDiffService;
            if (service.IsActive)
            {
                service.Hide();
                UpdateActionButtons(_commitGrid.SelectedItem as TimelineRow);
                SetStatus("Diff preview hidden.");
                return;
            }

            ShowPreviewForSelectedCommit();
        }

        // ----- Revert -----

        private void RevertSelectedCommit()
        {
            TimelineRow selected = _commitGrid.SelectedItem as TimelineRow;
            if (selected == null)
            {
                return;
            }

            RhinoDoc doc = _resolveDocument();
            if (doc == null)
            {
                SetStatus("No active Rhino document.", isError: true);
                return;
            }

            IRevertService revert = RhinoGitPlugin.Instance.RevertService;
            // A fresh preview is taken at click time, so the counts reflect the document as it is
            // now rather than as it was at selection time.
            RevertCommitPreview preview = revert.PreviewRevertCommit(doc, selected.Commit.Id);

            // Nothing revertable, no conflicts and no added objects to delete means there is
            // nothing to do, and the skip reasons are listed one per line.
            if (preview.RevertableCount == 0 && preview.ConflictCount == 0 && preview.DeletableAddedCount == 0)
            {
                MessageBox.Show(
                    this,
                    $"Nothing to revert from this commit.\n{string.Join("\n", preview.SkipReasons)}",
                    "Revert commit",
                    MessageBoxType.Information);
                return;
            }

            // This default is what gets passed when there are no conflicts. With conflicts,
            // AbortIfAnyConflict coming back from AskConflictPolicy means the user cancelled, and
            // the revert stops.
            RevertCommitConflictPolicy policy =
                RevertCommitConflictPolicy.AbortIfAnyConflict;

            if (preview.ConflictCount > 0)
            {
                policy = AskConflictPolicy(preview);
                if (policy == RevertCommitConflictPolicy.AbortIfAnyConflict)
                {
                    return;
                }
            }
            else
            {
                // The plain confirmation defaults to Cancel, so pressing Enter does not start a
                // revert.
                DialogResult answer = MessageBox.Show(
                    this,
                    BuildPlainConfirmationText(selected.Commit.Id, preview),
                    "Revert commit",
                    MessageBoxButtons.OKCancel,
                    MessageBoxType.Warning,
                    MessageBoxDefaultButton.Cancel);

                if (answer != DialogResult.Ok)
                {
                    return;
                }
            }

            // Ask separately whether objects added by this commit should be
            // deleted as part of the revert.
            bool deleteAddedObjects = false;
            if (preview.DeletableAddedCount > 0)
            {
                // At most five added objects are listed. With 8 objects, the list shows five lines
                // followed by "... and 3 more.".
                List<string> sampleLines =
                    preview.AddedObjects
                        .Take(5)
                        .Select(a => "  - " + ShortPersistentId(a.PersistentId) + "  " + a.ObjectLabel)
                        .ToList();
                if (preview.AddedObjects.Count > 5)
                {
                    sampleLines.Add($"  ... and {preview.AddedObjects.Count - 5} more.");
                }

                DialogResult deleteAnswer = MessageBox.Show(
                    this,
                    $"This commit added {preview.DeletableAddedCount} new object(s):\n\n" +
                    $"{string.Join("\n", sampleLines)}\n\n" +
                    "Delete them as part of the revert?\n\n" +
                    "  Yes = also delete the added objects\n" +
                    "  No  = keep the added objects in the document",
                    "Revert commit - added objects",
                    MessageBoxButtons.YesNoCancel,
                    MessageBoxType.Question,
                    MessageBoxDefaultButton.No);

                // Cancel here stops the whole revert, even though the previous dialog was already
                // confirmed.
                if (deleteAnswer == DialogResult.Cancel)
                {
                    return;
                }

                deleteAddedObjects = deleteAnswer == DialogResult.Yes;
            }

            // Tear the preview down before the revert runs.
            RhinoGitPlugin.Instance.CommitDiffService.Hide();

            // The chosen policy and the delete decision are passed through unchanged.
            RevertCommitResult result = revert.RevertCommit(
                doc,
                selected.Commit.Id,
                policy,
                deleteAddedObjects: deleteAddedObjects);

            // The status shows the result message, an undo tip on success only, then each detail
            // line.
            var statusLines = new List<string> { result.Message };
            if (result.CommandResult == Rhino.Commands.Result.Success)
            {
                statusLines.Add("Tip: press Ctrl+Z in Rhino to undo the revert in the viewport (the SQLite commit entry stays).");
            }
            statusLines.AddRange(result.Details);
            string statusText = string.Join(Environment.NewLine, statusLines);

            // Mirror the result into the Rhino command history.
            Rhino.RhinoApp.WriteLine("RhinoGit: " + result.Message);
            foreach (string detail in result.Details)
            {
                Rhino.RhinoApp.WriteLine("RhinoGit: " + detail);
            }

            // Refresh reloads from the first page, so rows loaded with Load more are dropped after
            // a revert. It runs first so that its own status does not replace the result.
            Refresh();
            // Runs after Refresh, whose status it overwrites. Only results other than Success or
            // Cancel count as errors, so a cancelled revert is shown in normal colour.
            SetStatus(
                statusText,
                isError: result.CommandResult != Rhino.Commands.Result.Success
                    && result.CommandResult != Rhino.Commands.Result.Cancel);
        }

        /// <summary>
        /// Builds the OK/Cancel text used when there are no conflicts. Added-object and skipped
        /// lines appear only when their counts are above zero.
        /// </summary>
        private static string BuildPlainConfirmationText(
            string commitId, RevertCommitPreview preview)
        {
            string shortId = commitId.Substring(0, Math.Min(12, commitId.Length));

            var lines = new List<string>
            {
                "Revert commit " + shortId + "?",
                string.Empty,
                $"{preview.RevertableCount} object(s) will be restored to their before-state.",
            };
            if (preview.DeletableAddedCount > 0)
            {
                lines.Add($"{preview.DeletableAddedCount} object(s) were newly added in this commit (you'll be asked separately).");
            }
            if (preview.SkippedCount > 0)
            {
                lines.Add($"{preview.SkippedCount} change(s) cannot be reverted automatically.");
            }

            return string.Join("\n", lines);
        }

        /// <summary>
        /// Shows the conflicting objects, at most five plus a remainder line, and maps the answer
        /// to a policy. Yes gives Force, No gives SkipConflictedObjects, and any other answer,
        /// including closing the dialog, gives AbortIfAnyConflict, which the caller treats as
        /// cancel.
        /// </summary>
        private RevertCommitConflictPolicy AskConflictPolicy(RevertCommitPreview preview)
        {
            List<string> sampleLines =
                preview.Conflicts
                    .Take(5)
                    .Select(c => "  - " + ShortPersistentId(c.PersistentId) + "  " + c.ObjectLabel)
                    .ToList();
            if (preview.Conflicts.Count > 5)
            {
                sampleLines.Add($"  ... and {preview.Conflicts.Count - 5} more.");
            }

            var lines = new List<string>
            {
                "Revert commit " + ShortPersistentId(preview.CommitId) + " - conflicts detected.",
                string.Empty,
                $"{preview.ConflictCount} object(s) have been modified after this commit:"
            };
            lines.AddRange(sampleLines);
            lines.Add(string.Empty);
            lines.Add($"{preview.RevertableCount} clean object(s) can be reverted without conflict.");
            lines.Add(string.Empty);
            lines.Add("How do you want to proceed?");
            lines.Add("  Yes  = revert all (force, overwrites later edits)");
            lines.Add("  No   = revert only the clean objects, skip conflicts");
            lines.Add("  Cancel = do nothing");

            DialogResult answer = MessageBox.Show(
                this,
                string.Join("\n", lines),
                "Revert commit - conflicts",
                MessageBoxButtons.YesNoCancel,
                MessageBoxType.Warning,
                MessageBoxDefaultButton.Cancel);

            switch (answer)
            {
                case DialogResult.Yes:
                    return RevertCommitConflictPolicy.Force;
                case DialogResult.No:
                    return RevertCommitConflictPolicy.SkipConflictedObjects;
                default:
                    return RevertCommitConflictPolicy.AbortIfAnyConflict;
            }
        }

        /// <summary>
        /// Truncates to the first 12 characters. Null or empty input gives an empty string, so the
        /// dialog lines still build.
        /// </summary>
        private static string ShortPersistentId(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            return value.Length <= 12 ? value : value.Substring(0, 12);
        }

        // ----- Empty / status helpers -----

        private void ShowGridEmpty(string message)
        {
            _rows.Clear();
            _commitGrid.DataStore = _rows.ToArray();
            _loadMoreButton.Enabled = false;
            _countLabel.Text = string.Empty;
            _gridContainer.Content = BuildEmptyState(message);
            UpdateChangesPane(null);
            UpdateActionButtons(null);
        }

        /// <summary>
        /// Error messages are also written to the Rhino command line, so they stay visible after
        /// the label changes.
        /// </summary>
        private void SetStatus(string message, bool isError = false)
        {
            _statusLabel.Text = message;
            // The system's control text colour restores the label's normal text colour when the
            // status is not an error.
            _statusLabel.TextColor = isError ? ErrorColor : SystemColors.ControlText;
            if (isError)
            {
                Rhino.RhinoApp.WriteLine("RhinoGit: " + message);
            }
        }

        /// <summary>
        /// A new placeholder is built on each call, because a control can be hosted in only one
        /// container at a time.
        /// </summary>
        private static Control BuildEmptyState(string text)
        {
            return new Panel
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
        }

        /// <summary>
        /// Read-only text column bound by property name. The width is only the initial size.
        /// </summary>
        private static GridColumn CreateColumn(string headerText, string propertyName, int width)
        {
            return new GridColumn
            {
                HeaderText = headerText,
                Width = width,
                Editable = false,
                DataCell = new TextBoxCell(propertyName)
            };
        }

        /// <summary>
        /// Converts one CommitRecord into display strings once, when the row is built, keeping the
        /// record itself for later store and service lookups by id.
        /// </summary>
        private sealed class TimelineRow
        {
            public TimelineRow(CommitRecord commit)
            {
                Commit = commit;
                CommitIdText = ShortId(commit.Id, 12);
                // DateTime.MinValue is treated as "no timestamp". Other values are converted from
                // UTC to local time before formatting.
                TimestampText = commit.TimestampUtc == DateTime.MinValue
                    ? "(unknown)"
                    : commit.TimestampUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
                CommandText = ValueOrFallback(commit.CommandName, "(unknown)");
                MessageText = ValueOrFallback(commit.Message, string.Empty);
                ChangeCountText = commit.ChangeCount.ToString();
                // A blank parent id marks the first commit and is shown as "(root)".
                ParentIdText = string.IsNullOrWhiteSpace(commit.ParentId)
                    ? "(root)"
                    : ShortId(commit.ParentId, 12);
            }

            public CommitRecord Commit { get; }

            public string CommitIdText { get; }

            public string TimestampText { get; }

            public string CommandText { get; }

            public string MessageText { get; }

            public string ChangeCountText { get; }

            public string ParentIdText { get; }

            /// <summary>
            /// Null or empty gives an empty string. Longer ids are cut to the given length and
            /// shorter ones are returned whole.
            /// </summary>
            private static string ShortId(string id, int length)
            {
                if (string.IsNullOrEmpty(id))
                {
                    return string.Empty;
                }

                return id.Length <= length ? id : id.Substring(0, length);
            }

            private static string ValueOrFallback(string value, string fallback)
            {
                return string.IsNullOrWhiteSpace(value) ? fallback : value;
            }
        }

        /// <summary>
        /// Display form of one ChangeRecord. The conflict reason passed in decides only whether the
        /// Status column shows its fixed conflict text; the reason string itself is not displayed.
        /// </summary>
        private sealed class ChangeRow
        {
            public ChangeRow(ChangeRecord change, string conflictReason)
            {
                Change = change;
                // A blank change type is shown as "modified".
                ChangeTypeText = string.IsNullOrWhiteSpace(change.ChangeType) ? "modified" : change.ChangeType;
                PersistentIdText = change.PersistentId.Length > 24
                        ? change.PersistentId.Substring(0, 24)
                        : change.PersistentId;
                // A missing before-version is shown as "(none)" and a missing after-version as
                // "(deleted)". Real version ids are cut to 10 characters.
                BeforeText = string.IsNullOrWhiteSpace(change.BeforeVersionId)
                        ? "(none)"
                        : ShortId(change.BeforeVersionId, 10);
                AfterText = string.IsNullOrWhiteSpace(change.AfterVersionId)
                        ? "(deleted)"
                        : ShortId(change.AfterVersionId, 10);
                SummaryText = change.Summary ?? string.Empty;
                StatusText = conflictReason == null
                    ? string.Empty
                    : "CONFLICT — modified after this commit";
            }

            public ChangeRecord Change { get; }

            public string ChangeTypeText { get; }

            public string PersistentIdText { get; }

            public string BeforeText { get; }

            public string AfterText { get; }

            public string StatusText { get; }

            public string SummaryText { get; }

            /// <summary>
            /// Has no null check. Both callers only pass ids already known to be non-blank.
            /// </summary>
            private static string ShortId(string id, int length)
            {
                return id.Length <= length ? id : id.Substring(0, length);
            }
        }

        // Color swatches in the action row so the user can map red -> before,
        // blue -> after without reading the Rhino viewport.
        private sealed class BeforeAfterLegend : StackLayout
        {
            /// <summary>
            /// The 12 by 1 panel between the two swatches acts only as a horizontal spacer.
            /// </summary>
            public BeforeAfterLegend(Color before, Color after)
            {
                Orientation = Orientation.Horizontal;
                Spacing = 4;
                VerticalContentAlignment = VerticalAlignment.Center;

                Items.Add(new Panel { Size = new Size(10, 10), BackgroundColor = before });
                Items.Add(new Label { Text = "before" });
                Items.Add(new Panel { Size = new Size(12, 1) });
                Items.Add(new Panel { Size = new Size(10, 10), BackgroundColor = after });
                Items.Add(new Label { Text = "after" });
            }
        }
    }
}
