/*
 * Talks Modbus RTU over a serial port. Each public read or write builds a request frame (slave
 * address, function byte, big-endian fields, CRC-16), sends it through SendDataMethod, then polls
 * BytesToRead in short sleeps until enough bytes arrive or the poll count runs out. A reply is
 * accepted when its first two bytes match the request, and is then decoded by ParseBits or
 * ParseRegisters. Every exchange holds the shared Lock so calls on one instance do not interleave.
 * Alarm records the outcome, and caught errors are written to the console instead of being thrown,
 * so reads return empty results and writes simply return.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading;

namespace PLC.Communication.Modbus
{
    public partial class ModbusRTU : SerialPort
    {
        /// <summary>
        /// Pause after every write in SendDataMethod before the caller starts polling; being a
        /// byte, it can never exceed 255.
        /// </summary>
        public const byte SlaveWaitMilliseconds = 5;    // 단위: ms
        /// <summary>
        /// Used as a number of poll iterations, not as a SerialPort ReadTimeout; each idle
        /// iteration sleeps 1 ms.
        /// </summary>
        public const int DefaultTimeout = 1000;
        /// <summary>
        /// Static, so one value is shared by every instance in the process.
        /// </summary>
        public static bool Simulation = false;
        /// <summary>
        /// Set false after a reply whose address and function match. Set true after a mismatched
        /// read reply or any caught exception. Left as it was when polling times out.
        /// </summary>
        public bool Alarm = false;
        /// <summary>
        /// Held by every public read and write for the whole request and reply. Each constructor
        /// creates it, and a null here would make those lock statements throw.
        /// </summary>
        public object Lock;

        /// <summary>
        /// Uses 9600 baud, no parity, 8 data bits and one stop bit. The port is not opened here;
        /// SendDataMethod opens it on first use.
        /// </summary>
        public ModbusRTU(string portName) : base(portName, 9600, Parity.None, 8, StopBits.One)
        {
            this.Lock = new object();
            // Only affects SerialPort's line-based methods; the Modbus frames below are binary and
            // go through Read and Write.
            this.NewLine = "\n";
            this.PortName = portName;
            // The same baud rate passed to the base constructor.
            this.BaudRate = 9600;
            this.Parity = Parity.None;
            this.DataBits = 8;
            this.StopBits = StopBits.One;
        }

        /// <summary>
        /// Each overload fixes what it does not take to the same defaults: no parity, 8 data bits,
        /// one stop bit.
        /// </summary>
        public ModbusRTU(string portName, int baudRate) : base(portName, baudRate, Parity.None, 8, StopBits.One)
        {
            this.Lock = new object();
            this.NewLine = "\n";
            this.PortName = portName;
            this.BaudRate = baudRate;
            this.Parity = Parity.None;
            this.DataBits = 8;
            this.StopBits = StopBits.One;
        }

        public ModbusRTU(string portName, int baudRate, Parity parity) : base(portName, baudRate, parity, 8, StopBits.One)
        {
            this.Lock = new object();
            this.NewLine = "\n";
            this.PortName = portName;
            this.BaudRate = baudRate;
            this.Parity = parity;
            this.DataBits = 8;
            this.StopBits = StopBits.One;
        }

        public ModbusRTU(string portName, int baudRate, Parity parity, int dataBits) : base(portName, baudRate, parity, dataBits, StopBits.One)
        {
            this.Lock = new object();
            this.NewLine = "\n";
            this.PortName = portName;
            this.BaudRate = baudRate;
            this.Parity = parity;
            this.DataBits = dataBits;
            this.StopBits = StopBits.One;
        }

        /// <summary>
        /// The fullest overload; the body reapplies the values given to the base constructor and
        /// adds the Lock object.
        /// </summary>
        public ModbusRTU(string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits) : base(portName, baudRate, parity, dataBits, stopBits)
        {
            this.Lock = new object();
            this.NewLine = "\n";
            this.PortName = portName;
            this.BaudRate = baudRate;
            this.Parity = parity;
            this.DataBits = dataBits;
            this.StopBits = stopBits;
        }

        /// <summary>
        /// Takes no lock itself; the public read and write methods call it while holding Lock, so a
        /// direct caller can interleave with them.
        /// </summary>
        public void SendDataMethod(byte[] data)
        {
            // Open throws if the port is missing or busy; inside the callers' try blocks that
            // becomes Alarm = true and an empty result.
            if (!base.IsOpen)
            {
                this.Open();
            }
            // Discards whatever is already buffered, such as CRC bytes left from an earlier reply.
            // Without this, old bytes could meet the poll threshold and be compared as if they
            // answered this request.
            if (base.BytesToRead > 0)
            {
                byte[] buffer = new byte[base.BytesToRead];
                this.Read(buffer, 0, buffer.Length);
            }
            this.Write(data, 0, data.Length);
            Thread.Sleep(SlaveWaitMilliseconds);
        }

        /// <summary>
        /// Compares only the slave address and function byte. A Modbus exception reply carries the
        /// function byte with its high bit set, so it fails here. Callers make sure at least two
        /// bytes are present, as index 1 is read without a length check.
        /// </summary>
        private bool CheckResponse(byte[] request, byte[] response)
        {
            if (request[0] != response[0])
            {
                return false;
            }
            if (request[1] != response[1])
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns coil states as bits. The result holds whole bytes from the reply, so it can be
        /// longer than numberOfPoints.
        /// </summary>
        public BitArray ReadCoils(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            lock (this.Lock)
            {
                try
                {
                    // For example, slave 1, start 0, 10 coils gives the 8-byte frame with address,
                    // function, 00 00, 00 0A and the CRC.
                    byte[] data = BuildReadRequest(slaveAddress, ReadFunctionCode.READ_COILS, startAddress, numberOfPoints);
                    this.SendDataMethod(data);
                    // Up to DefaultTimeout (1000) polls with about 1 ms sleeps, so this waits roughly
                    // one second or more. A timeout returns an empty BitArray and leaves Alarm
                    // unchanged.
                    for (int i = 0; i < DefaultTimeout; i++)
                    {
                        // Header is address, function and byte count, plus one data byte per 8
                        // points rounded up: 10 coils gives 10+7=17, 17/8=2, plus 3 = 5 bytes. The
                        // two CRC bytes are not counted, so reading can start before they arrive;
                        // late ones are dropped by the next send.
                        if (base.BytesToRead >= (((numberOfPoints + 7) / 8) + 3))
                        {
                            // Reads everything buffered at that moment, which may be more than the
                            // threshold.
                            byte[] response = new byte[base.BytesToRead];
                            this.Read(response, 0, response.Length);
                            // An exception reply or another slave's answer sets Alarm, as in
                            // the register reads.
                            if (CheckResponse(data, response))
                            {
                                // With 10 coils the reply has 2 data bytes, so the BitArray has 16
                                // bits and bits 10 to 15 are padding.
                                BitArray array = ParseBits(response);
                                this.Alarm = false;
                                return array;
                            }
                            this.Alarm = true;
                            return new BitArray(0);
                        }
                        Thread.Sleep(1);
                    }
                    return new BitArray(0);
                }
                catch (Exception exception)
                {
                    // Reached from Open, Read or Write failures, or an index error while parsing a
                    // short reply.
                    Console.WriteLine(exception.ToString());
                    Console.WriteLine("ReadCoils에서 에러 발생\n통신이 끊겼는지, 보드상태 또는 연결상태가 이상한지 점검하세요.");
                    this.Alarm = true;
                    return new BitArray(0);
                }
            }
        }

        /// <summary>
        /// Same exchange as ReadCoils with the discrete-inputs function byte, so the same threshold
        /// and padding rules apply.
        /// </summary>
        public BitArray ReadInputs(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            lock (this.Lock)
            {
                try
                {
                    byte[] data = BuildReadRequest(slaveAddress, ReadFunctionCode.READ_DISCRETE_INPUTS, startAddress, numberOfPoints);
                    this.SendDataMethod(data);
                    for (int i = 0; i < DefaultTimeout; i++)
                    {
                        // Same byte count as ReadCoils: 20 inputs gives (27/8)+3 = 6 bytes.
                        if (base.BytesToRead >= (((numberOfPoints + 7) / 8) + 3))
                        {
                            byte[] response = new byte[base.BytesToRead];
                            this.Read(response, 0, response.Length);
                            // An exception reply or another slave's answer sets Alarm, as in
                            // the register reads.
                            if (CheckResponse(data, response))
                            {
                                BitArray array = ParseBits(response);
                                this.Alarm = false;
                                return array;
                            }
                            this.Alarm = true;
                            return new BitArray(0);
                        }
                        Thread.Sleep(1);
                    }
                    return new BitArray(0);
                }
                catch (Exception exception)
                {
                    Console.WriteLine(exception.ToString());
                    Console.WriteLine("ReadInputs에서 에러 발생\n통신이 끊겼는지, 보드상태 또는 연결상태가 이상한지 점검하세요.");
                    this.Alarm = true;
                    return new BitArray(0);
                }
            }
        }

        /// <summary>
        /// Returns one ushort per register; a timeout returns an empty array with Alarm left
        /// unchanged.
        /// </summary>
        public ushort[] ReadInputRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            lock (this.Lock)
            {
                try
                {
                    byte[] data = BuildReadRequest(slaveAddress, ReadFunctionCode.READ_INPUT_REGISTERS, startAddress, numberOfPoints);
                    this.SendDataMethod(data);
                    for (int i = 0; i < DefaultTimeout; i++)
                    {
                        // Two data bytes per register plus the 3-byte header: 3 registers need
                        // 3*2+3 = 9 bytes before the reply is read.
                        if (base.BytesToRead >= ((numberOfPoints * 2) + 3))
                        {
                            byte[] response = new byte[base.BytesToRead];
                            this.Read(response, 0, response.Length);
                            if (CheckResponse(data, response))
                            {
                                // The number of values comes from the byte count in the reply, not
                                // from numberOfPoints.
                                List<ushort> list = ParseRegisters(response);
                                this.Alarm = false;
                                return list.ToArray();
                            }
                            this.Alarm = true;
                            return new ushort[0];
                        }
                        Thread.Sleep(1);
                    }
                    return new ushort[0];
                }
                catch (Exception exception)
                {
                    Console.WriteLine(exception.ToString());
                    Console.WriteLine("ReadInputRegisters에서 에러 발생\n통신이 끊겼는지, 보드상태 또는 연결상태가 이상한지 점검하세요.");
                    this.Alarm = true;
                    return new ushort[0];
                }
            }
        }

        /// <summary>
        /// Same exchange as ReadInputRegisters with the holding-registers function byte.
        /// </summary>
        public ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            lock (this.Lock)
            {
                try
                {
                    byte[] data = BuildReadRequest(slaveAddress, ReadFunctionCode.READ_HOLDING_REGISTERS, startAddress, numberOfPoints);
                    this.SendDataMethod(data);
                    for (int i = 0; i < DefaultTimeout; i++)
                    {
                        if (base.BytesToRead >= ((numberOfPoints * 2) + 3))
                        {
                            byte[] response = new byte[base.BytesToRead];
                            this.Read(response, 0, response.Length);
                            if (CheckResponse(data, response))
                            {
                                List<ushort> list = ParseRegisters(response);
                                this.Alarm = false;
                                return list.ToArray();
                            }
                            this.Alarm = true;
                            return new ushort[0];
                        }
                        Thread.Sleep(1);
                    }
                    return new ushort[0];
                }
                catch (Exception exception)
                {
                    Console.WriteLine(exception.ToString());
                    Console.WriteLine("ReadInputRegisters에서 에러 발생\n통신이 끊겼는지, 보드상태 또는 연결상태가 이상한지 점검하세요.");
                    this.Alarm = true;
                    return new ushort[0];
                }
            }
        }

        /// <summary>
        /// The slave answers a write by echoing it; success is judged only by its first two bytes.
        /// </summary>
        public void WriteSingleCoil(byte slaveAddress, ushort startAddress, bool value)
        {
            lock (this.Lock)
            {
                try
                {
                    byte[] data = CreateWriteSingleCoilFrame(slaveAddress, startAddress, value);
                    this.SendDataMethod(data);
                    for (int i = 0; i < DefaultTimeout; i++)
                    {
                        // The echo is 8 bytes, but two are enough to check. Bytes still on the way
                        // are dropped by the drain in the next SendDataMethod.
                        if (base.BytesToRead > 1)
                        {
                            byte[] response = new byte[base.BytesToRead];
                            this.Read(response, 0, response.Length);
                            // On a mismatch the loop goes straight to the next poll without
                            // sleeping, so repeated wrong bytes use up iterations quickly. A
                            // timeout returns silently.
                            if (CheckResponse(data, response))
                            {
                                this.Alarm = false;
                                return;
                            }
                        }
                        else
                        {
                            Thread.Sleep(1);
                        }
                    }
                }
                catch (Exception exception)
                {
                    Console.WriteLine(exception.ToString());
                    Console.WriteLine("ReadCoils에서 에러 발생\n통신이 끊겼는지, 보드상태 또는 연결상태가 이상한지 점검하세요.");
                    this.Alarm = true;
                }
            }
        }

        /// <summary>
        /// Writes a run of coils starting at startAddress, one coil per array element.
        /// </summary>
        public void WriteMultipleCoils(byte slaveAddress, ushort startAddress, bool[] data)
        {
            lock (this.Lock)
            {
                try
                {
                    // Frame building is inside the try, so more than 32767 coils throws
                    // OverflowException from the count conversion and ends as Alarm = true before
                    // anything is sent.
                    byte[] headerData = CreateWriteMultipleCoilsFrame(slaveAddress, startAddress, data);
                    this.SendDataMethod(headerData);
                    for (int i = 0; i < DefaultTimeout; i++)
                    {
                        // Two buffered bytes, the address and function that CheckResponse reads,
                        // trigger a read. If they do not match, the loop keeps polling until the
                        // 1000 tries run out.
                        if (base.BytesToRead > 1)
                        {
                            byte[] response = new byte[base.BytesToRead];
                            this.Read(response, 0, response.Length);
                            if (CheckResponse(headerData, response))
                            {
                                this.Alarm = false;
                                return;
                            }
                        }
                        else
                        {
                            Thread.Sleep(1);
                        }
                    }
                }
                catch (Exception exception)
                {
                    Console.WriteLine(exception.ToString());
                    Console.WriteLine("ReadCoils에서 에러 발생\n통신이 끊겼는지, 보드상태 또는 연결상태가 이상한지 점검하세요.");
                    this.Alarm = true;
                }
            }
        }

        /// <summary>
        /// Same echo check and timeout behaviour as WriteSingleCoil, for one 16-bit register.
        /// </summary>
        public void WriteSingleRegister(byte slaveAddress, ushort startAddress, ushort value)
        {
            lock (this.Lock)
            {
                try
                {
                    byte[] data = CreateWriteSingleRegisterFrame(slaveAddress, startAddress, value);
                    this.SendDataMethod(data);
                    for (int i = 0; i < DefaultTimeout; i++)
                    {
                        if (base.BytesToRead > 1)
                        {
                            byte[] response = new byte[base.BytesToRead];
                            this.Read(response, 0, response.Length);
                            if (CheckResponse(data, response))
                            {
                                this.Alarm = false;
                                return;
                            }
                        }
                        else
                        {
                            Thread.Sleep(1);
                        }
                    }
                }
                catch (Exception exception)
                {
                    Console.WriteLine(exception.ToString());
                    Console.WriteLine("ReadHoldingRegisters에서 에러 발생\n통신이 끊겼는지, 보드상태 또는 연결상태가 이상한지 점검하세요.");
                    this.Alarm = true;
                }
            }
        }

        /// <summary>
        /// Writes consecutive registers starting at startAddress.
        /// </summary>
        public void WriteMultipleRegisters(byte slaveAddress, ushort startAddress, ushort[] data)
        {
            lock (this.Lock)
            {
                try
                {
                    // More than 127 registers makes the byte count exceed 255; Convert.ToByte then
                    // throws, and the catch below sets Alarm before sending.
                    byte[] headerData = CreateWriteMultipleRegistersFrame(slaveAddress, startAddress, data);
                    this.SendDataMethod(headerData);
                    for (int i = 0; i < DefaultTimeout; i++)
                    {
                        if (base.BytesToRead > 1)
                        {
                            byte[] response = new byte[base.BytesToRead];
                            this.Read(response, 0, response.Length);
                            if (CheckResponse(headerData, response))
                            {
                                this.Alarm = false;
                                return;
                            }
                        }
                        else
                        {
                            Thread.Sleep(1);
                        }
                    }
                }
                catch (Exception exception)
                {
                    Console.WriteLine(exception.ToString());
                    Console.WriteLine("ReadHoldingRegisters에서 에러 발생\n통신이 끊겼는지, 보드상태 또는 연결상태가 이상한지 점검하세요.");
                    this.Alarm = true;
                }
            }
        }

        /// <summary>
        /// Kept as a thin wrapper so read requests go through one place; the frame layout is in
        /// CreateReadFrame.
        /// </summary>
        private static byte[] BuildReadRequest(byte slaveAddress, ReadFunctionCode functionCode, ushort startAddress, ushort numberOfPoints)
        {
            return CreateReadFrame(slaveAddress, functionCode, startAddress, numberOfPoints);
        }

        /// <summary>
        /// Picks a frame builder by function code. value must have the matching type (bool, a
        /// ushort-convertible number, bool sequence or ushort sequence), or the cast throws
        /// InvalidCastException.
        /// </summary>
        private static byte[] BuildWriteRequest(byte slaveAddress, WriteFunctionCode functionCode, ushort startAddress, object value)
        {
            switch (functionCode)
            {
                case WriteFunctionCode.WRITE_SINGLE_COIL:
                    return CreateWriteSingleCoilFrame(slaveAddress, startAddress, (bool)value);

                case WriteFunctionCode.WRITE_SINGLE_REGISTER:
                    // Convert.ToUInt16 accepts other numeric types but throws OverflowException
                    // for values outside 0 to 65535.
                    return CreateWriteSingleRegisterFrame(slaveAddress, startAddress, Convert.ToUInt16(value));

                case WriteFunctionCode.WRITE_MULTIPLE_COILS:
                    return CreateWriteMultipleCoilsFrame(slaveAddress, startAddress, (IEnumerable<bool>)value);

                case WriteFunctionCode.WRITE_MULTIPLE_REGISTERS:
                    return CreateWriteMultipleRegistersFrame(slaveAddress, startAddress, (IEnumerable<ushort>)value);
            }
            // Any function code not listed above returns null.
            return null;
        }

        /// <summary>
        /// Builds slave, function, address high and low, count high and low, then two CRC bytes:
        /// always 8 bytes.
        /// </summary>
        private static byte[] CreateReadFrame(byte slaveAddress, ReadFunctionCode functionCode, ushort startAddress, ushort numberOfPoints)
        {
            List<byte> list = new List<byte> { slaveAddress, (byte)functionCode };
            byte[] addressBytes = BitConverter.GetBytes(startAddress);
            byte[] countBytes = BitConverter.GetBytes(numberOfPoints);
            // BitConverter gives host byte order; reversing on little-endian hosts puts the high
            // byte first, as Modbus fields require. For example, 0x0010 becomes 00 10.
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(addressBytes);
                Array.Reverse(countBytes);
            }
            list.AddRange(addressBytes);
            list.AddRange(countBytes);
            // The CRC covers the six bytes added so far.
            list.AddRange(CRC16(list));
            return list.ToArray();
        }

        /// <summary>
        /// Frame is slave, function, address high and low, coil value and a zero byte, then the
        /// CRC.
        /// </summary>
        private static byte[] CreateWriteSingleCoilFrame(byte slaveAddress, ushort startAddress, bool value)
        {
            List<byte> list = new List<byte> { slaveAddress, (byte)WriteFunctionCode.WRITE_SINGLE_COIL };
            byte[] addressBytes = BitConverter.GetBytes(startAddress);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(addressBytes);
            }
            list.Add(addressBytes[0]);
            list.Add(addressBytes[1]);
            // On is sent as FF 00 and off as 00 00; no other values are produced.
            list.Add(value ? (byte)0xff : (byte)0);
            list.Add(0);
            return list.Concat(CRC16(list)).ToArray();
        }

        /// <summary>
        /// Same layout as the single coil frame, with the register value in big-endian order; it
        /// uses the byte-array CRC16 overload.
        /// </summary>
        private static byte[] CreateWriteSingleRegisterFrame(byte slaveAddress, ushort startAddress, ushort value)
        {
            byte[] addressBytes = BitConverter.GetBytes(startAddress);
            byte[] valueBytes = BitConverter.GetBytes(value);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(addressBytes);
                Array.Reverse(valueBytes);
            }
            byte[] data = new byte[] { slaveAddress, (byte)WriteFunctionCode.WRITE_SINGLE_REGISTER };
            data = data.Concat(addressBytes).Concat(valueBytes).ToArray();
            return data.Concat(CRC16(data)).ToArray();
        }

        /// <summary>
        /// Adds address, coil count, byte count and packed coil bytes, then the CRC.
        /// </summary>
        private static byte[] CreateWriteMultipleCoilsFrame(byte slaveAddress, ushort startAddress, IEnumerable<bool> values)
        {
            List<byte> list = new List<byte> { slaveAddress, (byte)WriteFunctionCode.WRITE_MULTIPLE_COILS };
            byte[] addressBytes = BitConverter.GetBytes(startAddress);
            // Convert.ToInt16 throws OverflowException above 32767 values.
            byte[] countBytes = BitConverter.GetBytes(Convert.ToInt16(values.Count()));
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(addressBytes);
                Array.Reverse(countBytes);
            }
            list.Add(addressBytes[0]);
            list.Add(addressBytes[1]);
            list.Add(countBytes[0]);
            list.Add(countBytes[1]);
            List<byte> dataBytes = new List<byte>();
            // Walks the values 8 at a time: 10 values give chunks of 8 and 2, so two data bytes.
            for (int i = 0; i < values.Count(); i += 8)
            {
                List<bool> bits = values.Skip(i).Take(8).ToList();
                // Only the final chunk can be shorter than 8; re-taking values.Count() % 8 items
                // gives that same short tail.
                if (bits.Count != 8)
                {
                    int remainder = values.Count() % 8;
                    bits = values.Skip(i).Take(remainder).ToList();
                }
                dataBytes.Add(PackBits(bits));
            }
            // The (byte) cast keeps only the low 8 bits, so this field matches the data length up
            // to 255 bytes (2040 coils).
            list.Add((byte)dataBytes.Count);
            list.AddRange(dataBytes);
            return list.Concat(CRC16(list)).ToArray();
        }

        /// <summary>
        /// Adds address, register count, byte count and each register big-endian, then the CRC.
        /// </summary>
        private static byte[] CreateWriteMultipleRegistersFrame(byte slaveAddress, ushort startAddress, IEnumerable<ushort> values)
        {
            List<byte> dataBytes = new List<byte>();
            List<byte> list = new List<byte> { slaveAddress, (byte)WriteFunctionCode.WRITE_MULTIPLE_REGISTERS };
            byte[] addressBytes = BitConverter.GetBytes(startAddress);
            byte[] countBytes = BitConverter.GetBytes(Convert.ToInt16(values.Count()));
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(addressBytes);
                Array.Reverse(countBytes);
            }
            list.AddRange(addressBytes);
            list.AddRange(countBytes);
            foreach (ushort value in values)
            {
                byte[] valueBytes = BitConverter.GetBytes(value);
                if (BitConverter.IsLittleEndian)
                {
                    Array.Reverse(valueBytes);
                }
                // Two registers 0x0102 and 0x0304 add 01 02 03 04.
                dataBytes.AddRange(valueBytes);
            }
            // Convert.ToByte throws OverflowException once data exceeds 255 bytes, i.e. more than
            // 127 registers.
            list.Add(Convert.ToByte(dataBytes.Count));
            list.AddRange(dataBytes);
            return list.Concat(CRC16(list)).ToArray();
        }

        /// <summary>
        /// The first value goes to bit 0: true, false, true packs to 0b101 = 5. Values past the
        /// eighth shift out of the byte and are lost in the cast.
        /// </summary>
        private static byte PackBits(IEnumerable<bool> bits)
        {
            byte packed = 0;
            int bit = 0;
            foreach (bool value in bits)
            {
                if (value)
                {
                    packed = (byte)(packed | (1 << bit));
                }
                bit++;
            }
            return packed;
        }

        /// <summary>
        /// Skips address, function and byte count, then takes response[2] data bytes. BitArray maps
        /// bit 0 of the first byte to index 0, matching PackBits order.
        /// </summary>
        private static BitArray ParseBits(byte[] response)
        {
            return new BitArray(response.Skip(3).Take(response[2]).ToArray());
        }

        /// <summary>
        /// Reads the byte count at index 2 and turns each following pair of bytes into one value.
        /// </summary>
        private static List<ushort> ParseRegisters(byte[] response)
        {
            List<ushort> list = new List<ushort>();
            int byteCount = response[2];
            for (int i = 3; i < byteCount + 3; i += 2)
            {
                // Bytes arrive high first; BitConverter on a little-endian host reads the swapped
                // pair [low, high], so 01 2C becomes 0x012C = 300.
                byte[] value = new byte[] { response[i + 1], response[i] };
                list.Add(BitConverter.ToUInt16(value, 0));
            }
            return list;
        }

        /// <summary>
        /// Modbus CRC-16: start at 0xFFFF, XOR each byte in, then for 8 rounds shift right and XOR
        /// 0xA001 whenever the dropped bit was 1. For 01 03 00 00 00 01 the result is 0x0A84, sent
        /// as 84 0A.
        /// </summary>
        public static byte[] CRC16(byte[] data)
        {
            int count = data.Length;
            if (count > 0)
            {
                ushort crc = 0xffff;
                for (int i = 0; i < count; i++)
                {
                    crc = (ushort)(crc ^ data[i]);
                    for (int j = 0; j < 8; j++)
                    {
                        // 0xA001 is the bit-reversed form of the polynomial 0x8005, which is why
                        // the register shifts right.
                        crc = ((crc & 1) == 0) ? (ushort)(crc >> 1) : (ushort)((crc >> 1) ^ 0xa001);
                    }
                }
                byte high = (byte)((crc & 0xff00) >> 8);
                byte low = (byte)(crc & 0xff);
                // On little-endian hosts the low byte comes first, the order Modbus RTU puts on
                // the wire.
                if (BitConverter.IsLittleEndian)
                {
                    return new byte[] { low, high };
                }
                return new byte[] { high, low };
            }
            // Empty input gives two zero bytes; the frame builders always pass at least two bytes,
            // so they do not reach this branch.
            return new byte[2];
        }

        /// <summary>
        /// Same algorithm for List&lt;byte&gt;, used by the frame builders that assemble frames in
        /// a list.
        /// </summary>
        public static byte[] CRC16(List<byte> data)
        {
            int count = data.Count;
            if (count > 0)
            {
                ushort crc = 0xffff;
                for (int i = 0; i < count; i++)
                {
                    crc = (ushort)(crc ^ data[i]);
                    for (int j = 0; j < 8; j++)
                    {
                        crc = ((crc & 1) == 0) ? (ushort)(crc >> 1) : (ushort)((crc >> 1) ^ 0xa001);
                    }
                }
                byte high = (byte)((crc & 0xff00) >> 8);
                byte low = (byte)(crc & 0xff);
                if (BitConverter.IsLittleEndian)
                {
                    return new byte[] { low, high };
                }
                return new byte[] { high, low };
            }
            return new byte[2];
        }
    }
}
