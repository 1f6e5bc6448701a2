/*
 * Hosts the screenshot editor. It builds the toolbars, a canvas inside a scroll viewer, and the
 * bottom bars in code. It then keeps them in step with an EditorSession by re-running Sync
 * whenever the session raises StateChanged. Buttons, keys and the style popup mostly act by
 * calling session members such as SetTool, SetMode, Commit and ApplyToSelection, so changes flow
 * through the session and return as a Sync. Each Redraw restarts a 700 ms timer; when it fires
 * outside a gesture or typed box, the document is written as the working copy and an export image
 * is rendered ahead into a cache that copy, save, drag and pin share. Save, Save as and project
 * export render the document and write it through CaptureLibrary or the file helpers, reporting
 * failures as toasts.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using Garvedex.Core;
using Brushes = System.Windows.Media.Brushes;
using TextAlignment = System.Windows.TextAlignment;

namespace Garvedex;

/// <summary>An editor for one screenshot. The working copy lives in the session and reaches the
/// disk as it changes, so losing the window or the power is not the same as abandoning it.</summary>
public sealed class EditorWindow : Window
{
    /// <summary>
    /// Store that saves the edited image and the working copy for Session.Item, and supplies file
    /// names and the save-location decision.
    /// </summary>
    private readonly CaptureLibrary _library;
    /// <summary>
    /// Callback that pins an item to the screen; PinToScreen calls it and then closes this window.
    /// </summary>
    private readonly Action<CaptureItem> _pin;
    public EditorSession Session { get; }

    private readonly EditorCanvas _canvas;
    private readonly ScrollViewer _scroll;
    /// <summary>
    /// Maps each annotation tool to its toolbar toggle, so Sync can check exactly the button of
    /// Session.Tool; filled once by BuildAnnotateBar.
    /// </summary>
    private readonly Dictionary<EditorTool, ToggleButton> _toolButtons = new();
    /// <summary>
    /// Same role as _toolButtons for the Picture mode tools, filled by BuildPictureBar and checked
    /// against Session.PictureTool.
    /// </summary>
    private readonly Dictionary<PictureTool, ToggleButton> _pictureButtons = new();
    private readonly StackPanel _annotateBar = new() { Orientation = Orientation.Horizontal };
    private readonly StackPanel _pictureBar = new() { Orientation = Orientation.Horizontal };
    /// <summary>
    /// Mode switches in the bottom bar; Sync keeps exactly one of them checked, matching
    /// Session.IsEditingPicture.
    /// </summary>
    private readonly ToggleButton _annotateMode, _editMode;
    /// <summary>
    /// Two action bars that share one grid cell in the bottom bar; Sync shows the marks actions in
    /// Annotate mode and the picture actions in Picture mode.
    /// </summary>
    private readonly UIElement _marksActions, _pictureActions;
    private readonly FrameworkElement _bottomBar;
    /// <summary>
    /// Document as it was when Picture mode was entered, captured by Sync on the transition;
    /// CancelPicture commits it back if the document has changed since.
    /// </summary>
    private AnnotationDocument? _beforePicture;
    /// <summary>
    /// Mode seen on the previous Sync, so the entry into Picture mode can be detected as an edge
    /// rather than on every state change.
    /// </summary>
    private bool _wasPicture;
    private readonly Button _undo, _redo;
    private readonly Button _styleButton;
    private readonly Border _styleDot = new() { Width = 16, Height = 16, CornerRadius = new CornerRadius(8) };
    private readonly Popup _stylePopup = new() { StaysOpen = false, Placement = PlacementMode.Bottom, AllowsTransparency = true };
    private readonly StackPanel _cropBar = new()
    {
        Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left,
        Margin = new Thickness(8, 6, 8, 8)
    };
    /// <summary>
    /// Debounce for autosave: ScheduleAutosave restarts it on every redraw, so the tick only fires
    /// once 700 ms pass without a redraw.
    /// </summary>
    private readonly DispatcherTimer _autosave = new() { Interval = TimeSpan.FromMilliseconds(700) };
    private readonly TextBlock _zoomLabel = new() { VerticalAlignment = VerticalAlignment.Center, MinWidth = 42, TextAlignment = TextAlignment.Center };

    /// <summary>
    /// Last document written as the working copy, compared with Equals to skip unchanged writes;
    /// set to null after a failed autosave so the next one writes again.
    /// </summary>
    private AnnotationDocument? _savedDocument;
    /// <summary>
    /// Guard for SaveDocument, set for the whole call including the awaited prompt, render and
    /// write.
    /// </summary>
    private bool _isSaving;
    /// <summary>Drawn once for what is being saved, then reused.</summary>
    private (AnnotationDocument Document, System.Windows.Media.Imaging.BitmapSource Image)? _rendered;

    /// <summary>
    /// Builds every control first, then subscribes to session events and runs one Sync, so the
    /// first Sync already finds all bars and buttons in place.
    /// </summary>
    public EditorWindow(EditorSession session, CaptureLibrary library, Action<CaptureItem> pin)
    {
        Session = session;
        _library = library;
        _pin = pin;
        // Treats the document it opened with as already saved, so opening the editor alone does
        // not trigger a working-copy write.
        _savedDocument = session.Document;
        Title = session.Item is null ? "Garvedex" : library.BaseName(session.Item);
        Theme.Dress(this);

        // EditorCanvas and its TextLayer are both added to one Grid cell, so the text layer lies
        // exactly over the canvas.
        _canvas = new EditorCanvas(session);
        // The canvas and its text area are pixels — only the app decides where they sit.
        var field = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(16)
        };
        field.Children.Add(_canvas);
        field.Children.Add(_canvas.TextLayer);
        // Only where a box is being typed; elsewhere clicks and drags go through to the mode.
        _canvas.TextLayer.IsHitTestVisible = true;
        _canvas.TextLayer.Background = null;

        _scroll = new ScrollViewer
        {
            Content = field,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Focusable = false
        };
        // Preview handler, so Ctrl+wheel can be taken for zoom before the ScrollViewer scrolls.
        _scroll.PreviewMouseWheel += OnWheel;

        _undo = Ui.IconButton("undo", L.T("Undo (Ctrl+Z)", "Отменить (Ctrl+Z)"), session.Undo);
        _redo = Ui.IconButton("redo", L.T("Redo (Ctrl+Y)", "Повторить (Ctrl+Y)"), session.Redo);

        // The button's content is _styleDot, whose color Sync sets; the popup opens below this
        // button.
        _styleButton = Ui.ContentButton(_styleDot, L.T("Color and thickness", "Цвет и толщина"), ShowStylePopup);
        _stylePopup.PlacementTarget = _styleButton;

        // Two different things — telling them apart should not take a tooltip.
        _annotateMode = Ui.WordToggle(L.T("Annotate", "Аннотации"),
            L.T("Arrows, shapes and text on top of the screenshot", "Стрелки, фигуры и текст поверх снимка"),
            () => session.SetMode(EditorMode.Annotate));
        _editMode = Ui.WordToggle(L.T("Edit Image", "Редактор"),
            L.T("Erase, move and type into the screenshot itself", "Стирать, двигать и печатать прямо на снимке"),
            () => session.SetMode(EditorMode.Picture));

        // The bars must exist before the toolbar panel takes them; BuildCropBar also reads the
        // document size for its Original ratio.
        BuildAnnotateBar();
        BuildPictureBar();
        BuildCropBar();

        var toolbar = new StackPanel
        {
            Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(8, 6, 8, 6)
        };
        toolbar.Children.Add(_annotateBar);
        toolbar.Children.Add(_pictureBar);
        toolbar.Children.Add(Ui.Group(_styleButton));

        var root = new DockPanel();
        DockPanel.SetDock(toolbar, Dock.Top);
        root.Children.Add(toolbar);

        // Built before BuildBottomBar because that method puts these two elements into its
        // right-hand cell.
        _marksActions = BuildMarksActions();
        _pictureActions = BuildPictureActions();
        _bottomBar = BuildBottomBar();

        DockPanel.SetDock(_bottomBar, Dock.Bottom);
        root.Children.Add(_bottomBar);

        // Crop has no file behind it, so it brings its own footer instead of the save bar.
        DockPanel.SetDock(_cropBar, Dock.Bottom);
        root.Children.Add(_cropBar);

        _scroll.Background = Theme.CanvasBack;
        // Added last with no dock, so it takes the space left between the docked top toolbar and
        // bottom bars.
        root.Children.Add(_scroll);
        Content = root;

        // Sizes the window and sets the starting zoom from the monitor under the cursor before the
        // window is shown.
        FitInitialSize();

        session.StateChanged += Sync;
        session.Redraw += ScheduleAutosave;
        // The tick handler is async void through the lambda; Autosave stops the timer itself
        // before any await, so a slow write does not tick again.
        _autosave.Tick += async (_, _) => await Autosave();
        // Eyedropper result: the picked color becomes the picture text color, its hex string goes
        // to the clipboard with a toast, and the tool returns to Select.
        _canvas.ColorPicked += color =>
        {
            session.PictureTextStyle = session.PictureTextStyle with { Color = color };
            ClipboardHelper.SetText(ToolStyle.ToHex(color));
            Toast.Show(ToolStyle.ToHex(color), L.T("Copied", "Скопировано"));
            session.SetPictureTool(PictureTool.Select);
        };

        // Preview event, so shortcuts are seen before focused child controls handle the keys.
        PreviewKeyDown += OnKey;
        // The text a box is still being typed into is part of the file; close it and persist now.
        Closing += (_, _) =>
        {
            _canvas.FinishText();
            SaveProjectNow();
        };
        // Initial pass to set visibility, checked states, undo buttons and the style dot from the
        // session.
        Sync();
    }

    // ───── toolbars ─────

    private static readonly (EditorTool Tool, string Icon, string Key, string En, string Ru)[] Tools =
    [
        (EditorTool.Select, "select", "V", "Select", "Выбор"),
        (EditorTool.Arrow, "arrow", "A", "Arrow", "Стрелка"),
        (EditorTool.Line, "line", "L", "Line", "Линия"),
        (EditorTool.Rectangle, "rectangle", "R", "Rectangle", "Рамка"),
        (EditorTool.FilledRectangle, "filled", "F", "Filled rectangle", "Заливка"),
        (EditorTool.Ellipse, "ellipse", "E", "Ellipse", "Овал"),
        (EditorTool.Text, "text", "T", "Text", "Текст"),
        (EditorTool.Pencil, "pencil", "D", "Pencil", "Карандаш"),
        (EditorTool.Highlighter, "highlighter", "M", "Highlighter", "Маркер"),
        (EditorTool.Counter, "counter", "C", "Step counter", "Счётчик"),
        (EditorTool.Redact, "redact", "P", "Hide", "Скрыть"),
        (EditorTool.Spotlight, "spotlight", "H", "Spotlight", "Подсветка"),
        (EditorTool.Magnifier, "magnifier", "Z", "Magnifier", "Лупа"),
        (EditorTool.Crop, "crop", "K", "Crop", "Обрезка")
    ];

    /// <summary>
    /// Layout of the annotation toolbar: each inner array becomes one visual group. Every tool
    /// listed here must also appear in Tools, because BuildAnnotateBar looks each one up with
    /// First.
    /// </summary>
    private static readonly EditorTool[][] ToolGroups =
    [
        [EditorTool.Select, EditorTool.Crop],
        [EditorTool.Arrow, EditorTool.Line],
        [EditorTool.Rectangle, EditorTool.FilledRectangle, EditorTool.Ellipse],
        [EditorTool.Pencil, EditorTool.Highlighter, EditorTool.Text, EditorTool.Counter],
        [EditorTool.Redact, EditorTool.Spotlight, EditorTool.Magnifier]
    ];

    /// <summary>
    /// Creates one toggle per tool in ToolGroups order; the tooltip combines the localized name
    /// with the shortcut letter from Tools, which HandleLetter also matches keys against.
    /// </summary>
    private void BuildAnnotateBar()
    {
        foreach (var group in ToolGroups)
        {
            var buttons = new List<UIElement>();
            foreach (var tool in group)
            {
                var (_, icon, key, en, ru) = Tools.First(t => t.Tool == tool);
                // Checked through _toolButtons, not by binding.
                var button = Ui.IconToggle(icon, L.T(en, ru) + " (" + key + ")", () => Session.SetTool(tool));
                _toolButtons[tool] = button;
                buttons.Add(button);
            }
            _annotateBar.Children.Add(Ui.Group(buttons.ToArray()));
        }
    }

    /// <summary>
    /// Builds the four Picture mode tool toggles plus a Crop to selection button that is not a tool
    /// of its own.
    /// </summary>
    private void BuildPictureBar()
    {
        var tools = new List<UIElement>();
        void Add(PictureTool tool, string icon, string tip)
        {
            var b = Ui.IconToggle(icon, tip, () => Session.SetPictureTool(tool));
            _pictureButtons[tool] = b;
            tools.Add(b);
        }
        Add(PictureTool.Select, "select", L.T("Select an area (M)", "Выделить область (M)"));
        Add(PictureTool.Eraser, "eraser", L.T("Eraser (E)", "Ластик (E)"));
        Add(PictureTool.Text, "text", L.T("Text (T)", "Текст (T)"));
        Add(PictureTool.Eyedropper, "eyedropper", L.T("Pick a color (I)", "Пипетка (I)"));
        _pictureBar.Children.Add(Ui.Group(tools.ToArray()));
        _pictureBar.Children.Add(Ui.TextButton(L.T("Crop to selection", "Обрезать по выделенному"),
            () =>
            {
                // Cropping yields null when there is no usable selection, and then nothing
                // happens; otherwise the selection is cleared before the crop is committed as one
                // undo step.
                var cropped = Session.Cropping(Session.PictureSelection);
                if (cropped is null) return;
                Session.PictureSelection = null;
                Session.Commit(cropped, L.T("Crop", "Обрезать"));
            }));
    }

    /// <summary>
    /// Footer shown only while the Crop tool is active in Annotate mode. Offers an aspect ratio
    /// picker plus Reset, Cancel and Crop buttons.
    /// </summary>
    private void BuildCropBar()
    {
        // Ratios are width divided by height; null means free. The Original entry is computed once
        // here from the document size, with the height floored at 1.
        var ratios = new (string Title, double? Ratio)[]
        {
            (L.T("Free", "Свободно"), null),
            (L.T("Original", "Исходная"), Session.Document.ImageW / Math.Max(Session.Document.ImageH, 1)),
            ("1:1", 1), ("4:3", 4.0 / 3), ("3:2", 1.5), ("16:9", 16.0 / 9), ("9:16", 9.0 / 16), ("4:5", 0.8)
        };
        var combo = new ComboBox { Margin = new Thickness(4), MinWidth = 110, Focusable = false };
        foreach (var (title, _) in ratios) combo.Items.Add(title);
        combo.SelectedIndex = 0;
        combo.SelectionChanged += (_, _) =>
        {
            // SelectedIndex can be -1 while the selection changes; Math.Max keeps the lookup
            // inside the array and falls back to Free.
            double? ratio = ratios[Math.Max(combo.SelectedIndex, 0)].Ratio;
            _canvas.CropRatio = ratio;
            // The canvas keeps the ratio for later drags, but an existing pending crop box is also
            // reshaped at once.
            if (ratio is { } r && Session.PendingCrop is { } box)
            {
                // Ratio of width to height, fitted inside the current box around its center.
                var w = box.W;
                // Example: a 400×300 box at 16:9 gives h = 225, which fits, so 400×225. At 9:16 h
                // would be 711, so h becomes 300 and w becomes 168.75, both centered on the old
                // box.
                var h = w / r;
                if (h > box.H) { h = box.H; w = h * r; }
                Session.PendingCrop = new Box(box.MidX - w / 2, box.MidY - h / 2, w, h);
                Session.RedrawNeeded();
            }
        };
        _cropBar.Children.Add(combo);
        _cropBar.Children.Add(Ui.TextButton(L.T("Reset", "Сбросить"), () =>
        {
            // Reset stretches the pending crop to the whole document rectangle again, and the
            // redraw shows it.
            Session.PendingCrop = Session.Document.FullRect;
            Session.RedrawNeeded();
        }));
        _cropBar.Children.Add(Ui.TextButton(L.T("Cancel", "Отмена"), Session.CancelCrop));
        _cropBar.Children.Add(Ui.TextButton(L.T("Crop", "Обрезать"), Session.ApplyCrop, accent: true));
    }

    /// <summary>
    /// Three columns: two equal star columns around an auto column, so the mode switch stays
    /// centered whatever the side groups measure.
    /// </summary>
    private FrameworkElement BuildBottomBar()
    {
        var grid = new Grid { Margin = new Thickness(10, 6, 10, 8), MinHeight = 40 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var leading = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        leading.Children.Add(Ui.Group(_undo, _redo));
        leading.Children.Add(Ui.ContentButton(_zoomLabel,
            L.T("Fit to window or actual size", "По размеру окна или 100 %"), ToggleZoom));

        var center = Ui.Group(_annotateMode, _editMode);
        Grid.SetColumn(center, 1);

        // One grid cell holds both action bars on top of each other; only visibility, set in Sync,
        // decides which one is seen.
        var trailing = new Grid { HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
        trailing.Children.Add(_marksActions);
        trailing.Children.Add(_pictureActions);
        Grid.SetColumn(trailing, 2);

        grid.Children.Add(leading);
        grid.Children.Add(center);
        grid.Children.Add(trailing);
        return grid;
    }

    private UIElement BuildMarksActions()
    {
        // Transparent background so the whole padded area, not just the icon strokes, takes mouse
        // moves for starting a drag.
        var drag = new Border
        {
            Child = Icons.Make("drag", 20), Padding = new Thickness(6), Margin = new Thickness(1),
            Background = Brushes.Transparent, Cursor = Cursors.Hand, ToolTip = L.T("Drag to another app", "Перетащи в другое приложение")
        };
        // A drag begins on the first mouse move with the left button held; DragOut renders and
        // writes a temporary file before handing it to Windows.
        drag.MouseMove += (_, e) => { if (e.LeftButton == MouseButtonState.Pressed) DragOut(drag); };

        var group = Ui.Group(drag,
            Ui.IconButton("copy", L.T("Copy (Ctrl+C: copy and close)", "Копировать (Ctrl+C — скопировать и закрыть)"),
                () => CopyImage(false).Forget()),
            Ui.IconButton("pin", L.T("Pin to screen (Ctrl+P)", "Закрепить поверх окон (Ctrl+P)"),
                () => PinToScreen().Forget()));

        // Rarely the thing you reach for, so it does not get a whole button.
        ContextMenu? menu = null;
        // Declared before the local function and the lambda that capture it, and assigned
        // afterwards; the click lambda reads it only once the button exists.
        Button? more = null;
        void Item(string title, Action click)
        {
            var item = new MenuItem { Header = title };
            item.Click += (_, _) => click();
            menu!.Items.Add(item);
        }
        menu = new ContextMenu();
        Item(L.T("Save as…", "Сохранить как…"), () => SaveAs().Forget());
        Item(L.T("Export project…", "Экспорт проекта…"), () => ExportProject().Forget());
        // The menu is opened by hand on click, above the button, rather than through the default
        // right-click behavior.
        more = Ui.IconButton("more", L.T("More", "Ещё"), () =>
        {
            menu.PlacementTarget = more;
            menu.Placement = PlacementMode.Top;
            menu.IsOpen = true;
        });

        var bar = new StackPanel { Orientation = Orientation.Horizontal };
        bar.Children.Add(group);
        bar.Children.Add(Ui.Group(more!));
        // Save writes the screenshot itself; the working copy is kept separately by autosave.
        bar.Children.Add(Ui.TextButton(L.T("Save", "Сохранить"), () => SaveDocument().Forget(), accent: true));
        return bar;
    }

    private UIElement BuildPictureActions()
    {
        var bar = new StackPanel { Orientation = Orientation.Horizontal };
        bar.Children.Add(Ui.TextButton(L.T("Cancel", "Отмена"), CancelPicture));
        bar.Children.Add(Ui.TextButton(L.T("Done", "Готово"), () => Session.SetMode(EditorMode.Annotate), accent: true));
        return bar;
    }

    /// <summary>
    /// Cancel leaves Picture mode; the rollback is committed rather than undone, so it can itself
    /// be undone and redone.
    /// </summary>
    private void CancelPicture()
    {
        // Walk back to how editing the picture started, as one undoable step.
        if (_beforePicture is { } before && !before.Equals(Session.Document))
            Session.Commit(before, L.T("Cancel", "Отмена"));
        Session.SetMode(EditorMode.Annotate);
    }

    /// <summary>
    /// Switches between fit-to-window and 100 %. Example: at a DPI scale of 1.5, actual is 0.667,
    /// so one document pixel maps to one device pixel; a zoom within 0.001 of that counts as
    /// already actual, so the next press fits.
    /// </summary>
    private void ToggleZoom()
    {
        double actual = 1.0 / VisualTreeHelper.GetDpi(this).DpiScaleX;
        if (Math.Abs(_canvas.Zoom - actual) < 0.001) ZoomToFit();
        else SetZoom(actual);
    }

    /// <summary>
    /// Runs after every session state change and after style edits; it only reads the session and
    /// updates controls, so extra calls are harmless.
    /// </summary>
    private void Sync()
    {
        var s = Session;
        _annotateBar.Visibility = s.IsEditingPicture ? Visibility.Collapsed : Visibility.Visible;
        _pictureBar.Visibility = s.IsEditingPicture ? Visibility.Visible : Visibility.Collapsed;
        // First moment of an edit: the picture before the eraser, which Cancel walks back to.
        if (s.IsEditingPicture && !_wasPicture) _beforePicture = s.Document;
        _wasPicture = s.IsEditingPicture;
        _annotateMode.IsChecked = !s.IsEditingPicture;
        _editMode.IsChecked = s.IsEditingPicture;
        _marksActions.Visibility = s.IsEditingPicture ? Visibility.Collapsed : Visibility.Visible;
        _pictureActions.Visibility = s.IsEditingPicture ? Visibility.Visible : Visibility.Collapsed;

        foreach (var (tool, button) in _toolButtons) button.IsChecked = tool == s.Tool;
        foreach (var (tool, button) in _pictureButtons) button.IsChecked = tool == s.PictureTool;

        // Crop counts only in Annotate mode; while it is on, its own footer replaces the whole
        // bottom bar, save actions included.
        bool crop = s.Tool == EditorTool.Crop && !s.IsEditingPicture;
        _cropBar.Visibility = crop ? Visibility.Visible : Visibility.Collapsed;
        _bottomBar.Visibility = crop ? Visibility.Collapsed : Visibility.Visible;

        _undo.IsEnabled = s.CanUndo;
        _redo.IsEnabled = s.CanRedo;
        // Shows what the next thing will be made with; with a shape selected, with that shape.
        _styleDot.Background = Wpf.Brush(s.IsEditingPicture
            ? s.PictureTextStyle.Color
            : s.Selection.Count == 1 && s.Document.Find(s.Selection.First()) is { } selected
                ? selected.Color
                : s.Style.Rgba);
    }

    // ───── style popup ─────

    /// <summary>One popup holds every knob; what it shows is whatever the working tool has.</summary>
    private void ShowStylePopup()
    {
        // The popup content is rebuilt each time it opens, so it always reflects the current mode,
        // tool and style values.
        var session = Session;
        var panel = new StackPanel { Margin = new Thickness(12) };

        var colors = new WrapPanel { Width = 240 };
        // Each palette dot calls SetColor, which in Picture mode changes only the text color and
        // otherwise also recolors the selection.
        foreach (var c in Rgba.Palette)
            colors.Children.Add(Ui.ColorDot(Wpf.Brush(c), () => SetColor(c), 26));
        Heading(L.T("Color", "Цвет"));
        panel.Children.Add(colors);

        // Picture mode gets eraser and text knobs; Annotate mode gets the knobs of the active
        // tool, or of the selected shape's tool under Select.
        if (session.IsEditingPicture) AddPictureTextOptions(panel, Heading);
        else AddAnnotationOptions(panel, Heading);

        var frame = new Border
        {
            Child = panel,
            CornerRadius = new CornerRadius(12), BorderThickness = new Thickness(1),
            Background = Theme.Panel, BorderBrush = Theme.Stroke
        };
        TextElement.SetFontFamily(frame, Theme.Font);
        TextElement.SetForeground(frame, Theme.Text);
        _stylePopup.Child = frame;
        _stylePopup.IsOpen = true;

        // Local function used above; it appends a caption to the same panel, so headings and
        // controls appear in call order.
        void Heading(string text)
        {
            var block = Ui.Caps(text);
            block.Margin = new Thickness(2, 12, 0, 6);
            panel.Children.Add(block);
        }
    }

    /// <summary>
    /// Knobs for Picture mode: eraser width 2 to 200, text size 8 to 72, and font weight, each
    /// written straight into the session.
    /// </summary>
    private void AddPictureTextOptions(StackPanel panel, Action<string> heading)
    {
        var session = Session;
        heading(L.T("Eraser width", "Ширина ластика"));
        var eraser = new Slider { Minimum = 2, Maximum = 200, Value = session.EraserSize, Width = 220, Focusable = false };
        eraser.ValueChanged += (_, e) => session.EraserSize = e.NewValue;
        panel.Children.Add(eraser);

        heading(L.T("Text size", "Размер текста"));
        var size = new Slider { Minimum = 8, Maximum = 72, Value = session.PictureTextStyle.PointSize, Width = 220, Focusable = false };
        // The slider starts from PointSize but writes FontSize as the slider value times the
        // style's Scale, keeping the stored size in that scaled unit.
        size.ValueChanged += (_, e) => session.PictureTextStyle = session.PictureTextStyle with { FontSize = e.NewValue * session.PictureTextStyle.Scale };
        panel.Children.Add(size);

        heading(L.T("Weight", "Насыщенность"));
        AddChoice(panel, new (TextWeight, string)[]
        {
            (TextWeight.Regular, L.T("Regular", "Обычный")), (TextWeight.Medium, L.T("Medium", "Средний")),
            (TextWeight.Semibold, L.T("Semibold", "Полужирный")), (TextWeight.Bold, L.T("Bold", "Жирный"))
        }, session.PictureTextStyle.Weight, v => session.PictureTextStyle = session.PictureTextStyle with { Weight = v });
    }

    /// <summary>
    /// Reads the style stored for the tool being shown; under Select that is the tool matching the
    /// first selected shape, so editing a shape's knobs also changes that tool's defaults.
    /// </summary>
    private void AddAnnotationOptions(StackPanel panel, Action<string> heading)
    {
        var session = Session;
        var tool = session.Tool == EditorTool.Select ? ToolOfSelection() : session.Tool;
        var style = session.Styles.For(tool);

        heading(L.T("Thickness", "Толщина"));
        var sizes = new StackPanel { Orientation = Orientation.Horizontal };
        // Five thickness levels, 0 to 4, drawn as dots of 3, 6, 9, 12 and 15 units inside an
        // 18-unit box; the one equal to style.Size starts checked.
        for (int level = 0; level <= 4; level++)
        {
            // Copied into a local so each click handler keeps its own level rather than the loop
            // variable.
            int sizeLevel = level;
            var dotHost = new Border { Width = 18, Height = 18, Child = new System.Windows.Shapes.Ellipse { Width = 3 + level * 3, Height = 3 + level * 3, Fill = Theme.Text } };
            var choice = new ToggleButton { Style = Ui.ToolToggleStyle, Content = dotHost, IsChecked = style.Size == level, Margin = new Thickness(2), Focusable = false };
            choice.Click += (_, _) => SetSize(tool, sizeLevel);
            sizes.Children.Add(choice);
        }
        panel.Children.Add(sizes);

        // Tools with pencil support get a line style row; those without full line style support
        // get only Classic and Pencil.
        if (ToolStyles.HasPencil(tool))
        {
            heading(L.T("Line", "Начертание"));
            var all = new (LineStyle Value, string Title)[]
            {
                (LineStyle.Solid, L.T("Solid", "Сплошная")),
                (LineStyle.Pencil, L.T("Pencil", "Карандаш")),
                (LineStyle.Dashed, L.T("Dashed", "Пунктир"))
            };
            var allowed = ToolStyles.HasLineStyle(tool)
                ? all
                : [(LineStyle.Solid, L.T("Classic", "Классический")), (LineStyle.Pencil, L.T("Pencil", "Карандаш"))];
            AddChoice(panel, allowed, style.LineStyle, v => SetLineStyle(tool, v));
        }
        if (tool == EditorTool.Text)
        {
            heading(L.T("Text style", "Стиль текста"));
            AddChoice(panel, new (TextStyle, string)[]
            {
                (TextStyle.Background, L.T("Plate", "Плашка")), (TextStyle.Pill, L.T("Pill", "Таблетка")),
                (TextStyle.Light, L.T("Light", "Светлая")), (TextStyle.Framed, L.T("Frame", "Рамка")),
                (TextStyle.Outlined, L.T("Outline", "Контур")), (TextStyle.Plain, L.T("Plain", "Простой"))
            }, style.TextStyle, v => SetTextStyle(v));
        }
        if (tool == EditorTool.Redact)
        {
            heading(L.T("Hide with", "Как скрыть"));
            AddChoice(panel, new (RedactMode, string)[]
            {
                (RedactMode.Pixelate, L.T("Pixels", "Пиксели")),
                (RedactMode.Blur, L.T("Blur", "Размытие")),
                (RedactMode.Blackout, L.T("Solid", "Закрасить"))
            }, style.RedactMode, v => SetRedact(v));
        }
        if (tool is EditorTool.Text or EditorTool.Counter)
        {
            heading(L.T("Pointer", "Указатель"));
            AddChoice(panel, new (PointerKind, string)[]
            {
                (PointerKind.Tail, L.T("Tail", "Хвостик")),
                (PointerKind.Arrow, L.T("Arrow", "Стрелка")),
                (PointerKind.Line, L.T("Line", "Линия"))
            }, style.PointerKind, v => SetPointer(tool, v));
        }
        if (tool is EditorTool.Pencil or EditorTool.Highlighter)
        {
            heading(L.T("Smoothing", "Сглаживание"));
            AddChoice(panel, new (StrokeSmoothing, string)[]
            {
                (StrokeSmoothing.None, L.T("None", "Нет")),
                (StrokeSmoothing.Normal, L.T("Normal", "Обычное")),
                (StrokeSmoothing.Strong, L.T("Strong", "Сильное"))
            }, style.Smoothing, v => SetSmoothing(tool, v));
        }
    }

    /// <summary>
    /// Builds a row of toggles that acts like radio buttons: a click checks only itself and then
    /// reports its value. The T constraint limits it to enums, compared with Equals.
    /// </summary>
    private static void AddChoice<T>(StackPanel panel, (T Value, string Title)[] options, T current, Action<T> pick)
        where T : struct, Enum
    {
        var buttons = new List<ToggleButton>();
        var wrap = new WrapPanel { Width = 240 };
        foreach (var (value, title) in options)
        {
            var button = new ToggleButton { Style = Ui.ToolToggleStyle, Content = title, IsChecked = value.Equals(current), Margin = new Thickness(2), Padding = new Thickness(8, 3, 8, 3), Focusable = false };
            button.Click += (_, _) => { foreach (var b in buttons) b.IsChecked = b == button; pick(value); };
            buttons.Add(button);
            wrap.Children.Add(button);
        }
        panel.Children.Add(wrap);
    }

    /// <summary>
    /// Maps the first selected annotation's shape to the tool that would draw it; a rectangle
    /// splits on Filled. When nothing is found, the fallback is Arrow.
    /// </summary>
    private EditorTool ToolOfSelection()
    {
        var id = Session.Selection.FirstOrDefault();
        return Session.Document.Find(id)?.Shape switch
        {
            Shape.Arrow => EditorTool.Arrow,
            Shape.Line => EditorTool.Line,
            Shape.Rectangle r => r.Filled ? EditorTool.FilledRectangle : EditorTool.Rectangle,
            Shape.Ellipse => EditorTool.Ellipse,
            Shape.Text => EditorTool.Text,
            Shape.Freehand => EditorTool.Pencil,
            Shape.Highlighter => EditorTool.Highlighter,
            Shape.Counter => EditorTool.Counter,
            Shape.Redact => EditorTool.Redact,
            Shape.Spotlight => EditorTool.Spotlight,
            Shape.Magnifier => EditorTool.Magnifier,
            _ => EditorTool.Arrow
        };
    }

    /// <summary>
    /// Common tail of every style change: persist the tool defaults, apply the edit to selected
    /// annotations as one named undo step, then refresh the controls.
    /// </summary>
    private void Changed(string name, Func<Annotation, Annotation> onSelection)
    {
        Session.Styles.Save();
        Session.ApplyToSelection(onSelection, name);
        Sync();
    }

    /// <summary>
    /// In Annotate mode the color goes both to the tool's defaults and to every selected
    /// annotation.
    /// </summary>
    private void SetColor(Rgba c)
    {
        if (Session.IsEditingPicture)
        {
            // There is no shape to recolor — picking just sets it for what comes next.
            Session.PictureTextStyle = Session.PictureTextStyle with { Color = c };
            Sync();
            return;
        }
        Session.Styles.For(Session.Tool == EditorTool.Select ? ToolOfSelection() : Session.Tool).Rgba = c;
        Changed(L.T("Color", "Цвет"), a => a with { Color = c });
    }

    /// <summary>
    /// The stored level is converted to a line width and a font size in document pixels by
    /// multiplying with Session.Scale. Text shapes take both values; other shapes take only the
    /// width.
    /// </summary>
    private void SetSize(EditorTool tool, int level)
    {
        var style = Session.Styles.For(tool);
        style.Size = level;
        double width = style.LineWidth * Session.Scale;
        double font = style.FontSize * Session.Scale;
        Changed(L.T("Thickness", "Толщина"), a => (a.Shape as Shape.Text) is { } text
            ? a with { Shape = text with { FontSize = font }, LineWidth = width }
            : a with { LineWidth = width });
    }

    /// <summary>
    /// Applies the line style to every selected annotation, whatever its shape.
    /// </summary>
    private void SetLineStyle(EditorTool tool, LineStyle v)
    { Session.Styles.For(tool).LineStyle = v; Changed(L.T("Line", "Начертание"), a => a with { LineStyle = v }); }

    /// <summary>
    /// Only text annotations in the selection change; others pass through unchanged.
    /// </summary>
    private void SetTextStyle(TextStyle v)
    {
        Session.Styles.For(EditorTool.Text).TextStyle = v;
        Changed(L.T("Text style", "Стиль текста"),
            a => a.Shape is Shape.Text text ? a with { Shape = text with { Style = v } } : a);
    }

    /// <summary>
    /// Only redact annotations take the new mode; others pass through unchanged.
    /// </summary>
    private void SetRedact(RedactMode v)
    {
        Session.Styles.For(EditorTool.Redact).RedactMode = v;
        Changed(L.T("Hide", "Скрыть"),
            a => a.Shape is Shape.Redact redact ? a with { Shape = redact with { Mode = v } } : a);
    }

    /// <summary>
    /// Updates the pointer kind only on annotations that already have a pointer; none is added.
    /// </summary>
    private void SetPointer(EditorTool tool, PointerKind v)
    { Session.Styles.For(tool).PointerKind = v; Changed(L.T("Pointer", "Указатель"), a => a.Pointer is { } p ? a with { Pointer = p with { Kind = v } } : a); }

    /// <summary>
    /// Applies smoothing to every selected annotation, whatever its shape.
    /// </summary>
    private void SetSmoothing(EditorTool tool, StrokeSmoothing v)
    { Session.Styles.For(tool).Smoothing = v; Changed(L.T("Smoothing", "Сглаживание"), a => a with { Smoothing = v }); }

    // ───── keys ─────

    private void OnKey(object sender, KeyEventArgs e)
    {
        // While a text box is being typed into, every key goes to the box unhandled, shortcuts
        // included.
        if (_canvas.IsTyping) return;
        // Let the draw in flight win instead of carrying on as though it had finished.
        if (_canvas.IsGesturing) { e.Handled = true; return; }
        var session = Session;
        bool ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        bool shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);

        if (ctrl)
        {
            switch (e.Key)
            {
                // Ctrl+C copies and closes, while the Copy button copies and keeps the window
                // open.
                case Key.C: CopyImage(true).Forget(); break;
                case Key.S: (shift ? SaveAs() : SaveDocument()).Forget(); break;
                case Key.P: PinToScreen().Forget(); break;
                // Ctrl+Shift+Z redoes as well as Ctrl+Y.
                case Key.Z: if (shift) session.Redo(); else session.Undo(); break;
                case Key.Y: session.Redo(); break;
                case Key.V: Paste(); break;
                case Key.D: Duplicate(); break;
                case Key.A:
                    // Selects every annotation by id, then notifies and redraws, since setting
                    // Selection directly does neither here.
                    session.Selection = session.Document.Annotations.Select(a => a.Id).ToHashSet();
                    session.NotifyState(); session.RedrawNeeded();
                    break;
                case Key.D0: ZoomToFit(); break;
                // Each step scales the zoom by 1.25, so plus then minus returns to the same zoom.
                case Key.OemPlus: case Key.Add: SetZoom(_canvas.Zoom * 1.25); break;
                case Key.OemMinus: case Key.Subtract: SetZoom(_canvas.Zoom / 1.25); break;
                // Any other Ctrl combination is left unhandled so other handlers still get it.
                default: return;
            }
            e.Handled = true;
            return;
        }

        // Arrows step in screen pixels, converted to document pixels.
        double step = (shift ? 10 : 1) * session.Scale;
        if (e.Key is Key.Left or Key.Right or Key.Up or Key.Down)
        {
            var (dx, dy) = e.Key switch
            {
                Key.Left => (-step, 0.0), Key.Right => (step, 0.0), Key.Up => (0.0, -step), _ => (0.0, step)
            };
            // Picture mode moves the selected pasted or edited piece; Annotate mode moves selected
            // annotations.
            if (session.IsEditingPicture) NudgePiece(dx, dy); else session.Nudge(dx, dy);
            e.Handled = true;
            return;
        }

        switch (e.Key)
        {
            case Key.Delete or Key.Back:
                if (session.IsEditingPicture) session.EraseSelection(); else session.DeleteSelection();
                break;
            // Escape unwinds one level at a time: leave crop, drop the picture selection, clear
            // shape selection, and only then close the window, if the setting allows.
            case Key.Escape:
                if (session.Tool == EditorTool.Crop) session.CancelCrop();
                else if (session.IsEditingPicture) { session.PictureSelection = null; session.RedrawNeeded(); }
                else if (session.Selection.Count > 0) { session.Selection = new HashSet<Guid>(); session.NotifyState(); session.RedrawNeeded(); }
                else if (AppSettings.Current.EscapeClosesEditor) Close();
                break;
            case Key.Enter:
                if (session.Tool == EditorTool.Crop) session.ApplyCrop();
                else if (session.IsEditingPicture) session.SetMode(EditorMode.Annotate);
                break;
            // [ and ] step the eraser by 2 within 2 to 200 in Picture mode, or the thickness level
            // by 1 within 0 to 4 for the active or selected tool.
            case Key.OemOpenBrackets or Key.OemCloseBrackets:
                int dir = e.Key == Key.OemOpenBrackets ? -1 : 1;
                if (session.IsEditingPicture)
                    session.EraserSize = Math.Clamp(session.EraserSize + dir * 2, 2, 200);
                else
                {
                    var tool = session.Tool == EditorTool.Select ? ToolOfSelection() : session.Tool;
                    SetSize(tool, Math.Clamp(session.Styles.For(tool).Size + dir, 0, 4));
                }
                break;
            default:
                // Letters that map to nothing stay unhandled, so the event goes on.
                if (!HandleLetter(e.Key)) return;
                break;
        }
        e.Handled = true;
    }

    /// <summary>
    /// Returns whether the key was used, so OnKey can leave unknown keys unhandled.
    /// </summary>
    private bool HandleLetter(Key key)
    {
        var session = Session;
        if (session.IsEditingPicture)
        {
            PictureTool? tool = key switch
            {
                Key.M => PictureTool.Select, Key.E => PictureTool.Eraser,
                Key.T => PictureTool.Text, Key.I => PictureTool.Eyedropper, _ => null
            };
            if (tool is { } t) { session.SetPictureTool(t); return true; }
            return false;
        }

        // Digits 1 to 8 pick palette colors 0 to 7, which relies on the palette holding at least
        // eight entries.
        if (key is >= Key.D1 and <= Key.D8)
        {
            SetColor(Rgba.Palette[(int)key - (int)Key.D1]);
            return true;
        }
        // Matched by the key's enum name against the single letter in Tools. A miss gives the
        // default tuple, whose null Icon marks it as not found.
        var entry = Tools.FirstOrDefault(x => x.Key == key.ToString());
        if (entry.Icon is null) return false;
        session.SetTool(entry.Tool);
        return true;
    }

    /// <summary>
    /// Does nothing unless a piece is selected and still present; otherwise it moves the piece,
    /// makes the selection box follow it, and commits the replacement as one Move step.
    /// </summary>
    private void NudgePiece(double dx, double dy)
    {
        var session = Session;
        if (session.SelectedEdit is not { } id || session.FindEdit(id) is not { } edit) return;
        var moved = EditorSession.Moved(edit, dx, dy);
        session.PictureSelection = EditorSession.EditBounds(moved);
        session.Commit(session.ReplaceEdit(session.Document, moved), L.T("Move", "Переместить"));
    }

    // ───── actions ─────

    /// <summary>Puts the clipboard image on the picture as a piece that can be selected,
    /// moved and erased like any other, centered on the canvas.</summary>
    private void Paste()
    {
        var session = Session;
        // Only an image on the clipboard is pasted; text or nothing does nothing.
        if (ClipboardHelper.GetImage() is not { } image) return;

        // Centers on the rendering canvas, which is the space pasted pieces are positioned in. A
        // 200×100 image on a canvas centered at (500, 300) lands at (400, 250).
        var canvas = DocumentRenderer.Canvas(session.Document);
        var center = canvas.Center;
        var w = (double)image.PixelWidth;
        var h = (double)image.PixelHeight;
        var edit = new PixelEdit(Guid.NewGuid(), new PixelEditKind.Image(
            Images.Encode(image, ImageFormat.Png),
            new Box(center.X - w / 2, center.Y - h / 2, w, h)));

        // Switches to Picture mode and selects the new piece, so it can be moved or erased at once
        // after the commit.
        session.SetMode(EditorMode.Picture);
        session.SelectedEdit = edit.Id;
        session.PictureSelection = EditorSession.EditBounds(edit);
        session.Commit(session.Document with { PixelEdits = [.. session.Document.PixelEdits, edit] },
            L.T("Paste", "Вставить"));
    }

    private void Duplicate()
    {
        var session = Session;
        if (session.Selection.Count == 0) return;
        // The offset is 16 screen pixels turned into document pixels, so copies sit visibly apart
        // at any Scale.
        double shift = 16 * session.Scale;
        var copies = session.Document.Annotations
            .Where(a => session.Selection.Contains(a.Id))
            .Select(a => Hit.Translated(a, shift, shift) with { Id = Guid.NewGuid() })
            .ToList();
        // The copies get fresh ids and become the selection, so further nudges move the copies,
        // not the originals.
        session.Selection = copies.Select(c => c.Id).ToHashSet();
        session.Commit(session.Document with { Annotations = [.. session.Document.Annotations, .. copies] }, L.T("Duplicate", "Дублировать"));
    }

    /// <summary>
    /// Finishes any open text first so it is part of the render. The cache is reused when the
    /// stored document equals the current one; on background failure it renders on the UI thread,
    /// and returns null after a toast if that fails too.
    /// </summary>
    private async Task<BitmapSource?> RenderInBackground()
    {
        _canvas.FinishText();
        var document = Session.Document;
        if (_rendered is { } done && done.Document.Equals(document)) return done.Image;
        var baseImage = Session.Base;
        try
        {
            // Document and base image are read on the UI thread before the hop, so the worker
            // renders a fixed snapshot.
            var image = await OffThread.Run(() => new DocumentRenderer().Export(document, baseImage));
            _rendered = (document, image);
            return image;
        }
        catch (Exception ex) when (ex is InvalidOperationException or OutOfMemoryException or System.Runtime.InteropServices.COMException)
        {
            // Fall back to rendering on this thread.
            Log.Error("Rendering in the background failed, rendering here", ex);
            try
            {
                var image = new DocumentRenderer().Export(document, baseImage);
                _rendered = (document, image);
                return image;
            }
            catch (Exception reason) when (reason is InvalidOperationException or OutOfMemoryException
                                               or System.Runtime.InteropServices.COMException or ArgumentException)
            {
                Toast.Failed(L.T("Could not prepare the image", "Не удалось подготовить картинку"), reason);
                return null;
            }
        }
    }

    private async Task CopyImage(bool thenClose)
    {
        // A null image means rendering failed and a toast was already shown.
        var image = await RenderInBackground();
        if (image is null) return;
        try
        {
            ClipboardHelper.SetImage(image);
            // Closes only after the clipboard call succeeded, so a failed copy leaves the editor
            // open.
            if (thenClose) Close();
            else Toast.Show(L.T("Copied", "Скопировано"));
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.ExternalException or InvalidOperationException or ArgumentException)
        { Toast.Failed(L.T("Could not copy the image", "Не удалось скопировать картинку"), ex); }
    }

    /// <summary>Ctrl+S and the Save button call this; the window stays open afterwards.
    /// A second invocation while one is in flight returns rather than racing itself past the
    /// location prompt into the same file.</summary>
    private async Task SaveDocument()
    {
        // Without an item there is nothing in the library to save into, so the call returns
        // quietly.
        if (_isSaving) return;
        if (Session.Item is not { } item) return;
        _isSaving = true;
        try
        {
        // The working copy is written where a quit will not lose it, before anything that can be cancelled.
        SaveProjectNow();

        string? chosen = null;
        // The library decides whether to prompt; cancelling the dialog returns early, and the
        // finally block still clears _isSaving.
        if (await _library.AsksLocation(item))
        {
            if (AskLocation(_library.SuggestedFileName(item)) is not { } path) return;
            chosen = path;
        }

        // Rendered off the UI thread, so the window does not freeze while saving.
        var image = await RenderInBackground();
        if (image is null) return;
        // The library may hand back a different item, for example after writing to a new path, so
        // the session adopts the returned one.
        Session.Item = chosen is null
            ? await _library.SaveEdited(item, image)
            : await _library.SaveEditedAs(item, image, chosen);
        Toast.Show(L.T("Saved", "Сохранено"));
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        { Toast.Failed(L.T("Could not save the image", "Не удалось сохранить картинку"), ex); }
        finally { _isSaving = false; }
    }

    /// <summary>
    /// Creates the save folder first so the dialog's initial directory exists. The default
    /// extension follows the suggested name, and a cancelled dialog yields null.
    /// </summary>
    private string? AskLocation(string name)
    {
        var dialog = new SaveFileDialog { FileName = name, InitialDirectory = AppSettings.SaveFolder, Filter = "PNG|*.png|JPEG|*.jpg", DefaultExt = Path.GetExtension(name) };
        Directory.CreateDirectory(AppSettings.SaveFolder);
        return dialog.ShowDialog(this) != true ? null : dialog.FileName;
    }

    /// <summary>
    /// Writes a rendered copy to a path of the user's choice without changing Session.Item or the
    /// library's copy; with no item the suggested name is Screenshot.png.
    /// </summary>
    private async Task SaveAs()
    {
        var item = Session.Item;
        var path = AskLocation(item is null ? "Screenshot.png" : _library.SuggestedFileName(item));
        if (path is null) return;

        var image = await RenderInBackground();   // same off-UI-thread rule as the other save path
        if (image is null) return;
        try
        {
            await _library.ExportImage(image, path);
            Toast.Show(L.T("Saved", "Сохранено"));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { Toast.Failed(L.T("Could not save the image", "Не удалось сохранить картинку"), ex); }
    }

    /// <summary>One file instead of the two the library keeps — the screenshot and its working copy.</summary>
    private async Task ExportProject()
    {
        // Closes any open text box so the typed text is in the exported document.
        _canvas.FinishText();
        var name = Session.Item is { } item ? _library.BaseName(item) : "Screenshot";
        var dialog = new SaveFileDialog
        {
            FileName = name + ".shot",
            Filter = L.T("Garvedex project", "Проект Garvedex") + "|*.shot",
            DefaultExt = ".shot"
        };
        if (dialog.ShowDialog(this) != true) return;

        // Base image, document and scale are read on the UI thread; the Task.Run worker then
        // encodes the base as PNG and writes the .shot file atomically from that snapshot.
        var baseImage = Session.Base;
        var document = Session.Document;
        var scale = Session.Scale;
        var path = dialog.FileName;
        try
        {
            await Task.Run(() =>
            {
                var project = ShotProject.Create(Images.Encode(baseImage, ImageFormat.Png), scale, document);
                HistoryStore.WriteAtomic(path, DocumentJson.WriteShot(project));
            });
            Toast.Show(L.T("Saved", "Сохранено"));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { Toast.Failed(L.T("Could not save the project", "Не удалось сохранить проект"), ex); }
    }

    private async Task PinToScreen()
    {
        // Only library items can be pinned, since the callback takes the item, not the image.
        if (Session.Item is not { } item) return;
        _canvas.FinishText();
        SaveProjectNow();               // the working copy is what gets re-opened, not the original
        await Task.Yield();
        // The window closes after pinning; the Closing handler's save then finds the document
        // unchanged and writes nothing.
        _pin(item);
        Close();
    }

    /// <summary>
    /// Renders synchronously on the UI thread unless the cache matches, writes the image to a
    /// per-item temporary folder under the library's suggested name, then offers that file as a
    /// copy drag. DoDragDrop returns once the drop completes or is abandoned.
    /// </summary>
    private void DragOut(DependencyObject source)
    {
        _canvas.FinishText();
        if (Session.Item is not { } item) return;
        try
        {
            var image = _rendered is { } d && d.Document.Equals(Session.Document)
                ? d.Image
                : Session.Renderer.Export(Session.Document, Session.Base);
            // Stores the render so a second drag, copy or save of the same document skips drawing
            // again.
            _rendered = (Session.Document, image);
            var folder = Path.Combine(AppPaths.Temporary, "Edited " + item.Id.ToString("N"));
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, _library.SuggestedFileName(item));
            // Encoded in the format that the file name's extension implies, using the quality
            // setting, and written atomically so the drop target never reads a half-written file.
            HistoryStore.WriteAtomic(path, Images.EncodeForPath(image, path, AppSettings.Current.Quality));
            DragDrop.DoDragDrop(source, new DataObject(DataFormats.FileDrop, new[] { path }), DragDropEffects.Copy);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Runtime.InteropServices.COMException)
        { Toast.Failed(L.T("Could not prepare the file", "Не удалось подготовить файл"), ex); }
    }

    // ───── autosave ─────

    private void ScheduleAutosave()
    {
        // Stop then Start restarts the 700 ms countdown, so a burst of redraws ends in one save.
        _autosave.Stop();
        _autosave.Start();
    }

    /// <summary>Waits while a draw or a typed box is in progress, then writes the working copy
    /// if it changed.</summary>
    private async Task Autosave()
    {
        _autosave.Stop();
        // A gesture or typed box in progress postpones the save by another full interval instead
        // of writing a half-finished state.
        if (_canvas.IsGesturing || _canvas.IsTyping)
        {
            _autosave.Start();
            return;
        }
        if (Session.Item is not { } item) return;
        if (Session.Document.Equals(_savedDocument)) return;

        var document = Session.Document;
        // Marked as saved before the await, so a tick during the write does not save the same
        // document twice; the catch clears it again so the next attempt retries.
        _savedDocument = document;
        try
        {
            await _library.SaveProject(DocumentJson.Write(document), item);
            // Not awaited; the pre-render fills the cache only if the document has not moved on by
            // the time it finishes.
            RenderForLater(document).Forget();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _savedDocument = null;
            Log.Error("Autosave failed", ex);
        }
    }

    /// <summary>Drawn now, while there is still time, so a drag or a window close finds the image
    /// ready instead of freezing to render it.</summary>
    private async Task RenderForLater(AnnotationDocument document)
    {
        var baseImage = Session.Base;
        try
        {
            var image = await OffThread.Run(() => new DocumentRenderer().Export(document, baseImage));
            // Drops the result when the session has changed meanwhile, so the cache never pairs an
            // image with a newer document.
            if (document.Equals(Session.Document)) _rendered = (document, image);
        }
        catch (Exception ex) when (ex is InvalidOperationException or OutOfMemoryException or System.Runtime.InteropServices.COMException)
        { Log.Error("Background drawing failed", ex); }
    }

    /// <summary>The silent half of the autosave; closing the window calls it as well.</summary>
    public void SaveProjectNow()
    {
        // Stops any pending tick so autosave does not repeat this write; synchronous, so it
        // finishes before Closing returns.
        _autosave.Stop();
        if (Session.Item is not { } item) return;
        if (Session.Document.Equals(_savedDocument)) return;
        try
        {
            _library.SaveProjectNow(DocumentJson.Write(Session.Document), item);
            // Recorded only after a successful write; on failure the next autosave or close tries
            // again.
            _savedDocument = Session.Document;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { Log.Error("Saving the project failed", ex); }
    }

    // ───── window ─────

    private void FitInitialSize()
    {
        // Work area and image are turned into device-independent units by dividing by the
        // monitor's scale.
        var display = Screens.UnderCursor();
        double availW = display.Work.Width / display.Scale;
        double availH = display.Work.Height / display.Scale;
        // The document's size on screen.
        double imageW = Session.Document.ImageW / display.Scale;
        double imageH = Session.Document.ImageH / display.Scale;
        // Room for the toolbar and bottom bar (60 + 110) plus 80 of padding, taken off the work
        // area before fitting.
        const double chrome = 60 + 110;
        const double sidePad = 80;
        // Example: at scale 1.5, a 2880×1560 work area is 1920×1040 and a 3000×2000 image is
        // 2000×1333. The fits are 1840/2000 = 0.92 and 790/1333 = 0.593, so fit is 0.593; it never
        // exceeds 1, so small images are not enlarged.
        double fit = Math.Min(1.0, Math.Min((availW - sidePad) / Math.Max(imageW, 1), (availH - chrome - sidePad) / Math.Max(imageH, 1)));
        // The window is at least 760×460 unless the work area is smaller, and never larger than
        // the work area; the example gives about 1245×960.
        Width = Math.Clamp(imageW * fit + 60, Math.Min(760, availW), availW);
        Height = Math.Clamp(imageH * fit + chrome, Math.Min(460, availH), availH);
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // Canvas zoom is in device-independent units per document pixel, so fit is divided by the
        // monitor scale; the example gives 0.395.
        SetZoom(fit / display.Scale);
    }

    private void SetZoom(double zoom)
    {
        _canvas.Zoom = zoom;
        var dpi = VisualTreeHelper.GetDpi(this);
        // The label shows zoom in device pixels per document pixel: 0.395 at a window DPI scale of
        // 1.5 reads 59 %.
        _zoomLabel.Text = $"{Math.Round(zoom * dpi.DpiScaleX * 100)} %";
    }

    private void OnWheel(object sender, MouseWheelEventArgs e)
    {
        // Plain scrolling moves around the picture; zooming is Ctrl+wheel or the Ctrl − / + keys.
        if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) return;
        // Each wheel notch scales the zoom by 1.15 in or out, whatever the size of the delta.
        SetZoom(_canvas.Zoom * (e.Delta > 0 ? 1.15 : 1 / 1.15));
        e.Handled = true;
    }

    private void ZoomToFit()
    {
        var canvas = DocumentRenderer.Canvas(Session.Document);
        // Uses the viewport less 40 in each direction, at least 100, over the canvas size, and
        // takes the smaller ratio. A 1000×700 viewport and a 2000×1000 canvas give min(0.48, 0.66)
        // = 0.48.
        SetZoom(Math.Min(Math.Max(_scroll.ActualWidth - 40, 100) / Math.Max(canvas.W, 1), Math.Max(_scroll.ActualHeight - 40, 100) / Math.Max(canvas.H, 1)));
    }
}
