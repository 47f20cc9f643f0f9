/*
 * Drives a proportional valve over a serial port by writing short length-prefixed requests and
 * polling for the reply. Each request method takes Lock, clears both port buffers, sizes Ack_Byte
 * to the reply length it expects, writes the request and then polls CRC_Return against Ack_Byte in
 * 1 ms steps, making up to RepeatCount further attempts. MyDataReceived runs on the port's event
 * thread and replaces Ack_Byte with the received bytes once enough have arrived, so Ack_Byte is
 * the state both sides share. A reply clears Alarm, and a missed reply or an exception sets it.
 * The port must already be open, since no method here opens it, and the static Simulation switch
 * makes every request return true without touching the port.
 */
using System;
using System.IO.Ports;
using System.Threading;
using PLC.Data.Main.BaseStructure;

namespace SELRITOR.communication
{
    public partial class ProportionalValve : SerialPort
    {
        /// <summary>
        /// 仿真模式，通信方法直接return，不等待返回值
        /// </summary>
        public static bool Simulation = false;

        /// <summary>
        /// Number of 1 ms polls per attempt, so the default 1000 waits at least about one second
        /// for a reply before that attempt counts as missed.
        /// </summary>
        public int ReturnDelay = 1000;
        /// <summary>
        /// Extra attempts after the first: the request loops run from 0 to RepeatCount inclusive,
        /// so the default 1 sends a request at most twice.
        /// </summary>
        public ushort RepeatCount = 1;
        /// <summary>
        /// Set when every attempt of a request goes unanswered or an exception is caught, including
        /// one in MyDataReceived, and cleared by the next successful request.
        /// </summary>
        public bool Alarm = false;
        /// <summary>
        /// Held by each request method for its whole exchange, so calls on one instance never
        /// interleave their writes and polls; each instance has its own lock object.
        /// </summary>
        public object Lock;
        /// <summary>
        /// Serves two roles: its length is the minimum byte count MyDataReceived waits for, and
        /// once a reply arrives it holds that reply. It starts empty, so any bytes arriving before
        /// the first request are read straight away.
        /// </summary>
        protected internal byte[] Ack_Byte = new byte[0];

        /// <summary>
        /// Builds the port name from a number, so 3 gives "COM3". Like the other constructors it
        /// uses 4800 baud, no parity, 8 data bits and one stop bit unless told otherwise.
        /// </summary>
        public ProportionalValve(int Com) : base("COM" + Com, 4800, Parity.None, 8, StopBits.One)
        {
            // Each constructor must create Lock, because the request methods lock on it and would
            // throw on a null lock object.
            Lock = new object();

            // NewLine only affects line-based reads and writes, and the request methods here use
            // byte arrays.
            NewLine = "\r\n";
            this.PortName = "COM" + Com;
            BaudRate = 4800;
            Parity = Parity.None;
            DataBits = 8;
            StopBits = StopBits.One;

            // Every constructor subscribes MyDataReceived, because the request methods only poll
            // Ack_Byte and never read the port themselves.
            DataReceived += MyDataReceived;
        }

        public ProportionalValve() : base("COM1", 4800, Parity.None, 8, StopBits.One)
        {
            Lock = new object();

            NewLine = "\r\n";
            this.PortName = "COM1";
            BaudRate = 4800;
            Parity = Parity.None;
            DataBits = 8;
            StopBits = StopBits.One;
            DataReceived += MyDataReceived;
        }

        public ProportionalValve(string portName) : base(portName, 4800, Parity.None, 8, StopBits.One)
        {
            Lock = new object();

            NewLine = "\r\n";
            this.PortName = portName;
            BaudRate = 4800;
            Parity = Parity.None;
            DataBits = 8;
            StopBits = StopBits.One;
            DataReceived += MyDataReceived;
        }

        public ProportionalValve(string portName, int baudRate) : base(portName, baudRate, Parity.None, 8, StopBits.One)
        {
            Lock = new object();

            NewLine = "\r\n";
            this.PortName = portName;
            BaudRate = baudRate;
            Parity = Parity.None;
            DataBits = 8;
            StopBits = StopBits.One;
            DataReceived += MyDataReceived;
        }

