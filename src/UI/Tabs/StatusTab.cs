/*
 * Shows an Eto panel that reports the repository state of the active Rhino document, lets the user
 * switch three plugin lineage options, initialize the repository, or open its folder. Refresh runs
 * when the panel is shown, when the Refresh button is clicked and after a successful
 * initialization. It reloads the checkboxes from the plugin, asks the plugin's repository resolver
 * for a status, fills the value labels, enables the buttons and picks a health banner. The
 * checkbox handlers write every setting back to the plugin, while a suppress flag stops reloads
 * from echoing back. The directory seen by the last refresh is cached for the open-folder button.
 */
using System;
using System.Diagnostics;
using System.IO;
using Eto.Drawing;
using Eto.Forms;
using RhinoGit.Storage;

namespace RhinoGit.UI.Tabs;

public sealed class StatusTab : Panel
{
    /// <summary>
    /// These colours are shared by the health banner, the database and schema value labels, and the
    /// status label.
    /// </summary>
    private static readonly Color OkColor = Color.FromArgb(64, 170, 96);
    private static readonly Color WarnColor = Color.FromArgb(220, 140, 40);
    private static readonly Color ErrorColor = Color.FromArgb(220, 70, 70);

    /// <summary>
    /// This is called on every refresh and initialization instead of being captured once, so the
    /// tab follows whichever document is current; it may return null.
    /// </summary>
    private readonly Func<Rhino.RhinoDoc?> _resolveDocument;

    private readonly Label _healthLabel;
    private readonly Label _documentValueLabel;
    private readonly Label _repositoryValueLabel;
    private readonly Label _databaseValueLabel;
    private readonly Label _schemaValueLabel;
    private readonly Label _headValueLabel;
    private readonly Label _messageLabel;
    private readonly Button _initButton;
    private readonly Button _openFolderButton;
    private readonly Button _refreshButton;
    private readonly Label _statusLabel;
    private readonly CheckBox _booleanLineageEnabledCheck;
    private readonly CheckBox _booleanLineageNotifyCheck;
    private readonly CheckBox _lineageGraphEnabledCheck;
    /// <summary>
    /// This is true only while LoadBooleanLineageSettingsFromPlugin assigns Checked values, so the
    /// CheckedChanged handlers skip writing those values straight back to the plugin.
    /// </summary>
    private bool _suppressLineageSettingsEvents;

    /// <summary>
    /// This holds the repository directory from the last RefreshCore, or null when there was no
    /// document. OpenRepositoryFolder reads it, so it may be stale until the next refresh.
    /// </summary>
    private string? _repositoryDirectory;

