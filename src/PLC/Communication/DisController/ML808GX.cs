using System;
using System.IO.Ports;
using System.Text;

namespace PLC.Communication.DisController
{
    /// <summary>
    /// Serial driver for an ML808GX dispenser. Each command is sent as an ENQ handshake, then a
    /// framed command, then an "OK" check, and every command method ends by writing EOT (0x04)
    /// after success.
    /// </summary>
    public class ML808GX : SerialPort
    {
        /// <summary> 응답 Delay</summary>
        public int ReturnDelay = 1000;

        /// <summary> 명령 반복 횟수 </summary>
        public ushort RepeatCount = 1;

        /// <summary> 시뮬레이션 </summary>
        public static bool Simulation = false;

        /// <summary> Alarm </summary> 
        public bool Alarm = false;

        /// <summary> Press 정보 </summary>
        public double Press = 0;

        /// <summary> Time 정보 </summary>
        public double Time = 0;

        /// <summary> LOCK 객체 </summary>
        public object Lock = new object();

        /// <summary>ACK(6) 등 수신 응답</summary> 
        protected internal byte[] Ack_Byte = new byte[0];

        #region [초기화]
        public ML808GX(string portName)
        {
            PortName = portName;
            BaudRate = 9600;
            Parity = Parity.None;
            DataBits = 8;
            StopBits = StopBits.One;
            DataReceived += SerialPort_DataReceived;
        }

        public ML808GX(string portName, int baudRate)
        {
            PortName = portName;
            BaudRate = baudRate;
            Parity = Parity.None;
            DataBits = 8;
            StopBits = StopBits.One;
            DataReceived += SerialPort_DataReceived;
        }


        private void SerialPort_DataReceived(object o, SerialDataReceivedEventArgs s)
        {
            try
            {
                // The length of Ack_Byte, set by the caller before it waits, is the minimum number
                // of buffered bytes that triggers a read. The read then replaces Ack_Byte with
                // everything buffered. Callers size it this way: 1 for the ENQ reply, 4 for a
                // command reply (STX "OK" ETX) and 20 for status data. The reply is read whole
                // before it replaces Ack_Byte, so a waiting caller never sees it half filled.
                if (IsOpen && BytesToRead >= Ack_Byte.Length)
                {
                    byte[] reply = new byte[BytesToRead];
                    Read(reply, 0, reply.Length);
                    Ack_Byte = reply;
                }
            }
            catch (Exception ex)
            {
                // This runs on the port's event thread, so a failure is only reported through
                // Alarm and the console.
                Alarm = true;
                Console.WriteLine(ex.ToString());
            }
        }
        #endregion [초기화]

        #region [공용함수]
        /// <summary>
        /// 명령에 대한 포맷을 생성해 줍니다.
        /// </summary>
        /// <param name="Command">명령 문자열</param>
        /// <returns></returns>
        public static string FormatCommand(string Command)
        {
            byte bSum = 0;
            // The length prefix is the command length as two uppercase hex digits. A command of
            // 256 characters or more gives three digits.
            string strLenHex = Command.Length.ToString("X2");
            byte[] bCommand = Encoding.ASCII.GetBytes(strLenHex + Command);
            for (int i = 0; i < bCommand.Length; i++)
            {
                // Subtracting each byte from a byte wraps modulo 256, so bSum is the two's
                // complement of the byte sum. The frame bytes plus the checksum then add to zero
                // modulo 256. For "DI": "02DI" is 0x30+0x32+0x44+0x49 = 0xEF, so bSum = 0x11 and
                // the frame is STX "02DI11" ETX.
                bSum -= bCommand[i];
            }
            // The checksum covers the length prefix and the command only. STX and ETX are added
            // afterwards and are not summed.
            return "\x02" + strLenHex + Command + bSum.ToString("X2") + "\x03";
        }

        /// <summary>
        /// 명령에 대한 응답을 검사합니다.
        /// </summary>
        /// <returns>OK - True, NG - False</returns>
        bool ACKCheck()
        {
            //ASCII 문자로 변환 결과가 "OK" 인지
            if (Ack_Byte.Length == 0)
                return false;
            if (Ack_Byte[0] != 0x02)
                return false;
            if (Ack_Byte[Ack_Byte.Length - 1] != 0x03)
                return false;
            // The whole reply must be exactly STX "OK" ETX. Any extra byte read into Ack_Byte
            // fails the check.
            if (Encoding.ASCII.GetString(Ack_Byte) != "\x02OK\x03")
                return false;
            return true;
        }

