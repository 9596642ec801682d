/*
 * Builds 12-byte time-sync messages for a device and paces them with a shared 500 ms timer. As an
 * observer of GATT results, it records the latest device timestamp bytes and the local playback
 * time at which they arrived. As an observable, it gives subscribers the tick count of a timer
 * that starts on the first subscription. After cancellation, ticks are filtered out, and the next
 * result or subscription calls End. End, or OnCompleted, stops the timer and completes the subject
 * once.
 */
using System;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using Plugin.BluetoothLE;

namespace Galnovik.Services.HeadUnit.Data {
    class SyncTimes : IObserver<CharacteristicGattResult>, IObservable<long> {
        readonly Func<uint> getPlaybackTime;
        readonly CancellationToken cancellationToken;

        readonly object syncTimeLock = new object();
        /// <summary>
        /// Starts as four zero bytes, so a message generated before any result carries a zero
        /// device timestamp.
        /// </summary>
        byte[] lastDeviceTimestamp = new byte[4];
        uint lastDeviceTimestampReceived = 0;

        Subject<long> results = new Subject<long>();
        IDisposable timerSubscription = null;
        static readonly TimeSpan syncInterval = TimeSpan.FromMilliseconds(500);

        bool isCompleted = false;

        byte[] lastSentPacket;

        public SyncTimes(Func<uint> getPlaybackTime, CancellationToken cancellationToken) {
            if (getPlaybackTime == null) {
                throw new ArgumentException($"{nameof(SyncTimes)} needs a function to retrieve playback time", nameof(getPlaybackTime));
            }
            
            this.getPlaybackTime = getPlaybackTime;
            this.cancellationToken = cancellationToken;
        }

        bool IsCompleted { get { return isCompleted || cancellationToken.IsCancellationRequested ; } }

        #region IObservable implementation
        public IDisposable Subscribe(IObserver<long> observer) {
            return SetUpSubscription(observer);
        }
        #endregion

        #region IObserver implementation
        public void OnCompleted() {
            End();
        }

        /// <summary>
        /// Errors are ignored and do not end the sync.
        /// </summary>
        public void OnError(Exception error) { }

        public void OnNext(CharacteristicGattResult result) {
            if (IsCompleted) {
                End();
                return;
            }

            lock (syncTimeLock) {
                // The arrival time is sampled inside the lock, so the device bytes and the local
                // time recorded for them change together.
                lastDeviceTimestampReceived = getPlaybackTime();
                lastDeviceTimestamp = result.Data;
            }
        }
        #endregion

        IDisposable SetUpSubscription(IObserver<long> observer) {
            if (IsCompleted) {
                End();
                return Observable.Empty<long>().Subscribe(observer);
            }

            var disposable = results.Subscribe(observer);

            // Only the first subscription starts the timer; later subscribers share the same
            // subject and tick count.
            if (timerSubscription == null) {
                // The first tick comes 500 ms after subscribing and then every 500 ms, with values
                // 0, 1, 2 and so on.
                timerSubscription = Observable.Timer(syncInterval, syncInterval).Where((x) => !IsCompleted).Subscribe(results);
            }

            return disposable;
        }

        /// <summary>
        /// Layout: bytes 0–3 hold the device's last timestamp as received, bytes 4–7 the local
        /// playback time when it arrived, and bytes 8–11 the current local playback time, both
        /// little-endian. Returns null instead of a repeat. When check is true, the message is not
        /// remembered as sent.
        /// </summary>
        public byte[] GenerateSyncMessage(bool check) {
            byte[] lastDevicePuckTimestamp;
            uint lastDevicePhoneTimestamp;
            lock (syncTimeLock) {
                lastDevicePuckTimestamp = lastDeviceTimestamp;
                lastDevicePhoneTimestamp = lastDeviceTimestampReceived;
            }

            #region Byte Transfer
            byte[] message = new byte[12];

            for (int i = 0; i < 4; i++) {
                // Only the first four bytes of the device data are copied.
                message[i] = lastDevicePuckTimestamp[i];
            }

            byte[] phoneTimeOfPuck = EndiannessHandler.GetBytesLittleEndian(lastDevicePhoneTimestamp);
            for (int i = 0; i < 4; i++) {
                // A shorter byte array is padded with zeros up to four bytes.
                if (i < phoneTimeOfPuck.Length) {
                    message[i + 4] = phoneTimeOfPuck[i];
                } else {
                    message[i + 4] = 0;
                }
            }

            byte[] phoneCurrentTime = EndiannessHandler.GetBytesLittleEndian(getPlaybackTime());
            for (int i = 0; i < 4; i++) {
                if (i < phoneCurrentTime.Length) {
                    message[i + 8] = phoneCurrentTime[i];
                } else {
                    message[i + 8] = 0;
                }
            }
            #endregion

            #region Check For Duplicates and Garbage Values
            // The message is a duplicate when bytes 4–7 equal bytes 8–11, meaning the playback
            // time has not moved since the device timestamp arrived. It is also a duplicate when
            // the whole message equals the last one sent.
            bool isDuplicate = true;
            for (int i = 0; i < 4; i++) {
                if (message[i + 4] != message[i + 8]) {
                    isDuplicate = false;
                    break;
                }
            }
            if (!isDuplicate && lastSentPacket != null) {
                //Checks if previous sent packet is the same as the new one.
                isDuplicate = true;
                for (int i = 0; i < message.Length; i++) {
                    if (message[i] != lastSentPacket[i]) {
                        isDuplicate = false;
                        break;
                    }
                }
            }
            #endregion

            if (!isDuplicate) {
                if (!check) {
                    // Because a check call does not update lastSentPacket, a later real call with
                    // the same bytes still returns them.
                    lastSentPacket = message;
                }
                return message;
            }

            return null;
        }

        void End() {
            lock (syncTimeLock) {
                // Guards against a second run, so the timer is disposed once and the subject
                // completed once.
                if (isCompleted) { return; }
                isCompleted = true;
                timerSubscription?.Dispose();
                timerSubscription = null;
                results?.OnCompleted();
            }
        }
    }
}
