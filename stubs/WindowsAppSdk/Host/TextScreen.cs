// Stand-in for the renderer of the Windows head (WinUI drawing the MAUI pages): a text screen on the
// console. Whenever what is on top changes it prints the top window's top page as lines; it reads
// commands from standard input (tap, type, select, show, quit), and tests call the same methods.
using System.Collections;
using System.Runtime.CompilerServices;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;

namespace WindowsAppSdk.Host
{
    public sealed class TextScreen
    {
        /// <summary>One line of the screen and the element it stands for.</summary>
        sealed record Line(string Text, Element Element, string Name, string Label, object Item = null, Element Owner = null, bool Tappable = false);

        sealed record Alert(Page Page, AlertArguments Arguments, TaskCompletionSource<bool> Answer);

        readonly List<Alert> _alerts = new();
        readonly ConditionalWeakTable<Element, Dictionary<object, (DataTemplate Template, View View)>> _itemViews = new();
        readonly Queue<string> _answers = new();
        readonly Queue<TaskCompletionSource<string>> _questions = new();
        bool _changeQueued;
        bool _reading;
        bool _inputEnded;
        string _lastPrinted;

        public static TextScreen Current { get; } = new();

        /// <summary>Where the screen is printed; the console unless a test sets another writer.</summary>
        public TextWriter Output
        {
            get => _output ?? Console.Out;
            set => _output = value;
        }

        TextWriter _output;

        static UiThread Ui => UiThread.Current ?? throw new InvalidOperationException("The application is not running.");

        // ---- what tests and the console call ----

        /// <summary>The lines of the top window as they are now.</summary>
        public IReadOnlyList<string> Render() => Ui.Invoke(() => Lines().Select(l => l.Text).ToList());

        /// <summary>Taps a button, a tappable element, a check box or radio button, a list item or an alert's button, by its text or x:Name.</summary>
        public void Tap(string target) => Ui.Invoke(() => TapCore(target));

        /// <summary>Types text into an entry or editor (by x:Name) and, for an entry, presses Enter.</summary>
        public void Type(string name, string text) => Ui.Invoke(() => TypeCore(name, text));

        /// <summary>Selects the item shown with the given text in a CollectionView, ListView or Picker (by x:Name).</summary>
        public void Select(string name, string itemText) => Ui.Invoke(() => SelectCore(name, itemText));

        /// <summary>Prints the screen.</summary>
        public void Show() => Ui.Invoke(() => Print(force: true));

        /// <summary>Gives the next file dialog its answer: a path, an empty string for the suggestion, or null to cancel.</summary>
        public void AnswerFileDialog(string path)
        {
            lock (_answers)
            {
                if (_questions.Count > 0)
                    _questions.Dequeue().TrySetResult(path);
                else
                    _answers.Enqueue(path);
            }
        }

        // ---- the host's side ----

        internal void Reset()
        {
            _alerts.Clear();
            _changeQueued = false;
            _lastPrinted = null;
        }

        /// <summary>Something on top may have changed: print the screen once the current work is done.</summary>
        internal void Changed()
        {
            if (_changeQueued || UiThread.Current == null)
                return;
            _changeQueued = UiThread.Current.Dispatch(() =>
            {
                _changeQueued = false;
                Print(force: false);
            });
        }

        internal Task<bool> ShowAlert(Page page, AlertArguments arguments)
        {
            var alert = new Alert(page, arguments, new TaskCompletionSource<bool>());
            _alerts.Add(alert);
            Changed();
            return alert.Answer.Task;
        }

        /// <summary>Asks on the console for a line (a file dialog's answer); null when input has ended.</summary>
        internal Task<string> AskAsync(string prompt)
        {
            lock (_answers)
            {
                Output.WriteLine(prompt);
                if (_answers.Count > 0)
                    return Task.FromResult(_answers.Dequeue());
                // With no console reader started, or once standard input has ended, the dialog
                // gets null at once, as if the user had cancelled it; a real file dialog waits for
                // the user's choice.
                if (_inputEnded || !_reading)
                    return Task.FromResult<string>(null);
                var question = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
                _questions.Enqueue(question);
                return question.Task;
            }
        }

