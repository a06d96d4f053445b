using CommunityToolkit.Mvvm.Messaging.Messages;

namespace DalneVel.Messages;

/// <summary>
/// Carries the device's connected state to the connection status views.
/// </summary>
public class DeviceConnectionChangedMessage : ValueChangedMessage<bool>
{
    public DeviceConnectionChangedMessage(bool value) : base(value)
    {
    }
}