        /// <summary>
        /// 시리얼 포트 통신(NAK/ACK)를 통해 시스템 잠김 상태를 확인합니다.
        /// </summary>
        /// <returns></returns>
        bool ENQ()
        {
            // A fresh one-byte buffer holds 0 until DataReceived replaces it, so the loop below
            // sees 6 only once a real reply has arrived.
            Ack_Byte = new byte[1];
            // Stale input is discarded so that an old ACK cannot satisfy this handshake.
            DiscardInBuffer();
            DiscardOutBuffer();
            // 0x05 is ENQ. The device must answer with ACK (0x06), checked in the first received
            // byte only.
            Write(new byte[] { 5 }, 0, 1);
            System.Threading.Thread.Sleep(2);
            // This polls about once per millisecond, so ReturnDelay is roughly the timeout in
            // milliseconds (1000 by default).
            for (int i = 0; i < this.ReturnDelay; i++)
            {
                if (Ack_Byte[0] == 6)
                {
                    Alarm = false;
                    return true;
                }
                System.Threading.Thread.Sleep(1);
            }
            // A missing ACK sets Alarm, and SendCommand then gives up without sending the command.
            Alarm = true;
            return false;
        }

        /// <summary>
        /// 명령을 보내고 응답을 확인합니다.
        /// </summary>
        /// <param name="CommandString">명령어</param>
        /// <returns></returns>
        bool SendCommand(string CommandString)
        {
            // In simulation every command reports success without touching the port.
            if (Simulation)
                return true;
            // Lock keeps the handshake, the send and the reply check from interleaving with
            // another caller on the same port.
            lock (Lock)
            {
                try
                {
                    if (!IsOpen)
                        return false;
                    if (!ENQ())
                        return false;

                    // The loop runs RepeatCount + 1 times, so the default of 1 gives one send plus
                    // one retry.
                    for (int i = 0; i <= RepeatCount; i++)
                    {
                        DiscardInBuffer();
                        DiscardOutBuffer();
                        // A 4-byte buffer, the size of the STX "OK" ETX reply that ACKCheck
                        // accepts, makes DataReceived wait until at least 4 bytes are buffered
                        // before it replaces Ack_Byte. It is set on every attempt, so a longer
                        // reply to an earlier attempt does not raise that threshold.
                        Ack_Byte = new byte[4];
                        // The frame is rebuilt on every attempt and resent in full.
                        string sCommand = FormatCommand(CommandString);
                        Write(sCommand);
                        System.Threading.Thread.Sleep(2);
                        for (int j = 0; j < this.ReturnDelay; j++)
                        {
                            if (ACKCheck())
                            {
                                Alarm = false;
                                return true;
                            }
                            System.Threading.Thread.Sleep(1);
                        }
                        // Alarm is only raised after the last attempt fails. Earlier failures fall
                        // through to a resend.
                        if (i == RepeatCount)
                        {
                            Alarm = true;
                            return false;
                        }
                    }
                    Alarm = false;
                    return true;
                }

                catch (Exception e)
                {
                    Alarm= true;
                    Console.WriteLine(e.ToString());
                    return false;
                }
            }
        }

        /// <summary>
        /// The commands write through this: in simulation nothing is written, so the EOT that
        /// follows a simulated command does not touch the closed port.
        /// </summary>
        private new void Write(byte[] buffer, int offset, int count)
        {
            if (!Simulation)
                base.Write(buffer, offset, count);
        }
        #endregion [공용함수]

        #region [Command 처리]
        /// <summary>
        /// GO On을 실행합니다.
        /// </summary>
        /// <returns>True-작업완료, False-오류</returns>
        public bool StartDispense()
        {
            if (SendCommand("DI"))
            {
                // EOT (0x04) closes the exchange after the device has answered OK. It is not sent
                // when the command fails.
                this.Write(new byte[] { 4 }, 0, 1);
                return true;
            }
            return false;
        }

        /// <summary>
        /// GO OFF를 실행합니다. 
        /// </summary>
        /// <returns></returns>
        public bool StopDispense()
        {
            if (SendCommand("SE"))
            {
                this.Write(new byte[] { 4 }, 0, 1);
                return true;
            }
            return false;
        }

