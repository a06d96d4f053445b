/*
 * Turns the current setting parameters, active group and optional BO/BI matrix values into a
 * settings file object and writes it as XML to a path the caller chose. The site name comes from
 * the shared SelectedDeviceContext rather than from the arguments.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using DalneVel.Library.Models.Setting;
using DalneVel.Library.Models.Common;
using DalneVel.Library.Helper;
using DalneVel.Library.Context;

namespace DalneVel.Library.Service.FileServices;

public class SettingsSaveService
{
    private readonly IFileSavePickerService _fileSavePicker;

    public SettingsSaveService(IFileSavePickerService fileSavePicker)
    {
        _fileSavePicker = fileSavePicker;
    }

    public async Task SaveSettingsFileAsync(string relayXmlPath, string modelName, string savePath, List<SettingParameter> settingParameters, int activeGroup, List<BoMatrixValueModel>? boMatrixValues = null, List<BiMatrixValueModel>? biMatrixValues = null)
    {
        // A parameter with no SelectedValue is written with an empty string, so every entry
        // carries a value.
        var paramValueList = settingParameters.Select(p => new ParamterValueModel
        {
            Address = p.Address,
            ParameterName = p.ParameterName,
            Value = p.SelectedValue ?? string.Empty
        }).ToList();

        // Null matrix lists are replaced with empty ones, and the model name also fills DbName.
        var settingsFile = new SettingsFileHandling
        {
            SiteName = SelectedDeviceContext.SiteName,
            ModelName = modelName,
            DbName = modelName,
            ParamValueList = paramValueList,
            ActiveGroup = activeGroup,
            BOMatrixValues = boMatrixValues ?? new List<BoMatrixValueModel>(),
            BIMatrixValues = biMatrixValues ?? new List<BiMatrixValueModel>()
        };
        

        XmlHelper.SaveToFile(savePath, settingsFile);
    }
}
