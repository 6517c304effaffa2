using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Xunit;

// The tests share urlPrefix's port and Tester's static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // The built program started as a user starts it, in a temp folder with its tags file.
    class Program : IDisposable
    {
        /// <summary>
        /// Each instance gets its own new folder, which Dispose deletes.
        /// </summary>
        public string Dir = Directory.CreateTempSubdirectory().FullName;
        /// <summary>
        /// Lines are added on the process's output reader thread and read by Printed on the test
        /// thread, so both sides lock the list.
        /// </summary>
        private List<string> output = new List<string>();
        private Process process;

        public Program(int first, int second)
        {
            Tags(first, second);
            process = Process.Start(new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Tester.dll"))
            { WorkingDirectory = Dir, RedirectStandardInput = true, RedirectStandardOutput = true });
            // e.Data is null when the stream ends, which is why Printed skips null lines.
            process.OutputDataReceived += (s, e) => { lock (output) output.Add(e.Data); };
            process.BeginOutputReadLine();
        }

        // The shipped conditions are tag0;gt;90 and tag1;lt;1; a negative value leaves the tag out.
        public void Tags(int first, int second)
        {
            string file = Path.Combine(Dir, TesterTests.Setting("opcID") + ".tags");
            // The content is written to a side file and then moved over the real one, so that the
            // program, which rereads the file on each update, finds either the old or the new
            // content and not a half-written one. Tags(75, 2) writes two lines with 75 and 2;
            // Tags(70, -1) writes only the first tag's line.
            File.WriteAllText(file + ".new", TesterTests.Tags[0] + "=" + first + (second < 0 ? "" : "\n" + TesterTests.Tags[1] + "=" + second));
            File.Move(file + ".new", file, true);
        }

        public bool Printed(string text)
        {
            // Lines printed at any earlier point also count, and a match may fall anywhere inside
            // a line.
            return TesterTests.Until(() => { lock (output) return output.Any(l => l != null && l.Contains(text)); });
        }

        public bool Ended(bool pressReturn)
        {
            if (pressReturn) process.StandardInput.WriteLine();
            // An empty line stands for the Return key; the wait gives up after 20 seconds and
            // returns false.
            return process.WaitForExit(20000);
        }

        public void Dispose()
        {
            // Kill(true) also ends child processes, and the wait lets the program exit before its
            // folder, with any files it wrote there, is deleted.
            if (!process.HasExited) process.Kill(true);
            process.WaitForExit();
            Directory.Delete(Dir, true);
        }
    }

    public class TesterTests
    {
        /// <summary>
        /// Index 0 and 1 are the two tags that Program.Tags writes.
        /// </summary>
        public static string[] Tags = Setting("checkTags").Split(',');

        public static string Setting(string key)
        {
            // OpenExeConfiguration appends .config to the path, so a key missing from that file
            // throws a NullReferenceException here.
            return ConfigurationManager.OpenExeConfiguration(Path.Combine(AppContext.BaseDirectory, "Tester.dll")).AppSettings.Settings[key].Value;
        }

        // Answers each request at the port of urlPrefix with the status given, keeping "chat_id text".
        private static HttpListener Listen(string urlPrefix, int status, List<string> got)
        {
            HttpListener http = new HttpListener();
            http.Prefixes.Add(new Uri(urlPrefix).GetLeftPart(UriPartial.Authority) + "/");
            http.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        HttpListenerContext c = http.GetContext();
                        got.Add(c.Request.QueryString["chat_id"] + " " + c.Request.QueryString["text"]);
                        c.Response.StatusCode = status;
                        c.Response.Close();
                    }
                }
                catch (Exception) { }  // closed
            }) { IsBackground = true }.Start();
            return http;
        }

        public static bool Until(Func<bool> done)
        {
            // This polls up to 200 times, 100 ms apart, for about 20 seconds, then returns one
            // final check.
            for (int i = 0; i < 200 && !done(); i++) Thread.Sleep(100);
            return done();
        }

        [Fact]
        public void MonitorPrintsTheReadAndEachChangedValueUntilReturn()
        {
            using Program program = new Program(70, 2);
            Assert.True(program.Printed("id=55667788"));
            // The spaces around each pattern keep ih=1 from matching ih=10 and v=70 from matching
            // v=700; ih is the item's client handle.
            Assert.True(program.Printed(" ih=0 v=70 ") && program.Printed(" ih=1 v=2 "));
            program.Tags(75, 2);
            Assert.True(program.Printed(" ih=0 v=75 "));
            Assert.True(program.Ended(true));
        }

        [Fact]
        public void TagMissingFromTheServerEndsTheProgram()
        {
            using Program program = new Program(70, -1);
            // Without the second tag, AddItems fails for that item, and the program ends without
            // Return being pressed.
            Assert.True(program.Printed("OPC Tester: AddItems - some failed"));
            Assert.True(program.Ended(false));
        }

        [Fact]
        public void AlarmIsSentOnceToEachChatEachTimeTheConditionTurnsTrue()
        {
            string[] abonents = Setting("abonents").Split(',');
            List<string> got = new List<string>();
            using HttpListener telegram = Listen(Setting("urlPrefix"), 200, got);
            using Program program = new Program(70, 2);
            Assert.True(program.Printed(" ih=0 v=70 "));
            program.Tags(95, 2);
            Assert.True(Until(() => got.Count == abonents.Length));
            // 96 still meets the condition, so no new send follows; 50 breaks it, and 97 then
            // fires a second round for each chat.
            program.Tags(96, 2);
            Assert.True(program.Printed(" ih=0 v=96 "));
            program.Tags(50, 2);
            Assert.True(program.Printed(" ih=0 v=50 "));
            Assert.Equal(abonents.Length, got.Count);
            program.Tags(97, 2);
            Assert.True(Until(() => got.Count == 2 * abonents.Length));
            Assert.True(program.Ended(true));
            // Each round reaches the chats in the order of the abonents setting.
            Assert.Equal(abonents.Concat(abonents), got.Select(r => r.Split(' ')[0]));
            // Each request reads chat, a time as hh:mm:ss, then the first entry of the message
            // setting.
            Assert.All(got, r => Assert.Matches(@"^\S+ \d\d:\d\d:\d\d " + Setting("message").Split(',')[0] + "$", r));
        }

        [Fact]
        public void EachRefusedSendIsLoggedAndNotRetriedWhileTheConditionHolds()
        {
            int abonents = Setting("abonents").Split(',').Length;
            List<string> got = new List<string>();
            using HttpListener telegram = Listen(Setting("urlPrefix"), 400, got);
            using Program program = new Program(95, 2);
            Assert.True(Until(() => got.Count == abonents));
            // A refused send is not tried again while the condition still holds, so the count
            // stays at one per chat.
            program.Tags(96, 2);
            Assert.True(program.Printed(" ih=0 v=96 "));
            Assert.True(program.Ended(true));
            Assert.Equal(abonents, got.Count);
            // Splitting on "tgsend: " gives one more part than the marker has occurrences, so
            // Length - 1 counts the logged failures in each file.
            Assert.Equal(abonents, Directory.GetFiles(program.Dir, "*err_tgend_*.txt").Sum(f => File.ReadAllText(f).Split("tgsend: ").Length - 1));
        }

        // In process, with testhost.dll.config: each operator just outside, then just inside its limit,
        // on a machine whose decimal separator is a comma.
        [Fact]
        public void ConditionsFireJustInsideTheirLimitsOnly()
        {
            // de-DE uses a comma as its decimal separator.
            System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            List<string> got = new List<string>();
            using HttpListener telegram = Listen(ConfigurationManager.AppSettings["urlPrefix"], 200, got);
            CSSample.Tester tester = new CSSample.Tester();
            // Value i goes to client handle i, so eight items are changed; in this first call each
            // is just outside its limit, and no send follows.
            Change(tester, 5, 5, 5.1f, 4.9f, 5.1f, 5, 5, 0);
            Assert.Equal(0, got.Count);
            Change(tester, 5.1f, 4.9f, 5, 5, 5, 5.1f, 5, 1);
            // The last word of each request identifies the condition that fired, in handle order.
            Assert.Equal(new[] { "gt", "lt", "le", "ge", "ee", "ne", "Voltage" }, got.Select(r => r.Split(' ').Last()));
        }

        private static void Change(CSSample.Tester tester, params float[] values)
        {
            tester.theGrp_DataChange(null, new OPC.Data.DataChangeEventArgs
            { sts = values.Select((v, i) => new OPC.Data.OPCItemState { HandleClient = i, DataValue = v }).ToArray() });
        }
    }
}
