namespace Galnovik.Services.HeadUnit.Data {
    public class DeviceResponse {
        public enum States {
            Success,
            Fail,
            Disconnected,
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
