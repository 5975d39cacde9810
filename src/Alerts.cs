using System;
using System.Collections;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.MediaCenter.AddIn;
using System.Windows.Forms;


namespace MediaCenter.AddIn
{
    public class Alerts : NativeWindow, IAddInModule, IAddInEntryPoint, IDisposable
    {
        public const int WM_COPYDATA = 0x4A;
        const string WINDOWTITLE_SERVER = "EFMCEAlertAddin";
        const int YES_BTN = 100;
        const string ALERT = "0";
        const string POP_UP_OFF = "0";
        const string POP_UP_STR = "IsPopUp";
        const string SECURITY_TAG = "<?!EFSecurityTag!?>";
        const string FLASH_DETECT = "FlashDetected";
        const string RESET_FLASH = "0";


        /// <summary>
        /// The field order must match the Win32 COPYDATASTRUCT, because PtrToStructure maps the
        /// fields by layout.
        /// </summary>
        struct COPYDATASTRUCT
        {
            public IntPtr dwData;
            public int cbData;
            public IntPtr lpData;
        }
        private HostControl m_hcControl;
        private CCU_UIMgr.CCCU_UIManagerClass m_UImgr;
        [ThreadStatic] //each alert's worker thread keeps the data of its own message
        private static string[] m_args;
        private System.Diagnostics.EventLog m_EventLog;
        private System.Threading.Thread m_HandleAlertThread;
        private bool m_Init;
        private AddInHost m_AddinHost;
        private bool m_Disposed = false;

        public Alerts()
        {
            m_Init = false;
        }

        //IAddInModule Methods
        void IAddInModule.Initialize(System.Collections.IDictionary dictAppInfo, System.Collections.IDictionary dictEntryPoint)
        {}


        void IAddInModule.Uninitialize()
        {
            try
            {
                // If Init failed, m_UImgr is null, and the resulting exception is swallowed here.
                m_UImgr.SetData(FLASH_DETECT, RESET_FLASH);
            }
            catch (System.Exception)
            {}
        }

        /// <summary>
        /// This Method is used to initialize the Add-ins process.
        /// CreateHandle - using the CreateHandle method, we would have a window handle that receives
        /// the WM_COPYDATA messages sent by CCU.
        /// </summary>
        private bool Init()
        {
            try
            {
                System.Windows.Forms.CreateParams cp = new System.Windows.Forms.CreateParams();
                cp.Caption = WINDOWTITLE_SERVER;
                CreateHandle(cp);

                m_UImgr = new CCU_UIMgr.CCCU_UIManagerClass();
                m_UImgr.Init("CCU");

                //Create the Event Source for writing Log Entries
                if(!System.Diagnostics.EventLog.SourceExists("BG_Addin"))
                {
                    // Creating an event source needs administrative rights. Without them a
                    // SecurityException is caught below, and Init returns false.
                    System.Diagnostics.EventLog.CreateEventSource("BG_Addin", "IntelDH");
                }


                //make an object of the event log
                m_EventLog = new EventLog();
                m_EventLog.Source = "BG_Addin";
                // This is set only after every step above has succeeded. Exceptions other than COM
                // or security ones propagate out of Init.
                m_Init = true;
            }
            catch (COMException e)
            {
                HandleError(e.Message);
            }
            catch (System.Security.SecurityException e)
            {
                HandleError(e.Message);
            }
            return m_Init;
        }

        //IAddInEntryPoint Methods
        void IAddInEntryPoint.Launch(Microsoft.MediaCenter.AddIn.AddInHost host)
        {
            if(Init())
            {
                try
                {
                    while(true) //so that the thread will not end before something comes from the CCU
                    {
                        System.Threading.Thread.Sleep(100);
                        m_AddinHost = host;
                        m_hcControl = host.HostControl;
                        // Messages reach WndProc only through this pump. It runs after the host
                        // fields above are set, so WndProc never sees them unassigned.
                        System.Windows.Forms.Application.DoEvents();
                    }
                }
                catch (COMException e)
                {
                    HandleError(e.Message);
                    return;
                }
            }

            // This is reached only when Init fails, because the loop above never exits normally.
            HandleError("Add_in: Initialization failed");
        }

