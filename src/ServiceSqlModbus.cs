/*
 * Runs the program as a Windows service that polls PLC holding registers into MySQL and sends
 * queued database writes to the PLC on each timer tick. Main first removes leftover update copies
 * of the executable, then hands control to ServiceBase.Run. OnStart loads settings, clears the
 * tables and seeds register rows, and only then starts the timer. OnTimer and OnStop share a lock
 * and the timer field, so a stop waits for a running cycle to finish and then drains the write
 * queue.
 */
using System;
using System.IO;
using System.Timers;
using System.ServiceProcess;
using System.ComponentModel;
using System.Configuration.Install;

namespace RybFermaPLCServer
{
    static class Program
    {
        static void Main(string[] args)
        {
            // Runs on every process start, before the service is handed to the service control
            // manager, so the cleanup happens even when the service itself later fails to start.
            DeleteOldUpdateFile(AppDomain.CurrentDomain.BaseDirectory + "\\" + AppDomain.CurrentDomain.FriendlyName);
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] { new ServiceSQL() };
            ServiceBase.Run(ServicesToRun);
        }
        /// <summary>
        /// Удаление старых файлов обновления
        /// </summary>
        static private void DeleteOldUpdateFile(string FileName)
        {            //Удаляем файл программы в деректории запуска
            DeleteFile(FileName + ".old");
            DeleteFile(FileName + ".update");

            //Удаляем файлы программы в процедуре обновления по маске + .old(номер)
            for (int i = 0; i < 20; i++)
            {
                // Suffixes .old0 to .old19 and .update0 to .update19 are tried; files with higher
                // numbers are left in place.
                DeleteFile(FileName + ".old" + i.ToString());
                DeleteFile(FileName + ".update" + i.ToString());
            }
        }
        static private void DeleteFile(string FileName)
        {
            // A missing file is skipped, and any delete error such as a locked file or missing
            // rights is swallowed, so cleanup never stops startup.
            try
            {
                if (File.Exists(FileName))
                    File.Delete(FileName);
            }
            catch { }
        }
    }
}

namespace ServiceSQLModbus
{
    /// <summary>
    /// RunInstaller(true) lets installutil find this class. It registers the service to run as
    /// LocalSystem, start automatically and depend on the MySQL service, so Windows starts MySQL
    /// first.
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private ServiceProcessInstaller serviceProcessInstaller1;
        private ServiceInstaller serviceInstaller1;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        /// <summary>
        /// The ServiceName set here is the same one the ServiceSQL class sets in its own
        /// InitializeComponent. Username and Password stay null because the LocalSystem account
        /// needs neither.
        /// </summary>
        private void InitializeComponent()
        {
            this.serviceProcessInstaller1 = new ServiceProcessInstaller();
            this.serviceInstaller1 = new ServiceInstaller();
            // serviceProcessInstaller1
            this.serviceProcessInstaller1.Account = ServiceAccount.LocalSystem;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;
            // serviceInstaller1
            this.serviceInstaller1.Description = "RybFermaPLCServer: Reading and loading data into the PLC";
            this.serviceInstaller1.DisplayName = "Agent_RybFermaPLCServer";
            this.serviceInstaller1.ServiceName = "RybFermaPLCServer";
            this.serviceInstaller1.ServicesDependedOn = new string[] { "MySQL" };
            this.serviceInstaller1.StartType = ServiceStartMode.Automatic;
            // ProjectInstaller
            this.Installers.AddRange(new Installer[] {  this.serviceProcessInstaller1,  this.serviceInstaller1  });
        }

        readonly System.ComponentModel.IContainer components = null;
        public ProjectInstaller()
        {
            InitializeComponent();
        }
    }
}

namespace RybFermaPLCServer
{
    public class ServiceSQL : ServiceBase
    {
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        System.ComponentModel.IContainer components = null;

        /// <summary>
        /// With AutoLog false, ServiceBase writes no start and stop entries to the event log; the
        /// service logs to its own files instead.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            ServiceName = "RybFermaPLCServer";
            AutoLog = false;
            CanPauseAndContinue = true;
        }

