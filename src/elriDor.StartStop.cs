/*
 * Starts and stops the service's five timers. On start it writes one log entry per keyed Global
 * instance, showing that timer's initial delay, and then enables every timer. On stop it logs each
 * timer's tick count and then disables the timers.
 */
using System;
using System.ServiceProcess;

namespace elriDor
{
    public partial class elriDor : ServiceBase
    {
        protected override void OnStart(string[] args)
        {
            // All five log calls run before any timer is enabled, so a failing log call leaves
            // every timer off; the catch keeps the exception from the service host, so start still
            // returns normally.
            try
            {
                Global.getInstance("true").Log("START", "EOBDSTART", "initialEOBDTimerDelay = " + Global.getInstance("true").defaultEOBDTimerDelay, DateTime.Now);
                Global.getInstance("false").Log("START", "RTSTART", "initialRTTimerDelay = " + Global.getInstance("false").defaultRTTimerDelay, DateTime.Now);
                Global.getInstance("").Log("START", "RecSTART", "initialRecTimerDelay = " + Global.getInstance("").defaultRecTimerDelay, DateTime.Now);
                Global.getInstance("EOW").Log("START", "EOWSTART", "initialEOWTimerDelay = " + Global.getInstance("").defaultEOWTimerDelay, DateTime.Now);
                Global.getInstance("Scheduled").Log("START", "ScheduledSTART", "initialScheduledTimerDelay = " + Global.getInstance("").defaultScheduledTimerDelay, DateTime.Now);

                EOBDTimer.Enabled = true;
                RTTimer.Enabled = true;
                RecTimer.Enabled = true;
                EOWTimer.Enabled = true;
                ScheduledTimer.Enabled = true;
            }
            catch (Exception e)
            {
                Global.getInstance("").Log("Error", "error", "Description : " + e.Message, DateTime.Now);
            }
        }

        protected override void OnStop()
        {
            // With no catch here, an exception from a log call ends OnStop before the timers below
            // are disabled.
            Global.getInstance("true").Log("STOP", "EOBDSTOP", "EOBDTicks = " + EOBDTimerTick, DateTime.Now);
            Global.getInstance("false").Log("STOP", "RTSTOP", "RTTicks = " + RTTimerTick, DateTime.Now);
            Global.getInstance("").Log("STOP", "RecSTOP", "RecTicks = " + RecTimerTick, DateTime.Now);
            Global.getInstance("EOW").Log("STOP", "EOWSTOP", "EOWTicks = " + EOWTimerTick, DateTime.Now);
            Global.getInstance("Scheduled").Log("STOP", "ScheduledSTOP", "ScheduledTicks = " + ScheduledTimerTick, DateTime.Now);

            EOBDTimer.Enabled = false;
            RTTimer.Enabled = false;
            RecTimer.Enabled = false;
            EOWTimer.Enabled = false;
            ScheduledTimer.Enabled = false;
        }

        protected override void Dispose(bool disposing)
        {
            // components is assigned only in InitializeComponent; the null check skips disposal
            // when it was never created.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = "elriDor";
        }
    }
}
