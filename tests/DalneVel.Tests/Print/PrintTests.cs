/*
 * Opens a settings node or the BO matrix from Device Home, retrieves from the relay, taps Print
 * and reads back the PDF written to a private temp folder. For the duration of the test, TMPDIR
 * points at that folder and PATH is prefixed with the solution's stubs folder. Both variables are
 * restored and the folder deleted in finally. ReadPdf rebuilds each page's text from its content
 * stream and its fonts' ToUnicode maps, one line per text run, together with the page size. The
 * test uses these for its orientation and content checks.
 */
using System.Text;
using System.Text.RegularExpressions;
using DalneVel.Tests.Support;
using DalneVel.ViewModels;
using DalneVel.ViewModels.NavigationViewModels;
using DalneVel.Views.CommonNavigation;
using Microsoft.Extensions.DependencyInjection;
using PdfSharpCore.Pdf;
using PdfSharpCore.Pdf.IO;
using Xunit;

namespace DalneVel.Tests.Print;

/// <summary>
/// Device Home → Print: the selected view goes through PdfExportExtension into the temp folder under
/// the name the code gives it and is handed to the shell (the host's xdg-open stand-in, as the start
/// command puts it on PATH). The PDF's text is read back through its fonts' ToUnicode maps.
/// </summary>
[Collection("App")]
public class PrintTests(AppFixture app)
{
    [Theory]
    [InlineData("SettingReport.pdf", false, new[] { "Settings", "Protection", "Over Current" },
        new[] { "Settings Report", "Over Current", "Phase Over Current", "I> Pickup", "I> Curve", "Breaker", "Breaker Operations Limit" })]
    [InlineData("MatrixReport.pdf", true, new[] { "BO Matrix" },
        new[] { "BO Matrix Report", "Trip Event", "BO1", "BO6", "I> Trip", "E> Trip", "Trip Circuit Fail", "Page 1 of 1" })]
    public void Print_WritesTheSelectedViewAsPdf(string fileName, bool landscape, string[] taps, string[] texts)
    {
        using var relay = Relay.Start();
        using var home = new DeviceHome(relay.Path);
        var temp = Directory.CreateTempSubdirectory("dalnevel-print-").FullName;
        var (oldTemp, oldPath) = (Environment.GetEnvironmentVariable("TMPDIR"), Environment.GetEnvironmentVariable("PATH"));
        Environment.SetEnvironmentVariable("TMPDIR", temp);
        // Prepends the stub folder, with ':' as the separator, so a program there is found before
        // any other of the same name.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Root, "stubs", "WindowsAppSdk") + ":" + oldPath);
        try
        {
            foreach (var tap in taps)
                AppFixture.Screen.Tap(tap);
            DeviceHome.TapThrough("successfully retrieved", "Retrieve", "Retrieve from Device");
            AppFixture.Screen.Tap("Print");

            var pdf = Path.Combine(temp, fileName);
            // Polls until the file exists and is non-empty, so an empty file that has only just
            // been created is not read.
            AppFixture.WaitFor(() => File.Exists(pdf) && new FileInfo(pdf).Length > 0, 10);
            var pages = ReadPdf(pdf);
            var lines = pages.SelectMany(p => p.Text.Split('\n')).ToList();
            foreach (var text in texts)
                Assert.Contains(text, lines);
            // At least one line must be a timestamp: a two-digit day, a three-letter month and a
            // four-digit year, then a 12-hour time with AM or PM.
            Assert.Contains(lines, l => Regex.IsMatch(l, @"^\d\d-\w{3}-\d{4} \d\d:\d\d:\d\d [AP]M$"));
            // Orientation is judged from the page size: a landscape page is wider than it is tall.
            Assert.All(pages, p => Assert.Equal(landscape, p.Width > p.Height));
            if (!landscape)
            {
                // Each parameter of the node as a row: name, value and unit.
                var node = AppFixture.OnUi(() => ((SidePanelNavigationViewModel)SidePanelNavigation.Instance.BindingContext).SelectedNode);
                // Each row's name, value and unit are expected as consecutive text runs, hence the
                // newlines in the expected string; a missing unit prints as "-".
                foreach (var p in node.GroupedParameters.SelectMany(g => g.Parameters))
                    Assert.Contains($"{p.ParameterName}\n{p.SelectedValue}\n{p.Unit ?? "-"}\n", string.Concat(pages.Select(page => page.Text)));
            }
            else
            {
                // One mark per cell the view shows, checked as retrieved from the relay.
                var cells = AppFixture.OnUi(() => MauiProgram.ServiceProvider.GetRequiredService<MatrixViewModel>()
                    .VisibleParameters.SelectMany(p => p.BoAssignments).Select(a => a.IsChecked ? "✔" : "✘").ToList());
                // The view shows 4 × 6 cells, giving 24 marks.
                Assert.Equal(4 * 6, cells.Count);
                // The marks must appear in the PDF in the same order as the view's cells, so the
                // whole sequence is compared, not only the count.
                Assert.Equal(cells, lines.Where(l => l is "✔" or "✘"));
            }
        }
        finally
        {
            Environment.SetEnvironmentVariable("TMPDIR", oldTemp);
            Environment.SetEnvironmentVariable("PATH", oldPath);
            Directory.Delete(temp, true);
        }
    }

