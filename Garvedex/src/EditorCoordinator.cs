using Microsoft.Win32;
using Garvedex.Core;
using System.Windows;
using System.Windows.Media.Imaging;

namespace Garvedex;

/// <summary>
/// Сколько окон редактора сейчас открыто и что с ними делать целиком:
/// открыть снимок (или просто привести окно наверх, если он уже открыт),
/// открыть последний, с буфера, из файла, и сохранить всё.
/// </summary>
public sealed class EditorCoordinator
{
    private readonly CaptureLibrary _library;
    private readonly Action<CaptureItem> _pin;
    private readonly List<EditorWindow> _windows = new();

    /// <summary>Инструмент и цвета живут здесь, а не в окне: их видят
    /// и правят сразу все открытые редакторы, без слушателей на каждый.</summary>
    private readonly ToolStyles _styles = new();

    public EditorCoordinator(CaptureLibrary library, Action<CaptureItem> pin)
    {
        _library = library;
        _pin = pin;
    }

    /// <summary>Открывает снимок в новом окне или показывает уже открытый.</summary>
    public async Task Open(CaptureItem item)
    {
        // This check comes before the recording check, so a capture that is already open is
        // brought forward even while recording. Sessions without an item never match.
        var existing = _windows.FirstOrDefault(w => w.Session.Item?.Id == item.Id);
        if (existing != null)
        {
            existing.Activate();
            return;
        }

        if (item.IsRecording) return; // пишущийся снимок редактировать нельзя

        BitmapSource image;
        try
        {
            // Only the file read leaves the calling thread. Decoding and the toast stay on it.
            var bytes = await Task.Run(() => File.ReadAllBytes(item.HistoryPath));
            image = Images.Load(bytes);
        }
        catch (Exception ex) when (ex is IOException or NotSupportedException or UnauthorizedAccessException)
        {
            Toast.Failed(L.T("Could not open the screenshot", "Не удалось открыть снимок"), ex);
            return;
        }

        // With no usable project, the editor starts with blank marks sized to the image's pixels.
        var document = await LoadDocument(item, image)
                       ?? new AnnotationDocument(image.PixelWidth, image.PixelHeight);

        Show(new EditorSession(image, item.Record.Scale, document, item, _styles));
    }

    private async Task<AnnotationDocument?> LoadDocument(CaptureItem item, BitmapSource image)
    {
        byte[]? data = null;
        try
        {
            data = await _library.LoadProject(item);
            if (data == null) return null;
            var document = DocumentJson.Read(data);
            // A size mismatch is thrown as FormatException so it takes the same set-aside path as
            // a corrupt project.
            if (document.ImageW != image.PixelWidth || document.ImageH != image.PixelHeight)
                throw new FormatException("Made for another picture");

            // Unreadable marks take priority. If a project both has them and comes from a newer
            // app, it is only set aside, with no copy and no toast.
            if (DocumentJson.UnreadableMarks(data) > 0)
            {
                // не очищены: иначе сохранение стёрло бы их навсегда
                await _library.SetAsideProject(item, newer: false);
            }
            else if (DocumentJson.IsFromNewerApp(data))
            {
                // формат новее нашего: открыть копией, исходный нетронут
                await _library.SetAsideProject(item, newer: true);
                Toast.Show(L.T("These marks were made in a newer Garvedex",
                               "Эти пометки сделаны в более новом Garvedex"),
                    L.T("They are kept as they were; your edits go into a copy",
                        "Они сохранены как были, твои правки пойдут в копию"));
            }
            return document;
        }
        catch (FormatException)
        {
            // пометки не очищены: иначе первое же сохранение стёрло бы их
            // навсегда с диска
            Log.Info("Unreadable project, kept aside");
            // data stays null when LoadProject itself failed. Then nothing was read, so nothing is
            // set aside.
            if (data != null) await _library.SetAsideProject(item, newer: false);
            return null;
        }
    }

