// Stand-in for SkiaSharp.Views.Maui.Controls (not served here): the builder hook MauiProgram calls.
// The stand-in's views draw nothing, so there are no handlers to register; it hands the builder back.
namespace SkiaSharp.Views.Maui.Controls.Hosting;

public static class AppHostBuilderExtensions
{
    public static MauiAppBuilder UseSkiaSharp(this MauiAppBuilder builder) => builder;
}
