/*
 * Encodes and validates the two fixed-size binary messages that exchange weather for one board: a
 * 27-byte request and a 31-byte snapshot carrying revision, mode, intensity, wind and auxiliary
 * flags. The encoders write fields in wire order with BinaryWriter, which is little-endian. The
 * readers accept a buffer only when its length is exact, every header field matches, the board
 * Guid equals the expected one and each value is in range; otherwise they return false.
 */
using System;
using System.IO;

namespace TSDynamicWeatherEffects
{
    /// <summary>
    /// Exact wire format of one weather snapshot.
    /// Little-endian, with no platform padding:
    ///
    /// offset size field
    ///    0     4 unsigned magic, little-endian = "TSTW" bytes 54 53 54 57
    ///    4     1 version = 1
    ///    5     1 kind: 1 request, 2 snapshot
    ///    6     1 flags: bit0 snapImmediate (requests write 0)
    ///    7    16 board Guid bytes (Guid.ToByteArray)
    ///   23     4 revision (requests: 0)
    ///   27     1 mode (0–2)                           — snapshots only
    ///   28     1 intensity tier (0–2)
    ///   29     1 wind strength (0–2)
    ///   30     1 auxiliary flags (low four bits)
    /// </summary>
    internal static class WeatherPacket
    {
        public const byte EventCode = 180;
        /// <summary>
        /// A request is 4 header bytes, 3 single bytes, 16 Guid bytes and 4 revision bytes. A
        /// snapshot adds four single bytes, for 31.
        /// </summary>
        public const int RequestBytes = 27;
        public const int SnapshotBytes = 31;
        public const int MaxBytes = SnapshotBytes;

        private const uint Magic = 0x57545354;
        private const byte Version = 1;
        private const byte KindRequest = 1;
        private const byte KindSnapshot = 2;
        private const byte FlagSnapImmediate = 1;

        public static byte[] EncodeRequest(Guid board)
        {
            // Capacity is preset to the exact size, and ToArray still works after the writer
            // closes the stream.
            MemoryStream stream = new MemoryStream(RequestBytes);
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write(Magic);
                writer.Write(Version);
                writer.Write(KindRequest);
                writer.Write((byte)0);
                writer.Write(board.ToByteArray());
                // Requests carry revision 0, which TryReadRequest requires.
                writer.Write(0u);
            }
            return stream.ToArray();
        }

        public static byte[] EncodeSnapshot(Guid board, uint revision, WeatherState state, bool snapImmediate)
        {
            MemoryStream stream = new MemoryStream(SnapshotBytes);
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write(Magic);
                writer.Write(Version);
                writer.Write(KindSnapshot);
                // Only bit 0 is ever set, matching what TryReadSnapshot accepts.
                writer.Write(snapImmediate ? FlagSnapImmediate : (byte)0);
                writer.Write(board.ToByteArray());
                writer.Write(revision);
                writer.Write((byte)state.Mode);
                writer.Write((byte)state.Tier);
                writer.Write((byte)state.Wind);
                writer.Write(state.PackFlags());
            }
            return stream.ToArray();
        }

        public static bool TryReadRequest(byte[] data, Guid expectedBoard)
        {
            // An empty expected board rejects everything, so no packet can match an unset board.
            if (data == null || data.Length != RequestBytes || expectedBoard == Guid.Empty)
                return false;
            using (MemoryStream stream = new MemoryStream(data, false))
            using (BinaryReader reader = new BinaryReader(stream))
            {
                // Requests must have every flag bit zero.
                if (reader.ReadUInt32() != Magic
                    || reader.ReadByte() != Version
                    || reader.ReadByte() != KindRequest
                    || reader.ReadByte() != 0)
                    return false;
                Guid board = new Guid(reader.ReadBytes(16));
                uint revision = reader.ReadUInt32();
                return board == expectedBoard && revision == 0;
            }
        }

        public static bool TryReadSnapshot(byte[] data, Guid expectedBoard,
            out uint revision, out WeatherState state, out bool snapImmediate)
        {
            // Outputs are reset first, so every false return leaves revision 0, the default state
            // and no snap.
            revision = 0;
            state = WeatherState.Default;
            snapImmediate = false;
            if (data == null || data.Length != SnapshotBytes || expectedBoard == Guid.Empty)
                return false;

            using (MemoryStream stream = new MemoryStream(data, false))
            using (BinaryReader reader = new BinaryReader(stream))
            {
                if (reader.ReadUInt32() != Magic
                    || reader.ReadByte() != Version
                    || reader.ReadByte() != KindSnapshot)
                    return false;
                byte flags = reader.ReadByte();
                // Any bit other than snapImmediate rejects the packet.
                if ((flags & ~FlagSnapImmediate) != 0)
                    return false;
                if (new Guid(reader.ReadBytes(16)) != expectedBoard)
                    return false;

                revision = reader.ReadUInt32();
                // Revision 0 is what requests carry, so a snapshot must be non-zero.
                if (revision == 0)
                    return false;

                byte mode = reader.ReadByte();
                byte tier = reader.ReadByte();
                byte wind = reader.ReadByte();
                byte auxiliaryFlags = reader.ReadByte();
                // Each enum byte must be 0 to 2, and only the low four auxiliary bits may be set.
                // Revision is zeroed again because it was already read.
                if (mode > 2
                    || tier > 2
                    || wind > 2
                    || (auxiliaryFlags & ~0x0F) != 0)
                {
                    revision = 0;
                    return false;
                }

                snapImmediate = (flags & FlagSnapImmediate) != 0;
                // The casts only see values 0 to 2 after the range check above.
                state = WeatherState.FromFlags((WeatherKind)mode, (Intensity)tier, (WindStrength)wind,
                    auxiliaryFlags);
                return true;
            }
        }
    }
}
