// Stand-in for WPF's System.Windows.Rect (WindowsBase), which only Windows has.
namespace System.Windows;

public readonly record struct Rect(double X, double Y, double Width, double Height)
{
    public double Left => X;
    public double Top => Y;
    public double Right => X + Width;
    public double Bottom => Y + Height;
}
