/*
 * Drives a proportional pressure valve over a serial port using short request frames of the form
 * [frame length, function code, optional argument]. Each command method takes Lock, clears both
 * driver buffers, sets Ack_Byte to an empty array of the expected reply length and writes the
 * frame. DataReceivedHandler runs on the port's event thread and swaps the received bytes into
 * Ack_Byte once enough have arrived. The command polls CRC_Return about once a millisecond until
 * it accepts the reply, and repeats the whole exchange up to RepeatCount more times before raising
 * Alarm. While the static Simulation flag is set, every command returns true without touching the
 * port.
 */
using PLC.Data.Main.BaseStructure;
using System;
using System.IO.Ports;

namespace PLC.Communication.Valve
{
    /// <summary>
    /// 比例阀调压
    /// </summary>
    public partial class ProportionalValve: SerialPort
    {
        /// <summary>
        /// ACK状态
        /// </summary>
        protected internal byte[] Ack_Byte = new byte[0];
      
        /// <summary>
        /// 是否启用仿真
        /// </summary>
        public static bool Simulation = false;
        /// <summary>
        /// 报警
        /// </summary>
        public bool Alarm=false;
        /// <summary>
        /// Number of 1 ms polling passes each attempt spends waiting for a valid reply, so the
        /// default of 1000 waits roughly one second per attempt. With zero or less, no polling
        /// happens and every attempt fails.
        /// </summary>
        public int ReturnDelay=1000;
        /// <summary>
        /// Number of extra attempts after the first. The retry loops run i from 0 to RepeatCount
        /// inclusive, so the default of 1 sends the frame twice and 0 sends it once.
        /// </summary>
        public ushort RepeatCount = 1;
        /// <summary>
        /// 对象访问锁
        /// </summary>
        public object Lock = new Object();
        /// <summary>
        /// Function codes sent as the second byte of a request frame, cast to byte. For example,
        /// ReadPV goes out as [2, 0x3F].
        /// </summary>
        public enum CommandCode
        {
            Reset = 0x01,//复位命令

            ReadParameter = 0x0D,//读取参数

            WriteParameter = 0x61,//设置参数

            WriteSV=0x21,//设置目标压力
          
            ReadSV=0x2f,//读取目标压力

            ReadPV=0x3F,//读取PV
        }
        /// <summary>
        /// Defaults to 4800 baud, 8 data bits, no parity and one stop bit. Each constructor
        /// subscribes DataReceivedHandler exactly once, and that handler is what fills Ack_Byte for
        /// the command methods.
        /// </summary>
        public ProportionalValve(string portName) : base(portName, 4800, Parity.None, 8, StopBits.One)
        {
            // NewLine only affects the line-based read and write methods. The commands in this
            // class write and read raw byte frames.
            NewLine = "\n";
            PortName = portName;
            BaudRate = 4800;
            Parity = Parity.None;
            DataBits = 8;
            StopBits = StopBits.One;
            DataReceived += DataReceivedHandler;
        }
        public ProportionalValve(string portName, int baudRate) : base(portName, baudRate, Parity.None, 8, StopBits.One)
        {
            NewLine = "\n";
            PortName = portName;
            BaudRate = baudRate;
            Parity = Parity.None;
            DataBits = 8;
            StopBits = StopBits.One;
            DataReceived += DataReceivedHandler;
        }
        public ProportionalValve(string portName, int baudRate, Parity parity) : base(portName, baudRate, parity, 8, StopBits.One)
        {
            NewLine = "\n";
            PortName = portName;
            BaudRate = baudRate;
            Parity = parity;
            DataBits = 8;
            StopBits = StopBits.One;
            DataReceived += DataReceivedHandler;
        }
        public ProportionalValve(string portName, int baudRate, Parity parity, int dataBits) : base(portName, baudRate, parity, dataBits, StopBits.One)
        {
            NewLine = "\n";
            PortName = portName;
            BaudRate = baudRate;
            Parity = parity;
            DataBits = dataBits;
            StopBits = StopBits.One;
            DataReceived += DataReceivedHandler;
        }
        public ProportionalValve(string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits) : base(portName, baudRate, parity, dataBits, stopBits)
        {
            NewLine = "\n";
            PortName = portName;
            BaudRate = baudRate;
            Parity = parity;
            DataBits = dataBits;
            StopBits = stopBits;
            DataReceived += DataReceivedHandler;
        }
     
