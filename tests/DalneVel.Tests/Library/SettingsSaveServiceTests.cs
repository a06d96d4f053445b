/*
 * Saves a settings file for the sample model to a unique temp path through SettingsSaveService,
 * then reads it back with XmlHelper. It checks the site, model, active group, every parameter
 * value and the BO matrix entry. The site name is taken from the static SelectedDeviceContext, so
 * it is set before the save.
 */
using DalneVel.Library.Context;
using DalneVel.Library.Helper;
using DalneVel.Library.Models.Common;
using DalneVel.Library.Models.Setting;
using DalneVel.Library.Service.DeviceInfo;
using DalneVel.Library.Service.FileServices;
using Xunit;

namespace DalneVel.Tests.Library;

public class SettingsSaveServiceTests
{
    [Fact]
    public async Task SavedSettingsFileReadsBack()
    {
        var detail = new DeviceModelDetailService();
        detail.LoadDeviceConfiguration("DVR-9000-SAMPLE");
        var parameters = detail.GetSettings().SettingCategories.SelectMany(c => c.Node).SelectMany(n => n.Parameters).ToList();
        // Only the first two parameters get values; the third, at address 258, is left unset and
        // is expected back as an empty string.
        parameters[0].SelectedValue = "1.5";
        parameters[1].SelectedValue = "Very Inverse";

        SelectedDeviceContext.SiteName = "Substation A";
        // A GUID in the file name keeps runs from colliding, and the finally block deletes the
        // file however the asserts turn out.
        var path = Path.Combine(Path.GetTempPath(), $"settings-{Guid.NewGuid():N}.xml");
        try
        {
            await new SettingsSaveService(new FileSavePickerService()).SaveSettingsFileAsync(
                "DVR-9000-SAMPLE.xml", "DVR-9000-SAMPLE", path, parameters, 1,
                new List<BoMatrixValueModel> { new() { Address = 768, ParameterName = "I> Trip", Value = 5 } });

            var file = XmlHelper.DeserializeXmlFile<SettingsFileHandling>(path, out var error);

            Assert.Null(error);
            Assert.Equal("Substation A", file.SiteName);
            Assert.Equal("DVR-9000-SAMPLE", file.ModelName);
            Assert.Equal(1, file.ActiveGroup);
            Assert.Equal(parameters.Count, file.ParamValueList.Count);
            Assert.Equal("1.5", file.ParamValueList.Single(p => p.Address == 256).Value);
            Assert.Equal("Very Inverse", file.ParamValueList.Single(p => p.Address == 257).Value);
            Assert.Equal(string.Empty, file.ParamValueList.Single(p => p.Address == 258).Value);
            Assert.Equal(5, file.BOMatrixValues.Single().Value);
            // No BI matrix values are passed to the save, so the file carries an empty BI list.
            Assert.Empty(file.BIMatrixValues);
        }
        finally
        {
            File.Delete(path);
        }
    }
}
