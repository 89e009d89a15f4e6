// Stand-in for the Microsoft.Maui.Graphics.Skia library, which no package registry here serves.
// It is a small working replacement: SkiaCanvas draws for real on SkiaSharp the ICanvas members
// that EditorDrawable reaches through ScalingCanvas; every other member throws
// NotSupportedException.

using SkiaSharp;

namespace Microsoft.Maui.Graphics.Skia;

/// <summary>
/// An ICanvas that draws on the SKCanvas set in Canvas, keeping a stack of the drawing attributes
/// in step with the SKCanvas save stack.
/// </summary>
public class SkiaCanvas : ICanvas
{
    /// <summary>
    /// Drawing attributes saved by SaveState and brought back by RestoreState.
    /// </summary>
    private sealed class State
    {
        public SKColor StrokeColor = SKColors.Black;
        public float StrokeSize = 1;
        public SKColor FillColor = SKColors.White;
        // A gradient set by SetFillPaint, in the rectangle its relative points refer to; null
        // while a plain fill colour is in use.
        public LinearGradientPaint? FillPaint;
        public RectF FillPaintRectangle;
        public SKColor FontColor = SKColors.Black;
        public IFont? Font;
        public float FontSize = 10;

        public State Copy() => (State)MemberwiseClone();
    }

    private State state = new();

    private readonly Stack<State> savedStates = new();

    // The typeface of the last font asked for, so that setting the same font again before every
    // string does not look the family up again.
    private IFont? typefaceFont;
    private SKTypeface typeface = SKTypeface.Default;

    /// <summary>
    /// The SkiaSharp canvas drawn on; set before drawing.
    /// </summary>
    public SKCanvas Canvas { get; set; } = null!;

    public float StrokeSize { set => state.StrokeSize = value; }

    public Color StrokeColor { set => state.StrokeColor = ToSKColor(value); }

    public Color FillColor
    {
        set
        {
            state.FillColor = ToSKColor(value);
            state.FillPaint = null;
        }
    }

    public Color FontColor { set => state.FontColor = ToSKColor(value); }

    public IFont Font { set => state.Font = value; }

    public float FontSize { set => state.FontSize = value; }

    /// <summary>
    /// Maps a Maui colour (components 0 to 1) to a SkiaSharp colour; null is transparent.
    /// </summary>
    public static SKColor ToSKColor(Color? color)
    {
        if (color == null)
            return SKColors.Transparent;

        return new SKColor(ToByte(color.Red), ToByte(color.Green), ToByte(color.Blue), ToByte(color.Alpha));
    }

    private static byte ToByte(float component) => (byte)Math.Clamp(MathF.Round(component * 255), 0, 255);

    public void SetFillPaint(Paint paint, RectF rectangle)
    {
        switch (paint)
        {
            case SolidPaint solid:
                FillColor = solid.Color;
                break;
            case LinearGradientPaint gradient:
                state.FillPaint = gradient;
                state.FillPaintRectangle = rectangle;
                break;
            default:
                throw new NotSupportedException($"{paint?.GetType().Name} is not supported as a fill paint.");
        }
    }

    public void DrawLine(float x1, float y1, float x2, float y2)
    {
        using var paint = CreateStrokePaint();
        Canvas.DrawLine(x1, y1, x2, y2, paint);
    }

    public void DrawRectangle(float x, float y, float width, float height)
    {
        using var paint = CreateStrokePaint();
        Canvas.DrawRect(x, y, width, height, paint);
    }

    public void FillRectangle(float x, float y, float width, float height)
    {
        using var paint = CreateFillPaint();
        Canvas.DrawRect(x, y, width, height, paint);
    }

    public void FillRoundedRectangle(float x, float y, float width, float height, float cornerRadius)
    {
        using var paint = CreateFillPaint();
        Canvas.DrawRoundRect(x, y, width, height, cornerRadius, cornerRadius, paint);
    }

    /// <summary>
    /// Draws one line of text with its baseline at y, aligned on x.
    /// </summary>
    public void DrawString(string value, float x, float y, HorizontalAlignment horizontalAlignment)
    {
        using var font = new SKFont(GetTypeface(), state.FontSize);
        using var paint = new SKPaint { Color = state.FontColor, IsAntialias = true };
        var align = horizontalAlignment switch
        {
            HorizontalAlignment.Center => SKTextAlign.Center,
            HorizontalAlignment.Right => SKTextAlign.Right,
            _ => SKTextAlign.Left,
        };
        Canvas.DrawText(value, x, y, align, font, paint);
    }

    public void Scale(float sx, float sy) => Canvas.Scale(sx, sy);

    public void Translate(float tx, float ty) => Canvas.Translate(tx, ty);

    public void SaveState()
    {
        savedStates.Push(state.Copy());
        Canvas.Save();
    }

    public bool RestoreState()
    {
        if (savedStates.Count == 0)
            return false;

        state = savedStates.Pop();
        Canvas.Restore();
        return true;
    }