    public StatusTab(Func<Rhino.RhinoDoc?> resolveDocument)
    {
        _resolveDocument = resolveDocument ?? throw new ArgumentNullException(nameof(resolveDocument));

        _documentValueLabel = MonoValueLabel();
        _repositoryValueLabel = MonoValueLabel();
        _databaseValueLabel = MonoValueLabel();
        _schemaValueLabel = MonoValueLabel();
        _headValueLabel = MonoValueLabel();

        _messageLabel = new Label
        {
            Text = string.Empty,
            Wrap = WrapMode.Word,
            TextColor = WarnColor
        };

        _refreshButton = new Button
        {
            Text = "Refresh",
            MinimumSize = new Size(96, 0),
            ToolTip = "Reload repository paths, schema version, and HEAD from disk."
        };
        _refreshButton.Click += (_, _) => Refresh();

        _initButton = new Button
        {
            Text = "Initialize repository",
            MinimumSize = new Size(160, 0),
            Enabled = false,
            ToolTip = "Creates .rhino-vcs next to the saved .3dm and opens the SQLite database (same as RhinoGitInit)."
        };
        _initButton.Click += (_, _) => InitializeRepository();

        _openFolderButton = new Button
        {
            Text = "Open repository folder",
            MinimumSize = new Size(160, 0),
            Enabled = false,
            ToolTip = "Opens .rhino-vcs in Explorer."
        };
        _openFolderButton.Click += (_, _) => OpenRepositoryFolder();

        _statusLabel = new Label
        {
            Text = "Loading status...",
            Wrap = WrapMode.Word
        };

        _booleanLineageEnabledCheck = new CheckBox
        {
            Text = "Solid tools: inherit object history (Boolean / Boolean2Objects, …)",
            ThreeState = false,
            ToolTip =
                "When enabled, RhinoGit tries to keep one persistent history line when Rhino deletes inputs and adds new geometry instead of firing a Replace event."
        };

        _booleanLineageNotifyCheck = new CheckBox
        {
            Text = "Show lineage messages on the command line",
            ThreeState = false,
            ToolTip =
                "Prints short RhinoGit messages when history is linked or when a follow-up session applies carry-over."
        };

        _lineageGraphEnabledCheck = new CheckBox
        {
            Text = "Lineage graph: track Copy/Boolean ancestry across PIDs (Smart-Revert)",
            ThreeState = false,
            ToolTip =
                "When enabled, RhinoGit records cross-PID Copy/Boolean parent-child edges so reverts and the Object History panel can walk back through ancestor objects."
        };

        // All three boxes share one handler, which writes all three settings together, not just
        // the one that changed.
        _booleanLineageEnabledCheck.CheckedChanged += (_, _) => OnBooleanLineageSettingsChanged();
        _booleanLineageNotifyCheck.CheckedChanged += (_, _) => OnBooleanLineageSettingsChanged();
        _lineageGraphEnabledCheck.CheckedChanged += (_, _) => OnBooleanLineageSettingsChanged();

        // The handlers are already attached at this point, so the suppress flag inside the load is
        // what keeps this first fill from writing back to the plugin.
        LoadBooleanLineageSettingsFromPlugin();

        _healthLabel = new Label
        {
            Text = string.Empty,
            Font = SystemFonts.Bold(SystemFonts.Default().Size + 0.5f),
            Wrap = WrapMode.Word
        };

        var actionsRow = new StackLayout
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Items = { _refreshButton, _initButton, _openFolderButton }
        };

        var layout = new DynamicLayout
        {
            Padding = UiConstants.PanelPadding,
            Spacing = UiConstants.LayoutSpacing
        };

        layout.Add(_healthLabel);
        layout.Add(actionsRow);
        layout.Add(BuildSection("Options", new StackLayout
        {
            Orientation = Orientation.Vertical,
            Spacing = 6,
            Items =
            {
                _booleanLineageEnabledCheck,
                _booleanLineageNotifyCheck,
                _lineageGraphEnabledCheck
            }
        }));
        layout.Add(BuildSection("Document", new TableLayout
        {
            Spacing = new Size(12, 4),
            Rows =
            {
                BuildRow("Path", _documentValueLabel)
            }
        }));
        layout.Add(BuildSection("Repository", new TableLayout
        {
            Spacing = new Size(12, 4),
            Rows =
            {
                BuildRow("Directory", _repositoryValueLabel),
                BuildRow("Database", _databaseValueLabel),
                BuildRow("Schema", _schemaValueLabel),
                BuildRow("HEAD", _headValueLabel)
            }
        }));
        layout.Add(_messageLabel);
        // A null control with yscale true adds a stretching empty row, which pushes the status
        // label to the bottom of the panel.
        layout.Add(null, true);
        layout.Add(_statusLabel);

