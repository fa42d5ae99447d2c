/*
 * Runs as a Windows service whose constructor builds five System.Timers.Timer objects and an
 * AESEncDecryption instance. Each timer takes its interval from a field of the object returned by
 * Global.getInstance, called with a different argument per timer, and routes its Elapsed event to
 * its own work handler. Timers built this way start disabled, and the constructor does not start
 * them.
 */
using System.Web;
using System.Data.SqlClient;
using System.ServiceProcess;
using System.ComponentModel;
using System.Web.Configuration;

namespace elriDor
{
    public partial class elriDor : ServiceBase
    {
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Global variables
        /// </summary>
        private System.Timers.Timer EOWTimer;
        public int EOWTimerTick;

        private System.Timers.Timer ScheduledTimer;
        public int ScheduledTimerTick;

        private System.Timers.Timer EOBDTimer;
        public int EOBDTimerTick;

        private System.Timers.Timer RTTimer;
        public int RTTimerTick;

        private System.Timers.Timer RecTimer;
        public int RecTimerTick;
        public AESEncDecryption encDec;

        public elriDor()
        {
            // Runs before the timers and the encryptor are created.
            InitializeComponent();

            // System.Timers.Timer reads this interval as milliseconds, and it must be greater than
            // zero or the constructor throws.
            EOBDTimer = new System.Timers.Timer(Global.getInstance("true").defaultEOBDTimerDelay);
            EOBDTimer.Elapsed += new System.Timers.ElapsedEventHandler(EOBDWorkProcess);

            ScheduledTimer = new System.Timers.Timer(Global.getInstance("true").defaultScheduledTimerDelay);
            ScheduledTimer.Elapsed += new System.Timers.ElapsedEventHandler(ScheduledWorkProcess);

            RTTimer = new System.Timers.Timer(Global.getInstance("false").defaultRTTimerDelay);
            RTTimer.Elapsed += new System.Timers.ElapsedEventHandler(RTWorkProcess);

            RecTimer = new System.Timers.Timer(Global.getInstance("").defaultRecTimerDelay);
            RecTimer.Elapsed += new System.Timers.ElapsedEventHandler(RecWorkProcess);

            EOWTimer = new System.Timers.Timer(Global.getInstance("EOW").defaultEOWTimerDelay);
            EOWTimer.Elapsed += new System.Timers.ElapsedEventHandler(EOWWorkProcess);

            // One instance per service object, reachable by any code holding the service.
            encDec = new AESEncDecryption();
        }
    }
}
