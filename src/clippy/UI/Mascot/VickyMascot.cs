/*
 * Draws a small vector character from WPF shapes on a fixed 100 by 120 canvas and recolours it per
 * MascotState. The constructor builds the body path, two eyes with pupils, an empty mouth path and
 * a record dot, all once. It wraps the canvas in a Viewbox, so the drawing scales to whatever size
 * the control gets, then calls SetState(Idle). After that, SetState only swaps the body brush, the
 * mouth geometry and the dot's visibility; the eyes never change.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;

namespace clippy.UI.Mascot;

/// <summary>
/// Clip, the paperclip mascot, drawn with WPF shapes: its colour, mouth and record dot follow the
/// clipper's state.
/// </summary>
public sealed class VickyMascot : UserControl
{
    /// <summary>
    /// Kept as fields because SetState changes them after construction.
    /// </summary>
    private readonly Path _body, _mouth;
    private readonly Ellipse _recDot;

    public VickyMascot()
    {
        var canvas = new Canvas { Width = 100, Height = 120 };
        _body = new Path
        {
            // Two nested wire loops: the paperclip itself.
            Data = Geometry.Parse("M 40,112 L 40,28 A 18,18 0 0 1 76,28 L 76,96 A 12,12 0 0 1 52,96 L 52,40"),
            StrokeThickness = 6, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round
        };
        canvas.Children.Add(_body);
        // One pass per eye centre. Each eye is 14 wide, so x - 7 centres it. The 5 by 6 pupil at x
        // - 2, top 48, sits half a unit right of and one unit below the eye's centre at (x, 50).
        foreach (double x in new[] { 44.0, 62.0 })
        {
            var eye = new Ellipse { Width = 14, Height = 16, Fill = Brushes.White, Stroke = Brushes.Black, StrokeThickness = 1 };
            var pupil = new Ellipse { Width = 5, Height = 6, Fill = Brushes.Black };
            Canvas.SetLeft(eye, x - 7); Canvas.SetTop(eye, 42);
            Canvas.SetLeft(pupil, x - 2); Canvas.SetTop(pupil, 48);
            canvas.Children.Add(eye);
            canvas.Children.Add(pupil);
        }
        _mouth = new Path { Stroke = Brushes.White, StrokeThickness = 2.5, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
        canvas.Children.Add(_mouth);
        _recDot = new Ellipse { Width = 12, Height = 12, Fill = new SolidColorBrush(Color.FromRgb(0xFF, 0x3C, 0x5A)) };
        // Sits at the canvas's top right: 84 + 12 = 96 of the 100 width.
        Canvas.SetLeft(_recDot, 84); Canvas.SetTop(_recDot, 2);
        canvas.Children.Add(_recDot);
        Content = new Viewbox { Child = canvas };
        // Sets the first brush and mouth; without this call the body has no stroke and the mouth
        // no geometry.
        SetState(MascotState.Idle);
    }

    /// <summary>
    /// Any state without its own arm, Idle included, falls to the default. The Recording mouth is a
    /// straight segment, and the Saving mouth is a full circle built from two arcs.
    /// </summary>
    public void SetState(MascotState state)
    {
        (Color body, string mouth) = state switch
        {
            MascotState.Recording => (Color.FromRgb(0xFF, 0x2B, 0xD6), "M 48,70 L 60,70"),
            MascotState.Saving => (Color.FromRgb(0xFF, 0xD0, 0x40), "M 50,70 A 4,4 0 1 0 58,70 A 4,4 0 1 0 50,70"),
            MascotState.Saved => (Color.FromRgb(0x39, 0xFF, 0x88), "M 45,66 Q 54,80 63,66"),
            MascotState.Error => (Color.FromRgb(0xFF, 0x3C, 0x5A), "M 46,74 Q 54,64 62,74"),
            _ => (Color.FromRgb(0x00, 0xF0, 0xFF), "M 47,68 Q 54,75 61,68")
        };
        // A new brush on every call, so no brush set earlier is changed.
        _body.Stroke = new SolidColorBrush(body);
        _mouth.Data = Geometry.Parse(mouth);
        _recDot.Visibility = state == MascotState.Recording ? Visibility.Visible : Visibility.Collapsed;
    }
}