        /// <summary>
        /// 시작 Channel No와 종료 Channel No 범위를 설정합니다.
        /// </summary>
        /// <param name="start">시작 Channel No</param>
        /// <param name="end">종료 Channel No</param>
        /// <returns></returns>
        public bool SetSequenceRange(int start, int end)
        {
            // Channel numbers are limited to 0–399 and sent as three zero-padded digits, for
            // example 7 becomes "007".
            if (start < 0 || start > 399)
                return false;
            if (end < 0 || end > 399)
                return false;
            if (SendCommand("SS" + start.ToString().PadLeft(3, '0') + ":" + end.ToString().PadLeft(3, '0')))
            {
                this.Write(new byte[] { 4 }, 0, 1);
                return true;
            }
            return false;
        }

        /// <summary>
        /// ML-808 장비의 현재 utilizing channel No를 설정합니다.
        /// </summary>
        /// <param name="ch">Channel No</param>
        /// <returns></returns>
        public bool SelectChannel(int ch)
        {
            if (ch < 0 || ch > 399)
                return false;
            if (SendCommand("CH" + ch.ToString().PadLeft(3, '0')))
            {
                this.Write(new byte[] { 4 }, 0, 1);
                return true;
            }
            return false;
        }

        /// <summary>
        /// TT 명령을 전송합니다.
        /// </summary>
        /// <returns></returns>
        public bool TestTrigger()
        {
            if (SendCommand("TT"))
            {
                this.Write(new byte[] { 4 }, 0, 1);
                return true;
            }
            return false;
        }

        /// <summary>
        /// MT 명령을 전송합니다.
        /// </summary>
        /// <returns></returns>
        public bool ManualTrigger()
        {
            if (SendCommand("MT"))
            {
                this.Write(new byte[] { 4 }, 0, 1);
                return true;
            }
            return false;
        }

        /// <summary>
        /// 진공 펌프 작동 형태를 설정합니다.
        /// <param name="Type">진공 펌프 작동</param>
        /// </summary>
        /// <returns></returns>
        public bool SetVacuumMode(VacType Type)
        {
            string strCommand = String.Format("VO{0}", (int)Type);
            if (SendCommand(strCommand))
            {
                this.Write(new byte[] { 4 }, 0, 1);
                return true;
            }
            return false;
        }

        /// <summary>
        /// 진공 펌프 작동 시간과 인터벌 시간을 설정합니다.
        /// </summary>
        /// <param name="VacTime">진공 펌프 ON시간</param>
        /// <param name="Interval">Off 시간</param>
        /// <returns></returns>
        public bool SetVacuumTiming(int VacTime, int Interval)
        {
            // Both times are limited to 1–4000 and sent as four zero-padded digits, so 25:500
            // becomes "VI0025:0500".
            if (VacTime < 1 || VacTime > 4000)
                return false;
            if (Interval < 1 || Interval > 4000)
                return false;
            if (SendCommand("VI" + VacTime.ToString().PadLeft(4, '0') + ":" + Interval.ToString().PadLeft(4, '0')))
            {
                this.Write(new byte[] { 4 }, 0, 1);
                return true;
            }
            return false;
        }

        /// <summary>
        /// 정전압 제어를 On/Off 합니다.
        /// </summary>
        /// <param name="Type">Off = 0, Normal = 1, Press 2</param>
        /// <returns></returns>
        public bool SetAutoAccMode(AutoAccType Type)
        {
            // Before switching to Normal or Press, the mode is first set to Off. The recursion
            // goes only one level deep because Off does not recurse. If Off fails, the requested
            // mode is never sent.
            if (Type == AutoAccType.Normal || Type == AutoAccType.Press)
            {
                if (!SetAutoAccMode(AutoAccType.Off))
                    return false;
            }
            string strCommand = String.Format("AI{0}", (int)Type);
            if (SendCommand(strCommand))
            {
                this.Write(new byte[] { 4 }, 0, 1);
                return true;
            }
            return false;
        }