        /// <summary>The single reader of standard input: commands go to the UI thread, other lines answer file dialogs.</summary>
        internal void StartReadingConsole()
        {
            if (_reading)
                return;
            _reading = true;
            new Thread(ReadConsole) { IsBackground = true, Name = "Text screen input" }.Start();
        }

        void ReadConsole()
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                lock (_answers)
                {
                    if (_questions.Count > 0)
                    {
                        _questions.Dequeue().TrySetResult(line);
                        continue;
                    }
                }
                var word = line.Trim().Split(' ', 2)[0];
                if (word is "tap" or "type" or "select" or "show" or "quit")
                {
                    var command = line.Trim();
                    if (UiThread.Current?.Dispatch(() => Execute(command)) != true)
                        return;
                }
                else if (line.Length > 0)
                    AnswerFileDialog(line);
            }
            lock (_answers)
            {
                _inputEnded = true;
                while (_questions.Count > 0)
                    _questions.Dequeue().TrySetResult(null);
            }
        }

        void Execute(string command)
        {
            var parts = command.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            try
            {
                switch (parts[0])
                {
                    case "tap" when parts.Length > 1:
                        TapCore(command.Substring(4).Trim());
                        break;
                    case "type" when parts.Length > 1:
                        TypeCore(parts[1], parts.Length > 2 ? parts[2] : "");
                        break;
                    case "select" when parts.Length > 2:
                        SelectCore(parts[1], parts[2]);
                        break;
                    case "show":
                        Print(force: true);
                        break;
                    case "quit":
                        Microsoft.Maui.Controls.Application.Current?.Quit();
                        break;
                    default:
                        Output.WriteLine("usage: tap <text or x:Name> | type <x:Name> <text> | select <x:Name> <item text> | show | quit");
                        break;
                }
            }
            catch (InvalidOperationException e)
            {
                Output.WriteLine("! " + e.Message);
            }
        }

        void Print(bool force)
        {
            var text = string.Join(Environment.NewLine, Lines().Select(l => l.Text));
            if (!force && text == _lastPrinted)
                return;
            _lastPrinted = text;
            Output.WriteLine(text);
            Output.WriteLine();
        }

        // ---- what is on top ----

        static Window TopWindow => WindowManager.Current.Top;

        static Page TopPage(Window window)
        {
            var page = window?.Navigation.ModalStack.LastOrDefault() ?? window?.Page;
            while (true)
            {
                switch (page)
                {
                    case Shell shell when shell.CurrentPage != null:
                        page = shell.CurrentPage;
                        break;
                    case FlyoutPage flyout when flyout.Detail != null:
                        page = flyout.Detail;
                        break;
                    case IPageContainer<Page> container when container.CurrentPage != null && container.CurrentPage != page:
                        page = container.CurrentPage;
                        break;
                    default:
                        return page;
                }
            }
        }

        Alert TopAlert(Window window) => _alerts.LastOrDefault(a => a.Page.Window == window);

        List<Line> Lines()
        {
            var lines = new List<Line>();
            var window = TopWindow;
            if (window == null)
            {
                lines.Add(new Line("== (no window) ==", null, null, null));
                return lines;
            }
            var page = TopPage(window);
            lines.Add(new Line($"== {window.Title ?? page?.Title ?? page?.GetType().Name} ==", null, null, null));
            if (page != null)
                Walk(page, lines, inTappable: false);
            if (TopAlert(window) is { } alert)
            {
                lines.Add(new Line($"** {alert.Arguments.Title} **", null, null, null));
                if (!string.IsNullOrEmpty(alert.Arguments.Message))
                    lines.Add(new Line(alert.Arguments.Message, null, null, null));
                foreach (var button in new[] { alert.Arguments.Accept, alert.Arguments.Cancel }.Where(b => !string.IsNullOrEmpty(b)))
                    lines.Add(new Line($"({button})", null, null, button));
            }
            return lines;
        }

        void Walk(Element element, List<Line> lines, bool inTappable)
        {
            if (element is VisualElement { IsVisible: false })
                return;
            var name = element.StyleId;
            var tappable = element is View view && view.GestureRecognizers.OfType<TapGestureRecognizer>().Any();
            if (tappable && !inTappable)
            {
                // A tappable card shows as one line of its text; a tappable background around other
                // controls (a popup's "tap outside") shows only when it has a name.
                var label = element is Label tapLabel ? LabelText(tapLabel)
                    : !string.IsNullOrEmpty(name) ? name
                    // a toolkit Expander's header (a tap toggles its section) shows by its label text
                    : element.Parent?.Parent?.GetType().Name == "Expander" ? Texts(element).FirstOrDefault()
                    : (element as Image)?.Source is FileImageSource file ? file.File : null;
                if (element is Label || !HasControls(element))
                {
                    label = string.IsNullOrEmpty(label) ? string.Join(" ", Texts(element)) : label;
                    lines.Add(new Line($"<{label}>", element, name, label, Tappable: true));
                    inTappable = true;
                }
                else if (!string.IsNullOrEmpty(label))
                    lines.Add(new Line($"<{label}>", element, name, label, Tappable: true));
            }

            switch (element)
            {
                case Label label:
                    var text = LabelText(label);
                    if (!inTappable && !string.IsNullOrEmpty(text))
                        lines.Add(new Line(text, label, name, text));
                    return;
                case Entry entry:
                    lines.Add(new Line($"[{name}] {(entry.IsPassword ? new string('*', entry.Text?.Length ?? 0) : entry.Text)}", entry, name, null));
                    return;
                case InputView input:
                    lines.Add(new Line($"[{name}] {input.Text}", input, name, null));
                    return;
                case Button button:
                    lines.Add(new Line($"({button.Text ?? name}){(button.IsEnabled ? "" : " (disabled)")}", button, name, button.Text));
                    return;
                case ImageButton imageButton:
                    lines.Add(new Line($"({name}){(imageButton.IsEnabled ? "" : " (disabled)")}", imageButton, name, null));
                    return;
                case CheckBox checkBox:
                    lines.Add(new Line($"[{(checkBox.IsChecked ? "x" : " ")}] {name}", checkBox, name, null));
                    return;
                case RadioButton radio:
                    var content = radio.Content as string ?? string.Join(" ", radio.Content is Element c ? Texts(c) : Array.Empty<string>());
                    lines.Add(new Line($"({(radio.IsChecked ? "o" : " ")}) {content}", radio, name, content));
                    return;
                case Picker picker:
                    lines.Add(new Line($"[{name} v] {(picker.SelectedIndex >= 0 && picker.SelectedIndex < picker.Items.Count ? picker.Items[picker.SelectedIndex] : "")}", picker, name, null));
                    return;
                case ListView listView:
                    Items(listView, listView.ItemsSource, listView.ItemTemplate, item => Equals(listView.SelectedItem, item), null, lines);
                    return;
                case ItemsView itemsView:
                    var selectable = itemsView as SelectableItemsView;
                    Items(itemsView, itemsView.ItemsSource, itemsView.ItemTemplate,
                        item => selectable != null && (Equals(selectable.SelectedItem, item) || selectable.SelectedItems?.Contains(item) == true),
                        itemsView.EmptyView, lines);
                    return;
            }

            if (element is IVisualTreeElement tree)
                foreach (var child in tree.GetVisualChildren().OfType<Element>())
                    Walk(child, lines, inTappable);
        }

        void Items(Element owner, IEnumerable source, DataTemplate template, Func<object, bool> isSelected, object emptyView, List<Line> lines)
        {
            var items = source?.Cast<object>().ToList() ?? new List<object>();
            if (items.Count == 0)
            {
                if (emptyView is string empty)
                    lines.Add(new Line(empty, owner, owner.StyleId, empty));
                else if (emptyView is Element emptyElement)
                    Walk(emptyElement, lines, false);
                return;
            }
            var views = _itemViews.GetOrCreateValue(owner);
            foreach (var item in items)
            {
                var itemLines = new List<Line>();
                var itemTemplate = template is DataTemplateSelector selector ? selector.SelectTemplate(item, owner) : template;
                if (itemTemplate == null)
                    itemLines.Add(new Line(item?.ToString(), null, null, item?.ToString()));
                else
                {
                    if (!views.TryGetValue(item, out var built) || built.Template != itemTemplate)
                    {
                        var content = itemTemplate.CreateContent();
                        var view = content as View ?? (content as ViewCell)?.View ?? new Label { Text = (content as TextCell)?.Text ?? item?.ToString() };
                        view.BindingContext = item;
                        view.Parent = owner;
                        views[item] = built = (itemTemplate, view);
                    }
                    Walk(built.View, itemLines, false);
                    // unnamed check boxes and entries of an item are named by the item's first text:
                    // a check box with its column ("I> Trip 2"), an entry without spaces ("MeasuredTripTime")
                    var row = itemLines.FirstOrDefault(l => l.Element is Label)?.Label;
                    var column = 0;
                    for (var i = 0; i < itemLines.Count; i++)
                        if (string.IsNullOrEmpty(itemLines[i].Name) && row != null && itemLines[i].Element is CheckBox or InputView)
                        {
                            var text = itemLines[i].Text;
                            var itemName = itemLines[i].Element is CheckBox ? $"{row} {++column}" : row.Replace(" ", "");
                            text = itemLines[i].Element is CheckBox ? text + itemName : $"[{itemName}]{text.Substring(2)}";
                            itemLines[i] = itemLines[i] with { Text = text, Name = itemName };
                        }
                }
                var mark = isSelected(item) ? "> " : "- ";
                for (var i = 0; i < itemLines.Count; i++)
                {
                    var line = itemLines[i];
                    lines.Add(line with { Text = (i == 0 ? mark : "  ") + line.Text, Item = item, Owner = owner });
                }
            }
        }

        static bool HasControls(Element element) =>
            element is IVisualTreeElement tree && tree.GetVisualChildren().OfType<Element>().Any(child =>
                child is not VisualElement { IsVisible: false } &&
                (child is Button or ImageButton or InputView or CheckBox or RadioButton or Picker or ItemsView or ListView ||
                 child is View view && view.GestureRecognizers.OfType<TapGestureRecognizer>().Any() ||
                 HasControls(child)));

        static string LabelText(Label label) =>
            label.FormattedText != null ? string.Concat(label.FormattedText.Spans.Select(s => s.Text)) : label.Text;

        static IEnumerable<string> Texts(Element element)
        {
            if (element is VisualElement { IsVisible: false })
                yield break;
            if (element is Label label && !string.IsNullOrEmpty(LabelText(label)))
                yield return LabelText(label);
            if (element is IVisualTreeElement tree)
                foreach (var child in tree.GetVisualChildren().OfType<Element>())
                    foreach (var text in Texts(child))
                        yield return text;
        }

        // ---- commands ----

        static bool Matches(Line line, string target, bool exact)
        {
            foreach (var candidate in new[] { line.Label, line.Name })
                if (!string.IsNullOrEmpty(candidate) &&
                    (exact ? string.Equals(candidate.Trim(), target, StringComparison.OrdinalIgnoreCase)
                           : candidate.Contains(target, StringComparison.OrdinalIgnoreCase)))
                    return true;
            return false;
        }

        void TapCore(string target)
        {
            var window = TopWindow;
            if (TopAlert(window) is { } alert)
            {
                bool? answer = string.Equals(target, alert.Arguments.Accept, StringComparison.OrdinalIgnoreCase) ? true
                    : string.Equals(target, alert.Arguments.Cancel, StringComparison.OrdinalIgnoreCase) ? false
                    : null;
                if (answer == null)
                    throw new InvalidOperationException($"The alert \"{alert.Arguments.Title}\" is open; tap one of its buttons.");
                _alerts.Remove(alert);
                alert.Answer.TrySetResult(answer.Value);
                Changed();
                return;
            }

            var lines = Lines();
            var line = lines.FirstOrDefault(l => l.Element != null && IsActionable(l) && Matches(l, target, exact: true))
                ?? lines.FirstOrDefault(l => l.Item != null && Matches(l, target, exact: true))
                ?? lines.FirstOrDefault(l => l.Element != null && IsActionable(l) && Matches(l, target, exact: false))
                ?? lines.FirstOrDefault(l => l.Item != null && Matches(l, target, exact: false))
                ?? throw new InvalidOperationException($"Nothing to tap called \"{target}\".");

            // Tapping a disabled control throws an InvalidOperationException here, while a
            // disabled control on a real screen just ignores the tap.
            if (line.Element is VisualElement { IsEnabled: false })
                throw new InvalidOperationException($"\"{target}\" is disabled.");
            switch (line.Element)
            {
                case View view when line.Tappable:
                    // Every tap recognizer on the view fires once, with no tap position, whatever
                    // its NumberOfTapsRequired is; on a real screen only recognizers whose tap
                    // count matches the taps made would fire.
                    foreach (var recognizer in view.GestureRecognizers.OfType<TapGestureRecognizer>().ToList())
                        SendTapped.Invoke(recognizer, new object[] { view, null });
                    break;
                case Button button:
                    ((Microsoft.Maui.IButton)button).Pressed();
                    ((Microsoft.Maui.IButton)button).Released();
                    ((Microsoft.Maui.IButton)button).Clicked();
                    break;
                case ImageButton imageButton:
                    ((Microsoft.Maui.IButton)imageButton).Pressed();
                    ((Microsoft.Maui.IButton)imageButton).Released();
                    ((Microsoft.Maui.IButton)imageButton).Clicked();
                    break;
                case CheckBox checkBox:
                    checkBox.IsChecked = !checkBox.IsChecked;
                    break;
                case RadioButton radio:
                    radio.IsChecked = true;
                    break;
                default:
                    SelectItem(line.Owner, line.Item);
                    break;
            }
        }

        static bool IsActionable(Line line) =>
            line.Tappable || line.Element is Button or ImageButton or CheckBox or RadioButton;

        static readonly System.Reflection.MethodInfo SendTapped =
            typeof(TapGestureRecognizer).GetMethod("SendTapped", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

        static void SelectItem(Element owner, object item)
        {
            switch (owner)
            {
                case ListView listView:
                    listView.SelectedItem = item;
                    break;
                case SelectableItemsView { SelectionMode: SelectionMode.Single } single:
                    single.SelectedItem = item;
                    break;
                case SelectableItemsView { SelectionMode: SelectionMode.Multiple } multiple:
                    if (!multiple.SelectedItems.Remove(item))
                        multiple.SelectedItems.Add(item);
                    break;
                default:
                    throw new InvalidOperationException("These items cannot be selected.");
            }
        }

        void TypeCore(string name, string text)
        {
            var line = Lines().FirstOrDefault(l => l.Element is InputView && string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException($"No entry called \"{name}\".");
            var input = (InputView)line.Element;
            // Typing into a disabled or read-only field throws here, whereas a real field ignores
            // the keys without raising any error.
            if (!input.IsEnabled || input.IsReadOnly)
                throw new InvalidOperationException($"\"{name}\" is read-only.");
            ((Microsoft.Maui.IView)input).IsFocused = true;
            // The whole text is set in one assignment, so TextChanged is raised once with the
            // final text, not once per key as real typing would raise it.
            input.Text = text;
            (input as Entry)?.SendCompleted();
            // the user then leaves the field
            ((Microsoft.Maui.IView)input).IsFocused = false;
        }

        void SelectCore(string name, string itemText)
        {
            var lines = Lines();
            var picker = lines.Select(l => l.Element).OfType<Picker>().FirstOrDefault(p => string.Equals(p.StyleId, name, StringComparison.OrdinalIgnoreCase));
            if (picker != null)
            {
                var index = picker.Items.IndexOf(picker.Items.FirstOrDefault(i => string.Equals(i, itemText, StringComparison.OrdinalIgnoreCase))
                    ?? picker.Items.FirstOrDefault(i => i.Contains(itemText, StringComparison.OrdinalIgnoreCase)));
                if (index < 0)
                    throw new InvalidOperationException($"\"{name}\" has no item \"{itemText}\".");
                picker.SelectedIndex = index;
                return;
            }
            var itemLines = lines.Where(l => l.Item != null && string.Equals(l.Owner?.StyleId, name, StringComparison.OrdinalIgnoreCase)).ToList();
            if (itemLines.Count == 0)
                throw new InvalidOperationException($"No list or picker called \"{name}\" with items.");
            var line = itemLines.FirstOrDefault(l => Matches(l, itemText, exact: true)) ?? itemLines.FirstOrDefault(l => Matches(l, itemText, exact: false))
                ?? throw new InvalidOperationException($"\"{name}\" has no item \"{itemText}\".");
            SelectItem(line.Owner, line.Item);
        }
    }
}