        public ProportionalValve(string portName, int baudRate, Parity parity) : base(portName, baudRate, parity, 8, StopBits.One)
        {
            Lock = new object();

            NewLine = "\r\n";
            this.PortName = portName;
            BaudRate = baudRate;
            Parity = parity;
            DataBits = 8;
            StopBits = StopBits.One;
            DataReceived += MyDataReceived;
        }

        public ProportionalValve(string portName, int baudRate, Parity parity, int dataBits) : base(portName, baudRate, parity, dataBits, StopBits.One)
        {
            Lock = new object();

            NewLine = "\r\n";
            this.PortName = portName;
            BaudRate = baudRate;
            Parity = parity;
            DataBits = dataBits;
            StopBits = StopBits.One;
            DataReceived += MyDataReceived;
        }

        public ProportionalValve(string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits) : base(portName, baudRate, parity, dataBits, stopBits)
        {
            Lock = new object();

            NewLine = "\r\n";
            this.PortName = portName;
            BaudRate = baudRate;
            Parity = parity;
            DataBits = dataBits;
            StopBits = stopBits;
            DataReceived += this.MyDataReceived;
        }

        /// <summary>
        /// Raised on a port thread whenever bytes arrive. If fewer bytes are waiting than
        /// Ack_Byte's length, nothing is read, and a later event sees the larger count and reads
        /// them all together.
        /// </summary>
        private void MyDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                if (IsOpen)
                {
                    int count = BytesToRead;
                    // For example, a read request sets Ack_Byte to 6 bytes, so a reply that
                    // arrives as 4 bytes and then 2 is taken only on the second event, as one
                    // 6-byte array.
                    if (count >= Ack_Byte.Length)
                    {
                        // Ack_Byte is reassigned here on the port's event thread while a request
                        // method polls it under Lock; this handler does not take Lock, so the
                        // reply is read whole before it replaces Ack_Byte.
                        byte[] reply = new byte[count];
                        Read(reply, 0, count);
                        Ack_Byte = reply;
                    }
                }
            }
            catch (Exception ex)
            {
                // A read failure only raises Alarm; the waiting request method keeps polling and
                // fails on its own timeout.
                Alarm = true;
                Console.WriteLine(ex.ToString());
            }
        }



        /// <summary>
        /// The numeric values are the function codes written as the second byte of each request.
        /// </summary>
        public enum CommandCode : int
        {
            
            //复位比例阀
            Reset = 0x01,

            //读取参数，Bit0=16位数值请求，Bit0=0数据有效，Bit0=1数据无效
            // “LEN” + Function Code + DATA“
            ReadParameter = 0x0D,

            //修改参数，Bit0=16位数值修改，Bit0=0数值有效，Bit0=1数值无效
            WriteParameter = 0x61,

            //设置命令值，Bit0=16位数值请求，Bit0=0数据有效，Bit0=1数据无效
            WriteSV = 0x21,

            //读取当前命令值，Bit0=16位数值请求，Bit0=0数据有效，Bit0=1数据无效
            ReadSV = 0x2F,

            //读取当前控制值，Bit0=16位数值请求，Bit0=0数据有效，Bit0=1数据无效
            ReadPV = 0x3F
        }
        
        /// <summary>
        /// 比例阀复位
        /// </summary>
        /// <returns></returns>
        public bool Reset()
        {
            byte[] cmd = new byte[2]; // length-1 length + func
            bool Receive_Sucesss = false;
            // Simulation returns before taking Lock, so neither the port nor Alarm is touched.
            if (Simulation) return true;

            lock (Lock)
            {
                try
                {
                    // A closed port returns false without setting Alarm, unlike a timeout.
                    if (IsOpen)
                    {
                        cmd[0] = 0x02; //length
                        cmd[1] = (byte)CommandCode.Reset; //Func: 01
                        for (int i = 0; i <= RepeatCount; i++)
                        {
                            // Clearing the input drops any late reply to an earlier attempt, so it
                            // cannot be read together with the new one.
                            DiscardInBuffer();
                            DiscardOutBuffer();
                            // Setting Ack_Byte before writing gives MyDataReceived the minimum
                            // reply length for this command, 4 bytes for a reset. It must happen
                            // before Write on every attempt, or a fast reply is compared against
                            // the length of the previous request or of an earlier, longer reply.
                            Ack_Byte = new byte[4];
                            Write(cmd, 0, cmd.Length);
                            // Brief pause after writing before polling starts; the read methods
                            // wait 10 ms here instead.
                            Thread.Sleep(3);
                            for (int j = 0; j < ReturnDelay; j++)
                            {
                                // A true result from CRC_Return for this request and the bytes in
                                // Ack_Byte ends the attempt. The out value is discarded, since
                                // Reset returns nothing but success.
                                if (CRC_Return(cmd, Ack_Byte, out _))
                                {
                                    Receive_Sucesss = true;
                                    break;
                                }
                                Thread.Sleep(1);
                            }
                            if (Receive_Sucesss) break;
                            //如果连续多次无回应则报警
                            if (i == RepeatCount)
                            {
                                Alarm = true;
                                return false;
                            }
                        }
                        Alarm = false;
                        return true;
                    }
                    else
                        return false;
                }
                catch (Exception ex)
                {
                    // Exceptions from the buffer calls or Write end the request with no further
                    // retries, and the lock statement still releases Lock.
                    Alarm = true;
                    Console.WriteLine(ex.ToString());
                    return false;
                }
            }
        }

        /// <summary>
        /// 读取比例阀参数
        /// </summary>
        /// <returns></returns>
        public bool ReadParameter(byte Num, ref Bit16_Base Data)
        {
            // The parameter number Num is the third request byte, after the length and function
            // code.
            byte[] cmd = new byte[3]; // length-1 length + func +para
            bool Receive_Sucesss = false;
            if (Simulation)
            {
                // In simulation a zero reading is written into the caller's Data.
                Data.U.FixedElementField = 0;
                return true;
            }
            lock (Lock)
            {
                try
                {
                    if (IsOpen)
                    {
                        // The length byte counts the whole request, so reading parameter 5 sends
                        // 03 0D 05.
                        cmd[0] = (byte)cmd.Length; //length 
                        cmd[1] = (byte)CommandCode.ReadParameter; //Func: 0D
                        cmd[2] = Num;
                        //异常请求：
                        //字节0：总字节数（固定为：4）＝字节1~字节3内容
                        //字节1：返回请求码=收到的请求码+80H；如请求码为01H，则返回请求码为81H
                        //字节2：错误代码 00H:ERROR Protocol， 01H:ERROR SUM， 02H:ERROR Parameter Number
                        //字节3：累加值的低字节
                        //字节4：累加值的高字节
                        for (int i = 0; i <= RepeatCount; i++)
                        {
                            DiscardInBuffer();
                            DiscardOutBuffer();
                            // Six bytes is a whole data reply. The five-byte error reply is never
                            // taken, so that attempt fails as CRC_Return would fail it.
                            Ack_Byte = new byte[6];//ok response: length(1Byte) + func(1Byte) + data(2Byte) + sum(2Byte)
                            Write(cmd, 0, cmd.Length);
                            // Longer pause than Reset before polling, as these replies are six
                            // bytes long.
                            Thread.Sleep(10);
                            for (int j = 0; j < ReturnDelay; j++)
                            {
                                // Because Data is passed as an out argument, CRC_Return overwrites
                                // it on every poll, so after a failed read Data holds whatever the
                                // last poll wrote, not the caller's value.
                                if (CRC_Return(cmd, Ack_Byte, out Data))
                                {
                                    Receive_Sucesss = true;
                                    break;
                                }
                                Thread.Sleep(1);
                            }
                            if (Receive_Sucesss) break;
                            //如果连续多次无回应则报警
                            if (i == RepeatCount)
                            {
                                Alarm = true;
                                return false;
                            }
                        }
                        // Reached only through the break on a successful poll, since the last
                        // failed attempt returns before the loop ends.
                        Alarm = false;
                        return true;
                    }
                    else
                        return false;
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
        /// 读取比例阀设定值
        /// </summary>
        /// <returns></returns>
        public bool ReadSV(ref Bit16_Base Data)
        {
            // The request is only the length byte and function code, with no parameter.
            byte[] cmd = new byte[2]; // length-1 length + func
            bool Receive_Sucesss = false;
            if (Simulation)
            {
                Data.U.FixedElementField = 0;
                return true;
            }

            lock (Lock)
            {
                try
                {
                    if (IsOpen)
                    {
                        // This sends the two bytes 02 2F.
                        cmd[0] = (byte)cmd.Length; //length
                        cmd[1] = (byte)CommandCode.ReadSV; //Func: 2F
                        //异常请求：
                        //字节0：总字节数（固定为：4）＝字节1~字节3内容
                        //字节1：返回请求码=收到的请求码+80H；如请求码为01H，则返回请求码为81H
                        //字节2：错误代码 00H:ERROR Protocol， 01H:ERROR SUM， 02H:ERROR Parameter Number
                        //字节3：累加值的低字节
                        //字节4：累加值的高字节

                        for (int i = 0; i <= RepeatCount; i++)
                        {
                            DiscardInBuffer();
                            DiscardOutBuffer();
                            // The same six-byte reply size as ReadParameter, so MyDataReceived
                            // waits for a full data reply.
                            Ack_Byte = new byte[6];//ok response: length(1Byte) + func(1Byte) + data(2Byte) + sum(2Byte)
                            Write(cmd, 0, cmd.Length);
                            Thread.Sleep(10);
                            for (int j = 0; j < ReturnDelay; j++)
                            {
                                // As in ReadParameter, each poll reassigns the caller's Data
                                // through the out argument.
                                if (CRC_Return(cmd, Ack_Byte, out Data))
                                {
                                    Receive_Sucesss = true;
                                    break;
                                }
                                Thread.Sleep(1);
                            }
                            if (Receive_Sucesss) break;
                            //如果连续多次无回应则报警
                            if (i == RepeatCount)
                            {
                                Alarm = true;
                                return false;
                            }
                        }
                        Alarm = false;
                        return true;
                    }
                    else
                        return false;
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
        /// 读取当前实际的比例阀流量
        /// </summary>
        /// <param name="Data"></param>
        /// <returns></returns>
        public bool ReadPV(ref Bit16_Base Data)
        {
            // Same exchange as ReadSV, but with the function code that asks for the current
            // control value rather than the set value.
            byte[] cmd = new byte[2]; // length-1 length + func
            bool Receive_Sucesss = false;
            if (Simulation)
            {
                Data.U.FixedElementField = 0;
                return true;
            }
            lock (Lock)
            {
                try
                {
                    if (IsOpen)
                    {
                        cmd[0] = (byte)cmd.Length; //length
                        // This sends the two bytes 02 3F.
                        cmd[1] = (byte)CommandCode.ReadPV; //Func: 3F
                        //异常请求：
                        //字节0：总字节数（固定为：4）＝字节1~字节3内容
                        //字节1：返回请求码=收到的请求码+80H；如请求码为01H，则返回请求码为81H
                        //字节2：错误代码 00H:ERROR Protocol， 01H:ERROR SUM， 02H:ERROR Parameter Number
                        //字节3：累加值的低字节
                        //字节4：累加值的高字节

                        for (int i = 0; i <= RepeatCount; i++)
                        {
                            DiscardInBuffer();
                            DiscardOutBuffer();
                            Ack_Byte = new byte[6];//ok response: length(1Byte) + func(1Byte) + data(2Byte) + sum(2Byte)
                            Write(cmd, 0, cmd.Length);
                            Thread.Sleep(10);
                            for (int j = 0; j < ReturnDelay; j++)
                            {
                                // A true result leaves the reading in the caller's Data.
                                if (CRC_Return(cmd, Ack_Byte, out Data))
                                {
                                    Receive_Sucesss = true;
                                    break;
                                }
                                Thread.Sleep(1);
                            }
                            if (Receive_Sucesss) break;
                            //如果连续多次无回应则报警
                            if (i == RepeatCount)
                            {
                                Alarm = true;
                                return false;
                            }
                        }
                        Alarm = false;
                        return true;
                    }
                    else
                        return false;
                }
                catch (Exception ex)
                {
                    // Same outcome as in the other methods: Alarm set and false returned, with no
                    // retry after an exception.
                    Console.WriteLine(ex.ToString());
                    Alarm = true;
                    return false;
                }
            }
        }
    }
}