        /// <summary>
        /// 정전압 제어 사용 가능 요인을 설정합니다.
        /// </summary>
        /// <param name="Factor">정전압 제어 사용 가능 요인</param>
        /// <param name="Data">접속 가능 횟수, 힘 Time (Time 의 경우 0.1초 단위), Pot 수명 Time (Time 의 경우 0.1초 단위)</param>
        /// <returns></returns>
        public bool SetAutoAccFactor(AutoAccFactor Factor, int Data)
        {
            // Data is limited to 1–9999 so that it fits four digits. The factor is sent as a
            // single digit (Time=1, Count=2, PotLife=3).
            if (Data < 1 || Data > 9999)
                return false;
            string strCommand = String.Format("AC{0}{1}", (int)Factor, Data.ToString().PadLeft(4, '0'));
            if (SendCommand(strCommand))
            {
                this.Write(new byte[] { 4 }, 0, 1);
                return true;
            }
            return false;
        }

        /// <summary>
        /// 접속 ON/OFF Delay Time을 설정합니다.
        /// </summary>
        /// <param name="ch">Channel No</param>
        /// <param name="OnDelay">접속 ON 시 Delay Time</param>
        /// <param name="OffDelay">접속 OFF 시 Delay Time</param>
        /// <returns></returns>
        public bool SetDelays(int ch, double OnDelay, double OffDelay)
        {
            if (ch < 0 || ch > 399)
                return false;
            if (OnDelay < 0 || OnDelay > 9.9999)
                return false;
            if (OffDelay < 0 || OffDelay > 9.9999)
                return false;

            // Delays are sent in units of 0.0001 s as five digits: 1.25 s becomes "12500" and the
            // maximum, 9.9999, becomes 99999. The cast truncates rather than rounds. Unlike PH,
            // the channel here is not zero-padded.
            if (SendCommand(String.Format("DD{0}:{1}:{2}", ch, ((int)(OnDelay * 10000)).ToString().PadLeft(5, '0'), ((int)(OffDelay * 10000)).ToString().PadLeft(5, '0'))))
            {
                this.Write(new byte[] { 4 }, 0, 1);
                return true;
            }
            return false;
        }

        /// <summary>
        /// pressurizing사용 시의 제어 압력 현재 설정 값으로 설정합니다.
        /// </summary>
        /// <param name="ch"></param>
        /// <param name="Press"></param>
        /// <returns></returns>
        public bool SetPressure(int ch, double Press)
        {
            if (ch < 0 || ch > 399)
                return false;
            if (Press < 20 || Press > 800)
                return false;
            // Pressure is sent in tenths as four digits: 123.4 becomes "1234", and the range
            // 20–800 maps to 0200–8000. The cast truncates any finer fraction.
            if (SendCommand("PH" + ch.ToString().PadLeft(3, '0') + ":" + ((int)(Press * 10)).ToString().PadLeft(4, '0')))
            {
                this.Write(new byte[] { 4 }, 0, 1);
                return true;
            }
            return false;
        }

        /// <summary>
        /// 현재의 통전 시간을 현재 설정 값으로 설정합니다.
        /// </summary>
        /// <param name="ch">Channel No</param>
        /// <param name="Time">통전시간</param>
        /// <returns></returns>
        public bool SetTime(int ch, double Time)
        {
            if (ch < 0 || ch > 399)
                return false;
            if (Time < 0.01 || Time > 9.999)
                return false;
            // Time is sent in milliseconds as four digits: 0.5 s becomes "0500", and the range
            // 0.01–9.999 maps to 0010–9999.
            if (SendCommand(String.Format("DH{0}:{1}", ch, ((int)(Time * 1000)).ToString().PadLeft(4, '0'))))
            {
                this.Write(new byte[] { 4 }, 0, 1);
                return true;
            }
            return false;
        }


