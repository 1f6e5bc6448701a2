namespace Garvedex;

using System.Windows;
using System.Windows.Media;
using Core;
using static Core.Shape;

/// <summary>The mark glyphs, drawn in WPF.</summary>
internal static class MarkDrawing
{
	/// <summary>One geometry per annotation and part, so a redraw doesn't re-tessellate its polygons.</summary>
	private static readonly Dictionary<(Annotation, string), Geometry> Cache = [];

	/// <summary>The geometry for one part of an annotation, made once and frozen; the cache is emptied when it grows past 1024 entries.</summary>
	private static Geometry Cached(Annotation a, string part, Func<Geometry> make)
	{
		// The cache is static and shared, so every lookup and insert happens under one lock.
		lock (Cache)
		{
			if (Cache.TryGetValue((a, part), out var hit)) return hit;
			var geometry = make();
			// Frozen geometry is immutable and usable from any thread; geometry that can't freeze
			// is stored as it is.
			if (geometry.CanFreeze) geometry.Freeze();
			// The cache is dropped whole, not per entry: a miss at 1025 entries clears it, so it
			// never holds more.
			if (Cache.Count > 1024) Cache.Clear();
			Cache[(a, part)] = geometry;
			return geometry;
		}
	}

	public static void Draw(DrawingContext dc, Annotation a, bool letters = true)
	{
		var shape = a.Shape;
		var brush = Wpf.Brush(a.Color);
		switch (shape)
		{
			case Arrow arrow:
				Arrow(dc, a, arrow, brush);
				break;
			case Shape.Line line:
				if (!Ink(dc, a, brush)) dc.DrawLine(LinePen(a), Wpf.P(line.From), Wpf.P(line.To));
				break;
			// This must come before the plain Rectangle arm, which would otherwise match first and
			// draw the band as an outline.
			case Rectangle { Filled: true } rect:
				Filled(dc, a, rect.Rect, brush);
				break;
			case Rectangle rect:
				if (a.IsPencil && !rect.Rect.IsEmpty)
					dc.DrawGeometry(brush, null, Cached(a, "outline", () => Wpf.Polygons(PencilPaths.Rectangle(rect.Rect, a.LineWidth, a.Id))));
				else dc.DrawRoundedRectangle(null, LinePen(a), Wpf.R(rect.Rect), ShapePaths.CornerRadius(a.LineWidth), ShapePaths.CornerRadius(a.LineWidth));
				break;
			case Ellipse e:
				if (a.IsPencil && !e.Rect.IsEmpty)
					dc.DrawGeometry(brush, null, Cached(a, "outline", () => Wpf.Polygons(PencilPaths.Ellipse(e.Rect, a.LineWidth, a.Id))));
				else dc.DrawEllipse(null, LinePen(a), new Point(e.Rect.MidX, e.Rect.MidY), e.Rect.W / 2, e.Rect.H / 2);
				break;
			case Freehand free:
				if (!Ink(dc, a, brush))
					dc.DrawGeometry(null, LinePen(a), Cached(a, "stroke", () => Wpf.Polyline(
						PathSmoothing.Flatten(free.Points, a.Smoothing ?? StrokeSmoothing.Normal, a.LineWidth))));
				break;
			case Text text:
				Pointer(dc, a); Text(dc, a, text, letters);
				break;
			case Counter counter:
				Counter(dc, a, counter);
				break;
			case Magnifier magnifier:
				MagnifierFrames(dc, a, magnifier);
				break;
		}
	}

	/// <summary>As drawn — the pen width, dashed if the annotation is, rounded joins and caps.</summary>
	private static Pen LinePen(Annotation a) => Wpf.Pen(a.Color, a.LineWidth, true,
		a.LineStyle == Core.LineStyle.Dashed ? new DashStyle(ShapePaths.DashPattern(a.LineWidth).Select(v => v / a.LineWidth), 0) : null);

	/// <summary>The ink's outline, when the annotation carries one — the stroke exactly as written, taper and all.</summary>
	private static bool Ink(DrawingContext dc, Annotation a, Brush brush)
	{
		var strokes = InkStrokes.Path(a);
		if (strokes is not { Count: > 0 }) return false;
		dc.DrawGeometry(brush, null, Cached(a, "ink", () => Wpf.Polygons(strokes)));
		return true;
	}

