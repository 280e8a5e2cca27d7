/*
 * Places a window from pixel bounds by dividing them by the system scale read once at
 * construction, and passes its handle to MakeDesktopWidget once the handle exists.
 */
using System.Windows;
using BBoundry.Interop;

namespace BBoundry.Views;

public partial class RubberBandWindow : Window
{
    private readonly double _scale = NativeMethods.SystemScale();

    public RubberBandWindow()
    {
        InitializeComponent();
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        NativeMethods.MakeDesktopWidget(new System.Windows.Interop.WindowInteropHelper(this).Handle);
    }

    public void SetBoundsPx(int x, int y, int w, int h)
    {
        // Pixels are divided by the scale; at a scale of 1.5, x 300 becomes Left 200. Width and
        // height stay at least 1, so a zero-size band still gives a valid size.
        Left = x / _scale;
        Top = y / _scale;
        Width = Math.Max(1, w / _scale);
        Height = Math.Max(1, h / _scale);
    }
}