        #region Create and Verify Dir
        /// <summary>
        /// Returns whether the folder exists afterwards, creating it first if needed; any IO or
        /// permission error gives false.
        /// </summary>
        public static bool VerifyPath(string _path)         ///Проверка-существует-ли-каталог. При необходимости создание  
        {
            try
            {
                if (!Directory.Exists(_path))
                {
                    Directory.CreateDirectory(_path);
                }
                return Directory.Exists(_path);
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// CreateDirectory also succeeds when the folder already exists, so this is true in that
        /// case; errors give false.
        /// </summary>
        public static bool CreateDir(string DName)       //создание каталога
        {
            try
            {
                if (Directory.CreateDirectory(DName) != null) return true;
            }
            catch
            { return false; }
            return false;
        }
        #endregion

        private System.Timers.Timer timer;
        // Held by a tick and by the stop, so the two never run at the same time.
        private readonly object timerLock = new object();

        /// <summary>
        /// AppDir is set first because every log and data path is built from it. The second
        /// CreateDir call only repeats the attempt when VerifyPath reported failure.
        /// </summary>
        public ServiceSQL()
        {
            InitializeComponent();
            WorkData.AppDir = AppDomain.CurrentDomain.BaseDirectory;
            bool b = VerifyPath(WorkData.AppDir + "\\DataLog");
            if (!b)
                CreateDir(WorkData.AppDir + "\\DataLog");
            b = VerifyPath(WorkData.AppDir + "\\Data");
            if (!b)
                CreateDir(WorkData.AppDir + "\\Data");
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                // When settings fail to load, the timer is never started; the service still
                // reports running but does no work.
                bool b = WorkData.LoadSeting();
                if (b)
                {
                    // Clearing comes before seeding. Outside Debug, readdata is emptied so that
                    // SetRegistersData inserts one fresh row per register, and any writes queued
                    // while the service was down are dropped.
                    WorkData.SqlClearData();
                    WorkData.SetRegistersData();

                    if (WorkData.Debug)
                        WorkData.AddLog("Start server RybFermaPLCServer [OnStart-(РЕЖИТ ОТЛАДКИ)]");
                    else
                        WorkData.AddLog("Start server RybFermaPLCServer [OnStart]");
                    StartTimerWorks();                //start modbus timer
                }
                else WorkData.AddLogError("Ошибка чтения данных настойки(LoadSeting) сервиса RybFermaPLCServer");
            }
            catch (Exception e)
            {
                WorkData.AddLogError("Ошибка запуска сервиса RybFermaPLCServer:" + e.Message);
            }
        }
        /// <summary>
        /// Any previous timer is dropped and a new one is built.
        /// </summary>
        private void StartTimerWorks()
        {
            timer = null;
            timer = new System.Timers.Timer();
            timer.Interval = WorkData.TimerInterval;
            timer.Elapsed += new System.Timers.ElapsedEventHandler(OnTimer);
            // AutoReset stays true, but each tick disables the timer for the length of its cycle
            // and re-enables it afterwards. The next interval therefore counts from the end of a
            // cycle, and ticks never overlap.
            timer.AutoReset = true;
            timer.Start();
        }
        protected void OnTimer(object sender, ElapsedEventArgs args)
        {
            lock (timerLock)
            {
                // A tick that waited for OnStop finds the timer cleared and runs no cycle.
                if (timer == null) return;
                try
                {
                    timer.Enabled = false;
                    // Each tick reads the PLC first and then sends queued writes.
                    WorkData.ReadModbus_To_WriteSql();
                    WorkData.ReadSql_To_WriteModbus();
                }
                finally
                {
                    // Re-enabling restarts the interval countdown; the null check covers a timer
                    // that was cleared during the cycle.
                    if (timer != null) timer.Enabled = true;
                }
            }
        }

        protected override void OnStop()
        {
            try
            {
                lock (timerLock)
                {
                    try
                    {
                        // A running tick ends and the timer is stopped first; then the write queue
                        // is drained, with at most 501 passes, so values sent from the database are
                        // not lost. Writes that keep failing cannot hold up the stop for ever.
                        if (timer != null) timer.Stop();
                        // CountWRITEDATA returns -1 on a database error. That value is not 0, so
                        // such errors keep the loop running until the pass limit.
                        int _CountWRITEDATA = WorkData.CountWRITEDATA();
                        int i = 0;
                        while ((_CountWRITEDATA != 0) && (i <= 500))
                        {
                            WorkData.ReadSql_To_WriteModbus();
                            _CountWRITEDATA = WorkData.CountWRITEDATA();
                            i++;
                        }

                        WorkData.AddLog("Stop server RybFermaPLCServer [onStop]");
                    }
                    finally { timer = null; }
                }
            }
            catch (Exception e)
            {
                WorkData.AddLogError("Ошибка остановки сервиса RybFermaPLCServer:" + e.Message);
            }
        }
        /// <summary>
        /// Pause only writes a log line; the timer keeps firing, so polling and writes continue
        /// while the service is paused.
        /// </summary>
        protected override void OnPause()
        {
            WorkData.AddLog("Pause server RybFermaPLCServer [OnPause]");
        }
        protected override void OnContinue()
        {
            WorkData.AddLog("Continue server RybFermaPLCServer [OnContinue]");
        }
    }
}