	private static void Arrow(DrawingContext dc, Annotation a, Arrow s, Brush brush)
	{
		if (Ink(dc, a, brush)) return;
		var w = a.LineWidth;
		// With a curve the head aims along control-to-tip, otherwise along the straight shaft.
		var bend = s.Control ?? s.From;
		var shaft = ShapePaths.ShaftEnd(s.To, bend, w);
		var g = new StreamGeometry();
		using (var ctx = g.Open())
		{
			ctx.BeginFigure(Wpf.P(s.From), false, false);
			if (s.Control is { } curve) ctx.QuadraticBezierTo(Wpf.P(curve), Wpf.P(shaft), isStroked: true, isSmoothJoin: true);
			else ctx.LineTo(Wpf.P(shaft), isStroked: true, isSmoothJoin: true);
		}
		g.Freeze();
		dc.DrawGeometry(null, LinePen(a), g);
		Head(dc, s.To, bend, w, brush);
	}

	/// <summary>The filled head, pointing along the shaft's last segment.</summary>
	private static void Head(DrawingContext dc, Pt tip, Pt tail, double w, Brush brush)
	{
		var (left, right) = ShapePaths.ArrowHead(tip, tail, w);
		dc.DrawGeometry(brush, null, Wpf.Polygons([[tip, left, right]]));
	}

	/// <summary>The marker's flat highlighter band — no outline — regular or hand-drawn.</summary>
	private static void Filled(DrawingContext dc, Annotation a, Box rect, Brush brush)
	{
		if (rect.IsEmpty) return;
		if (!a.IsPencil)
		{
			dc.DrawRoundedRectangle(brush, null, Wpf.R(rect), a.LineWidth, a.LineWidth);
			return;
		}
		// the hand-drawn band, cached so a redraw doesn't re-tessellate it
		var geometry = Cached(a, "fill", () =>
		{
			var radius = PencilCorners.Size(a.LineWidth, Math.Min(rect.W, rect.H));
			var loop = PencilCorners.Loop(rect, PencilCorners.Radii(PencilCorners.Pattern(a.Id), radius));
			return Wpf.Polygons(HandDrawn.Shape([loop], a.Id));
		});
		dc.DrawGeometry(brush, null, geometry);
	}

	/// <summary>The label's pointer — an arrow, a ring or a callout tail — drawn under the label.</summary>
	private static void Pointer(DrawingContext dc, Annotation a)
	{
		// A tail the label draws itself comes from Plate or Counter through WithTail; drawing it
		// here too would double it.
		if (HasOwnTail(a)) return;
		if (LabelPointer.Line(a) is not var (tip, from) || LabelPointer.Anchor(a) is not { } box) return;
		var w = Math.Max(a.LineWidth, 2);
		var brush = Wpf.Brush(a.Color);
		switch (a.Pointer?.Kind ?? PointerKind.Arrow)
		{
			case PointerKind.Arrow:
				if (a.IsPencil)  // a hand-drawn arrow stroke
				{
					// Seeded by the id, so the wobble is the same on every redraw.
					var rng = new SeededRandom(a.Id);
					dc.DrawGeometry(brush, null, Wpf.Polygons(InkStrokes.Arrow(tip, from, null, w, ref rng)));
				}
				else
				{
					dc.DrawLine(Wpf.Pen(a.Color, w), Wpf.P(tip), Wpf.P(ShapePaths.ShaftEnd(from, tip, w)));
					Head(dc, from, tip, w, brush);
				}
				break;
			case PointerKind.Line:
				// Example: w = 2 gives a 1.5 line (1.2 raised to the floor) and a dot of radius
				// 3.2.
				dc.DrawLine(Wpf.Pen(a.Color, Math.Max(w * 0.6, 1.5)), Wpf.P(tip), Wpf.P(from));
				dc.DrawEllipse(brush, null, Wpf.P(from), w * 1.1 + 1, w * 1.1 + 1);
				break;
			case PointerKind.Tail:
				var bubble = LabelPointer.Tail(a, box, from);
				dc.DrawGeometry(brush, null, a.IsPencil ? Wpf.Polygons(HandDrawn.Shape([bubble], a.Id)) : Wpf.Polygons([bubble]));
				break;
		}
	}

