// Stand-in for the Windows Service Control Manager, built as System.ServiceProcess.dll
// (the framework's identity) for Mono on Linux, whose ServiceController is not implemented.
// A service is the executable named after it in the program's folder, run as a process;
// its process id is kept in NAME.pid there, so every ServiceController sees the same state;
// like a service it shares no console with the program that starts it.
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;

[assembly: AssemblyVersion("4.0.0.0")]

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus { Stopped = 1, Running = 4 }

    public class ServiceController
    {
        private readonly string program;

        public ServiceController(string name)
        {
            program = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);
        }

        private Process Running()
        {
            try
            {
                var process = Process.GetProcessById(int.Parse(File.ReadAllText(program + ".pid")));
                return process.HasExited || File.ReadAllText("/proc/" + process.Id + "/stat").Split(' ')[2] == "Z" ? null : process;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public ServiceControllerStatus Status
        {
            get { return Running() == null ? ServiceControllerStatus.Stopped : ServiceControllerStatus.Running; }
        }

        public void Start()
        {
            if (Running() != null)
                throw new InvalidOperationException("The service is already running.");
            File.WriteAllText(program + ".pid", Process.Start(new ProcessStartInfo(program) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true }).Id.ToString());
        }

        public void Stop()
        {
            var process = Running();
            if (process == null)
                throw new InvalidOperationException("The service is not running.");
            process.Kill();
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            var deadline = DateTime.UtcNow + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.UtcNow > deadline)
                    throw new TimeoutException("The service did not reach " + desiredStatus + ".");
                Thread.Sleep(100);
            }
        }
    }
}