    private void Show(EditorSession session)
    {
        var window = new EditorWindow(session, _library, _pin);
        // Subscribed before Show, so a window closing early still leaves the list. SaveAllNow only
        // reaches windows still open.
        window.Closed += (_, _) => _windows.Remove(window);
        _windows.Add(window);
        window.Show();
        window.Activate();
    }

    public async Task OpenLast()
    {
        if (_library.LastItem is { } item)
            await Open(item);
        else
            Toast.Show(L.T("No capture yet", "Снимков пока нет"));
    }

    public async Task OpenClipboard()
    {
        var image = ClipboardHelper.GetImage();
        if (image == null) { Toast.Show(L.T("No image on the clipboard", "В буфере нет картинки")); return; }
        var item = await _library.Import(image, 1, L.T("Clipboard", "Буфер обмена"));
        await Open(item);
    }

    public async Task OpenFile(string? path = null)
    {
        if (path == null)
        {
            var dialog = new OpenFileDialog { Filter = L.T("Images and projects", "Картинки и проекты") + "|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff;*.webp;*.shot" };
            if (dialog.ShowDialog() != true) return;
            path = dialog.FileName;
        }
        try
        {
            var data = await Task.Run(() => File.ReadAllBytes(path));
            var name = Path.GetFileNameWithoutExtension(path);

            // The extension is compared ordinally and ignoring case, so ".SHOT" is read as a
            // project too.
            if (Path.GetExtension(path).Equals(".shot", StringComparison.OrdinalIgnoreCase))
            {
                // проект: картинка уезжает в библиотеку, пометки — рядом с ней
                var project = DocumentJson.ReadShot(data);
                if (project.IsFromNewerApp)
                    Log.Info("Project from a newer version: unknown marks are left out of the copy");
                var image = Images.Load(project.Image);
                // The project's own scale is kept. Clipboard and plain image files import at scale
                // 1.
                var item = await _library.Import(image, project.Scale, name);
                // Written before Open so LoadDocument finds these marks on disk.
                await _library.SaveProject(DocumentJson.Write(project.Document), item);
                await Open(item);
                return;
            }

            var imported = await _library.Import(Images.Load(data), 1, name);
            await Open(imported);
        }
        catch (Exception ex) when (ex is IOException or NotSupportedException or FormatException
                                   or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            Toast.Failed(L.T("Could not open the file", "Не удалось открыть файл"), ex);
        }
    }

    /// <summary>Сохраняет пометки во всех открытых окнах.</summary>
    public void SaveAllNow()
    {
        foreach (var w in _windows) w.SaveProjectNow();
    }

    /// <summary>Стиль рисования из настроек.
    /// Применяется ко всем открытым редакторам разом.</summary>
    public void ApplyDrawingStyle() => _styles.Apply(AppSettings.Current.DrawingStyle);
}

/// <summary>Работа на одноразовом фоновом STA-потоке, живущем ровно один
/// вызов; по окончании диспетчер этого потока гасится.</summary>
internal static class OffThread
{
    /// <summary>
    /// The non-generic form completes with a null result.
    /// </summary>
    public static Task Run(Action work) => Run<object?>(() => { work(); return null; });

    public static Task<T> Run<T>(Func<T> work)
    {
        var done = new TaskCompletionSource<T>();
        var thread = new Thread(() =>
        {
            try
            {
                done.SetResult(work());
            }
            catch (Exception ex)
            {
                done.SetException(ex);
            }
            finally
            {
                // Runs even when work throws, so the dispatcher this thread got never outlives the
                // one call. CurrentDispatcher creates a dispatcher if there was none, so this
                // shuts down one either way.
                System.Windows.Threading.Dispatcher.CurrentDispatcher.InvokeShutdown();
            }
        }) { IsBackground = true };
        // Must be set before Start, which would throw otherwise. The thread is STA so work can use
        // WPF objects.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return done.Task;
    }
}
