/*
 * Extends the head unit contract with connection state: observables for connection and for the
 * device being in range, and the last connected serial number if any. It adds calls to find a
 * device by pad number and to check range, both cancellable.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Galnovik.Services.HeadUnit.Data;

namespace Galnovik.Services.HeadUnit {
    public interface IHeadUnitTransport : IGalnovikHeadUnit
    {
        IObservable<bool> OnConnected { get; }
        IObservable<bool> OnDeviceInRange { get; }
        bool Connected { get; }
        int? LastConnectedSerialNumber { get; }

        Task<DeviceResponse<IObservable<bool>>> FindGalnovikDevice(int padToConnect, CancellationToken cancellationToken, HeadUnitValues initialValues);
        Task DeviceInRange(CancellationToken cancellationToken);
    }
}
