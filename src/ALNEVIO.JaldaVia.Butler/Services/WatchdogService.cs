/*
 * Keeps a single instance of the "RS Production" process running by polling every five seconds on
 * a background worker. Each poll first kills Windows Error Reporting (WerFault) processes, then
 * sorts the situation into one of five cases: no console user, no instance, several instances, a
 * hung instance or a healthy one. A missing instance is relaunched from a desktop shortcut,
 * duplicates are killed at once, and a hung one is killed only after 36 hung polls in a row. Start
 * must run before Stop can do anything, and the loop ends only when it sees cancellation at the
 * top of an iteration.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Diagnostics;
using ALNEVIO.JaldaVia.Framework.Infrastructure;
using System.Threading;
using System.Runtime.InteropServices;
using System.IO;

namespace ALNEVIO.JaldaVia.Butler.Services
{
    public class WatchdogService
    {
        private BackgroundWorker _worker;
        /// <summary>
        /// Window title from the previous check, kept only for titles containing "Time", to notice
        /// when such a title stops changing.
        /// </summary>
        private String _lastTitle;
        private ILog _log;

        /// <summary>
        /// Count of consecutive hung polls; only a healthy poll or a forced close resets it.
        /// </summary>
        private Int32 _timesNotResponded = 0;

        public WatchdogService(ILog log)
        {
            _log = log;
        }

        public void Start()
        {
            _worker = new BackgroundWorker();
            _worker.WorkerSupportsCancellation = true;
            _worker.DoWork += DoWork;
            _worker.RunWorkerAsync();

            _log.Information("Started watchdog");
        }

        public void Stop()
        {
            try
            {
                // This only requests cancellation; the loop sees it at its next iteration, so
                // stopping can wait out the five-second sleep or a relaunch in progress.
                _worker?.CancelAsync();
            }
            catch (Exception e)
            {
                _log.Information(e.ToString());
            }
            _log.Information("Stopped watchdog");
        }

        private void DoWork(Object o, DoWorkEventArgs args)
        {
            while (true)
            {
                try
                {
                    // The sender is the worker created in Start, so a pending cancellation returns
                    // from the method and ends the worker.
                    BackgroundWorker worker = o as BackgroundWorker;
                    if (worker != null)
                        if (worker.CancellationPending) return;

                    var status = GetCurrentStatus();
                    switch (status)
                    {
                        case CurrentStatusEnum.ProcessOK:
                            _timesNotResponded = 0;
                            break;

                        case CurrentStatusEnum.NoActiveProcess:
                            _log.Information(message : "No active process");
                            StartProcess();
                            break;

                        case CurrentStatusEnum.NotRespondingProcess:
                            _timesNotResponded++;
                            // With the five-second sleep, 36 hung polls in a row is about three
                            // minutes; if the kill succeeds, the next poll finds no instance and
                            // starts a new one.
                            if(_timesNotResponded >= 36)
                            {
                                _log.Information(message: "Process not repsonding");
                                CloseAllActiveProcesses();
                                _timesNotResponded = 0;
                            }
                            break;

                        case CurrentStatusEnum.DuplicateProcess:
                            _log.Information(message: "Duplicate process");
                            CloseAllActiveProcesses();
                            break;

                    }
                }
                catch (Exception e)
                {
                    // A failure anywhere in a poll is logged and the loop continues after the
                    // sleep, so one bad poll does not end the watchdog.
                    _log.Information(message: e.Message);
                }
                Thread.Sleep(5000);
            }
        }

        private CurrentStatusEnum GetCurrentStatus()
        {
            // Crash-report processes are killed on every check, whatever the rest of the check
            // finds.
            RemoveCrashMessage();
            var activeApplications = GetApplications();

            // Login is tested before the counts, so NotLoggedOn takes priority over every other
            // status; the loop has no case for it and simply waits for the next poll.
            if (!IsLoggedOn()) return CurrentStatusEnum.NotLoggedOn;
            if (activeApplications.Count == 0) return CurrentStatusEnum.NoActiveProcess;
            if (activeApplications.Count > 1) return CurrentStatusEnum.DuplicateProcess;

            var firstApp = activeApplications.FirstOrDefault();
            var title = firstApp.MainWindowTitle;

            // A title containing "Time" that matches the previous check counts as hung, so it must
            // change within each five-second interval: "Time 10:00:00" then "Time 10:00:05" is OK,
            // and a repeated "Time 10:00:00" is not. Other titles rely on Process.Responding.
            if (title.Contains("Time"))
            {

                if (String.IsNullOrEmpty( _lastTitle) || _lastTitle != title)
                    _lastTitle = title;
                else
                    return CurrentStatusEnum.NotRespondingProcess;
            }
            else if (!firstApp.Responding)
            {
                    return CurrentStatusEnum.NotRespondingProcess;
            }
            return CurrentStatusEnum.ProcessOK;
        }


        private List<Process> GetApplications()
        {
            var processlist = Process.GetProcesses(".");

            // Exact match on the process name, which Process reports without the .exe extension.
            return processlist.Where(x => x.ProcessName == "RS Production").ToList();
        }

        public void RemoveCrashMessage()
        {
            try
            {
                var processlist = Process.GetProcesses(".");

                // This is a substring match, so any process whose name includes WerFault is
                // killed.
                var processsToClose = processlist.Where(x => x.ProcessName.Contains("WerFault")).ToList();

                foreach (var process in processsToClose)
                {
                    _log.Information(message: "Removing crashmessage");

                    try
                    {
                        process.Kill();
                    }
                    catch (Exception e)
                    {
                        _log.Information(message: e.Message);
                    }
                }
            }
            catch
            {
            }
        }

        private bool CloseAllActiveProcesses()
        {
            _log.Information(message: "Closing processes");

            // taskkill with /T also ends child processes; the Kill loop then handles any instance
            // taskkill left running.
            ForceCloseWithCMD();

            var processsToClose = GetApplications();

            foreach (var process in processsToClose)
            {
                try
                {
                    process.Kill();
                }
                catch (Exception e)
                {
                    _log.Information(message: e.Message);
                }
            }

            // Always returns true; failures to kill single processes are only logged.
            return true;
        }

        void ForceCloseWithCMD()
        {
            _log.Information(message: "Cleanup - force close all processes");

            var cmdToRun = @"taskkill /F /T /IM ""RS Production.exe""";

            _log.Information(message: "Running CMD: " + cmdToRun);
            var process = System.Diagnostics.Process.Start("CMD.exe", "/C " + cmdToRun);
            // Waits for taskkill to finish so that the re-scan or launch that follows does not
            // overlap with it.
            process.WaitForExit();
        }

        bool IsLoggedOn()
        {
            return TerminalHelper.IsLoggedIn(_log);
        }

        private Boolean StartProcess()
        {
            // Clears any remaining instance first so the new launch is the only one.
            ForceCloseWithCMD();
            _log.Information(message: "Starting process");
            // Desktop is tried first and DesktopDirectory only when no shortcut in the first
            // folder gives a healthy launch.
            if (!TryStartJaldaVia(Environment.SpecialFolder.Desktop))
                return TryStartJaldaVia(Environment.SpecialFolder.DesktopDirectory);
            else return true;
        }

        private Boolean TryStartJaldaVia(Environment.SpecialFolder folder)
        {
            try
            {
                var processFilePath = Environment.GetFolderPath(folder);

                

                var dir = new DirectoryInfo(processFilePath);
                var fileinfo = dir.GetFiles();
                _log.Debug(processFilePath + " " + fileinfo.Count().ToString());
                if (fileinfo.Length > 0)
                {
                    foreach (var file in fileinfo)
                    {
                        try
                        {
                            _log.Debug(file.FullName);
                            var testName = "RS Production";
                            // Any file whose full path contains "RS Production" and ends in "lnk"
                            // is launched.
                            if (file.FullName.Contains(testName) && file.FullName.EndsWith("lnk"))
                            {
                                Process ps = new Process();
                                ps.StartInfo.FileName = file.FullName;
                                ps.Start();
                                // Blocks the watchdog thread for a minute so the application can
                                // open its window, then runs the full status check again, which
                                // also records the title; if the result is not healthy, the next
                                // matching shortcut is tried.
                                Thread.Sleep(60000);
                                if (GetCurrentStatus() == CurrentStatusEnum.ProcessOK)
                                    return true;
                            }
                        }
                        catch (Exception e)
                        {
                            _log.UnhandledException(e);
                        }
                    }


                }

            }
            catch (Exception e)
            {
                _log.UnhandledException(e);
            }
            return false;
        }
    }
}
