// Stand-in for the Eto platform that Rhino hosts (no Eto platform package can be had here): a headless
// handler for every Eto handler interface. It keeps property values, raises the control callbacks a
// user's action would, runs Application invokes at once, answers message boxes from a queue, and writes
// an open panel as text. It draws nothing.
using System.Collections;
using System.Reflection;
using System.Text;
using Eto;
using Eto.Forms;

namespace Rhino.UI;

public sealed class HeadlessPlatform : Platform
{
    private static readonly Queue<DialogResult> Answers = new();

    private HeadlessPlatform()
    {
        // Every Eto handler interface gets the same generic proxy, where an Eto platform supplies
        // a separate handler class per widget backed by a native control.
        var handlerInterfaces = typeof(Widget).Assembly.GetTypes()
            .Where(t => t.IsInterface && t.Name == "IHandler" && !t.ContainsGenericParameters);
        foreach (var type in handlerInterfaces)
        {
            Add(type, () => HeadlessHandler.Create(type));
        }
    }

    public override string ID => "Headless";

    /// <summary>The message boxes shown so far: caption and text.</summary>
    public static List<(string Caption, string Text)> MessageBoxes { get; } = new();

    /// <summary>Once per host start: makes this the Eto platform and creates the Eto Application.</summary>
    public static void Initialize()
    {
        Answers.Clear();
        MessageBoxes.Clear();
        if (Instance is HeadlessPlatform)
        {
            return;
        }

        var platform = new HeadlessPlatform();
        Platform.Initialize(platform);
        _ = new Application(platform);
    }

    /// <summary>The answer the user gives to the next message box; without one, its default button is taken.</summary>
    public static void Answer(DialogResult result) => Answers.Enqueue(result);

    internal static DialogResult ShowMessageBox(string caption, string text, MessageBoxButtons buttons, MessageBoxDefaultButton defaultButton)
    {
        MessageBoxes.Add((caption, text));
        if (Answers.Count > 0)
        {
            return Answers.Dequeue();
        }

        var yesNo = buttons is MessageBoxButtons.YesNo or MessageBoxButtons.YesNoCancel;
        return defaultButton switch
        {
            MessageBoxDefaultButton.Cancel => DialogResult.Cancel,
            MessageBoxDefaultButton.No => DialogResult.No,
            _ => yesNo ? DialogResult.Yes : DialogResult.Ok,
        };
    }

    /// <summary>Writes a control and what it holds as text, one visible control a line.</summary>
    public static string Describe(Control control)
    {
        var text = new StringBuilder();
        Describe(control, text, 0);
        return text.ToString();
    }

    private static void Describe(Control? control, StringBuilder text, int depth)
    {
        if (control is null || !control.Visible)
        {
            return;
        }

        var indent = new string(' ', depth * 2);
        switch (control)
        {
            case Label label:
                if (!string.IsNullOrEmpty(label.Text))
                {
                    text.AppendLine($"{indent}{label.Text}");
                }

                return;
            case Button button:
                text.AppendLine($"{indent}[{button.Text}]{(button.Enabled ? string.Empty : " (disabled)")}");
                return;
            case CheckBox checkBox:
                text.AppendLine($"{indent}[{(checkBox.Checked == true ? "x" : " ")}] {checkBox.Text}");
                return;
            case RadioButtonList radios:
                text.AppendLine(indent + string.Join("  ", radios.Items.Select(item => $"({(item.Key == radios.SelectedKey ? "o" : " ")}) {item.Text}")));
                return;
            case GridView grid:
                DescribeGrid(grid, text, indent);
                return;
            case TabControl tabs:
                text.AppendLine(indent + string.Join(" | ", tabs.Pages.Select(page => page == tabs.SelectedPage ? $"<{page.Text}>" : page.Text)));
                Describe(tabs.SelectedPage, text, depth + 1);
                return;
            case TableLayout table:
                foreach (var row in table.Rows)
                {
                    // A row of one-line cells is one line; a row holding more is written cell by cell.
                    var cells = row.Cells.Select(cell => Describe(cell.Control).Trim()).Where(cell => cell.Length > 0).ToList();
                    if (cells.Count > 0 && cells.All(cell => !cell.Contains('\n')))
                    {
                        text.AppendLine(indent + string.Join("  ", cells));
                        continue;
                    }

                    foreach (var cell in row.Cells)
                    {
                        Describe(cell.Control, text, depth);
                    }
                }

                return;
            case Container container:
                foreach (var child in Children(container))
                {
                    Describe(child, text, depth);
                }

                return;
        }
    }

    private static IEnumerable<Control> Children(Container container) => container switch
    {
        Panel { Content: { } content } => new[] { content },
        _ => container.Controls,
    };

    private static void DescribeGrid(GridView grid, StringBuilder text, string indent)
    {
        var columns = grid.Columns.Select(column => (column.HeaderText, Property: (column.DataCell as TextBoxCell)?.Binding is IndirectBinding<string> binding ? binding : null)).ToList();
        text.AppendLine(indent + "| " + string.Join(" | ", columns.Select(c => c.HeaderText)) + " |");
        var selected = grid.SelectedRows.ToHashSet();
        var row = 0;
        foreach (var item in grid.DataStore ?? Array.Empty<object>())
        {
            var cells = columns.Select(c => c.Property?.GetValue(item) ?? string.Empty);
            text.AppendLine($"{indent}{(selected.Contains(row++) ? ">" : " ")} " + string.Join(" | ", cells));
        }
    }