        /// <summary>
        /// Each command sets Ack_Byte to the reply length it expects before sending. This handler
        /// replaces the buffer only once at least that many bytes are waiting, so a partial reply
        /// is left in the driver until it is complete. The new array is sized to all bytes waiting,
        /// so it can be longer than expected, and it replaces Ack_Byte only once it is read whole.
        /// </summary>
        private void DataReceivedHandler(object o,SerialDataReceivedEventArgs s)
        { 
            try
            {
                if (this.IsOpen)
                {
                    // Example: if Ack_Byte has length 6 and only 4 bytes are waiting, nothing is
                    // read, and a later event with 6 or more waiting takes them all. While
                    // Ack_Byte is still the initial empty array, any arrival passes this test.
                    if (this.BytesToRead >= Ack_Byte.Length)
                    {
                        byte[] reply = new byte[this.BytesToRead];
                        this.Read(reply,0, reply.Length);
                        // After this swap, the threshold for the next event is this reply's length
                        // until a command assigns a fresh Ack_Byte.
                        Ack_Byte = reply;
                    }
                }
            }
            catch (Exception ex)
            {
                // A read error on the event thread only raises Alarm and prints here. The waiting
                // command then runs out its polling passes and fails.
                Alarm = true;
                Console.WriteLine(ex.ToString());
            }
        }
        /// <summary>
        /// 复位命令
        /// </summary>
        /// <returns></returns>
        public bool Reset()
        {
            // Frame is [length, function code]. The reply is expected to be 4 bytes.
            byte[] Ack_Send = new byte[2];
            bool b = false;
            // Simulation is static, so it bypasses the port for every instance at once. Nothing is
            // sent and Alarm is left as it was.
            if (Simulation)
            {
                return true;
            }
            // Holding Lock for the whole exchange stops two commands on the same instance from
            // overwriting each other's Ack_Byte. The handler does not take this lock.
            lock (Lock) {
                try
                {
                    if (this.IsOpen)
                    {
                        //数据帧长度
                        Ack_Send[0] = 2;
                        //功能码
                        Ack_Send[1] = (byte)CommandCode.Reset;

                        // Worst case with the defaults: 2 attempts × (3 ms + 1000 polls of at
                        // least 1 ms each), which is about 2 s spent holding Lock.
                        for (int i = 0; i <= RepeatCount; i++)
                        {

                            // Clearing both buffers before every attempt drops late bytes from an
                            // earlier attempt so they are not judged as this reply.
                            DiscardInBuffer();
                            DiscardOutBuffer();
                            //环形通道ACK状态
                            Ack_Byte = new byte[4];
                            //将复位命令写入比例阀
                            this.Write(Ack_Send, 0, Ack_Send.Length);
                            //延迟保证ACK获取到
                            System.Threading.Thread.Sleep(3);
                            //等待环形通道有返回信息
                            for (int ReturnID = 0; ReturnID < ReturnDelay; ReturnID++)
                            {
                                // CRC_Return decides whether the bytes currently in Ack_Byte form
                                // a valid reply to Ack_Send. Reset throws away its decoded value.
                                if (CRC_Return(Ack_Send, Ack_Byte, out _))
                                {
                                    b = true;
                                    break;
                                }
                                System.Threading.Thread.Sleep(1);
                            }
                            //获取到Ack代表复位成功，跳出
                            if (b)
                            {
                                break;
                            }
                            else if (i == RepeatCount)
                            {
                                // Only the last failed attempt raises Alarm and returns false.
                                // Earlier failures just loop to resend.
                                Alarm = true;
                                return false;
                            }
                        }
                        // Success clears any Alarm left by an earlier failed command on this
                        // instance.
                        Alarm = false;
                        return true;
                    }
                    else
                    {
                        // When the port is closed, false is returned without changing Alarm, so
                        // Alarm alone does not reveal this case.
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from the discard, write or check steps ends the command with
                    // Alarm raised, with no further retry.
                    Alarm = true;
                    Console.WriteLine(ex.ToString());
                    return false;
                }
            }
        }

      

        /// <summary>
        /// 参数读取命令
        /// </summary>
        /// <param name="Num">参数号</param>
        /// <param name="Data">数据</param>
        /// <returns></returns>
        public bool ReadParameter(byte Num, ref Bit16_Base Data)
        {
            // Frame is [length 3, function code, parameter number]. The reply is expected to be 6
            // bytes.
            byte[] Ack_Send = new byte[3];

            bool b = false;

            if (Simulation)
            {
                // In simulation the caller's Data is set to 0, so reads report zero instead of
                // leaving the old value.
                Data.U.FixedElementField = 0;
                return true;
            }
            lock (Lock) {
                try
                {
                    if (this.IsOpen)
                    {
                        //数据帧长度
                        Ack_Send[0] = 3;
                        //功能码
                        Ack_Send[1] = (byte)CommandCode.ReadParameter;
                        //设定参数号
                        Ack_Send[2] = Num;

                        // Each attempt sends [3, 0x0D, Num] and waits 10 ms before polling, longer
                        // than Reset's 3 ms.
                        for (int i = 0; i <= RepeatCount; i++)
                        {

                            DiscardInBuffer();
                            DiscardOutBuffer();
                            //环形通道ACK状态
                            Ack_Byte = new byte[6];
                            //将命令写入比例阀
                            this.Write(Ack_Send, 0, Ack_Send.Length);
                            //延迟保证ACK获取到
                            System.Threading.Thread.Sleep(10);
                            //等待环形通道有返回信息
                            for (int ReturnID = 0; ReturnID < ReturnDelay; ReturnID++)
                            {
                              

                                // Because Data is passed as out, every poll overwrites it even
                                // when the check fails. After a false return, Data holds whatever
                                // CRC_Return assigned last, not the caller's original value.
                                if (CRC_Return(Ack_Send, Ack_Byte, out Data))
                                {
                                    b = true;
                                    break;
                                }
                                System.Threading.Thread.Sleep(1);
                            }

                            //获取到Ack代表命令执行成功，跳出
                            if (b)
                            {
                                break;
                            }
                            else if (i == RepeatCount)
                            {
                                // The final attempt also failed, so Alarm is raised.
                                Alarm = true;
                                return false;
                            }
                        }
                        Alarm = false;
                        return true;
                    }
                    else
                    {
                        // A closed port returns false with Alarm and Data unchanged.
                        return false;
                    }

                }
                catch (Exception ex)
                {
                    // An exception ends the command at once, and Data may already have been
                    // overwritten by an earlier poll.
                    Alarm = true;
                    Console.WriteLine(ex.ToString());
                    return false;
                }
            }
        }
        /// <summary>
        /// 目标压力读取命令
        /// </summary>
        /// <param name="Data">数据</param>
        /// <returns></returns>
        public bool ReadSV(ref Bit16_Base Data)
        {
            // Frame is [length 2, function code]. The reply buffer is the data frame plus the 2 sum
            // bytes, which is 6 bytes.
            byte[] Ack_Send = new byte[2];

            bool b = false;

            if (Simulation)
            {
                // Simulation zeroes Data and returns true.
                Data.U.FixedElementField = 0;
                return true;
            }
            lock (Lock) {
                try
                {
                    if (this.IsOpen)
                    {
                        //数据帧长度
                        Ack_Send[0] = 2;
                        //功能码
                        Ack_Send[1] = (byte)CommandCode.ReadSV;

                        // Each attempt sends the 2-byte frame [2, 0x2F] and waits 10 ms before
                        // polling begins.
                        for (int i = 0; i <= RepeatCount; i++)
                        {

                            DiscardInBuffer();
                            DiscardOutBuffer();
                            //环形通道ACK状态,长度：数据帧长度+2byte
                            Ack_Byte = new byte[6];
                            //将命令写入比例阀
                            this.Write(Ack_Send, 0, Ack_Send.Length);
                            //延迟保证ACK获取到
                            System.Threading.Thread.Sleep(10);
                            //等待环形通道有返回信息
                            for (int ReturnID = 0; ReturnID <= ReturnDelay - 1; ReturnID++)
                            {
                                // A bound of ReturnDelay - 1 inclusive gives the same ReturnDelay
                                // passes as in the other commands, and as in ReadParameter each
                                // pass overwrites Data.
                                if (CRC_Return(Ack_Send, Ack_Byte, out Data))
                                {
                                    b = true;
                                    break;
                                }
                                System.Threading.Thread.Sleep(1);
                            }
                            //获取到Ack代表命令执行成功，跳出
                            if (b)
                            {
                                break;
                            }
                            else if (i == RepeatCount)
                            {
                                // Last attempt failed, so Alarm is raised and false is returned.
                                Alarm = true;
                                return false;
                            }
                        }
                        Alarm = false;
                        return true;
                    }
                    else
                    {
                        // A closed port returns false without touching Alarm or Data.
                        return false;
                    }

                }
                catch (Exception ex)
                {
                    Alarm = true;
                    Console.WriteLine(ex.ToString());
                    return false;
                }
            }
        }

        /// <summary>
        /// 读取PV压力
        /// </summary>
        /// <param name="Data">数据</param>
        /// <returns></returns>
        public bool ReadPV(ref Bit16_Base Data)
        {
            // Same exchange as ReadSV with a different function code. The reply is expected to be
            // 6 bytes.
            byte[] Ack_Send = new byte[2];

            bool b = false;

            if (Simulation)
            {
                // Simulation zeroes Data and returns true.
                Data.U.FixedElementField = 0;
                return true;
            }
            lock (Lock) {
                try
                {
                    if (this.IsOpen)
                    {
                        //数据帧长度
                        Ack_Send[0] = 2;
                        //功能码
                        Ack_Send[1] = (byte)CommandCode.ReadPV;

                        // The retry, buffer clearing and polling follow ReadSV step for step; only
                        // the function code 0x3F differs.
                        for (int i = 0; i <= RepeatCount; i++)
                        {
                            DiscardInBuffer();
                            DiscardOutBuffer();
                            //环形通道ACK状态,长度：数据帧长度+2byte
                            Ack_Byte = new byte[6];
                            //将命令写入比例阀
                            this.Write(Ack_Send, 0, Ack_Send.Length);
                            //延迟保证ACK获取到
                            System.Threading.Thread.Sleep(10);
                            //等待环形通道有返回信息
                            for (int ReturnID = 0; ReturnID <= ReturnDelay - 1; ReturnID++)
                            {
                                // Each pass overwrites Data, so after a failure Data holds the
                                // last value CRC_Return assigned.
                                if (CRC_Return(Ack_Send, Ack_Byte, out Data))
                                {
                                    b = true;
                                    break;
                                }
                                System.Threading.Thread.Sleep(1);
                            }
                            //获取到Ack代表命令执行成功，跳出
                            if (b)
                            {
                                break;
                            }
                            else if (i == RepeatCount)
                            {
                                // Last attempt failed, so Alarm is raised and false is returned.
                                Alarm = true;
                                return false;
                            }
                        }
                        Alarm = false;
                        return true;
                    }
                    else
                    {
                        return false;
                    }

                }
                catch (Exception ex)
                {
                    // As in the other commands, an exception prints, raises Alarm and returns
                    // false with no retry.
                    Console.WriteLine(ex.ToString());
                    Alarm = true;
                    return false;
                }
            }
        }

      

    }
}
