/*
 * Settings and measurements get the plain parameter card; results get the editable card wired to
 * this view's resources and handlers.
 */
using DalneVel.Views.MasterView;

namespace DalneVel.Views.CalibrationCertificateView;

public partial class CalibrationCertificateView
{
    private object LoadSettingItemTemplate() => TripItemTemplates.Parameter();

    private object LoadMeasurementItemTemplate() => TripItemTemplates.Parameter();

    private object LoadResultItemTemplate() => TripItemTemplates.Result(Resources, OnUserValueChanged, OnUserValueUnfocused);
}
