/*
 * Routes messages through the process-wide System.Diagnostics.Trace to the destination chosen by
 * the last SetLoggerMode call. SetLoggerMode detaches listeners from an earlier setup, caches the
 * mode and name in static fields shared by all callers, and for file or event log modes attaches a
 * listener to Trace.Listeners. LogMessage reads the cached mode and writes through Trace, so every
 * registered listener receives the line. Until SetLoggerMode runs, the mode is None and messages
 * are dropped.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Selvilio.SmartTags
{
    public enum LoggerMode : int
    {
        None = 0,

        DebugWindow = 1,

        LogFile = 2,

        EventLog = 3
    }

    public class STLogger
    {
        /// <summary>
        /// Written only by SetLoggerMode; LogMessage reads it to choose a branch.
        /// </summary>
        static private LoggerMode m_LoggerMode = LoggerMode.None;
        static private string m_sName = null;

        static private FileStream m_fileStream = null;
        static private TextWriterTraceListener m_TextListener = null;

        static EventLog m_EventLog = null;
        static EventLogTraceListener m_EventLogListener = null;


        /// <summary>
        /// Because Trace.Listeners is global, a listener left in it would keep receiving every
        /// later Trace.WriteLine after a mode switch.
        /// </summary>
        static private void CloseEventListeners()
        {          
            // Close the handles for text based logging
            if (m_TextListener != null)
            {
                Trace.Listeners.Remove(m_TextListener);
                m_TextListener.Close();
                
                // The stream is closed only inside this block, after its listener.
                if (m_fileStream != null)
                    m_fileStream.Close();
            }

            // Close the handles for event log based logging
            if (m_EventLogListener != null)
            {
                Trace.Listeners.Remove(m_EventLogListener);
                m_EventLogListener.Close();
            }                                
        }


        /// <summary>
        /// sName is a file path for LogFile and an event log name for EventLog; the other modes
        /// cache it without using it.
        /// </summary>
        static public void SetLoggerMode(LoggerMode Mode, string sName)
        {
            // Runs first so output for the new mode does not also reach the previous destination.
            CloseEventListeners();

            // Cache the information
            m_LoggerMode = Mode;
            m_sName = sName;

            // Auto flush the logger mesages
            Trace.AutoFlush = true;

            // Setup the logger mode
            switch (m_LoggerMode)
            {
                // Setup for logging to the debug window 
                default:
                // Nothing is attached here because Trace's default listener normally writes to the
                // debugger output already; with None, LogMessage still drops everything.
                case LoggerMode.DebugWindow:
                    {
                        break;
                    }

                // Setup for logging to the a log file 
                case LoggerMode.LogFile:
                    {
                        // Try to create the log file stream (create if one does not exist)
                        try
                        {
                            // Create the log file 
                            m_fileStream = new FileStream(sName, System.IO.FileMode.OpenOrCreate);
                            // OpenOrCreate keeps existing content, so seeking to the end appends:
                            // with an existing 1,000-byte file, writing starts at offset 1000.
                            m_fileStream.Seek(0, SeekOrigin.End);

                            // Create an event handler which is attached to the text file (Trace)
                            m_TextListener = new TextWriterTraceListener(m_fileStream);
                            // Every Trace.WriteLine in the process, including from other code, now
                            // also lands in this file.
                            Trace.Listeners.Add(m_TextListener);
                        }
                        catch (Exception ex)
                        {
                            // The exception is swallowed, so the caller continues, and this text
                            // reaches only the listeners still registered.
                            Trace.WriteLine("Error while creating the log file. " + ex.ToString());
                        }

                        break;
                    }

                // Setup for logging to an event log
                case LoggerMode.EventLog:
                    {
                        // Try to setup logging to the event log
                        try
                        {
                            // Create the event log
                            m_EventLog = new EventLog(sName, ".", System.Reflection.Assembly.GetExecutingAssembly().FullName);
                            // Create an event handler which is attached to the event log (Trace)
                            m_EventLogListener = new EventLogTraceListener(m_EventLog);
                            // The log is opened on the local machine (".") with the executing
                            // assembly's full name as the event source.
                            Trace.Listeners.Add(m_EventLogListener);
                        }
                        catch (Exception ex)
                        {
                            Trace.WriteLine("Error while opening an event log. " + ex.ToString());
                        }

                        break;
                    }
            }
        }

        static public void LogMessage(String sMessage)
        {            
            // Do nothing when the message is null or the logger mode is not setup
            if (sMessage == null) return;
            if (m_LoggerMode == LoggerMode.None) return;

            // Determine which logger mode to use
            switch (m_LoggerMode)
            {
                // DEFAULT
                default:
                case LoggerMode.None:
                    return;

                // DEBUG WINDOW
                case LoggerMode.DebugWindow:
                    {
                        Trace.WriteLine("[" + DateTime.Now.ToString() + "] " + sMessage);
                        break;
                    }

                // LOG FILE
                case LoggerMode.LogFile:
                    {
                        // Without a file listener the message is skipped rather than sent only to
                        // the debug output.
                        if (m_TextListener != null)
                        {
                            Trace.WriteLine("[" + DateTime.Now.ToString() + "] " + sMessage);
                        }
                        break;
                    }

                // LOG EVENT
                case LoggerMode.EventLog:
                    {
                        if (m_EventLogListener != null)
                        {
                            // No bracketed timestamp is added here, unlike the other branches.
                            Trace.WriteLine(sMessage);
                        }                        
                        break;
                    }
            }
        }
    }
}
