namespace Galnovik.Services.HeadUnit.Data {
    public class DeviceResponse {
        /// <summary>
        /// The view models name the same states in their own words: Ready and OK are Success, a
        /// request (server) failure is Fail, a device response failure is Disconnected.
        /// </summary>
        public enum States {
            Success,
            Fail,
            Disconnected,
            Ready = Success,
            OK = Success,
            RequestFailure = Fail,
            AssetTransferError = Fail,
            ResponseFailure = Disconnected,
            GATT_Error = Disconnected,
        }

        /// <summary>
        /// Each access creates a new instance, so compare State rather than references.
        /// </summary>
        public static DeviceResponse Disconnected => new DeviceResponse(DeviceResponse.States.Disconnected);

        public readonly States State;

        public DeviceResponse(States state) {
            State = state;
        }
    }

    public class DeviceResponse<T> : DeviceResponse {
        public readonly T Info;
        /// <summary>
        /// Hides the base property so that generic callers get a typed result whose Info is
        /// default(T).
        /// </summary>
        public static new DeviceResponse<T> Disconnected => new DeviceResponse<T>(DeviceResponse.States.Disconnected, default(T));

        public DeviceResponse(States state, T info) : base(state) {
            Info = info;
        }
    }
}
