/*
 * Base of the code-drawn controls: a subclass draws in Draw with its size and the theme it is shown
 * in, and calls Redraw when its data changes. A theme switch redraws by itself.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace VelviRix.App.Controls;

public abstract class StaticCanvas : Control
{
    protected StaticCanvas() => ActualThemeVariantChanged += (_, _) => Redraw();

    protected abstract void Draw(DrawingContext ds, Size size, bool dark);

    public void Redraw() => InvalidateVisual();

    public sealed override void Render(DrawingContext context) => Draw(context, Bounds.Size, Paint.IsDark(this));
}
