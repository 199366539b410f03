using System.Diagnostics;

namespace Echtzeitgrafik
{
    //answers the timer commands of DirectXTimer
    public static class DXUtil
    {
        private static readonly Stopwatch watch = new Stopwatch();
        private static double lastElapsedTime; //seconds at the previous GetElapsedTime

        public static float Timer(DirectXTimer command)
        {
            switch (command)
            {
                case DirectXTimer.Start:
                    watch.Start();
                    break;
                case DirectXTimer.GetElapsedTime: //seconds since the previous GetElapsedTime
                    double now = watch.Elapsed.TotalSeconds;
                    float elapsed = (float)(now - lastElapsedTime);
                    lastElapsedTime = now;
                    return elapsed;
            }
            return 0.0f;
        }
    }
}
