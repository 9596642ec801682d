/*
 * Lazily creates one BLE transport for head units and one for GO packages, each on first access,
 * and reports connection state for whichever device type the API client is set to.
 * permissionService must be assigned before either transport property is first read, because its
 * value at that moment is passed into the transport's constructor.
 */
using Galnovik.Api.Client;
using Serilog;
using Galnovik.Api.Models.Workouts;
using Microsoft.AppCenter.Crashes;

namespace Galnovik.Services.HeadUnit
{
    public class BluetoothService : IBluetoothService
    {
        public IPermissionService permissionService;
        private IHeadUnitTransport headUnitTransport;
        private IGOTransport goTransport;

        public IHeadUnitTransport HeadUnitTransport
        {
            get
            {
                // Built once and then reused; later changes to permissionService are not passed to
                // an existing transport.
                if (headUnitTransport == null)
                {
                    headUnitTransport = new HeadUnitTransportBLE(permissionService);
                }
                return headUnitTransport;
            }
        }

        public IGOTransport GOTransport
        {
            get
            {
                if (goTransport == null)
                {
                    goTransport = new GOTransportBLE(permissionService);
                }
                return goTransport;
            }
        }

        public bool EitherConnected
        {
            get
            {
                // A GO package counts as connected only when both the left and right units are
                // connected; one side alone gives false.
                if (ApiClientBase.DeviceType == DeviceType.GoPackage)
                    return GOTransport.ConnectedLeft != null && GOTransport.ConnectedRight != null;
                else
                    return HeadUnitTransport.Connected;
            }
        }
            
    }
}
