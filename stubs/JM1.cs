// Stand-in for the machine's JM1 library, which cannot be had here: only the members that src/
// calls, the error log and the recheck die point.
using System;

namespace JM1
{
    public class ErrorLog
    {
        public static ErrorLog Instance { get; } = new ErrorLog();

        public void WriteErrorLog(string message)
        {
            Console.Error.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}");
        }
    }
}

namespace JM1.JM1Params
{
    public class RecheckDiePoint
    {
        public double X { get; set; }
        public double Y { get; set; }
        public bool State { get; set; }

        public RecheckDiePoint(double x, double y, bool state, int index)
        {
            X = x;
            Y = y;
            State = state;
        }
    }
}