        Content = layout;
    }

    /// <summary>
    /// Showing the panel reloads everything; the hidden and closing hooks hold no work.
    /// </summary>
    public void OnPanelShown()
    {
        Refresh();
    }

    public void OnPanelHidden()
    {
    }

    public void OnPanelClosing()
    {
    }

    /// <summary>
    /// Any exception from RefreshCore, such as from the resolver or plugin, is shown in the status
    /// label instead of propagating, so labels set before the throw keep their new values.
    /// </summary>
    public void Refresh()
    {
        try
        {
            RefreshCore();
        }
        catch (Exception ex)
        {
            SetStatus($"status load failed: {ex.Message}", isError: true);
        }
    }

    private void RefreshCore()
    {
        // The settings are re-read on each refresh so the boxes match the plugin's current values.
        LoadBooleanLineageSettingsFromPlugin();

        var doc = _resolveDocument();
        // With no document, every value falls back to a placeholder, both action buttons are
        // disabled and the cached directory is cleared, so the folder button cannot act on an old
        // path.
        if (doc is null)
        {
            _documentValueLabel.Text = "(no active document)";
            _repositoryValueLabel.Text = "-";
            _databaseValueLabel.Text = "-";
            _schemaValueLabel.Text = "-";
            _headValueLabel.Text = "-";
            _messageLabel.Text = string.Empty;
            _initButton.Enabled = false;
            _openFolderButton.Enabled = false;
            _repositoryDirectory = null;
            SetHealthBanner("No active Rhino document", ErrorColor);
            SetStatus("No active Rhino document.", isError: true);
            return;
        }

        var resolver = RhinoGitPlugin.Instance.RepositoryResolver;
        var status = resolver.GetStatus(doc);

        _documentValueLabel.Text = status.DocumentPath ?? "(unsaved)";
        _repositoryValueLabel.Text = status.RepositoryDirectory ?? "(none)";
        // There are three cases: "found"; "missing" when the repository folder exists without a
        // database; and "(no repository)". Both non-found cases use the warning colour.
        _databaseValueLabel.Text = status.DatabaseExists ? "found" : (status.RepositoryExists ? "missing" : "(no repository)");
        _databaseValueLabel.TextColor = status.DatabaseExists ? OkColor : WarnColor;
        // For example, a SchemaVersion of 3 shows "v3", and null shows "not initialized".
        _schemaValueLabel.Text = status.SchemaVersion is { } v ? $"v{v}" : "not initialized";
        _schemaValueLabel.TextColor = status.SchemaVersion is null ? WarnColor : OkColor;
        _headValueLabel.Text = string.IsNullOrWhiteSpace(status.HeadCommitId) ? "(empty)" : status.HeadCommitId;
        _messageLabel.Text = string.IsNullOrWhiteSpace(status.Message) ? string.Empty : status.Message;

        _repositoryDirectory = status.RepositoryDirectory;
        // Initialize is offered only for a saved document where something is absent: the folder,
        // the database or the schema. For example, a saved document whose folder and database
        // exist but whose schema is null enables it, while a fully set-up repository disables it.
        _initButton.Enabled = status.HasSavedDocument
                              && (!status.RepositoryExists || !status.DatabaseExists || status.SchemaVersion is null);
        _openFolderButton.Enabled = status.RepositoryExists && !string.IsNullOrWhiteSpace(status.RepositoryDirectory);

        // The banner is chosen in priority order: an unsaved document first, then a missing
        // schema, otherwise ready. The ready case depends only on SchemaVersion being non-null.
        if (!status.HasSavedDocument)
        {
            SetHealthBanner("Save the .3dm to enable RhinoGit", WarnColor);
            SetStatus("Save the document first to enable the repository.", isError: true);
        }
        else if (status.SchemaVersion is null)
        {
            SetHealthBanner("Repository not initialized", WarnColor);
            SetStatus("Repository not initialized. Click Initialize repository.", isError: false);
        }
        else
        {
            SetHealthBanner("Repository ready", OkColor);
            SetStatus("Repository ready.", isError: false);
        }
    }

    private void LoadBooleanLineageSettingsFromPlugin()
    {
        // The finally block resets the flag even if reading the plugin throws, so later user
        // clicks are not ignored.
        _suppressLineageSettingsEvents = true;
        try
        {
            var plugin = RhinoGitPlugin.Instance;
            _booleanLineageEnabledCheck.Checked = plugin.BooleanLineageEnabled;
            _booleanLineageNotifyCheck.Checked = plugin.BooleanLineageNotify;
            _lineageGraphEnabledCheck.Checked = plugin.LineageGraphEnabled;
        }
        finally
        {
            _suppressLineageSettingsEvents = false;
        }
    }

    private void OnBooleanLineageSettingsChanged()
    {
        if (_suppressLineageSettingsEvents)
        {
            return;
        }

        var plugin = RhinoGitPlugin.Instance;
        // Checked is a nullable bool; comparing with true maps null to false.
        plugin.BooleanLineageEnabled = _booleanLineageEnabledCheck.Checked == true;
        plugin.BooleanLineageNotify = _booleanLineageNotifyCheck.Checked == true;
        plugin.LineageGraphEnabled = _lineageGraphEnabledCheck.Checked == true;
    }

    /// <summary>
    /// Resolves the document's repository paths, creates the layout, initializes the SQLite store
    /// and then refreshes. A failed resolve shows the resolver's error, or a fallback text when
    /// that is null.
    /// </summary>
    private void InitializeRepository()
    {
        var doc = _resolveDocument();
        if (doc is null)
        {
            SetStatus("No active Rhino document.", isError: true);
            return;
        }

        var plugin = RhinoGitPlugin.Instance;
        var resolver = plugin.RepositoryResolver;
        if (!resolver.TryResolve(doc, out var paths, out var error))
        {
            SetStatus(error ?? "Repository could not be resolved.", isError: true);
            return;
        }

        try
        {
            // The layout is created before the store is initialized. An exception from either step
            // is reported as an initialization failure, and Refresh runs only if both succeed.
            resolver.EnsureLayout(paths);
            plugin.SqliteStore.Initialize(paths);
            Rhino.RhinoApp.WriteLine("RhinoGit: repository initialized.");
            // Refresh updates the labels and buttons so Initialize is disabled again once the
            // schema is present.
            Refresh();
        }
        catch (Exception ex)
        {
            SetStatus($"Initialization failed: {ex.Message}", isError: true);
        }
    }

    private void OpenRepositoryFolder()
    {
        // Both the cached value and the disk are checked, since the folder may have been removed
        // after the last refresh.
        if (string.IsNullOrWhiteSpace(_repositoryDirectory) || !Directory.Exists(_repositoryDirectory))
        {
            SetStatus("Repository folder does not exist yet.", isError: true);
            return;
        }

        try
        {
            // UseShellExecute lets the operating system open the directory with its default
            // handler instead of trying to run it as a program.
            Process.Start(new ProcessStartInfo { FileName = _repositoryDirectory, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            SetStatus($"Could not open folder: {ex.Message}", isError: true);
        }
    }

    private void SetStatus(string message, bool isError = false)
    {
        _statusLabel.Text = message;
        // A non-error status uses the system's control text colour instead of a fixed color, and
        // an error status uses the error red.
        _statusLabel.TextColor = isError ? ErrorColor : SystemColors.ControlText;
    }

    /// <summary>
    /// The banner carries the one-line summary, and its colour is set to match the severity chosen
    /// in RefreshCore.
    /// </summary>
    private void SetHealthBanner(string headline, Color color)
    {
        _healthLabel.Text = headline;
        _healthLabel.TextColor = color;
    }

    /// <summary>
    /// Stacks a bold header, one point larger than the default font, above the body, which is
    /// stretched to the section width.
    /// </summary>
    private static Control BuildSection(string title, Control body)
    {
        var header = new Label
        {
            Text = title,
            Font = SystemFonts.Bold(SystemFonts.Default().Size + 1f)
        };

        return new StackLayout
        {
            Orientation = Orientation.Vertical,
            Spacing = 6,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Items = { header, body }
        };
    }

    /// <summary>
    /// The label column keeps its natural width while the value column takes the spare width. Top
    /// alignment keeps the label beside the first line when a long value wraps.
    /// </summary>
    private static TableRow BuildRow(string label, Control value)
    {
        var labelControl = new Label
        {
            Text = label,
            VerticalAlignment = VerticalAlignment.Top
        };

        return new TableRow
        {
            Cells =
            {
                new TableCell(labelControl, scaleWidth: false),
                new TableCell(value, scaleWidth: true)
            }
        };
    }

    /// <summary>
    /// Character wrapping lets long paths and commit ids break at any point; the "-" matches the
    /// placeholder used when there is no document.
    /// </summary>
    private static Label MonoValueLabel()
    {
        return new Label
        {
            Text = "-",
            Wrap = WrapMode.Character,
            Font = SafeMonospaceFont(SystemFonts.Default().Size)
        };
    }

    /// <summary>
    /// If building the monospace font throws, the default system font of the same size is used, so
    /// label construction does not fail.
    /// </summary>
    private static Font SafeMonospaceFont(float size)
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
}
