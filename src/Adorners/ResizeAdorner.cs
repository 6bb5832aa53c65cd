using System.Windows;
using System.Windows.Controls;
#nullable enable
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace RenviNex.Adorners;

/// <summary>
/// Resize adorner for the signature rectangle.
/// Corner drag:
///   uniformScale=false (default) — free resize (corners move independently)
///   uniformScale=true            — proportional scale, keeping the current W:H ratio
/// </summary>
public class ResizeAdorner : Adorner
{
    /// <summary>
    /// Holds the thumbs as visual children, in the same order as the thumb index constants.
    /// </summary>
    private readonly VisualCollection _visuals;
    private readonly Thumb[] _thumbs;
    private readonly bool _uniformScale;

    /// <summary>Adorned element's W:H at the time the adorner was created.</summary>
    private readonly double _aspectRatio;

    private const double ThumbSize = 10;

    /// <summary>
    /// Free-resize indices: each is a slot in _thumbs and the case the free drag handler switches
    /// on.
    /// </summary>
    private const int TopLeft = 0, TopCenter = 1, TopRight = 2;
    private const int MiddleLeft = 3, MiddleRight = 4;
    private const int BottomLeft = 5, BottomCenter = 6, BottomRight = 7;

    /// <summary>
    /// Uniform-mode indices into the four-element _thumbs. The cursor array and the arrange code
    /// follow this order.
    /// </summary>
    private const int UTopLeft = 0, UTopRight = 1, UBottomLeft = 2, UBottomRight = 3;

    /// <summary>Raised on every drag step.</summary>
    public event System.EventHandler<RectChangedEventArgs>? RectChanged;

    public ResizeAdorner(UIElement adornedElement, bool uniformScale = false) : base(adornedElement)
    {
        _uniformScale = uniformScale;
        _visuals = new VisualCollection(this);

        // Captured once here; later drags never update it. An unset (NaN) or non-positive size
        // falls back to 1.0. Example: 200 by 50 gives 4.0.
        if (adornedElement is FrameworkElement fe && !double.IsNaN(fe.Width) && fe.Width > 0
            && !double.IsNaN(fe.Height) && fe.Height > 0)
            _aspectRatio = fe.Width / fe.Height;
        else
            _aspectRatio = 1.0;

        if (uniformScale)
        {
            // 4 corner thumbs with directional cursors:
            // Top-left / Bottom-right = resizing toward NW/SE -> NWSE
            // Top-right / Bottom-left = resizing toward NE/SW -> NESW
            _thumbs = new Thumb[4];
            // Order must match UTopLeft, UTopRight, UBottomLeft, UBottomRight.
            Cursor[] cursors =
            [
                Cursors.SizeNWSE, // 0: top-left
                Cursors.SizeNESW, // 1: top-right
                Cursors.SizeNESW, // 2: bottom-left
                Cursors.SizeNWSE  // 3: bottom-right
            ];
            for (int i = 0; i < 4; i++)
            {
                _thumbs[i] = CreateThumb(cursors[i]);
                // A for-loop variable is shared across iterations. Capturing i directly would hand
                // every handler the final value 4.
                int idx = i;
                _thumbs[i].DragDelta += (s, e) => OnUniformDragDelta(idx, e);
                _visuals.Add(_thumbs[i]);
            }
        }
        else
        {
            // 8 resize handles
            _thumbs = new Thumb[8];
            for (int i = 0; i < 8; i++)
            {
                _thumbs[i] = CreateThumb(GetCursorForThumb(i));
                // Copied for the same reason; otherwise every handler would see 8.
                int idx = i;
                _thumbs[i].DragDelta += (s, e) => OnThumbDragDelta(idx, e);
                _visuals.Add(_thumbs[i]);
            }
        }
    }

