/*
 * Unit tests for three start-up helpers: the command-line parser, the single-instance guard and
 * the KB928991 check. Parallel runs are turned off for the whole assembly because these tests and
 * the OSD tests change process-wide state: the WMI_REPOSITORY and PATH variables, HKCU registry
 * keys and named mutexes. xUnit creates a new KB928991Tests instance for each test, so each test
 * gets a fresh temporary WMI folder, which Dispose removes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using CommandLine.Utility;
using Common.WindowsPatch;
using Microsoft.Win32;
using SingleInstance;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class ArgumentsTests
    {
        [Fact]
        public void ParsesSwitchesValuesAndQuotes()
        {
            Arguments arguments = new Arguments(new string[]
            {
                "bare", "-a", "--b", "/c", "-d=1", "/e:2", "-f", "3", "-g=\"x y\"", "-h:'z'", "-H", "4", "-h=5", "-i:j:k",
                "-j", "C:\\x", "-k", "http://host/p"
            });

            Assert.Null(arguments["bare"]);
            Assert.Equal("true", arguments["a"]);
            Assert.Equal("true", arguments["b"]);
            Assert.Equal("true", arguments["c"]);
            Assert.Equal("1", arguments["d"]);
            Assert.Equal("2", arguments["e"]);
            Assert.Equal("3", arguments["f"]);
            Assert.Equal("x y", arguments["g"]);
            Assert.Equal("z", arguments["H"]);
            Assert.Equal("j:k", arguments["i"]);
            Assert.Equal("C:\\x", arguments["j"]);
            Assert.Equal("http://host/p", arguments["k"]);
            // A key that never appeared gives null rather than throwing.
            Assert.Null(arguments["t"]);
        }
    }

    public class SingleProgramInstanceTests
    {
        [Fact]
        public void OnlyTheFirstHolderIsSingleUntilDisposed()
        {
            // Both guards use the same "-test" suffix, so they compete for one name. Only the
            // first one to be created becomes the single instance.
            SingleProgramInstance first = new SingleProgramInstance("-test");
            SingleProgramInstance second = new SingleProgramInstance("-test");
            Assert.True(first.IsSingleInstance);
            Assert.False(second.IsSingleInstance);
            second.Dispose();
            first.Dispose();

            // Once both are disposed, a new holder is the single instance again, which shows that
            // Dispose releases the name.
            using (SingleProgramInstance third = new SingleProgramInstance("-test"))
            {
                Assert.True(third.IsSingleInstance);
            }
        }

        [Fact]
        public void AnOwnerLeftUndisposedIsFinalizedOnAnotherThread()
        {
            SingleProgramInstance owner = new SingleProgramInstance("-finalized");
            Assert.True(owner.IsSingleInstance);
            // Finalize is not public, so reflection is the only way to run it on demand.
            MethodInfo finalize = typeof(SingleProgramInstance).GetMethod("Finalize", BindingFlags.NonPublic | BindingFlags.Instance);
            // The finalizer thread does not own the mutex.
            Exception thrown = null;
            // Reflection wraps anything the finalizer throws in a TargetInvocationException.
            // Catching it on this thread keeps it from crashing the test process and lets the
            // assertion below report it.
            Thread finalizer = new Thread(delegate () { try { finalize.Invoke(owner, null); } catch (Exception e) { thrown = e; } });
            finalizer.Start();
            finalizer.Join();
            Assert.Null(thrown);
        }
    }

    public class KB928991Tests : IDisposable
    {
        /// <summary>
        /// A new GUID-named folder for each instance, so the tests never share a repository.
        /// </summary>
        private readonly string m_repository = Path.Combine(Path.GetTempPath(), "wmi-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The first query names a class that the constructor creates; the second names one that
        /// never exists.
        /// </summary>
        private readonly string[] m_queries = { Query("WMIACPIEvent"), Query("Other") };
        private readonly KB928991 m_kb = new KB928991();

        public KB928991Tests()
        {
            // Only the WMIACPIEvent class exists, so by default the subscription checks succeed.
            Directory.CreateDirectory(Path.Combine(m_repository, "root", "wmi", "WMIACPIEvent"));
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", m_repository);
        }

        public void Dispose()
        {
            // Clears the variable so that later tests start with no WMI at all.
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", null);
            Directory.Delete(m_repository, true);
        }

        private static string Query(string className)
        {
            return "SELECT * FROM META_CLASS WHERE __CLASS = \"" + className + "\"";
        }

        [Fact]
        public void MainEndsWithNothingWrittenOffWindowsXP()
        {
            // The test host is not Windows XP, so the OS check fails and Fix returns S_OK without
            // acting. Running the entry point with no arguments and with -t must then leave the
            // KB928991 key unwritten.
            Assert.False(m_kb.IsOSMatched());
            Assert.Equal(KB928991.ErrorCode.S_OK, m_kb.Fix());
            foreach (string[] args in new string[][] { new string[0], new string[] { "-t" } })
            {
                typeof(KB928991).Assembly.EntryPoint.Invoke(null, new object[] { args });
            }
            Assert.Null(Registry.CurrentUser.OpenSubKey(KB928991.RegistryPath_KB928991));
        }

        [Fact]
        public void SubscriptionAndClassFollowTheRepository()
        {
            // With the class folder present, both checks pass. After it is deleted, both fail.
            Assert.Equal(KB928991.ErrorCode.S_OK, m_kb.IsAbleToRegisterWmiAcpiEvent());
            Assert.True(m_kb.IsMachineMadeInZalvevia());

            Directory.Delete(Path.Combine(m_repository, "root", "wmi", "WMIACPIEvent"));
            Assert.Equal(KB928991.ErrorCode.MANAGEMENT_NOT_SUPPORTED, m_kb.IsAbleToRegisterWmiAcpiEvent());
            Assert.False(m_kb.IsMachineMadeInZalvevia());

            // No WMI at all: the namespace is missing.
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", null);
            Assert.Equal(KB928991.ErrorCode.MANAGEMENT_NOT_SUPPORTED, m_kb.IsAbleToRegisterWmiAcpiEvent());
        }

        [Fact]
        public void AnyAndAllCountTheQueriesThatFind()
        {
            // Mixed queries: one match is enough for Any, but All needs every query to find its
            // class. A duplicated matching query still passes All.
            Assert.True(m_kb.IsAnyWmiInstanceExist("root\\wmi", m_queries));
            Assert.False(m_kb.IsAllWmiInstancesExist("root\\wmi", m_queries));
            Assert.True(m_kb.IsAllWmiInstancesExist("root\\wmi", new string[] { m_queries[0], m_queries[0] }));
            // A query that is not a META_CLASS query counts as not found, and so does any query in
            // a namespace that does not exist.
            Assert.False(m_kb.IsAnyWmiInstanceExist("root\\wmi", new string[] { m_queries[1], "SELECT * FROM WMIACPIEvent" }));
            Assert.False(m_kb.IsAnyWmiInstanceExist("root\\none", m_queries));

            // An empty list gives false for Any and true for All. A null list gives false for
            // both.
            Assert.False(m_kb.IsAnyWmiInstanceExist("root\\wmi", new string[0]));
            Assert.True(m_kb.IsAllWmiInstancesExist("root\\wmi", new string[0]));
            Assert.False(m_kb.IsAnyWmiInstanceExist("root\\wmi", null));
            Assert.False(m_kb.IsAllWmiInstancesExist("root\\wmi", null));
        }

        [Fact]
        public void WorkAroundEndsWhenTheServiceCommandsWriteMuch()
        {
            // A cmd.exe that writes more than its pipes hold before it reads the commands.
            string cmd = Path.Combine(m_repository, "cmd.exe");
            // The fake cmd.exe fills both stdout and stderr before it reads a single command, and
            // it ends only when it reads "exit". WorkAround must therefore keep draining both
            // pipes while it writes, or the two processes block each other.
            File.WriteAllText(cmd, "#!/bin/sh\nyes | head -c 200000\nyes | head -c 200000 >&2\n" +
                "while read line; do [ \"$line\" = exit ] && exit 0; done\n");
            Process.Start("chmod", "+x " + cmd).WaitForExit();
            string path = Environment.GetEnvironmentVariable("PATH");
            // Putting the folder first on PATH makes the fake cmd.exe the one that is found.
            Environment.SetEnvironmentVariable("PATH", m_repository + ":" + path);
            try
            {
                MethodInfo workAround = typeof(KB928991).GetMethod("WorkAround", BindingFlags.NonPublic | BindingFlags.Instance);
                // A background thread, so that a hung WorkAround cannot keep the test process
                // alive after the 10-second Join fails.
                Thread thread = new Thread(delegate () { workAround.Invoke(m_kb, null); });
                thread.IsBackground = true;
                thread.Start();
                Assert.True(thread.Join(10000));
                Assert.Equal(1, Registry.CurrentUser.OpenSubKey(KB928991.RegistryPath_KB928991).GetValue("Patched"));
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
                // Removes the parent key tree as well. Passing false keeps this from throwing when
                // nothing was written.
                Registry.CurrentUser.DeleteSubKeyTree(KB928991.RegistryPath_KB928991.Replace("\\KB928991", ""), false);
            }
        }

        [Fact]
        public void WaitEndsOnceTheSubscriptionWorks()
        {
            Stopwatch watch = Stopwatch.StartNew();
            // The subscription already works, so each call returns at once, whatever the two
            // durations, including -1 in either place.
            m_kb.WaitOthersToDoWorkAround(100, 60 * 1000);
            m_kb.WaitOthersToDoWorkAround(-1, 60 * 1000);
            m_kb.WaitOthersToDoWorkAround(60 * 1000, -1);
            Assert.True(watch.ElapsedMilliseconds < 5000);

            Directory.Delete(Path.Combine(m_repository, "root", "wmi", "WMIACPIEvent"));
            watch.Restart();
            // With the class gone, the wait keeps going for at least the second duration, here 300
            // ms.
            m_kb.WaitOthersToDoWorkAround(100, 300);
            Assert.True(watch.ElapsedMilliseconds >= 300);
        }
    }
}