    /// <summary>
    /// Drops every saved state and brings back the default attributes and an untransformed canvas.
    /// </summary>
    public void ResetState()
    {
        savedStates.Clear();
        state = new State();
        Canvas.RestoreToCount(1);
        Canvas.ResetMatrix();
    }

    private SKPaint CreateStrokePaint() => new()
    {
        Style = SKPaintStyle.Stroke,
        Color = state.StrokeColor,
        StrokeWidth = state.StrokeSize,
        IsAntialias = true,
    };

    private SKPaint CreateFillPaint()
    {
        var paint = new SKPaint { Style = SKPaintStyle.Fill, Color = state.FillColor, IsAntialias = true };
        if (state.FillPaint is { } gradient)
        {
            // The gradient's start and end points are relative to the rectangle given with it.
            var r = state.FillPaintRectangle;
            var start = new SKPoint(r.X + (float)gradient.StartPoint.X * r.Width, r.Y + (float)gradient.StartPoint.Y * r.Height);
            var end = new SKPoint(r.X + (float)gradient.EndPoint.X * r.Width, r.Y + (float)gradient.EndPoint.Y * r.Height);
            var stops = gradient.GradientStops.OrderBy(stop => stop.Offset).ToArray();
            paint.Color = SKColors.Black;
            paint.Shader = SKShader.CreateLinearGradient(start, end,
                stops.Select(stop => ToSKColor(stop.Color)).ToArray(),
                stops.Select(stop => stop.Offset).ToArray(),
                SKShaderTileMode.Clamp);
        }
        return paint;
    }

    private SKTypeface GetTypeface()
    {
        var font = state.Font;
        if (!Equals(font, typefaceFont))
        {
            typefaceFont = font;
            typeface = font?.Name == null
                ? SKTypeface.Default
                : SKTypeface.FromFamilyName(font.Name, new SKFontStyle(font.Weight, (int)SKFontStyleWidth.Normal,
                    font.StyleType == FontStyleType.Normal ? SKFontStyleSlant.Upright : SKFontStyleSlant.Italic))
                  ?? SKTypeface.Default;
        }
        return typeface;
    }

    // Not reached by the program's drawing.
    public float DisplayScale { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public float MiterLimit { set => throw new NotSupportedException(); }
    public LineCap StrokeLineCap { set => throw new NotSupportedException(); }
    public LineJoin StrokeLineJoin { set => throw new NotSupportedException(); }
    public float[] StrokeDashPattern { set => throw new NotSupportedException(); }
    public float StrokeDashOffset { set => throw new NotSupportedException(); }
    public float Alpha { set => throw new NotSupportedException(); }
    public bool Antialias { set => throw new NotSupportedException(); }
    public BlendMode BlendMode { set => throw new NotSupportedException(); }
    public void DrawPath(PathF path) => throw new NotSupportedException();
    public void FillPath(PathF path, WindingMode windingMode) => throw new NotSupportedException();
    public void SubtractFromClip(float x, float y, float width, float height) => throw new NotSupportedException();
    public void ClipPath(PathF path, WindingMode windingMode) => throw new NotSupportedException();
    public void ClipRectangle(float x, float y, float width, float height) => throw new NotSupportedException();
    public void DrawArc(float x, float y, float width, float height, float startAngle, float endAngle, bool clockwise, bool closed) => throw new NotSupportedException();
    public void FillArc(float x, float y, float width, float height, float startAngle, float endAngle, bool clockwise) => throw new NotSupportedException();
    public void DrawRoundedRectangle(float x, float y, float width, float height, float cornerRadius) => throw new NotSupportedException();
    public void DrawEllipse(float x, float y, float width, float height) => throw new NotSupportedException();
    public void FillEllipse(float x, float y, float width, float height) => throw new NotSupportedException();
    public void DrawString(string value, float x, float y, float width, float height, HorizontalAlignment horizontalAlignment, VerticalAlignment verticalAlignment, TextFlow textFlow = TextFlow.ClipBounds, float lineSpacingAdjustment = 0) => throw new NotSupportedException();
    public void DrawText(Microsoft.Maui.Graphics.Text.IAttributedText value, float x, float y, float width, float height) => throw new NotSupportedException();
    public void Rotate(float degrees, float x, float y) => throw new NotSupportedException();
    public void Rotate(float degrees) => throw new NotSupportedException();
    public void ConcatenateTransform(System.Numerics.Matrix3x2 transform) => throw new NotSupportedException();
    public void SetShadow(SizeF offset, float blur, Color color) => throw new NotSupportedException();
    public void DrawImage(IImage image, float x, float y, float width, float height) => throw new NotSupportedException();
    public SizeF GetStringSize(string value, IFont font, float fontSize) => throw new NotSupportedException();
    public SizeF GetStringSize(string value, IFont font, float fontSize, HorizontalAlignment horizontalAlignment, VerticalAlignment verticalAlignment) => throw new NotSupportedException();
}
