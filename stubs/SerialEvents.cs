// Stand-in for the DataReceived event that the Windows serial driver raises (test and example
// support, not part of the library). Mono never raises SerialPort.DataReceived; ML808GX and both
// ProportionalValve classes read their replies only in their DataReceived handler. Start() runs a
// background thread that, while the port is open, sees BytesToRead > 0 and raises the event
// through Mono's internal SerialPort.OnDataReceived.
using System;
using System.IO.Ports;
using System.Reflection;
using System.Threading;

namespace Stubs
{
    public static class SerialEvents
    {
        /// <summary>
        /// Call after port.Open(); the thread ends when the port closes.
        /// </summary>
        public static void Start(SerialPort port)
        {
            MethodInfo raise = typeof(SerialPort).GetMethod("OnDataReceived", BindingFlags.Instance | BindingFlags.NonPublic,
                null, new[] { typeof(SerialDataReceivedEventArgs) }, null);
            object args = Activator.CreateInstance(typeof(SerialDataReceivedEventArgs), BindingFlags.Instance | BindingFlags.NonPublic,
                null, new object[] { SerialData.Chars }, null);
            Thread thread = new Thread(() =>
            {
                while (port.IsOpen)
                {
                    try
                    {
                        if (port.BytesToRead > 0)
                            raise.Invoke(port, new[] { args });
                    }
                    catch (Exception)
                    {
                        // The port closed between the test and the read; the loop ends.
                    }
                    Thread.Sleep(1);
                }
            });
            thread.IsBackground = true;
            thread.Start();
        }
    }
}