    /// <summary>One generic handler, created for each Eto handler interface.</summary>
    public class HeadlessHandler : DispatchProxy
    {
        private static readonly HashSet<string> TrueByDefault = new() { "Enabled", "Visible" };
        private readonly Dictionary<string, object?> _values = new();
        private readonly List<int> _selectedRows = new();
        private Type _interface = typeof(Widget.IHandler);

        internal static object Create(Type handlerInterface)
        {
            var handler = DispatchProxy.Create(handlerInterface, typeof(HeadlessHandler));
            ((HeadlessHandler)handler)._interface = handlerInterface;
            return handler;
        }

        private Widget? Widget => _values.GetValueOrDefault("Widget") as Widget;

        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            if (method is null)
            {
                return null;
            }

            args ??= Array.Empty<object?>();
            var name = method.Name;
            if (name.StartsWith("get_", StringComparison.Ordinal) && args.Length == 0)
            {
                return Get(name[4..], method.ReturnType) ?? (method.ReturnType.IsValueType ? Default(method.ReturnType) : null);
            }

            if (name.StartsWith("set_", StringComparison.Ordinal) && args.Length == 1)
            {
                Set(name[4..], args[0]);
                return null;
            }

            switch (name)
            {
                // Both calls run the action at once on the calling thread, before returning; on
                // Eto's platforms AsyncInvoke queues the action for the UI thread to run later.
                case "Invoke" or "AsyncInvoke" when args.Length == 1 && args[0] is Action action:
                    action();
                    return null;
                // No dialog appears: the result comes from the Answer queue or the default button,
                // where Eto's platforms wait for the user's click.
                case "ShowDialog" when _interface == typeof(MessageBox.IHandler):
                    return ShowMessageBox((string)Get("Caption", typeof(string))!, (string)Get("Text", typeof(string))!, (MessageBoxButtons)Get("Buttons", typeof(MessageBoxButtons))!, (MessageBoxDefaultButton)Get("DefaultButton", typeof(MessageBoxDefaultButton))!);
                case "SelectRow":
                    if (!_selectedRows.Contains((int)args[0]!))
                    {
                        if (!(bool)Get("AllowMultipleSelection", typeof(bool))!)
                        {
                            _selectedRows.Clear();
                        }

                        _selectedRows.Add((int)args[0]!);
                        SelectionChanged();
                    }

                    return null;
                case "OnPreLoad" or "OnLoad" or "OnLoadComplete" or "OnUnLoad":
                    // A native container loads its children with it, as Eto's platforms do.
                    var trigger = typeof(Control).GetMethod("Trigger" + name[2..], BindingFlags.Instance | BindingFlags.NonPublic);
                    foreach (var child in (Widget as Container)?.Controls ?? Enumerable.Empty<Control>())
                    {
                        trigger?.Invoke(child, args);
                    }

                    return null;
                case "InsertTab" when (int)Get("SelectedIndex", typeof(int))! < 0:
                    Set("SelectedIndex", 0);
                    return null;
                case "UnselectAll":
                    if (_selectedRows.Count > 0)
                    {
                        _selectedRows.Clear();
                        SelectionChanged();
                    }

                    return null;
            }

            // Any other call does nothing and returns a default value or a new widget; a real
            // platform would act on a native control.
            return Default(method.ReturnType);
        }

        private object? Get(string property, Type type)
        {
            switch (property)
            {
                case "SelectedRows":
                    return _selectedRows.ToArray();
                case "VisualControls":
                    return (Widget as Container)?.Controls ?? Enumerable.Empty<Control>();
                case "SelectedItems":
                    var items = (_values.GetValueOrDefault("DataStore") as IEnumerable)?.Cast<object>().ToList() ?? new List<object>();
                    return _selectedRows.Where(row => row < items.Count).Select(row => items[row]).ToList();
            }

            if (_values.TryGetValue(property, out var value))
            {
                return value;
            }

            if (TrueByDefault.Contains(property) && type == typeof(bool))
            {
                return true;
            }

            if (property == "SelectedIndex" && type == typeof(int))
            {
                return -1;
            }

            return type.IsValueType ? Activator.CreateInstance(type) : null;
        }

        private void Set(string property, object? value)
        {
            var changed = !Equals(Get(property, typeof(object)), value);
            _values[property] = value;
            if (property == "DataStore" && _selectedRows.Count > 0)
            {
                _selectedRows.Clear();
                SelectionChanged();
            }

            if (changed && property != "Widget")
            {
                Raise($"On{property}Changed");
            }
        }

        private void SelectionChanged() => Raise("OnSelectionChanged");

        private void Raise(string callback)
        {
            var widget = Widget;
            var method = widget?.GetType().GetMethod(callback, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, new[] { typeof(EventArgs) });
            method?.Invoke(widget, new object[] { EventArgs.Empty });
        }

        /// <summary>What a call returns: a new widget from factory calls (fonts), else the type's default.</summary>
        private static object? Default(Type type)
        {
            if (type == typeof(void))
            {
                return null;
            }

            if (typeof(Widget).IsAssignableFrom(type) && !type.IsAbstract)
            {
                var handlerType = type.GetNestedType("IHandler");
                var constructor = handlerType is null ? null : type.GetConstructor(new[] { handlerType });
                return constructor?.Invoke(new[] { Create(handlerType!) });
            }

            return type.IsValueType ? Activator.CreateInstance(type) : null;
        }
    }
}
