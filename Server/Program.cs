/*
 * Runs the service as a console process. It starts ServiceMain, echoes every log entry to the
 * console, and polls every 100 ms until the user presses 'q' or the service stops by itself.
 */
using System;
using System.Threading.Tasks;

using Intel.Cysafen.Dppa.Shared;

namespace Intel.Cysafen.Dppa.Service
{
    class Program
    {
        private static void ConsolePrintLog(LogEntry log)
        {
            // Level is left-aligned in an 11-character field so that the messages line up.
            Console.WriteLine("{0} [{1,-11}] {2}", log.Time.ToString("yyyy/MM/dd HH:mm:ss.ffff"), log.Level, log.Message);
        }

        static void Main(string[] args)
        {
            RunService();
        }

        static void RunService()
        {
            using (ServiceMain dppaService = new ServiceMain())
            {
                dppaService.LogHandler.LogEvent += ConsolePrintLog;
                if (dppaService.StartService())
                {
                    Console.WriteLine("Press 'q' to stop service");

                    while (true)
                    {
                        // IsRunning becomes false when StopService runs from elsewhere, such as
                        // through the shutdown action given to each ServiceCore. That ends the
                        // loop without a key press.
                        if (!dppaService.IsRunning)
                            break;
                        if (Console.KeyAvailable)
                        {
                            if (Console.ReadKey(true).KeyChar == 'q')
                            {
                                dppaService.StopService();
                                break;
                            }
                        }
                        Task.Delay(100).Wait();
                    }
                }
                Task.Delay(1000).Wait();
            }
        }
    }
}
