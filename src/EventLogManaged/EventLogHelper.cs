using System;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Reflection;
using System.IO;
using System.Security;
using System.ComponentModel;
using System.Security.Permissions;


namespace EventLogManaged
{
    /// <summary>
    /// Static helper that writes timestamped, version-tagged entries to the Windows event log under
    /// a source named after the running executable.
    /// </summary>
    class EventLogHelper
    {
        //get the name of the exe file without the extension
        internal static string GetProcessName()
        {
            // Only the extension is stripped, so "tool.vshost.exe" becomes "tool.vshost"; the
            // ".vshost" is removed where the source name is built.
            return Path.GetFileNameWithoutExtension(Environment.GetCommandLineArgs()[0]);
        }

        //lock the static objects that we use to avoid race conditions

        internal static object s_sourceNameLock = new object();
        internal static string s_sourceName = null;

        /// <summary>
        /// Lazily built once. The double check under the lock means concurrent first callers
        /// compute the name only once, and later reads skip the lock.
        /// </summary>
        internal static string SourceName
        {
            get
            {
                if (s_sourceName == null)
                {
                    System.Threading.Monitor.Enter(s_sourceNameLock);
                    try
                    {
                        if (s_sourceName == null)
                        {
                            // Removing ".vshost" means a run under the Visual Studio hosting
                            // process logs under the same source as a normal run.
                            s_sourceName = GetProcessName().Replace(".vshost", String.Empty);
                            return s_sourceName;
                        }
                    }
                    finally
                    {
                        System.Threading.Monitor.Exit(s_sourceNameLock);
                    }
                }
                return s_sourceName;
            }

        }

        internal static EventLog s_eventLog = null;

        internal static object s_eventLogLock = new object();

        /// <summary>
        /// Shared EventLog instance, created once under its own lock. Its Source is taken from
        /// SourceName, so that property is resolved first.
        /// </summary>
        internal static EventLog StandardEventLog
        {
            get
            {
                if (s_eventLog == null)
                {
                    System.Threading.Monitor.Enter(s_eventLogLock);
                    try
                    {
                        if (s_eventLog == null)
                        {
                            // Published only once its Source is set, as later reads skip the lock.
                            EventLog eventLog = new EventLog();
                            eventLog.Source = SourceName;
                            s_eventLog = eventLog;
                        }
                    }
                    finally
                    {
                        System.Threading.Monitor.Exit(s_eventLogLock);
                    }
                }
                return s_eventLog;
            }
        }

        /// <summary>
        /// The message is prefixed with the local time, the assembly version and a blank line. A
        /// Win32 error with native code 1502 and any SecurityException are swallowed, so logging
        /// problems of those kinds never reach the caller.
        /// </summary>
        internal static void WriteEntry(string message, EventLogEntryType type, int eventId)
        {
            //get the current version and time
            Version version = Assembly.GetExecutingAssembly().GetName().Version;
            DateTime now = DateTime.Now;


            //prepend the version, time, and separator
            StringBuilder msg = new StringBuilder(String.Format("{0} (version = {1})", now, version));
            msg.Append(Environment.NewLine);
            msg.Append(Environment.NewLine);
            msg.Append(message);

            try
            {
                StandardEventLog.WriteEntry(msg.ToString(), type, eventId);
            }
            catch (Win32Exception ex)
            {
                //Hypothesis: Because creating an event source
                //requires a write, we may get an exception.  If so, we should
                //throw the exception only if it is not associated with that
                //exception.
                if (ex.NativeErrorCode != 1502)
                    throw;
            }
            catch (SecurityException)
            {
            }
            
            
        }

        /// <summary>
        /// Convenience overload that logs using the numeric value of the enum.
        /// </summary>
        internal static void WriteEntry(string message, EventLogEntryType type, EventId eventId)
        {
            WriteEntry(message, type, (int)eventId);
     
        }
    }
}
