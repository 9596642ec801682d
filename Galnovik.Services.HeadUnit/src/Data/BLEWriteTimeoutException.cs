/*
 * Timeout exception for a BLE write that can carry the bytes being written and report itself to
 * App Center as a handled error with those bytes attached.
 */
using System;
using Microsoft.AppCenter.Crashes;

namespace Galnovik.Services.HeadUnit.Data {
    public class BLEWriteTimeoutException : TimeoutException {
        public byte[] Payload;

        public BLEWriteTimeoutException() { }

        public BLEWriteTimeoutException(string message, byte[] data) : base(message) {
            this.Payload = data;
        }

        public BLEWriteTimeoutException(string message, Exception innerException) :base(message, innerException) { }

        public void SendToAppCenter() {
            // A null payload is written as the word null; otherwise the bytes appear as
            // hyphen-separated hex pairs, so {0x01, 0xAB} becomes 01-AB.
            ErrorAttachmentLog[] attachments = new ErrorAttachmentLog[] { ErrorAttachmentLog.AttachmentWithText("Payload: " + (Payload == null ? "null" : BitConverter.ToString(Payload)), "BLEWriteTimeoutInfo.txt") };
            Crashes.TrackError(this, null, attachments);
        }
    }
}
