/*
 * Builds an Eto panel with three tabs bound to one Rhino document. The tabs receive
 * ResolveDocument as a delegate rather than a document, so every lookup returns the current live
 * document. Rhino's show, hide and close callbacks are forwarded to all three tabs. A tab change
 * or RefreshActiveTab refreshes only the visible tab.
 */
using System;
using System.Runtime.InteropServices;
using Eto.Forms;
using Rhino;
using Rhino.UI;
using RhinoGit.UI.Tabs;

namespace RhinoGit.UI;

[Guid("9080AA64-3854-4CB2-9637-702F0E100A5A")]
public sealed class RhinoGitPanel : Panel, Rhino.UI.IPanel
{
    private RhinoDoc? _document;
    /// <summary>
    /// A value of 0 means no document serial is known.
    /// </summary>
    private uint _documentSerialNumber;
    private readonly TabControl _tabControl;
    private readonly TabPage _objectHistoryPage;
    private readonly TabPage _timelinePage;
    private readonly TabPage _statusPage;
    private readonly ObjectHistoryTab _objectHistoryTab;
    private readonly TimelineTab _timelineTab;
    private readonly StatusTab _statusTab;

    public static Guid PanelId => typeof(RhinoGitPanel).GUID;

    /// <summary>
    /// Binds to the document that is active when the panel is created, which may be null.
    /// </summary>
    public RhinoGitPanel()
        : this(RhinoDoc.ActiveDoc)
    {
    }

    /// <summary>
    /// The chained constructor sets the serial from the looked-up document, or to 0 when the lookup
    /// fails. Overwriting it with the given serial lets ResolveDocument retry that serial later.
    /// </summary>
    public RhinoGitPanel(uint documentSerialNumber)
        : this(Rhino.RhinoDoc.FromRuntimeSerialNumber(documentSerialNumber))
    {
        _documentSerialNumber = documentSerialNumber;
    }

    public RhinoGitPanel(RhinoDoc? document)
    {
        _document = document;
        _documentSerialNumber = document?.RuntimeSerialNumber ?? 0;
        _objectHistoryTab = new ObjectHistoryTab(ResolveDocument);
        _timelineTab = new TimelineTab(ResolveDocument);
        _statusTab = new StatusTab(ResolveDocument);

        _objectHistoryPage = new TabPage(_objectHistoryTab)
        {
            Text = "Object History"
        };
        _timelinePage = new TabPage(_timelineTab)
        {
            Text = "Timeline"
        };
        _statusPage = new TabPage(_statusTab)
        {
            Text = "Status"
        };

        _tabControl = new TabControl();
        _tabControl.Pages.Add(_objectHistoryPage);
        _tabControl.Pages.Add(_timelinePage);
        _tabControl.Pages.Add(_statusPage);
        _tabControl.SelectedIndexChanged += OnTabChanged;

        Content = _tabControl;
    }

    public void PanelShown(uint documentSerialNumber, ShowPanelReason reason)
    {
        _documentSerialNumber = documentSerialNumber;
        // When the serial no longer maps to a live document, the previous reference is kept.
        _document = Rhino.RhinoDoc.FromRuntimeSerialNumber(documentSerialNumber) ?? _document;
        _objectHistoryTab.OnPanelShown();
        _timelineTab.OnPanelShown();
        _statusTab.OnPanelShown();
    }

    public void PanelHidden(uint documentSerialNumber, ShowPanelReason reason)
    {
        _objectHistoryTab.OnPanelHidden();
        _timelineTab.OnPanelHidden();
        _statusTab.OnPanelHidden();
    }

    public void PanelClosing(uint documentSerialNumber, bool onCloseDocument)
    {
        _objectHistoryTab.OnPanelClosing();
        _timelineTab.OnPanelClosing();
        _statusTab.OnPanelClosing();
    }

    /// <summary>
    /// Uses the same dispatch as OnTabChanged. The history tab reloads from the current selection,
    /// and the other tabs refresh themselves.
    /// </summary>
    public void RefreshActiveTab()
    {
        if (_tabControl.SelectedPage == _objectHistoryPage)
        {
            _objectHistoryTab.RefreshFromSelection();
            return;
        }

        if (_tabControl.SelectedPage == _timelinePage)
        {
            _timelineTab.Refresh();
            return;
        }

        if (_tabControl.SelectedPage == _statusPage)
        {
            _statusTab.Refresh();
        }
    }

    /// <summary>
    /// These methods only switch pages; callers such as OpenStatusTab call RefreshActiveTab
    /// afterwards.
    /// </summary>
    public void ShowObjectHistoryTab() => _tabControl.SelectedPage = _objectHistoryPage;

    public void ShowTimelineTab() => _tabControl.SelectedPage = _timelinePage;

    public void ShowStatusTab() => _tabControl.SelectedPage = _statusPage;

    private void OnTabChanged(object? sender, EventArgs e)
    {
        if (_tabControl.SelectedPage == _objectHistoryPage)
        {
            _objectHistoryTab.RefreshFromSelection();
            return;
        }

        if (_tabControl.SelectedPage == _timelinePage)
        {
            _timelineTab.Refresh();
            return;
        }

        if (_tabControl.SelectedPage == _statusPage)
        {
            _statusTab.Refresh();
        }
    }

    /// <summary>
    /// Tries three steps in turn: look up the cached document again by its own serial, then look up
    /// the stored serial, then adopt the active document and its serial. If the document was
    /// closed, step 2 sets _document to null, and step 3 then switches the panel to whatever
    /// document is active.
    /// </summary>
    private RhinoDoc? ResolveDocument()
    {
        if (_document is not null)
        {
            RhinoDoc? liveDocument = Rhino.RhinoDoc.FromRuntimeSerialNumber(_document.RuntimeSerialNumber);
            if (liveDocument is not null)
            {
                _document = liveDocument;
                return _document;
            }
        }

        if (_documentSerialNumber != 0)
        {
            _document = Rhino.RhinoDoc.FromRuntimeSerialNumber(_documentSerialNumber);
            if (_document is not null)
            {
                return _document;
            }
        }

        _document = RhinoDoc.ActiveDoc;
        if (_document is not null)
        {
            _documentSerialNumber = _document.RuntimeSerialNumber;
        }

        return _document;
    }
}
