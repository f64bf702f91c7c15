namespace Licensing.Interfaces;

/// <summary>
/// Gives the identifier of the device that licences are bound to.
/// </summary>
public interface IDeviceIdentifier
{
    string GetDeviceId();
}
