namespace velreza.Infrastructure
{
    /// <summary>
    /// The platform's answer to whether the phone's OS is too old for the app to run well; the
    /// platform project registers the implementation.
    /// </summary>
    public interface IDeviceVersion
    {
        bool IsLegacyDevice();
    }
}
