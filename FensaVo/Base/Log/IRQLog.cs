/*
 * Wraps NLog loggers that each write to their own daily-archived UTF-8 file, exposed as a set of
 * shared static instances. Start adds a file target and a matching rule to one configuration
 * shared by all instances and installs it again, so logs started earlier keep writing. Every
 * logging call is silently dropped until Start has run, and again after Close. Close flushes and
 * removes only this instance's target. RaiseErrorReport both logs an exception and forwards it to
 * OnError subscribers.
 */
using System;
using System.IO;
using System.Text;
using NLog;
using NLog.Targets;
using NLog.Config;
using System.Diagnostics;

namespace FensaVo.Base.Log
{
    public class IRQLog
    {
        /// <summary>
        /// This is static, so every instance adds its targets and rules to this single
        /// configuration.
        /// </summary>
        private static LoggingConfiguration m_logCfg = new LoggingConfiguration();
        private Logger m_Log;

        public Logger Logger
        {
            get { return m_Log; }
        }
        private bool m_Start = false;
        /// <summary>
        /// Each of these starts inert: nothing is written until Start is called on it with a file
        /// path.
        /// </summary>
        public static IRQLog TestLog = new IRQLog();
        public static IRQLog TestNetLog = new IRQLog();
        public static IRQLog NetworkLog = new IRQLog();
        public static IRQLog ProfileLog = new IRQLog();
        public static IRQLog DBAccessLog = new IRQLog();
        public static IRQLog AppLog = new IRQLog();
        public static IRQLog ExceptionLog = new IRQLog();


        public void Start(string strLogFile)
        {
            // A second Start on the same instance is ignored, even with a different file, until
            // Close clears the flag.
            if (m_Start)
                return;

            if (LogManager.Configuration == null)
            {
                LogManager.Configuration = new LoggingConfiguration();
            }
            // The file's base name names the target, the rule and the logger, e.g. "logs\app.log"
            // gives "app".
            string logName = Path.GetFileNameWithoutExtension(strLogFile);
            FileTarget fileRule = new FileTarget()
            {
                Name = logName,
                FileName = strLogFile,
                Layout = "${longdate}|${level:format=FirstCharacter}|${logger}|${message}|${exception:format=tostring}",
                CreateDirs = true,
                ArchiveEvery = FileArchivePeriod.Day,
                Encoding = Encoding.UTF8,
                AutoFlush = true,
                LineEnding = LineEndingMode.CRLF,
                BufferSize = 32
            };

            m_logCfg.AddTarget(logName, fileRule);

            // The rule's pattern is the logger name itself, so only the logger fetched below, at
            // Debug level and above, writes to this file.
            LoggingRule lruleInfo = new LoggingRule(logName, LogLevel.Debug, fileRule);

            m_logCfg.LoggingRules.Add(lruleInfo);

            // Assigning the configuration again makes NLog apply the newly added target and rule.
            LogManager.Configuration = m_logCfg;

            m_Log = LogManager.GetLogger(logName);
            m_Start = true;
        }

        public void Log(string msg)
        {
            if (!m_Start)
                return;

            if (m_Log != null)
            {
                m_Log.Info(msg);
            }
        }

        public void Log(string msg, bool warning)
        {
            if (!m_Start)
                return;

            if (m_Log != null)
            {
                if (warning)
                {
                    m_Log.Warn(msg);
                }
                else
                {
                    m_Log.Info(msg);
                }
            }

        }

        public void DevLog(string msg)
        {
            if (!m_Start)
                return;

            // Dev output is written only while GlobalConfig.DevMode is true. It is framed by a
            // banner line and followed by an empty line.
            if (GlobalConfig.DevMode)
            {
                if (m_Log != null)
                {
                    m_Log.Info("------------------Dev Log------------------");
                    m_Log.Info(msg);
                    m_Log.Info("");
                }
            }
        }

        public void DevLog(string msg, Byte[] buf)
        {
            if (!m_Start)
                return;

            if (m_Log == null)
                return;

            if (GlobalConfig.DevMode)
            {
                m_Log.Info("------------------Dev Log------------------");
                m_Log.Info(msg);
                m_Log.Info("Buffer:");
                // Bytes are joined as decimal numbers, e.g. {1, 255} becomes "1,255".
                m_Log.Info(string.Join(",", buf));
            }
        }

        public void Log(string msg, Exception e)
        {
            if (!m_Start)
                return;

            if (m_Log == null)
                return;
            // This overload always logs at Info level; the overload with a warning flag can use
            // Warn.
            m_Log.InfoException(msg, e);
        }

        public void Log(string msg, Exception e, bool warning)
        {
            if (!m_Start)
                return;

            if (m_Log == null)
                return;

            if (warning)
            {
                m_Log.WarnException(msg, e);
            }
            else
            {
                m_Log.InfoException(msg, e);
            }
        }

        public void Log(string msg, Byte[] buf)
        {
            if (!m_Start)
                return;

            if (m_Log == null)
                return;

            m_Log.Info(msg + ",data:" + string.Join(",", buf));
        }

        public void Log(string msg, Byte[] buf, int offset, int size)
        {
            if (!m_Start)
                return;

            if (m_Log == null)
                return;

            StringBuilder sb = new StringBuilder();
            sb.Append(msg + ",data:");

            // Only buf[offset] through buf[offset + size - 1] are written, each followed by a
            // comma, e.g. offset 2 and size 3 give "msg,data:b2,b3,b4,". A range past the array
            // end throws.
            for (int i = offset; i < offset + size; i++)
            {    //这里是按byte类型进行读取并转换 
                sb.Append(buf[i] + ",");
            }

            m_Log.Info(sb.ToString());
        }

        public void Log(string msg, Byte[] buf, bool warning)
        {
            if (!m_Start)
                return;

            if (m_Log == null)
                return;

            if (warning)
            {
                m_Log.Warn(msg + ",data:" + string.Join(",", buf));
            }
            else
            {
                m_Log.Info(msg + ",data:" + string.Join(",", buf));
            }
        }

        public void Close()
        {
            if (m_Log != null)
            {
                m_Log.Factory.Flush();
                // Only this log's own file target leaves the shared configuration, so the other
                // started logs go on writing.
                m_logCfg.RemoveTarget(m_Log.Name);
                // Clearing the flag turns later logging calls into no-ops and lets Start add a
                // target again.
                this.m_Start = false;
            }
        }

        public void Frush()
        {
            if (!m_Start)
                return;

            if (m_Log != null)
            {
                m_Log.Factory.Flush();
            }
        }

        public void RaiseErrorReport(NetErrorLevel errorLevel, string msg, Exception ee)
        {
            // The exception is logged at Info level before subscribers are told, and they receive
            // its ToString text rather than the exception object.
            this.Log(msg, ee);
            

            if (this.OnError != null)
            {
                OnError(errorLevel, msg, ee.ToString());
            }
        }
        public event OnErrorHandler OnError;
    }
}