    static string Root
    {
        get
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            // Walks up from the test binaries until it reaches a folder that holds DalneVel.sln,
            // and treats that folder as the root.
            while (!File.Exists(Path.Combine(dir.FullName, "DalneVel.sln")))
                dir = dir.Parent;
            return dir.FullName;
        }
    }

    /// <summary>Each page's text (one line per text run), decoded through its fonts' ToUnicode maps, and its size.</summary>
    static List<(string Text, double Width, double Height)> ReadPdf(string path)
    {
        using var document = PdfReader.Open(path, PdfDocumentOpenMode.Import);
        // Parses a captured hex group, so "0041" gives 65.
        int Hex(Group g) => Convert.ToInt32(g.Value, 16);
        return document.Pages.Cast<PdfPage>().Select(page =>
        {
            var maps = new Dictionary<string, Dictionary<int, string>>();
            var fonts = page.Resources.Elements.GetDictionary("/Font");
            foreach (var name in fonts.Elements.Keys)
            {
                var cmap = Encoding.ASCII.GetString(fonts.Elements.GetDictionary(name).Elements.GetDictionary("/ToUnicode").Stream.UnfilteredValue);
                var map = maps[name] = new();
                // Each <start><end><dest> entry maps glyph codes start to end onto consecutive
                // code points from dest; for example, <0003><0005><0041> maps 3, 4 and 5 to A, B
                // and C.
                foreach (Match m in Regex.Matches(cmap, @"<(\w+)><(\w+)><(\w+)>"))
                    for (int glyph = Hex(m.Groups[1]); glyph <= Hex(m.Groups[2]); glyph++)
                        map[glyph] = char.ConvertFromUtf32(Hex(m.Groups[3]) + glyph - Hex(m.Groups[1]));
            }
            var content = Encoding.ASCII.GetString(page.Contents.CreateSingleContent().Stream.UnfilteredValue);
            var text = new StringBuilder();
            string font = null;
            // Walks the content stream in order: a Tf operator switches the current font, and each
            // hex string shown with Tj is decoded four hex digits per glyph with that font's map,
            // so <00030004> gives glyphs 3 and 4. Each run ends its own line.
            foreach (Match m in Regex.Matches(content, @"(/\w+) [\d.]+ Tf|<(\w*)> Tj"))
            {
                if (m.Groups[1].Success)
                    font = m.Groups[1].Value;
                else
                    text.Append(string.Concat(m.Groups[2].Value.Chunk(4).Select(g => maps[font][Convert.ToInt32(new string(g), 16)]))).Append('\n');
            }
            // The page size is in points, the PDF unit.
            return (text.ToString(), page.Width.Point, page.Height.Point);
        }).ToList();
    }
}
