/*
 * Serializable record of one punch: which hand, packet and punch counters, punch type, timing and
 * motion figures, and a Unix timestamp split into seconds and milliseconds. The raw packets are
 * kept alongside, and there is a one-line text form for logging.
 */
using System;

namespace Galnovik.Services.HeadUnit.Data {
    [Serializable]
    public class GOPunch {

        public char Chirality;
        public ushort PacketNumber;
        public ushort HistoricalPunchNumber;
        public PunchTypes PunchType;

        public ushort AttackTimeMS;
        public ushort WithdrawTimeMS;
        public ushort Acceleration;
        public uint Speed;
        public uint Distance;
        public uint UnixTimestamp;
        public ushort TimestampMS;

        public byte[] FirstPacket;
        public byte[] SecondPacket;

        /// <summary>
        /// Stored as one byte, with values starting at 1, so a zero byte matches no named type.
        /// </summary>
        public enum PunchTypes : byte {
            Hook = 1,
            Uppercut,
            Straight,
        }

        public override string ToString() {
            return $"GOPunch: Chirality {Chirality} | Packet Number {PacketNumber} | Punch Number {HistoricalPunchNumber} | Punch Type {PunchType} | AttackMS {AttackTimeMS}" +
                $" | WithdrawMS {WithdrawTimeMS} | Acceleration {Acceleration} | Speed {Speed} | Distance {Distance} | Unix Sec {UnixTimestamp} | Unix MS {TimestampMS}";
        }
    }
}
