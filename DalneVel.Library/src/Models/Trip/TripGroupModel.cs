using System.Collections.ObjectModel;

namespace DalneVel.Library.Models.Trip;

/// <summary>
/// The rows of one heading as the trip and certificate views show them.
/// </summary>
public class TripGroupModel
{
    public string Heading { get; set; }

    public ObservableCollection<TripParamModel> Settings { get; set; } = new();

    public ObservableCollection<TripParamModel> Measurements { get; set; } = new();

    public ObservableCollection<TripParamModel> Results { get; set; } = new();

    public List<TripParamModel> AllParameters { get; set; } = new();

    public bool HasSettings => Settings?.Any() == true;

    public bool HasMeasurements => Measurements?.Any() == true;

    public bool HasResults => Results?.Any() == true;

    public bool HasMeasurementsOrResults => HasMeasurements || HasResults;
}
