/*
 * Holds one fixture property record: a fixture id, a property id and a raw byte value. The record
 * travels as two unsigned 32-bit ids, a 32-bit value length, then the value bytes.
 * PopulateFromBinaryReader fills the struct from a packet of known size, and ToByteArray writes
 * the same layout back out.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using static Weltezo.AvoTalk.AvoTalkLib;

namespace Weltezo.ZenteLio
{
    public struct SFixturePropertyValue
    {

        /// <summary>
        /// Equals the header size, the three 4-byte fields, which is all a record occupies when it
        /// carries no value bytes.
        /// </summary>
        public const int LengthWhenNull = 12;

        private uint fixtureId;
        public uint FixtureId
        {
            get
            {
                return fixtureId;
            }
            set
            {
                this.fixtureId = value;
            }
        }


        private FixtureProperty propertyId;
        public FixtureProperty PropertyId
        {
            get
            {
                return propertyId;
            }
            set
            {
                this.propertyId = value;
            }
        }


        private uint valueSize;
        public uint ValueSize
        {
            get
            {
                return valueSize;
            }
            set
            {
                this.valueSize = value;
            }
        }

        private byte[] propertyValue;
        public byte[] Value
        {
            get
            {
                return this.propertyValue;
            }
            set
            {
                this.propertyValue = value;
                // Keeps ValueSize in step with the array; assigning null throws here, because it
                // reads value.Length.
                this.ValueSize = (uint)value.Length;
            }
        }

        public uint length
        {
            get
            {
                // Header plus value bytes; a 5-byte value gives 17.
                return valueSize + 12;
            }
        }

        public string ValueAsString()
        {
            ASCIIEncoding aeEncoding = new ASCIIEncoding();
            return aeEncoding.GetString(propertyValue, 0, propertyValue.Length);
        }

        public void PopulateFromBinaryReader(BinaryReader reader, int packetSize)
        {
            if (reader == null)
            {
                throw new System.ArgumentNullException("reader");
            }

            long startPos = reader.BaseStream.Position;
            fixtureId = reader.ReadUInt32();
            propertyId = (FixtureProperty)(int)reader.ReadUInt32();
            int encodedSize = reader.ReadInt32();
            // Counts the bytes left in the packet after the 12-byte header. For example, a
            // packetSize of 20 leaves 8, so a declared size of 9 is rejected.
            long remaining = packetSize - (reader.BaseStream.Position - startPos);
            if (encodedSize < 0 || encodedSize > remaining)
            {
                throw new InvalidDataException("Property value size does not fit within the packet.");
            }
            this.ValueSize = (uint)encodedSize;
            this.Value = reader.ReadBytes((int)ValueSize);
            // Jumps to the end of the packet whatever the value length was, skipping trailing
            // bytes so the next read starts at the next record; the stream must support seeking.
            reader.BaseStream.Position = startPos + packetSize;
        }


        public byte[] ToByteArray()
        {
            BinaryWriter writer = new BinaryWriter(new MemoryStream());

            writer.Write(this.FixtureId);
            writer.Write((uint)this.PropertyId);
            // Writes the stored ValueSize rather than Value.Length, so both must agree for the
            // output to read back correctly.
            writer.Write(this.ValueSize);
            writer.Write(this.Value);

            return ((MemoryStream)writer.BaseStream).ToArray();
        }

    }
}
