using System.Windows.Input;

namespace Garvedex;

public sealed partial class EditorCanvas
{
    /// <summary>The release ends the gesture the press began: what it changed becomes one undo
    /// step, a drawing too small to be one is dropped, and typing reopens where the press asked.</summary>
    protected override void OnMouseUp(MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left) return;
        var gesture = _gesture;
        _gesture = new Gesture.None();
        ReleaseMouseCapture();
        End(gesture);
        _typeOnRelease = _typeAfterMove = null;
        // The held layout box goes, so the canvas fits the document as it now stands.
        InvalidateMeasure();
        Render();
        e.Handled = true;
    }

    void End(Gesture gesture)
    {
        var session = _session;
        switch (gesture)
        {
            case Gesture.Drawing draw:
                // A press with no drag drew nothing.
                if (draw.Id == Guid.Empty) break;
                if (session.Document.Find(draw.Id) is { } drawn && !TooSmall(drawn))
                {
                    session.Selection = new HashSet<Guid> { draw.Id };
                    session.Commit(session.Document, L.T("Drawing", "Рисунок"), draw.Before);
                }
                else
                {
                    session.Selection.Remove(draw.Id);
                    session.Preview(draw.Before);
                    session.NotifyState();
                }
                break;
            case Gesture.Stroke stroke:
                // A click without a drag leaves one point, which draws nothing.
                if (stroke.Points.Count < 2) { session.Preview(stroke.Before); session.NotifyState(); }
                else session.Commit(session.Document, L.T("Stroke", "Штрих"), stroke.Before);
                break;
            case Gesture.Moving move:
                if (move.Moved) session.Commit(session.Document, L.T("Move", "Перемещение"), move.Before);
                // A press on a text mark reopens its typing on release; after a move, only when the
                // press itself ended typing.
                if ((move.Moved ? _typeAfterMove : _typeOnRelease) is { } typed)
                    BeginText(typed, session.Document);
                break;
            case Gesture.Resizing resize:
                session.Commit(session.Document, L.T("Resize", "Размер"), resize.Before);
                break;
            case Gesture.Piece piece:
                if (piece.Moved) session.Commit(session.Document, L.T("Move", "Перемещение"), piece.Before);
                break;
            case Gesture.Erasing erase:
                session.Commit(session.Document, L.T("Eraser", "Ластик"), erase.Before);
                break;
            case Gesture.Crop or Gesture.Outlining:
                // The crop waits for its own button; the outline is the selection it drew.
                session.NotifyState();
                break;
        }
    }
}
