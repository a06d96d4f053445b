/*
 * Checks DeviceModelDetailService against the model files it loads by name. The sample model must
 * report every feature as available and fill its trip, calibration and settings records. Lookup
 * tables must map labels to values in both directions. A missing model must report an error
 * through the callback. The service keeps the loaded configuration, so each query here follows a
 * LoadDeviceConfiguration call on the same instance.
 */
using DalneVel.Library.Service.DeviceInfo;
using Xunit;

namespace DalneVel.Tests.Library;

public class DeviceModelDetailServiceTests
{
    [Fact]
    public void SampleModelLoadsWithEveryFeatureAvailable()
    {
        var service = new DeviceModelDetailService();
        string error = null;
        // The callback is only called with an error, so if error is still null the load succeeded.
        service.LoadDeviceConfiguration("DVR-9000-SAMPLE", e => error = e);

        Assert.Null(error);
        Assert.True(service.IsSettingsAvailable());
        Assert.True(service.IsBOMatrixAvailable());
        Assert.True(service.IsBIMatrixAvailable());
        Assert.True(service.IsMeteringAvailable());
        Assert.True(service.IsEventAvailable());
        Assert.True(service.IsFaultAvailable());
        Assert.True(service.IsResetCountersAvailable());

        Assert.NotEmpty(service.GetTripTestRecord().TripGroupRegAddress.SettingCategory);
        Assert.NotEmpty(service.GetTripRecord().TripGroupRegAddress.SettingCategory);
        Assert.NotEmpty(service.GetCalibrationRecord().TripGroupRegAddress.SettingCategory);
        Assert.Equal(3, service.GetCalibrationPhaseTable().Count);

        // Flattens the categories, their nodes and each node's parameters into one list, so the
        // checks below can find a 4-byte parameter and one marked IsExit anywhere in the tree.
        var parameters = service.GetSettings().SettingCategories.SelectMany(c => c.Node).SelectMany(n => n.Parameters).ToList();
        Assert.Contains(parameters, p => p.DataBytes == 4);
        Assert.Contains(parameters, p => p.IsExit == 1);
    }

    [Fact]
    public void LookupTableGivesLabelAndValue()
    {
        var service = new DeviceModelDetailService();
        // The model name is given here with its .xml extension, while the first test passes it
        // without one.
        service.LoadDeviceConfiguration("DVR-9000-SAMPLE.xml");

        Assert.Equal("Very Inverse", service.ResolveLookupLabel("CurveTable", 1));
        Assert.Equal(3, service.ResolveLookupValue("CurveTable", "Definite Time"));
        Assert.Equal("Y Phase", service.ResolveLookupLabel("calibPhaseTable", 1));
        // A miss is reported differently in each direction: an unknown value gives a null label,
        // and an unknown label gives -1.
        Assert.Null(service.ResolveLookupLabel("CurveTable", 9));
        Assert.Equal(-1, service.ResolveLookupValue("CurveTable", "No Such Curve"));
    }

    [Fact]
    public void MissingModelFileReportsAnError()
    {
        var service = new DeviceModelDetailService();
        string error = null;
        service.LoadDeviceConfiguration("DVM-5000-MOTOR0", e => error = e);

        Assert.NotNull(error);
        // After a failed load, the settings feature reads as unavailable.
        Assert.False(service.IsSettingsAvailable());
    }
}
