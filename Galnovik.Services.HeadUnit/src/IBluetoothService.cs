/*
 * Gives access to the head unit and GO transports, and whether either is connected.
 */
using Galnovik.Services.HeadUnit.Firmware;

namespace Galnovik.Services.HeadUnit {
    public interface IBluetoothService {
        IHeadUnitTransport HeadUnitTransport { get; }
        IGOTransport GOTransport { get; }

        bool EitherConnected { get; }
    }
}