        /// <summary>
        /// 현재 설정 값으로 전압, 통전 오프 시간, 온 지연 시간, 오프 지연 시간을 설정합니다.
        /// </summary>
        /// <param name="ch">Channel No</param>
        /// <param name="Press">전압</param>
        /// <param name="Time">통전시간</param>
        /// <param name="OnDelay">접속 ON 시 Delay Time</param>
        /// <param name="OffDelay">접속 OFF 시 Delay Time</param>
        /// <returns></returns>
        public bool SetChannelConfig(int ch, double Press, double Time, double OnDelay, double OffDelay)
        {
            if (ch < 0 || ch > 399)
                return false;
            if (Press < 20 || Press > 800)
                return false;
            if (Time < 0.01 || Time > 9.999)
                return false;
            if (OnDelay < 0 || OnDelay > 9.9999)
                return false;
            if (OffDelay < 0 || OffDelay > 9.9999)
                return false;
            // The fields use the same scaling as PH, DH and DD: pressure ×10, time ×1000, delays
            // ×10000. The channel is unpadded.
            if (SendCommand(String.Format("SC{0}:{1}:{2}:{3}:{4}", ch, ((int)(Press * 10)).ToString().PadLeft(4, '0'),
                ((int)(Time * 1000)).ToString().PadLeft(4, '0'), ((int)(OnDelay * 10000)).ToString().PadLeft(5, '0'), ((int)(OffDelay * 10000)).ToString().PadLeft(5, '0'))))
            {
                this.Write(new byte[] { 4 }, 0, 1);
                return true;
            }
            return false;
        }


        /// <summary>
        /// 현재 설정 값을 임의의 영역에 등록합니다
        /// </summary>
        /// <param name="start">시작 Channel No</param>
        /// <param name="end">종료 Channel No</param>
        /// <param name="State">정전압 제어 사용가능 요인</param>
        /// <param name="Mode">정전압 제어 모드</param>
        /// <param name="AccFactorMode">정전압 제어 사용 가능 요인</param>
        /// <param name="Time">통전시간</param>
        /// <param name="Count">접속 가능 횟수</param>
        /// <param name="PotLife">Pot 수명</param>
        /// <param name="TM_Mode">통전 모드</param>
        /// <returns></returns>
        public bool ConfigureAutoAcc(int start, int end, AutoAccState State, AutoAccMode Mode, AutoAccFactor AccFactorMode, double Time, int Count, int PotLife, TM_Mode TM_Mode)
        {
            if (start < 0 || start > 399)
                return false;
            if (end < 0 || end > 399)
                return false;
            if (Time < 0.01 || Time > 9.999)
                return false;
            if (Count < 1 || Count > 9999)
                return false;
            if (PotLife < 1 || PotLife > 9999)
                return false;
            // Start, end and the enum fields are sent unpadded. Time, Count and PotLife are sent
            // as four digits each.
            if (SendCommand(String.Format("GH{0}:{1}:{2}:{3}:{4}:{5}:{6}:{7}:{8}", start, end, (int)State, (int)Mode, (int)AccFactorMode,
                ((int)(Time * 1000)).ToString().PadLeft(4, '0'), Count.ToString().PadLeft(4, '0'), PotLife.ToString().PadLeft(4, '0'), (int)TM_Mode)))
            {
                this.Write(new byte[] { 4 }, 0, 1);
                return true;
            }
            return false;
        }

        /// <summary>
        /// 현재 설정 값을 임의의 영역에 등록합니다.
        /// </summary>
        /// <param name="RecipeNum">레시피 번호</param>
        /// <param name="start">시작 Channel No</param>
        /// <param name="end">종료 Channel No</param>
        /// <param name="State">정전압 제어 사용 가능 요인</param>
        /// <param name="Mode">정전압 제어 모드</param>
        /// <param name="AccFactorMode">정전압 제어 사용 가능 요인</param>
        /// <param name="Time">통전시간</param>
        /// <param name="Count">접속 가능 횟수</param>
        /// <param name="PotLife">Pot 수명</param>
        /// <param name="TM_Mode">통전 모드</param>
        /// <returns></returns>
        public bool ConfigureRecipe(int RecipeNum, int start, int end, AutoAccState State, AutoAccMode Mode, AutoAccFactor AccFactorMode, double Time, int Count, int PotLife, TM_Mode TM_Mode)
        {
            // Recipe numbers run from 1 to 400, unlike channels, which run from 0 to 399.
            if (RecipeNum < 1 || RecipeNum > 400)
                return false;
            if (start < 0 || start > 399)
                return false;
            if (end < 0 || end > 399)
                return false;
            if (Time < 0.01 || Time > 9.999)
                return false;
            if (Count < 1 || Count > 9999)
                return false;
            if (PotLife < 1 || PotLife > 9999)
                return false;
            if (SendCommand(String.Format("GD{0}:{1}:{2}:{3}:{4}:{5}:{6}:{7}:{8}:{9}", RecipeNum, start, end, (int)State, (int)Mode, (int)AccFactorMode,
                ((int)(Time * 1000)).ToString().PadLeft(4, '0'), Count.ToString().PadLeft(4, '0'), PotLife.ToString().PadLeft(4, '0'), (int)TM_Mode)))
            {
                this.Write(new byte[] { 4 }, 0, 1);
                return true;
            }
            return false;
        }

