/*
 * Entry point that runs the KB928991 repair on Windows XP only. The process that owns a named
 * mutex calls Fix directly. A process started while another runs waits up to 30 seconds, runs Fix
 * only if the probe still fails, then parses its arguments. All tracing ends in an empty method.
 */
using System;
using System.Threading;
using System.Windows.Forms;

using Common.WindowsPatch;
using SingleInstance;
using CommandLine.Utility;

namespace WindowsPatch_KB928991
{
    class MainProgram
    {
        static void Main(string[] args)
        {
            try
            {
                AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(UnhandledExceptionHandler);

                KB928991 kb = new KB928991();

                if (kb.IsOSMatched())
                {
                    string mutexStr = "Zalvevia-KB928991";
                    // The one-argument constructor prefixes the assembly name, so this mutex is
                    // not the one WorkAround takes inside Fix.
                    using (SingleProgramInstance singleInstance = new SingleProgramInstance(mutexStr))
                    {
                        if (singleInstance.IsSingleInstance)
                        {
                            kb.Fix();
                        }
                        else
                        {
                            kb.WaitOthersToDoWorkAround(10 * 1000, 30 * 1000);
                            if (KB928991.ErrorCode.MANAGEMENT_NOT_SUPPORTED == kb.IsAbleToRegisterWmiAcpiEvent())
                            {
                                kb.Fix();
                            }
                            // Only the non-owning path reads the command line.
                            CommandLineArgsParse(args);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                DebugInfoTrace(ex);
            }
        }

        private static void CommandLineArgsParse(string[] args)
        {
            try
            {
                if ((null == args) || (0 == args.Length))
                {
                    return;
                }

                Arguments arguments = new Arguments(args);
                // Arguments stores a bare -t or /t as "true" and -t=x as x, and a missing t gives
                // null.
                string action = arguments["t"];

                if (action != null)
                {
                    return;
                }

            }
            catch (Exception ex)
            {
                DebugInfoTrace(ex);
            }
        }

        public static void UnhandledExceptionHandler(Object sender, UnhandledExceptionEventArgs args)
        {
            try
            {
                if (!(args.ExceptionObject is ThreadAbortException))
                {
                    // ExceptionObject need not be an Exception. In that case ex is null, the trace
                    // throws, and the catch below traces that exception instead.
                    Exception ex = args.ExceptionObject as Exception;
                    DebugInfoTrace(ex);
                }
            }
            catch (Exception ex)
            {
                DebugInfoTrace(ex);
            }
        }

        private static void DebugInfoTrace(string dbgInfo)
        {
        }

        private static void DebugInfoTrace(Exception ex)
        {
            string dbgInfo = "Exception: " + ex.Message + "\r\nException Detail: " + ex.ToString();
            DebugInfoTrace(dbgInfo);
        }
    }
}
