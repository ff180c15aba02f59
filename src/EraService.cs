/*
 * Windows service host that, on start, builds the configuration, license check, queue manager,
 * database manager, log puller and rules automation in that order, then drives them with four
 * timers. Each timer handler stops its own timer, does its work and restarts it, so a slow run
 * delays the next tick instead of overlapping it. The config timer rereads the file into a fresh
 * ConfigManager and copies selected settings into the shared instance that every component was
 * given. OnStop halts all timers before closing the queue connection.
 */
using System;
using System.ServiceProcess;
using System.Timers;
using ERA.Core;
using ERA.Licensing;

namespace ERA
{
	public class EraService : ServiceBase
	{
		private ConfigManager cm;
		private DatabaseManager dbm;
		private Timer timerMain;
		private Timer timerLogs;
		private Timer timerConfigManager;
		private Timer timerLicensing;
		private Licensing.Licensing lc;
		private RabbitManager rbMQ;
		private EmailRulesAutomation era;
		private LogPuller lp;
		private System.ComponentModel.IContainer components;

		public EraService()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Runs the start sequence in-process, without the service controller, with a null args
		/// value.
		/// </summary>
		public void OnDebug()
		{
			OnStart(null);
		}

		private void TimerMain(object sender, ElapsedEventArgs a)
		{
			cm.logger.log("INFO", "TimerMain:start");
			// Stopping the timer while the run executes keeps elapsed events from overlapping; the
			// finally restarts it even if the call throws.
			timerMain.Stop();
			try
			{
				era.MainEmailRulesAutomation(dbm);
			}
			finally
			{
				timerMain.Start();
			}
		}

		/// <summary>
		/// Creating a new ConfigManager rereads the file and also builds a new Logger. Only the
		/// listed fields are copied, so SERVICE_CHECK_INTERVAL_IN_MIN, the log-puller queue and
		/// routing names, and the logger keep their startup values. Copied values reach only code
		/// that reads these fields afterwards; DatabaseManager already chose its provider at
		/// startup.
		/// </summary>
		private void TimerManagerElapsed(object sender, ElapsedEventArgs a)
		{
			cm.logger.log("INFO", "TimerManagerElapsed:start");
			timerConfigManager.Stop();
			var aux = new ConfigManager();
			cm.DB_SQL_ENGINE = aux.DB_SQL_ENGINE;
			cm.DB_CONNECTION_STRING = aux.DB_CONNECTION_STRING;
			cm.MQ_AUTH_TYPE = aux.MQ_AUTH_TYPE;
			cm.MQ_USERNAME = aux.MQ_USERNAME;
			cm.MQ_PASSWORD = aux.MQ_PASSWORD;
			cm.MQ_VIRTUALHOST = aux.MQ_VIRTUALHOST;
			cm.MQ_HOSTNAME = aux.MQ_HOSTNAME;
			cm.MQ_PORT = aux.MQ_PORT;
			cm.MQ_EXCHANGE_NAME = aux.MQ_EXCHANGE_NAME;
			cm.MQ_MESSAGING_QUEUE_NAME = aux.MQ_MESSAGING_QUEUE_NAME;
			cm.MQ_MESSAGING_ROUTING_KEY = aux.MQ_MESSAGING_ROUTING_KEY;
			cm.DELETE_OLDER_THAN_DAYS = aux.DELETE_OLDER_THAN_DAYS;
			cm.LOGGER_LEVEL = aux.LOGGER_LEVEL;
			cm.LICENSE = aux.LICENSE;
			timerConfigManager.Start();
		}

		/// <summary>
		/// Calls the logger's deleteOlder once a day. An exception is logged, and the timer
		/// restarts anyway.
		/// </summary>
		private void TimerLogElapsed(object sender, ElapsedEventArgs e)
		{
			cm.logger.log("INFO", "Timer Log Elapsed");
			timerLogs.Stop();
			try
			{
				cm.logger.deleteOlder();
			}
			catch (Exception logException)
			{
				cm.logger.log("ERROR", "When log timer elapsed: " + logException.Message + " | " + logException.StackTrace);
			}
			timerLogs.Start();
		}

		/// <summary>
		/// Revalidates every 397 minutes, about 6.6 hours, which may update cm.LICENSED.
		/// </summary>
		private void TimerLicensingElapsed(object sender, ElapsedEventArgs a)
		{
			cm.logger.log("INFO", "TimerLicensingElapsed:start");
			timerLicensing.Stop();
			lc.ValidateLicense();
			timerLicensing.Start();
		}

		/// <summary>
		/// The license is validated before the other components are built, and every component
		/// receives the same cm, so they all share it. The log, config and license timer intervals
		/// are fixed at 24 hours, 180 minutes and 397 minutes.
		/// </summary>
		protected override void OnStart(string[] args)
		{
			cm = new ConfigManager();
			cm.logger.log("INFO", "OnStart Service loading the configuration");
			cm.logger.log("INFO", "ConfigManager Singleton created");

			lc = new Licensing.Licensing(ref cm);
			cm.logger.log("INFO", "Licensing Singleton created");
			lc.ValidateLicense();

			rbMQ = new RabbitManager(cm);
			cm.logger.log("INFO", "RabbitManager Singleton created");

			dbm = new DatabaseManager(cm);
			cm.logger.log("INFO", "DatabaseManager Singleton created");

			lp = new LogPuller(cm, rbMQ);
			cm.logger.log("INFO", "logPuller Singleton created");

			era = new EmailRulesAutomation(cm, rbMQ, lp);
			cm.logger.log("INFO", "EmailRulesAutomation Singleton created");

			timerLogs = new Timer{Interval = TimeSpan.FromHours(24).TotalMilliseconds};
			timerLogs.Elapsed += TimerLogElapsed;
			timerLogs.Start();

			timerConfigManager = new Timer { Interval = TimeSpan.FromMinutes(180).TotalMilliseconds };
			timerConfigManager.Elapsed += TimerManagerElapsed;
			timerConfigManager.Start();

			timerLicensing = new Timer { Interval = TimeSpan.FromMinutes(397).TotalMilliseconds };
			timerLicensing.Elapsed += TimerLicensingElapsed;
			timerLicensing.Start();

			// The interval is in whole minutes: "15" gives 900000 ms. int.Parse throws on null or
			// non-numeric text, which ends OnStart before the main timer starts and before the
			// sync call.
			timerMain = new Timer { Interval = TimeSpan.FromMinutes(int.Parse(cm.SERVICE_CHECK_INTERVAL_IN_MIN)).TotalMilliseconds };
			timerMain.Elapsed += TimerMain;
			timerMain.Start();

			// Runs once at startup, after all timers are already armed.
			era.ReaderSyncConfiguration();

			// LICENSED only affects the message logged here; the timers have been started either
			// way.
			if(cm.LICENSED) {
				cm.logger.log("INFO", "Set new timer. Wait to Sync");
			} else {
				cm.logger.log("ERROR", "Your ONLINE_KEY is not valid. Please get a valid ONLINE_KEY at https://licenses.vendor.example");
			}
		}

		protected override void OnStop()
		{
			// Stop Timer before the queue connection closes, so no new tick reaches a closed rbMQ.
			timerMain.Stop();
			timerLogs.Stop();
			timerConfigManager.Stop();
			timerLicensing.Stop();
			cm.logger.log("DEBUG", "Timers stopped");
			rbMQ.CloseRabbitConnection();
			cm.logger.log("INFO", "Service Stopped");
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			components = new System.ComponentModel.Container();
			ServiceName = "Service1";
		}
	}
}
