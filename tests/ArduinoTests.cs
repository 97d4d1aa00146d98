/*
 * Tests Arduino's public members against a python3 script that plays the board on a serial port
 * and prints each line Arduino sends to it. Board starts that script on a status line, connects,
 * and consumes the empty wake-up line, so the next line a test reads is its own first frame.
 * Readers are checked against the fields of the status line and writers against the exact frames.
 * A rejected call shows up as silence: the next frame read is the one from the call after it. Port
 * detection is fed through the PNP_ENTITIES device list, and ThingSpeak uploads go to a second
 * script or to a closed port.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace DALVOLIO.Tests
{
    /// <summary>
    /// Each test drives Arduino's public members with stubs/board.py on the other end of the port.
    /// </summary>
    public class ArduinoTests
    {
        /// <summary>
        /// Shared status line. By the assertions below it gives digital pins 2 to 5 as 1,0,1,0,
        /// analog 0 to 3 as 512,300,100,1023, sonar 25, humidity 40 and temperature 22.
        /// </summary>
        const string Line = "A1B0C1D0E512@F300$G100%H1023#P25&Q40*R22!";

        /// <summary>Starts a board on the given status line, connects to it and sees the wake-up line.</summary>
        static Stub Board(out Arduino arduino, string line = Line)
        {
            var board = new Stub("board.py", line);
            arduino = new Arduino();
            arduino.Connect(board.Address);
            // Connect's wake-up reaches the board as an empty line. Taking it here keeps it from
            // being mistaken for a test's first frame.
            Assert.Equal("", board.NextLine());
            return board;
        }

        /// <summary>
        /// The values are there right after Connect, without any ReadIOs call, so Connect itself
        /// must read the first status line.
        /// </summary>
        [Fact]
        public void Connect_SendsWakeUpAndKeepsFirstStatusLine()
        {
            using var board = Board(out Arduino arduino);
            Assert.Equal("512", arduino.A0value());
            Assert.Equal("22", arduino.Temperature());
        }

        /// <summary>
        /// An unopenable port is swallowed. Readers in range then give "", which is distinct from
        /// the null given for pins out of range.
        /// </summary>
        [Fact]
        public void Connect_ToMissingPortThrowsNothingAndReadersGiveEmpty()
        {
            var arduino = new Arduino();
            arduino.Connect("/dev/no-such-port");
            Assert.Equal("", arduino.DigitalRead(2));
            Assert.Equal("", arduino.AnalogRead(0));
            Assert.Equal("", arduino.Sonar());
        }

        /// <summary>
        /// The libc imports only resolve on Unix-like systems. A pseudo-terminal pair gives a real
        /// tty that never writes anything.
        /// </summary>
        [DllImport("libc")]
        static extern int openpty(out int master, out int slave, IntPtr name, IntPtr termios, IntPtr size);

        [DllImport("libc")]
        static extern IntPtr ptsname(int master);

        [DllImport("libc")]
        static extern int close(int fd);

        [Fact]
        public void Connect_ToDeviceThatSendsNoLineReturns()
        {
            // openpty returns 0 on success. ptsname yields the path of the slave side, which
            // Connect opens like a serial device.
            Assert.Equal(0, openpty(out int master, out int slave, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero));
            try
            {
                var arduino = new Arduino();
                // Connect runs on another task so that a blocking read fails this assertion after
                // 15 seconds instead of hanging the test run.
                Assert.True(Task.Run(() => arduino.Connect(Marshal.PtrToStringAnsi(ptsname(master)))).Wait(15000), "Connect hangs");
                // No status line ever arrived, so the reader falls back to "".
                Assert.Equal("", arduino.Sonar());
            }
            finally
            {
                // Both descriptors are closed even when an assertion fails, so no pty is left
                // open.
                close(slave);
                close(master);
            }
        }

        [Fact]
        public void ReadIOs_PicksUpChangedStatusLine()
        {
            using var board = Board(out Arduino arduino);
            // The board forwards this line to the port as the next status line.
            board.WriteLine("A0B1C0D1E7@F8$G9%H10#P11&Q12*R13!");
            // The old value still holds right after the write, because readings change only when
            // ReadIOs runs.
            Assert.Equal("25", arduino.Sonar());
            // The new line may arrive after several reads, so ReadIOs is retried up to 200 times
            // until sonar shows 11.
            for (int i = 0; i < 200 && arduino.Sonar() != "11"; i++)
            {
                arduino.ReadIOs();
            }
            Assert.Equal("11", arduino.Sonar());
            Assert.Equal("0", arduino.DigitalRead(2));
            Assert.Equal("10", arduino.A3value());
        }

        [Fact]
        public void DigitalInputs_Pins2To5()
        {
            using var board = Board(out Arduino arduino);
            Assert.Equal(new[] { "1", "0", "1", "0" }, new[] { arduino.DigitalRead(2), arduino.DigitalRead(3), arduino.DigitalRead(4), arduino.DigitalRead(5) });
            Assert.Equal(new[] { "1", "0", "1", "0" }, new[] { arduino.DigitalRead_pin2(), arduino.DigitalRead_pin3(), arduino.DigitalRead_pin4(), arduino.DigitalRead_pin5() });
            // Pins outside 2 to 5 give null rather than "".
            Assert.Null(arduino.DigitalRead(1));
            Assert.Null(arduino.DigitalRead(6));
        }

        [Fact]
        public void AnalogInputs_Pins0To3()
        {
            using var board = Board(out Arduino arduino);
            Assert.Equal(new[] { "512", "300", "100", "1023" }, new[] { arduino.AnalogRead(0), arduino.AnalogRead(1), arduino.AnalogRead(2), arduino.AnalogRead(3) });
            Assert.Equal(new[] { "512", "300", "100", "1023" }, new[] { arduino.A0value(), arduino.A1value(), arduino.A2value(), arduino.A3value() });
            Assert.Null(arduino.AnalogRead(4));
        }

        [Fact]
        public void GroveSensors()
        {
            using var board = Board(out Arduino arduino);
            Assert.Equal("25", arduino.Sonar());
            Assert.Equal("40", arduino.Humidity());
            Assert.Equal("22", arduino.Temperature());
        }

        [Fact]
        public void CheckBoard_NeedsTheAnalog3Field()
        {
            using (var board = Board(out Arduino arduino))
            {
                Assert.True(arduino.CheckBoard());
            }
            // This is the shared line without its "H1023#" field. That field also feeds A3value,
            // and without it CheckBoard turns false.
            using (var board = Board(out Arduino arduino, "A1B0C1D0E512@F300$G100%P25&Q40*R22!"))
            {
                Assert.False(arduino.CheckBoard());
            }
        }

        [Fact]
        public void DigitalOutputs_Pins6To10()
        {
            using var board = Board(out Arduino arduino);
            // Pin 6 ON sends "a000" and OFF sends "b000", and each pin after it takes the next two
            // letters, up to "i000" and "j000" for pin 10. The named methods repeat the same ten
            // frames, hence two rounds.
            for (int pin = 6; pin <= 10; pin++)
            {
                arduino.DigitalWrite(pin, "ON");
                arduino.DigitalWrite(pin, "OFF");
            }
            arduino.ONpin6(); arduino.OFFpin6(); arduino.ONpin7(); arduino.OFFpin7(); arduino.ONpin8();
            arduino.OFFpin8(); arduino.ONpin9(); arduino.OFFpin9(); arduino.ONpin10(); arduino.OFFpin10();
            for (int round = 0; round < 2; round++)
            {
                foreach (string frame in new[] { "a000", "b000", "c000", "d000", "e000", "f000", "g000", "h000", "i000", "j000" })
                {
                    Assert.Equal(frame, board.NextLine());
                }
            }
            // Pin 11 and the lowercase "on" send nothing, so the next frame is ONpin7's "c000".
            arduino.DigitalWrite(11, "ON");
            arduino.DigitalWrite(6, "on");
            arduino.ONpin7();
            Assert.Equal("c000", board.NextLine());
        }

        [Fact]
        public void Pwm_PadsToThreeDigits()
        {
            using var board = Board(out Arduino arduino);
            // The value is zero-padded to three digits after a pin digit. Pin 6 uses 6 and pin 9
            // uses 9, while pin 10 uses 7, as "7255" shows.
            arduino.PwmWrite(6, "5");
            arduino.PwmWrite(6, "42");
            arduino.PwmWrite(6, "200");
            arduino.PwmWrite(9, "7");
            arduino.PwmWrite(10, "255");
            arduino.Apin6("7");
            arduino.Apin9("42");
            arduino.Apin10("0");
            foreach (string frame in new[] { "6005", "6042", "6200", "9007", "7255", "6007", "9042", "7000" })
            {
                Assert.Equal(frame, board.NextLine());
            }
            // Values above 255 or below 0, non-numbers and pin 7 are all dropped. Only Apin9("1")
            // reaches the board, as "9001".
            arduino.PwmWrite(6, "256");
            arduino.PwmWrite(9, "-1");
            arduino.PwmWrite(10, "x");
            arduino.PwmWrite(7, "5");
            arduino.Apin6("x");
            arduino.Apin10("300");
            arduino.Apin9("1");
            Assert.Equal("9001", board.NextLine());
        }

        [Fact]
        public void Servos_Pins8To13()
        {
            using var board = Board(out Arduino arduino);
            // Pins 8 to 13 map in order to P, Q, R, S, W and X. Each frame is that letter followed
            // by the two values joined by a comma.
            for (int pin = 8; pin <= 13; pin++)
            {
                arduino.ServoMotor(pin, "90", "5");
            }
            arduino.Servo8("1", "2"); arduino.Servo9("1", "2"); arduino.Servo10("1", "2");
            arduino.Servo11("1", "2"); arduino.Servo12("1", "2"); arduino.Servo13("1", "2");
            foreach (string letter in new[] { "P", "Q", "R", "S", "W", "X" })
            {
                Assert.Equal(letter + "90,5", board.NextLine());
            }
            foreach (string letter in new[] { "P", "Q", "R", "S", "W", "X" })
            {
                Assert.Equal(letter + "1,2", board.NextLine());
            }
            // Pin 7 is outside the servo range, so only Servo8's frame follows.
            arduino.ServoMotor(7, "90", "5");
            arduino.Servo8("3", "4");
            Assert.Equal("P3,4", board.NextLine());
        }

        [Fact]
        public void Tone()
        {
            using var board = Board(out Arduino arduino);
            arduino.Tone("440", "250");
            Assert.Equal("B8,440,250", board.NextLine());
        }

        [Fact]
        public void ShiftWrite()
        {
            using var board = Board(out Arduino arduino);
            arduino.ShiftWrite(10, "10110011");
            Assert.Equal("A10,10110011", board.NextLine());
        }

        [Fact]
        public void RoboticApp()
        {
            using var board = Board(out Arduino arduino);
            arduino.RoboticApp("120", "3");
            Assert.Equal("L120,3", board.NextLine());
        }

        [Fact]
        public void Lcd_Lines1And2()
        {
            using var board = Board(out Arduino arduino);
            arduino.LCDline1("Hello");
            arduino.LCDline2("World");
            Assert.Equal("4Hello", board.NextLine());
            Assert.Equal("5World", board.NextLine());
        }

        [Fact]
        public void Disconnect_ClosesPortAndConnectWorksAgain()
        {
            using var board = Board(out Arduino arduino);
            arduino.Disconnect();
            // After Disconnect this write sends nothing. The next line the board prints is the
            // empty wake-up from the second Connect.
            arduino.ONpin6();
            arduino.Connect(board.Address);
            Assert.Equal("", board.NextLine());
            Assert.True(arduino.CheckBoard());
            arduino.LCDline2("again");
            Assert.Equal("5again", board.NextLine());
        }

        [Fact]
        public void DetectArduinoPort_FirstMatchingDeviceElseComPort()
        {
            string list = Path.GetTempFileName();
            try
            {
                // The device list that System.Management's searcher reads is named by this
                // variable, with one Caption per line.
                Environment.SetEnvironmentVariable("PNP_ENTITIES", list);
                var arduino = new Arduino { ComPort = "COM9" };
                File.WriteAllLines(list, new[] { "HID Keyboard Device", "USB-SERIAL CH340 (COM3)", "Arduino Uno (COM4)" });
                // The first caption in list order that matches wins, and the text inside its
                // parentheses is returned. Here the CH340 entry comes before the Uno, so the
                // result is COM3.
                Assert.Equal("COM3", arduino.DetectArduinoPort());
                File.WriteAllLines(list, new[] { "Arduino Uno (/dev/ttyACM0)" });
                Assert.Equal("/dev/ttyACM0", arduino.DetectArduinoPort());
                File.WriteAllLines(list, new[] { "HID Keyboard Device" });
                // No caption matches, so the ComPort property is returned.
                Assert.Equal("COM9", arduino.DetectArduinoPort());
            }
            finally
            {
                // Clearing the variable and deleting the file leave later tests with no devices.
                Environment.SetEnvironmentVariable("PNP_ENTITIES", null);
                File.Delete(list);
            }
        }

        [Fact]
        public void Send2ThingSpeak_AddsEntriesToTheKeysChannel()
        {
            // The second script prints one "entry N" line per post it receives, with N counting up
            // from 1 and followed by the posted form fields.
            using var thingSpeak = new Stub("thingspeak.py", "0");
            var arduino = new Arduino { ThingSpeakServer = thingSpeak.Address };
            arduino.send2ThingSpeak("KEY", "1", "2", "3", "4", "5", "6", "7", "8");
            arduino.send2ThingSpeak("KEY", "1", "2", "3", "4", "5", "6", "7", "8");
            const string fields = " api_key=KEY field1=1 field2=2 field3=3 field4=4 field5=5 field6=6 field7=7 field8=8";
            Assert.Equal("entry 1" + fields, thingSpeak.NextLine());
            Assert.Equal("entry 2" + fields, thingSpeak.NextLine());
        }

        /// <summary>Runs what send2ThingSpeak posts to it in place and keeps what it throws.</summary>
        sealed class Uploads : SynchronizationContext
        {
            /// <summary>
            /// Set once the upload reports that it has finished, which is what the test waits on.
            /// </summary>
            public readonly ManualResetEventSlim Done = new ManualResetEventSlim();
            /// <summary>
            /// The first exception a posted callback throws is kept here instead of being lost on
            /// another thread.
            /// </summary>
            public Exception Escaped;

            public override void Post(SendOrPostCallback d, object state)
            {
                // Running the callback inline is what lets a throw from the upload's completion be
                // caught and kept.
                try { d(state); } catch (Exception e) { Escaped = e; }
            }

            /// <summary>
            /// Called when the asynchronous operation started under this context ends, whether it
            /// succeeded or failed.
            /// </summary>
            public override void OperationCompleted() => Done.Set();
        }

        [Fact]
        public void Send2ThingSpeak_ServerDownThrowsNothing()
        {
            // Binding to port 0 picks a free loopback port. Stopping the listener at once makes
            // connections to that port fail.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var arduino = new Arduino { ThingSpeakServer = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/" };
            listener.Stop();
            var uploads = new Uploads();
            var previous = SynchronizationContext.Current;
            // The context is installed only around the call that starts the upload, then the
            // previous one is restored. This way the upload's completion is routed through Uploads
            // without affecting other tests.
            SynchronizationContext.SetSynchronizationContext(uploads);
            try
            {
                arduino.send2ThingSpeak("KEY", "1", "2", "3", "4", "5", "6", "7", "8");
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }
            // Waiting for completion proves that the failed upload finished. The next assertion
            // proves that its failure did not escape as an exception.
            Assert.True(uploads.Done.Wait(15000));
            Assert.Null(uploads.Escaped);
        }
    }
}