    // ──────────────────────────────────────────
    // Thumb factory
    // ──────────────────────────────────────────
    private Thumb CreateThumb(Cursor cursor)
    {
        var thumb = new Thumb
        {
            Width = ThumbSize,
            Height = ThumbSize,
            Background = Brushes.White,
            BorderBrush = Brushes.DodgerBlue,
            BorderThickness = new Thickness(2),
            Cursor = cursor,
            Opacity = 1.0,
            Style = CreateThumbStyle()
        };
        return thumb;
    }

    /// <summary>
    /// The look comes from this fixed Border. The template binds none of the Thumb's own brush or
    /// thickness properties.
    /// </summary>
    private static Style CreateThumbStyle()
    {
        var style = new Style(typeof(Thumb));
        var template = new ControlTemplate(typeof(Thumb));
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.BackgroundProperty, Brushes.White);
        border.SetValue(Border.BorderBrushProperty, Brushes.DodgerBlue);
        border.SetValue(Border.BorderThicknessProperty, new Thickness(2));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(0));
        template.VisualTree = border;
        style.Setters.Add(new Setter(Control.TemplateProperty, template));
        return style;
    }

    /// <summary>Directional double-headed cursor for an 8-thumb resize (only used in free-resize mode).</summary>
    private static Cursor GetCursorForThumb(int index) => index switch
    {
        TopLeft or BottomRight => Cursors.SizeNWSE,
        TopRight or BottomLeft => Cursors.SizeNESW,
        TopCenter or BottomCenter => Cursors.SizeNS,
        MiddleLeft or MiddleRight => Cursors.SizeWE,
        _ => Cursors.Arrow
    };

    // ──────────────────────────────────────────
    // Drag handler — free resize (8 handles)
    // ──────────────────────────────────────────
    private void OnThumbDragDelta(int thumbIndex, DragDeltaEventArgs e)
    {
        if (AdornedElement is not FrameworkElement fe) return;

        // GetLeft/GetTop return NaN when never set, and that is treated as 0 below. Position only
        // applies when the parent is a Canvas.
        double left = Canvas.GetLeft(fe);
        double top = Canvas.GetTop(fe);
        double width = fe.Width;
        double height = fe.Height;

        if (double.IsNaN(left)) left = 0;
        if (double.IsNaN(top)) top = 0;

        double hc = e.HorizontalChange;
        double vc = e.VerticalChange;

        // Left and top handles move the origin and shrink by the same amount, so the opposite edge
        // stays put. Right and bottom handles only change size.
        switch (thumbIndex)
        {
            case TopLeft: left += hc; top += vc; width -= hc; height -= vc; break;
            case TopCenter: top += vc; height -= vc; break;
            case TopRight: top += vc; width += hc; height -= vc; break;
            case MiddleLeft: left += hc; width -= hc; break;
            case MiddleRight: width += hc; break;
            case BottomLeft: left += hc; width -= hc; height += vc; break;
            case BottomCenter: height += vc; break;
            case BottomRight: width += hc; height += vc; break;
        }

        // Minimum side is 20. For a left-side handle the origin is pulled back by the shortfall so
        // the right edge stays put: width 15 becomes 20 and left drops by 5.
        if (width < ThumbSize * 2)
        {
            if (thumbIndex is TopLeft or MiddleLeft or BottomLeft)
                left -= (ThumbSize * 2 - width);
            width = ThumbSize * 2;
        }
        // Same rule vertically: top handles pull top back so the bottom edge stays put.
        if (height < ThumbSize * 2)
        {
            if (thumbIndex is TopLeft or TopCenter or TopRight)
                top -= (ThumbSize * 2 - height);
            height = ThumbSize * 2;
        }

        Canvas.SetLeft(fe, left);
        Canvas.SetTop(fe, top);
        fe.Width = width;
        fe.Height = height;
        // Raised after the element is updated, once per drag step.
        RectChanged?.Invoke(this, new RectChangedEventArgs(new Rect(left, top, width, height)));
    }

    // ──────────────────────────────────────────
    // Drag handler — corner-only uniform-ratio scale (TopLeft/TopRight/BottomLeft/BottomRight)
    // 드래그 결과의 W:H가 adornedElement의 원래 비율과 동일하도록 강제 (aspect-ratio locked)
    // 축소 방향: h −  /  TopLeft(우하단 고정) & BottomRight(좌상단 고정) 구조
    // ──────────────────────────────────────────
    private void OnUniformDragDelta(int thumbIndex, DragDeltaEventArgs e)
    {
        if (AdornedElement is not FrameworkElement fe) return;

        double left = Canvas.GetLeft(fe);
        double top = Canvas.GetTop(fe);
        double width = fe.Width;
        double height = fe.Height;

        if (double.IsNaN(left)) left = 0;
        if (double.IsNaN(top)) top = 0;

        double hc = e.HorizontalChange;
        double vc = e.VerticalChange;

        // Two-axis proportional scaling — cursor horizontal/vertical movement both carry weight.
        // The axis with the larger relative move (|change| / current size) drives the common
        // scale factor, so the other axis follows the same ratio and the safety clamp never
        // favours one axis over the other.
        // Target ratio = original W:H (_aspectRatio, captured when the adorner was created).

        double relH = width > 0 ? Math.Abs(hc) / width : 0;
        // The larger relative move picks the driving axis. Example: 200x50 with hc=10 and vc=5
        // gives 0.05 against 0.1, so height drives.
        double relV = height > 0 ? Math.Abs(vc) / height : 0;

        switch (thumbIndex)
        {
            // Origin is untouched, so the top-left corner stays fixed.
            case UBottomRight:
                if (relH >= relV)
                {
                    // 가로가 더 크게 움직임 (또는 동률) -> 가로 기준으로 스케일
                    double nW = Math.Max(ThumbSize * 2, width + hc);
                    // Height follows from the stored ratio: width 240 at ratio 4 gives 60.
                    double nH = nW / _aspectRatio;
                    width = nW; height = nH;
                }
                else
                {
                    // 세로가 더 크게 움직임 -> 세로 기준으로 스케일
                    double nH = Math.Max(ThumbSize * 2, height + vc);
                    double nW = nH * _aspectRatio;
                    width = nW; height = nH;
                }
                // 최소 크기 20 보장 (자체 aspect 유지)
                if (width < ThumbSize * 2) { width = ThumbSize * 2; height = width / _aspectRatio; }
                // In this order both sides end at least 20 for any ratio. Ratio 4: width 20 gives
                // height 5, then height 20 gives width 80.
                if (height < ThumbSize * 2) { height = ThumbSize * 2; width = height * _aspectRatio; }
                break;
            case UTopLeft:
                if (relH >= relV)
                {
                    // Dragging this corner left (negative hc) grows the width, hence the
                    // subtraction. The same applies to vc.
                    double nW = Math.Max(ThumbSize * 2, width - hc);
                    double nH = nW / _aspectRatio;
                    width = nW; height = nH;
                }
                else
                {
                    double nH = Math.Max(ThumbSize * 2, height - vc);
                    double nW = nH * _aspectRatio;
                    width = nW; height = nH;
                }
                if (width < ThumbSize * 2) { width = ThumbSize * 2; height = width / _aspectRatio; }
                if (height < ThumbSize * 2) { height = ThumbSize * 2; width = height * _aspectRatio; }
                // fe.Width/Height still hold the pre-drag size here, so the difference shifts the
                // origin and pins the bottom-right corner. Width 100 to 120 moves left by -20.
                left += (fe.Width - width); top += (fe.Height - height);
                break;
            case UTopRight:
                if (relH >= relV)
                {
                    double nW = Math.Max(ThumbSize * 2, width + hc);
                    double nH = nW / _aspectRatio;
                    width = nW; height = nH;
                }
                else
                {
                    double nH = Math.Max(ThumbSize * 2, height - vc);
                    double nW = nH * _aspectRatio;
                    width = nW; height = nH;
                }
                if (width < ThumbSize * 2) { width = ThumbSize * 2; height = width / _aspectRatio; }
                if (height < ThumbSize * 2) { height = ThumbSize * 2; width = height * _aspectRatio; }
                // Only top shifts, so the bottom-left corner stays fixed.
                top += (fe.Height - height);
                break;
            case UBottomLeft:
                if (relH >= relV)
                {
                    double nW = Math.Max(ThumbSize * 2, width - hc);
                    double nH = nW / _aspectRatio;
                    width = nW; height = nH;
                }
                else
                {
                    double nH = Math.Max(ThumbSize * 2, height + vc);
                    double nW = nH * _aspectRatio;
                    width = nW; height = nH;
                }
                if (width < ThumbSize * 2) { width = ThumbSize * 2; height = width / _aspectRatio; }
                if (height < ThumbSize * 2) { height = ThumbSize * 2; width = height * _aspectRatio; }
                // Only left shifts, so the top-right corner stays fixed.
                left += (fe.Width - width);
                break;
        }

        Canvas.SetLeft(fe, left);
        Canvas.SetTop(fe, top);
        fe.Width = width;
        fe.Height = height;
        RectChanged?.Invoke(this, new RectChangedEventArgs(new Rect(left, top, width, height)));
    }

    // ──────────────────────────────────────────
    // Visual management
    // ──────────────────────────────────────────
    protected override int VisualChildrenCount => _visuals.Count;

    protected override Visual GetVisualChild(int index) => _visuals[index];

    protected override Size ArrangeOverride(Size finalSize)
    {
        if (AdornedElement is not FrameworkElement fe) return finalSize;

        // Use ActualWidth/ActualHeight (not fe.Width/Height) so resize handles track
        // last-frame visuals while the next frame's size is being computed. fe.Width
        // is what we just wrote on this frame and can be smaller than the rendered
        // size for one tick during fast drag — that gap causes a couple-pixel mismatch
        // between the visible rectangle and the handle position.
        double w = fe.ActualWidth;
        double h = fe.ActualHeight;
        // Each thumb is centred on its corner or edge midpoint and sits half outside the element.
        double half = ThumbSize / 2;

        if (_uniformScale)
        {
            // 4 corners — TopLeft, TopRight, BottomLeft, BottomRight
            _thumbs[UTopLeft].Arrange(new Rect(-half, -half, ThumbSize, ThumbSize));
            _thumbs[UTopRight].Arrange(new Rect(w - half, -half, ThumbSize, ThumbSize));
            _thumbs[UBottomLeft].Arrange(new Rect(-half, h - half, ThumbSize, ThumbSize));
            _thumbs[UBottomRight].Arrange(new Rect(w - half, h - half, ThumbSize, ThumbSize));
        }
        else
        {
            _thumbs[TopLeft].Arrange(new Rect(-half, -half, ThumbSize, ThumbSize));
            _thumbs[TopCenter].Arrange(new Rect(w / 2 - half, -half, ThumbSize, ThumbSize));
            _thumbs[TopRight].Arrange(new Rect(w - half, -half, ThumbSize, ThumbSize));
            _thumbs[MiddleLeft].Arrange(new Rect(-half, h / 2 - half, ThumbSize, ThumbSize));
            _thumbs[MiddleRight].Arrange(new Rect(w - half, h / 2 - half, ThumbSize, ThumbSize));
            _thumbs[BottomLeft].Arrange(new Rect(-half, h - half, ThumbSize, ThumbSize));
            _thumbs[BottomCenter].Arrange(new Rect(w / 2 - half, h - half, ThumbSize, ThumbSize));
            _thumbs[BottomRight].Arrange(new Rect(w - half, h - half, ThumbSize, ThumbSize));
        }

        return finalSize;
    }
}

/// <summary>Event args carrying the adorned element's new position/size.</summary>
public class RectChangedEventArgs(Rect newRect) : System.EventArgs
{
    /// <summary>New position and size (canvas coordinates).</summary>
    public Rect NewRect { get; } = newRect;
}
