/*
 * Pins captures as floating, always-on-top image windows and tracks the open pins. Pin reads the
 * capture file on a worker thread, loads its edit project, renders the edited bitmap and opens a
 * PinWindow. It replaces any pin already open for the same capture, reusing that pin's screen
 * frame. A pin closed by the user removes itself through ClosedByUser.
 */
using System.IO;
using System.Windows.Media.Imaging;
using Garvedex.Core;

namespace Garvedex;

public sealed class PinController
{
    readonly CaptureLibrary _library;
    readonly List<PinWindow> _pins = new List<PinWindow>();
    /// <summary>
    /// This holds capture ids whose pin is still loading, so repeated requests during the awaits
    /// are ignored.
    /// </summary>
    readonly HashSet<Guid> _pinning = new HashSet<Guid>();
    /// <summary>
    /// This remembers the last screen frame of a pin that was replaced by re-pinning, keyed by
    /// capture id.
    /// </summary>
    readonly Dictionary<Guid, Box> _places = new Dictionary<Guid, Box>();

    public PinController(CaptureLibrary library) => _library = library;

    public async Task Pin(CaptureItem item, Box? near = null)
    {
        // Recordings are never pinned, and HashSet.Add returns false when the same capture is
        // already being pinned.
        if (item.IsRecording || !_pinning.Add(item.Id))
            return;
        try
        {
            byte[] bytes = await Task.Run(() => File.ReadAllBytes(item.HistoryPath));
            byte[]? project = await _library.LoadProject(item);
            BitmapSource img = DocumentRenderer.Edited(Images.Load(bytes), project);
            if (_pins.FirstOrDefault(p => p.Item.Id == item.Id) is { } old)
            {
                // The old window's frame is taken from its native handle before closing. Close
                // does not raise ClosedByUser, so the pin is removed from the list here.
                _places[item.Id] = Screens.FrameOf(new System.Windows.Interop.WindowInteropHelper(old).Handle);
                _pins.Remove(old);
                old.Close();
            }
            // A capture pinned again comes back where its last pin stood, unless told otherwise.
            PinWindow pin = new PinWindow(item, img, near ?? (_places.TryGetValue(item.Id, out var place) ? place : null));
            pin.ClosedByUser += p => _pins.Remove(p);
            _pins.Add(pin);
            pin.Show();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            Toast.Failed(L.T("Could not pin the screenshot", "Не удалось закрепить снимок"), e);
        }
        finally
        {
            // The finally block frees the id even after a failure, so the capture can be pinned
            // again.
            _pinning.Remove(item.Id);
        }
    }

    public void UnlockAll()
    {
        foreach (PinWindow p in _pins.Where(p => p.IsLocked))
            p.SetLocked(false);
    }

    public void CloseAll()
    {
        // CloseAll works on a snapshot and then clears the list, since plain Close does not remove
        // a pin through ClosedByUser.
        foreach (PinWindow p in _pins.ToList())
            p.Close();
        _pins.Clear();
    }
}
