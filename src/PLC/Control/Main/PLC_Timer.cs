using System;
using System.Threading;

namespace PLC.Control.Main
{
    /// <summary>
    /// Calls Tick every Interval milliseconds on one background thread, so calls never overlap: a
    /// handler that blocks delays the next tick.
    /// </summary>
    public class PLC_Timer
    {
        public delegate void TickEventHandler(string Tag, int Value);
        /// <summary>
        /// Value is the number of ticks so far.
        /// </summary>
        public event TickEventHandler Tick;

        private readonly string Tag;
        private readonly int Interval;

        public PLC_Timer(string Tag, int Interval)
        {
            this.Tag = Tag;
            this.Interval = Interval;
        }

        public void Start()
        {
            new Thread(Run) { IsBackground = true, Name = "PLC_Timer." + Tag }.Start();
        }

        private void Run()
        {
            int count = 0;
            while (true)
            {
                Thread.Sleep(Interval);
                try
                {
                    Tick?.Invoke(Tag, ++count);
                }
                catch (Exception ex)
                {
                    // A failing handler must not end the thread, or every later tick is lost.
                    Console.WriteLine(ex.ToString());
                }
            }
        }
    }
}
