// Stand-in (Modbus replacement library): the masters ModbusCommunicationManager creates (TCP, RTU, ASCII) with the
// function codes its SecureModbusMaster calls; each builds the request PDU and checks the reply.
using System;
using System.IO;
using System.Linq;
using Modbus.IO;

namespace Modbus.Device
{
    /// <summary>
    /// Turns each master call into a Modbus request PDU, which is the function code followed by
    /// big-endian 16-bit words, and passes it to the transport's Execute with a check for the
    /// reply, then unpacks the reply's data bytes. Read replies must carry exactly the byte count
    /// needed for the points asked, and bits are unpacked least significant first. Write replies
    /// must echo the address and the value or point count. The two factory classes differ only in
    /// the transport they wrap.
    /// </summary>
    public interface IModbusMaster : IDisposable
    {
        ModbusTransport Transport { get; }
        bool[] ReadCoils(byte slaveAddress, ushort startAddress, ushort numberOfPoints);
        bool[] ReadInputs(byte slaveAddress, ushort startAddress, ushort numberOfPoints);
        ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints);
        ushort[] ReadInputRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints);
        void WriteSingleCoil(byte slaveAddress, ushort coilAddress, bool value);
        void WriteSingleRegister(byte slaveAddress, ushort registerAddress, ushort value);
        void WriteMultipleRegisters(byte slaveAddress, ushort startAddress, ushort[] data);
        void WriteMultipleCoils(byte slaveAddress, ushort startAddress, bool[] data);
        ushort[] ReadWriteMultipleRegisters(byte slaveAddress, ushort startReadAddress, ushort numberOfPointsToRead,
            ushort startWriteAddress, ushort[] writeData);
    }

    public abstract class ModbusMaster : IModbusMaster
    {
        internal ModbusMaster(ModbusTransport transport)
        {
            Transport = transport;
        }

        public ModbusTransport Transport { get; }

        /// <summary>
        /// Unlike NModbus, which throws an ArgumentException when numberOfPoints lies outside the
        /// protocol's limit, these calls send any count unchecked, including zero.
        /// </summary>
        public bool[] ReadCoils(byte slaveAddress, ushort startAddress, ushort numberOfPoints) =>
            ReadBits(slaveAddress, 1, startAddress, numberOfPoints);

        public bool[] ReadInputs(byte slaveAddress, ushort startAddress, ushort numberOfPoints) =>
            ReadBits(slaveAddress, 2, startAddress, numberOfPoints);

        public ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints) =>
            ReadRegisters(slaveAddress, Pdu(3, startAddress, numberOfPoints), numberOfPoints);

        public ushort[] ReadInputRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints) =>
            ReadRegisters(slaveAddress, Pdu(4, startAddress, numberOfPoints), numberOfPoints);

        public ushort[] ReadWriteMultipleRegisters(byte slaveAddress, ushort startReadAddress,
            ushort numberOfPointsToRead, ushort startWriteAddress, ushort[] writeData)
        {
            var request = Pdu(23, startReadAddress, numberOfPointsToRead, startWriteAddress, (ushort)writeData.Length)
                .Append((byte)(writeData.Length * 2)).Concat(Words(writeData)).ToArray();
            return ReadRegisters(slaveAddress, request, numberOfPointsToRead);
        }

        public void WriteSingleCoil(byte slaveAddress, ushort coilAddress, bool value) =>
            WriteSingle(slaveAddress, 5, coilAddress, value ? (ushort)0xFF00 : (ushort)0);

        public void WriteSingleRegister(byte slaveAddress, ushort registerAddress, ushort value) =>
            WriteSingle(slaveAddress, 6, registerAddress, value);

        public void WriteMultipleRegisters(byte slaveAddress, ushort startAddress, ushort[] data) =>
            WriteMultiple(slaveAddress, 16, startAddress, data.Length, Words(data));

        public void WriteMultipleCoils(byte slaveAddress, ushort startAddress, bool[] data)
        {
            var packed = new byte[(data.Length + 7) / 8];
            for (var i = 0; i < data.Length; i++)
                if (data[i]) packed[i / 8] |= (byte)(1 << i % 8);
            WriteMultiple(slaveAddress, 15, startAddress, data.Length, packed);
        }

        public void Dispose()
        {
            Transport.Dispose();
        }

        private static byte[] Pdu(byte functionCode, params ushort[] words) =>
            new[] { functionCode }.Concat(Words(words)).ToArray();

        private static byte[] Words(ushort[] words) =>
            words.SelectMany(w => new[] { (byte)(w >> 8), (byte)w }).ToArray();

        private static ushort Word(byte[] data, int index) => (ushort)(data[index] << 8 | data[index + 1]);

        private static void CheckByteCount(byte[] reply, int expected)
        {
            if (reply[1] != expected)
                throw new IOException($"Unexpected byte count. Expected {expected}, received {reply[1]}.");
            if (reply.Length < 2 + expected) throw new IOException("Response too short.");
        }

        private bool[] ReadBits(byte slave, byte functionCode, ushort startAddress, ushort numberOfPoints)
        {
            var reply = Transport.Execute(slave, Pdu(functionCode, startAddress, numberOfPoints),
                r => CheckByteCount(r, (numberOfPoints + 7) / 8));
            return Enumerable.Range(0, numberOfPoints).Select(i => (reply[2 + i / 8] >> i % 8 & 1) == 1).ToArray();
        }

        private ushort[] ReadRegisters(byte slave, byte[] request, ushort numberOfPoints)
        {
            var reply = Transport.Execute(slave, request, r => CheckByteCount(r, numberOfPoints * 2));
            return Enumerable.Range(0, numberOfPoints).Select(i => Word(reply, 2 + i * 2)).ToArray();
        }

        private void WriteSingle(byte slave, byte functionCode, ushort address, ushort value)
        {
            Transport.Execute(slave, Pdu(functionCode, address, value), r => CheckEcho(r, address, "value", value));
        }

        private void WriteMultiple(byte slave, byte functionCode, ushort startAddress, int count, byte[] data)
        {
            var request = Pdu(functionCode, startAddress, (ushort)count).Append((byte)data.Length).Concat(data).ToArray();
            Transport.Execute(slave, request, r => CheckEcho(r, startAddress, "number of points", (ushort)count));
        }

        private static void CheckEcho(byte[] reply, ushort address, string what, ushort expected)
        {
            if (reply.Length < 5) throw new IOException("Response too short.");
            if (Word(reply, 1) != address)
                throw new IOException($"Unexpected start address in response. Expected {address}, received {Word(reply, 1)}.");
            if (Word(reply, 3) != expected)
                throw new IOException($"Unexpected {what} in response. Expected {expected}, received {Word(reply, 3)}.");
        }
    }

    public class ModbusIpMaster : ModbusMaster
    {
        private ModbusIpMaster(ModbusTransport transport) : base(transport)
        {
        }

        public static ModbusIpMaster CreateIp(IStreamResource streamResource) =>
            new ModbusIpMaster(new ModbusIpTransport(streamResource));
    }

    public class ModbusSerialMaster : ModbusMaster
    {
        private ModbusSerialMaster(ModbusTransport transport) : base(transport)
        {
        }

        public static ModbusSerialMaster CreateRtu(IStreamResource streamResource) =>
            new ModbusSerialMaster(new ModbusRtuTransport(streamResource));

        public static ModbusSerialMaster CreateAscii(IStreamResource streamResource) =>
            new ModbusSerialMaster(new ModbusAsciiTransport(streamResource));
    }
}