	/// <summary>True when the label draws its own tail — a callout on a plated text or a hand-drawn counter.</summary>
	private static bool HasOwnTail(Annotation a) => a.Pointer is { Kind: PointerKind.Tail }
		&& (a.Shape is Text { Style: var style } && TextStyles.HasPlate(style) || a.Shape is Shape.Counter && a.IsPencil);

	/// <summary>A label grown into its tail, so the tail joins the label's outline.</summary>
	private static Geometry WithTail(Annotation a, Geometry label, Box box)
	{
		if (!HasOwnTail(a) || LabelPointer.Line(a) is not var (_, from)) return label;
		var bubble = LabelPointer.Tail(a, box, from);
		var tail = a.IsPencil ? Wpf.Polygons(HandDrawn.Shape([bubble], a.Id)) : Wpf.Polygons([bubble]);
		// A union gives one outline, so a pen drawn around it runs over label and tail without a
		// seam between them.
		return Geometry.Combine(label, tail, GeometryCombineMode.Union, null);
	}

	/// <summary>A text's plate: round-cornered, in the annotation's own colour. Hand-drawn, it wobbles its corners (PencilCorners).</summary>
	public static void Plate(DrawingContext dc, Annotation a, Text s)
	{
		if (!TextStyles.HasPlate(s.Style)) return;
		var box = Hit.TextBox(s);
		// A frame's plate stops at the frame, so the rule around the text isn't buried under its own fill.
		var frame = s.Style == Core.TextStyle.Framed ? TextLayout.FrameWidth(s.FontSize) : 0.0;
		// The pen straddles the edge, so insetting by half the frame width puts its outer edge on
		// the text box.
		var fill = box.Inset(frame / 2, frame / 2);
		var geometry = a.IsPencil && s.Style != Core.TextStyle.Pill
			? Wpf.Polygons(HandDrawn.Shape([PencilCorners.Loop(fill, PencilCorners.Radii(PencilCorners.Pattern(a.Id), fill.H * 0.25))], a.Id))
			: new RectangleGeometry(Wpf.R(fill), TextLayout.PlateRadius(box, s.FontSize, s.Style), TextLayout.PlateRadius(box, s.FontSize, s.Style));
		geometry = WithTail(a, geometry, box);
		if (s.Style == Core.TextStyle.Framed)
			dc.DrawGeometry(Wpf.Brush(TextLayout.FrameFill(a.Color)), Wpf.Pen(a.Color, frame), geometry);
		else dc.DrawGeometry(Wpf.Brush(s.Style == Core.TextStyle.Light ? a.Color.WithAlpha(0.2) : a.Color), null, geometry);
	}

	private static void Text(DrawingContext dc, Annotation a, Text s, bool letters)
	{
		Plate(dc, a, s);
		// The plate is drawn first, so it still shows for empty text or with letters off.
		if (s.String.Length == 0 || !letters) return;  // what's being typed draws as the editing caret instead
		var pad = TextLayout.Padding(s.FontSize, s.Style);
		var point = new Point(s.Origin.X + pad.X, s.Origin.Y + pad.Y);
		var shown = TextMarks.Format(s.String, s.FontSize,
			Wpf.Brush(TextLayout.TextColor(s.Style, a.Color)), TextLayout.LineWidth(s.FontSize, s.Style, s.Width));
		// The pen straddles the glyph edges and DrawText covers its inner half, leaving an outline
		// outside the letters.
		if (s.Style == TextStyle.Outlined)  // a white outline behind the letters, like a subtitle's
			dc.DrawGeometry(Brushes.White, Wpf.Pen(Core.Rgba.White, s.FontSize * 0.25), shown.BuildGeometry(point));
		dc.DrawText(shown, point);
	}

