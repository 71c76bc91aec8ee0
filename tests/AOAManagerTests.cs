/*
 * Drives AOAManager against a phone steered by process-wide environment variables: PHONE_PLUGGED,
 * PHONE_REFUSE and PHONE_SWITCH_DELAY_MS shape its behaviour, and PHONE_LOG names the temp file
 * its lines are read from. Each test calls Replug first and keeps the returned offset. It then
 * compares the phone lines written after that offset with Switch plus the message lines.
 * Global.Current.AOAHistory and Global.Current.writer show the host-side log and whether a new
 * connection was made.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace AOA.Tests
{
    // AOAManager와 폰(stubs/phone)은 프로세스에 하나: 한 클래스라 테스트는 하나씩 돈다
    public class AOAManagerTests
    {
        /// <summary>
        /// One file for the whole process, so lines pile up across tests and each test reads only
        /// from its own offset onward.
        /// </summary>
        static readonly string PhoneLog = Path.GetTempFileName();
        /// <summary>
        /// Phone lines expected, in this order, whenever the manager switches the phone; tests
        /// append the message lines after them.
        /// </summary>
        static readonly string[] Switch = { "protocol query", "string 0: BrameVoMakeLab", "string 1: AndroidWebsocFor", "string 2: BrameVo", "string 3: 1.0.0", "string 4: https://accessory.example", "string 5: HMY1057", "start" };

        static AOAManagerTests()
        {
            Environment.SetEnvironmentVariable("PHONE_LOG", PhoneLog);
        }

        // 폰을 뽑았다 다시 꽂아 일반 모드로 돌리고 기록을 비운다; 폰 기록의 지금 위치를 돌려준다
        static int Replug()
        {
            Plug(false);
            AOAManager.Connect();
            Plug(true);
            Global.Current.AOAHistory = "";
            return File.ReadAllText(PhoneLog).Length;
        }

        static void Plug(bool plugged)
        {
            Environment.SetEnvironmentVariable("PHONE_PLUGGED", plugged ? "1" : "0");
        }

        static string[] PhoneLines(int start)
        {
            // Every line is assumed to begin with "phone: "; a shorter line would make Substring
            // throw.
            return File.ReadAllText(PhoneLog).Substring(start).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(line => line.Substring("phone: ".Length)).ToArray();
        }

        [Fact]
        public void SendDataSwitchesPhoneInNormalModeAndSends()
        {
            int start = Replug();
            AOAManager.SendData("hello");
            Assert.Equal(Switch.Concat(new[] { "message: hello" }), PhoneLines(start));
            Assert.Contains("hello", Global.Current.AOAHistory);
            Assert.Contains("11521", Global.Current.AOAHistory);
        }

        [Fact]
        public void ConnectOpensPhoneInAccessoryModeWithoutSwitch()
        {
            Replug();
            AOAManager.SendData("first");
            // The first send has already switched the phone, so after this Connect only the two
            // message lines may follow.
            int start = File.ReadAllText(PhoneLog).Length;
            AOAManager.Connect();
            AOAManager.SendData("second");
            AOAManager.SendData("third");
            Assert.Equal(new[] { "message: second", "message: third" }, PhoneLines(start));
        }

        [Theory]
        [InlineData("start")]
        [InlineData("open")]
        public void ConnectSwitchesAgainAfterSwitchFails(string refuse)
        {
            Replug();
            // The phone refuses the step named by refuse, so this Connect fails; clearing the
            // variable lets the next Connect repeat the whole switch.
            Environment.SetEnvironmentVariable("PHONE_REFUSE", refuse);
            AOAManager.Connect();
            Environment.SetEnvironmentVariable("PHONE_REFUSE", null);
            int start = File.ReadAllText(PhoneLog).Length;
            AOAManager.Connect();
            AOAManager.SendData("after");
            Assert.Equal(Switch.Concat(new[] { "message: after" }), PhoneLines(start));
        }

        [Fact]
        public void SendDataSwitchesAgainAfterPhoneIsPluggedInAgain()
        {
            Replug();
            AOAManager.SendData("before");
            int start = File.ReadAllText(PhoneLog).Length;
            // The unplugged send leaves no phone line, so after replugging Switch must appear
            // once, followed by the last message alone.
            Plug(false);
            AOAManager.SendData("unplugged");
            Plug(true);
            AOAManager.SendData("plugged in again");
            Assert.Equal(Switch.Concat(new[] { "message: plugged in again" }), PhoneLines(start));
        }

        [Fact]
        public void SendDataWithNoPhoneLogsAndReturns()
        {
            int start = Replug();
            Plug(false);
            try
            {
                AOAManager.SendData("nobody");
                // No phone lines, yet some line was still added to the history.
                Assert.Contains(Environment.NewLine, Global.Current.AOAHistory);
                Assert.Empty(PhoneLines(start));
            }
            finally
            {
                Plug(true);
            }
        }

        [Fact]
        public void TimerConnectsPhoneThatSwitchesSlowly()
        {
            int start = Replug();
            Environment.SetEnvironmentVariable("PHONE_SWITCH_DELAY_MS", "8000");
            try
            {
                object writer = Global.Current.writer;
                Thread host = new Thread(() =>
                {
                    AOAManager.Connect();
                    // Pumps Windows Forms messages every 50 ms, at most 400 times (about 20
                    // seconds), until the writer is replaced, so message-driven work on this
                    // thread, such as a timer, can run.
                    for (int i = 0; i < 400 && Global.Current.writer == writer; i++)
                    {
                        Application.DoEvents();
                        Thread.Sleep(50);
                    }
                });
                host.Start();
                host.Join();
                Assert.NotSame(writer, Global.Current.writer);
                AOAManager.SendData("slow");
                Assert.Equal(Switch.Concat(new[] { "message: slow" }), PhoneLines(start));
            }
            finally
            {
                Environment.SetEnvironmentVariable("PHONE_SWITCH_DELAY_MS", null);
            }
        }

        [Fact]
        public void LogKeepsNewestLineFirstWithin8000Characters()
        {
            Replug();
            for (int i = 0; i < 40; i++)
            {
                AOAManager.SendData("message " + i + " " + new string('.', 300));
            }
            string history = Global.Current.AOAHistory;
            // Cuts the history after its first newline, which gives the most recently added line.
            string newest = history.Substring(0, history.IndexOf(Environment.NewLine) + Environment.NewLine.Length);
            Assert.EndsWith("message 39 " + new string('.', 300) + Environment.NewLine, newest);
            Assert.True(history.IndexOf("message 39 ") < history.IndexOf("message 38 "));
            // 40 lines of over 300 characters (about 12,500 in all) exceed 8000, so older text
            // must be trimmed until exactly 8000 characters follow the newest line.
            Assert.Equal(8000 + newest.Length, history.Length);
        }
    }
}