        /// <summary>
        /// WndProc
        /// This is where the window recieves messages... This is the callback procedure for the server
        /// </summary>
        protected override void WndProc(ref System.Windows.Forms.Message alertMsg)
        {
            if(alertMsg.Msg == WM_COPYDATA)
            {
                try
                {
                    // check whether the media experience is running full Screen or not using the IsFullScreen property.
                    // - if it is not running full Screen then process the alert
                    // - else just switch the pop-up off
                    bool isFullScreen = false;
                    MediaExperience mediaExp = m_AddinHost.CurrentExperience;
                    if (null != mediaExp)
                    {
                        isFullScreen = mediaExp.IsFullScreen;
                    }
                    // In full screen the message contents are never read. The pop-up is simply
                    // switched off.
                    if (isFullScreen == false)
                    {
                        m_EventLog.WriteEntry("Media is not playing full screen");
                        //get the size from the object
                        COPYDATASTRUCT cds = (COPYDATASTRUCT)Marshal.PtrToStructure(alertMsg.LParam, typeof(COPYDATASTRUCT));
                        //Copy the data from the object to a string
                        String alertData = Marshal.PtrToStringAnsi(cds.lpData);

                        //Split the Data into individual Strings
                        m_args = alertData.Split('|');

                        //store the Data to process in the thread which will be createds
                        if(m_args.Length != 0)
                        {
                            string[] args = m_args;
                            // m_args is thread-static, so the worker thread starts with its own
                            // null copy. The array is captured in a local here and assigned again
                            // inside the worker so that ProcessAlertData reads this message's
                            // fields.
                            m_HandleAlertThread = new Thread(delegate() { m_args = args; ProcessAlertData(); });
                            m_HandleAlertThread.Start();
                        }
                        else
                        {
                            m_EventLog.WriteEntry("Invalid data from WM_COPYDATA message");
                        }
                    }
                    else
                    {
                        //if it is running in full screen then switch the pop-up off in a separate thread
                        m_EventLog.WriteEntry("Media is playing full screen");
                        m_EventLog.WriteEntry("Setting the pop-up off");
                        m_HandleAlertThread = new Thread(new ThreadStart(HandleFullScreenVideo));
                        m_HandleAlertThread.Start();
                    }
                }
                catch (System.Exception e)
                {
                    HandleError(e.Message);
                }
            }

            //Pass every message onto the base class for the default processing
            base.WndProc(ref alertMsg);
        }

        public void HandleFullScreenVideo()
        {
            try
            {
                m_UImgr.SetData(POP_UP_STR, POP_UP_OFF);
            }
            catch (System.Exception ex)
            {
                HandleError(ex.Message);
            }
            try
            {
                // The same applies here: the abort is logged, then rethrown, and the thread ends.
                System.Threading.Thread.CurrentThread.Abort();
            }
            catch (System.Exception ex)
            {
                HandleError(ex.Message);
            }                
        }

        public void ProcessAlertData()
        {
            try
            {

                //Validate the Message containing the Security Tag, proceed only if the SecurityTags Match
                if(m_args[0] == SECURITY_TAG)
                {
                    //If the message is an Alert then do the following
                    if(m_args[1] == ALERT)
                    {
                        HandleAlert();
                    }
                    else
                    {
                        m_hcControl.NavigateToPage(Microsoft.MediaCenter.AddIn.PageId.ExtensibilityURL, m_args[2]);
                    }
                }
                else
                {
                    m_EventLog.WriteEntry("Not a Valid Add-in");
                }
            }
            catch (System.Exception e)
            {
                HandleError(e.Message);

            }

            try
            {
                // Aborting the current thread raises ThreadAbortException. The catch logs it, and
                // the runtime rethrows it at the end of the catch block, so the thread still ends.
                System.Threading.Thread.CurrentThread.Abort();
            }
            catch (System.Exception e)
            {
                HandleError(e.Message);
            }
        }

        private void HandleError(string Message)
        {
            // Errors raised before the event log exists are dropped.
            if(Message != null && m_EventLog != null)
            {
                m_EventLog.WriteEntry(Message);
            }
        }

        public void HandleAlert()
        {
            try
            {
                int rc;
                    object[] args = {m_args[5], m_args[6]};
                    rc = m_hcControl.Dialog(m_args[3], m_args[4], args, -1, true, null, null);

                    // Any result other than YES_BTN switches the pop-up off instead of navigating.
                    if(rc == YES_BTN)
                    {
                        m_hcControl.NavigateToPage(Microsoft.MediaCenter.AddIn.PageId.ExtensibilityURL, m_args[2]);				
                    }
                    else
                    {
                        m_UImgr.SetData(POP_UP_STR, POP_UP_OFF);	
                    }
			
            }
            catch (COMException e)
            {
                HandleError(e.Message);
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose - A method to dispose off any resources that the class may be using.
        /// Clean up all of the Native Windows stuff that is blocking.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if(!m_Disposed)
            {
                if(!this.Handle.Equals(IntPtr.Zero))
                {
                    this.ReleaseHandle();
                }
            }
            // This is set even on repeated calls, so the handle is released at most once.
            m_Disposed = true; //prevents this method from getting multiple calls and blowin the stack
        }

        ~Alerts()
        {
            Dispose(false);
        }

    }
}