        /// <summary>
        /// 설정되어진 RECIPE를 호출합니다.
        /// </summary>
        /// <param name="RecipeNum">레시피 번호</param>
        /// <returns></returns>
        public bool SelectRecipe(int RecipeNum)
        {
            if (RecipeNum < 1 || RecipeNum > 400)
                return false;
            if (SendCommand(String.Format("GE{0}", RecipeNum)))
            {
                this.Write(new byte[] { 4 }, 0, 1);
                return true;
            }
            return false;
        }

        /// <summary>
        /// 현재의 RECIPE를 응답합니다.
        /// </summary>
        /// <returns></returns>
        public bool ReadRecipe()
        {
            // Only the OK acknowledgement is checked. No recipe data is read back here.
            if (SendCommand("GR"))
            {
                this.Write(new byte[] { 4 }, 0, 1);
                return true;
            }
            return false;
        }

        /// <summary>
        /// NAK에 의해 Alarm Clear 합니다
        /// </summary>
        /// <returns></returns>
        public bool ClearAlarm()
        {
            if (SendCommand("CD"))
            {
                this.Write(new byte[] { 4 }, 0, 1);
                return true;
            }
            return false;
        }

        /// <summary>
        ///  정전압제어 시의 전압과 통전 시간(횟수)을 응답합니다.
        /// </summary>
        /// <returns></returns>
        public bool ReadStatus()
        {
            if (Simulation)
                return true;
            // The lock is held from AH to the data frame, so another command cannot reset the
            // reply buffer or the port buffers while this one waits for its data.
            lock (Lock)
            {
                if (SendCommand("AH"))
                {
                    // After AH is acknowledged, the device sends its data when it receives ACK. The
                    // 20-byte buffer makes DataReceived wait for at least 20 bytes.
                    Ack_Byte = new byte[20];
                    DiscardInBuffer();
                    DiscardOutBuffer();

                    // 0x06 (ACK) asks the device for the pending data frame.
                    Write(new byte[] { 6 }, 0, 1);
                    System.Threading.Thread.Sleep(2);
                    for (int i = 0; i < this.ReturnDelay; i++)
                    {
                        // A leading STX marks that the data frame has arrived.
                        if (Ack_Byte[0] == 2)
                        {
                            string receivedData = Encoding.ASCII.GetString(Ack_Byte);

                            // The fields are fixed-position ASCII digits. Four digits at offset 7 give
                            // pressure in tenths ("0123" becomes 12.3). Four digits at offset 13 give
                            // time in milliseconds ("0500" becomes 0.5). A frame with non-digit
                            // characters there makes int.Parse throw.
                            Press = int.Parse(receivedData.Substring(7, 4)) / 10.0;
                            Time = int.Parse(receivedData.Substring(13, 4)) / 1000.0;

                            Alarm = false;
                            this.Write(new byte[] { 4 }, 0, 1);
                            return true;
                        }
                        System.Threading.Thread.Sleep(1);
                    }
                    // On timeout, Press and Time keep their previous values. Only a failed AH resets
                    // them to 0.
                    Alarm = true;
                    return false;
                }
                else
                {
                    Press = 0;
                    Time = 0;
                    return false;
                }
            }
        }
        #endregion [Command 처리]

        #region [Enumurable]
        public enum VacType
        {
            vac_on = 0,
            vac_time
        }

        public enum AutoAccType
        {
            /// <summary>
            /// The numeric values are sent as the digit after "AI", so their order matters to the
            /// device.
            /// </summary>
            Off = 0, Normal = 1, Press = 2
        }

        public enum AutoAccFactor
        {
            /// <summary>
            /// The values start at 1 and are sent as the digit after "AC".
            /// </summary>
            Time = 1, Count, PotLife
        }
        public enum AutoAccMode
        {
            Normal = 0, Press = 1
        }

        public enum AutoAccState
        {
            Off = 0, On = 1
        }
        public enum TM_Mode
        {
            Timed = 0, Manual
        }
        #endregion
    }
}
