// Stand-in for SkiaSharp.Extended.UI.Maui (not served here): the Lottie view LoaderPage.xaml places.
// It keeps the animation file name and repeat count it is given; the animation art (loader.json) is
// missing, so nothing is drawn.
namespace SkiaSharp.Extended.UI.Controls;

public class SKLottieView : TemplatedView
{
    public static readonly BindableProperty SourceProperty =
        BindableProperty.Create(nameof(Source), typeof(string), typeof(SKLottieView));

    public static readonly BindableProperty RepeatCountProperty =
        BindableProperty.Create(nameof(RepeatCount), typeof(int), typeof(SKLottieView), 0);

    public string Source
    {
        get => (string)GetValue(SourceProperty);
        set => SetValue(SourceProperty, value);
    }

    /// <summary>How many times the animation repeats; -1 repeats forever.</summary>
    public int RepeatCount
    {
        get => (int)GetValue(RepeatCountProperty);
        set => SetValue(RepeatCountProperty, value);
    }
}