	/// <summary>The counter: a disc of the annotation's colour with its number on it, contrasting; hand-drawn, a sketched ring around a framed fill.</summary>
	private static void Counter(DrawingContext dc, Annotation a, Counter s)
	{
		var radius = ShapePaths.CounterRadius(a.LineWidth);
		Pointer(dc, a);  // under the disc
		var box = Box.Around(s.Center, radius);
		if (a.IsPencil)  // a sketched disc, its tail joined to it
		{
			var bubble = WithTail(a, Wpf.Polygons(HandDrawn.Shape([HandDrawn.EllipseLoop(box, 72)], a.Id)), box);
			dc.DrawGeometry(Wpf.Brush(TextLayout.FrameFill(a.Color)), Wpf.Pen(a.Color, ShapePaths.CounterFrame(radius)), bubble);
		}
		else dc.DrawEllipse(Wpf.Brush(a.Color), null, Wpf.P(s.Center), radius, radius);
		var digits = s.Number.ToString(System.Globalization.CultureInfo.InvariantCulture);
		// Example: radius 10 gives 11.5 for "7", 9.5 for "12", and 8.55 for "12" hand-drawn.
		var size = radius * (digits.Length > 1 ? 0.95 : 1.15) * (a.IsPencil ? 0.9 : 1);
		// Hand-drawn, the digits use the annotation colour over the framed fill; on a solid disc,
		// they use its contrasting colour.
		var text = TextMarks.Format(digits, size, Wpf.Brush(a.IsPencil ? a.Color : a.Color.ContrastingText));
		dc.DrawText(text, new Point(s.Center.X - text.WidthIncludingTrailingWhitespace / 2, s.Center.Y - text.Height / 2));
	}

	/// <summary>The magnifier's two frames, and the tangent lines joining them when neither circle holds the other.</summary>
	private static void MagnifierFrames(DrawingContext dc, Annotation a, Magnifier s)
	{
		// Drawn first, so the frames cover the tangents' ends.
		if (Tangents(s.Source, s.Lens) is var (a1, b1, a2, b2))
		{
			var joint = Wpf.Pen(a.Color.WithAlpha(0.85), Math.Max(a.LineWidth * 0.5, 1.2));
			dc.DrawLine(joint, Wpf.P(a1), Wpf.P(b1));
			dc.DrawLine(joint, Wpf.P(a2), Wpf.P(b2));
		}
		dc.DrawEllipse(null, Wpf.Pen(a.Color, Math.Max(a.LineWidth * 0.6, 1.5)), Wpf.P(s.Source.Center), s.Source.W / 2, s.Source.H / 2);
		// Only the lens ring is inset by half its line width, keeping its stroke inside the lens
		// box.
		dc.DrawEllipse(null, Wpf.Pen(a.Color, a.LineWidth), Wpf.P(s.Lens.Center), s.Lens.W / 2 - a.LineWidth / 2, s.Lens.H / 2 - a.LineWidth / 2);
	}

	/// <summary>The ends of the two outer tangents between two circles — null when one circle holds the other.</summary>
	private static (Pt a, Pt b, Pt a2, Pt b2)? Tangents(Box source, Box lens)
	{
		Pt On(Box b, double r, double angle) => new(b.MidX + r * Math.Cos(angle), b.MidY + r * Math.Sin(angle));
		// Only the widths are used, so both boxes are taken as circles.
		var r1 = source.W / 2;
		var r2 = lens.W / 2;
		var dx = lens.MidX - source.MidX;
		var dy = lens.MidY - source.MidY;
		var d = Math.Sqrt(dx * dx + dy * dy);
		// Here one circle holds the other and no outer tangent exists; past it, (r1 − r2) / d
		// stays within the −1..1 that Acos needs.
		if (d <= Math.Abs(r2 - r1) || d == 0) return null;
		var bearing = Math.Atan2(dy, dx);
		// Example: r1 = 10, r2 = 30, d = 40 gives acos(−0.5) = 120°, so each tangent touches both
		// circles at bearing ± 120°.
		var outer = Math.Acos((r1 - r2) / d);
		return (On(source, r1, bearing + outer), On(lens, r2, bearing + outer), On(source, r1, bearing - outer), On(lens, r2, bearing - outer));
	}
}
