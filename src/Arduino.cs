/*
 * Talks over a serial link to a board that speaks a line-based text protocol. Connect opens the
 * port and stores one incoming line in reading, and ReadIOs replaces it with the next line. Every
 * getter slices its field out of that stored line, using GetStringBetweenCharacters and a pair of
 * marker characters. Write methods send short commands that end in a newline, and many of them
 * swallow any exception. The fields port and reading are shared by all calls, and port stays null
 * until a Connect succeeds. DetectArduinoPort finds a port name through WMI, and send2ThingSpeak
 * posts eight field values over HTTP.
 */
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Net;
using System;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace DALVOLIO
{
    /// <summary>
    /// COM clients get the public members through a late-bound dispatch interface generated from
    /// them.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDispatch)]
    public class Arduino
    {
        /// <summary>
        /// DetectArduinoPort returns this when no device caption matches; nothing in this class
        /// assigns it.
        /// </summary>
        public string ComPort = "";
        /// <summary>
        /// DetectArduinoPort's result is not used here: webMethod is appended straight onto this
        /// base URL, so the URL must end with a slash.
        /// </summary>
        public string ThingSpeakServer = "https://api.thingspeak.com/";
        /// <summary>
        /// This is null before the first Connect and after a Disconnect that completes; calls that
        /// need it then throw a NullReferenceException, and most methods swallow it.
        /// </summary>
        SerialPort port;
        /// <summary>
        /// This holds the last full line from the board, and every getter parses it. It stays null
        /// until a read succeeds, and each getter then returns an empty string.
        /// </summary>
        string reading;

        /// <summary>
        /// On any failure (unknown name, port busy, read timeout) the method simply returns. If
        /// Open succeeded but ReadLine timed out, the port stays open and reading keeps its earlier
        /// value.
        /// </summary>
        public void Connect(string sp)
        {
            try
            {
                // A port left open by an earlier Connect is closed first.
                Disconnect();
                // The baud rate and framing (9600, 8 data bits, no parity, one stop bit) must
                // match what the board uses on its side of the link.
                port = new SerialPort(sp, 9600, Parity.None, 8, StopBits.One);
                port.Open();
                // Every read waits at most 5 seconds for a full line, then times out.
                port.ReadTimeout = 5000;
                // The newline is sent first, and ReadLine then waits for the board to return one
                // full line, which becomes the first snapshot.
                port.Write("\n");
                reading = port.ReadLine();
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// On the first Connect, port is still null, so DiscardOutBuffer throws, the exception is
        /// caught and nothing happens. If any step throws, port is not reset to null.
        /// </summary>
        public void Disconnect()
        {
            try
            {
                // Unsent bytes are dropped rather than written out before Close.
                port.DiscardOutBuffer();
                port.DiscardInBuffer();
                port.Close();
                // Setting null marks the link as closed for the other methods.
                port = null;
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// This blocks for up to the 5-second ReadTimeout for the next line. A timeout or a closed
        /// port leaves the old snapshot in place, so getters may return stale values without any
        /// sign of it.
        /// </summary>
        public void ReadIOs()
        {
            try
            {
                reading = port.ReadLine();
            }
            catch { }

        }

        /// <summary>
        /// Pins 2 to 5 each read the field between two consecutive letters from A to E. For
        /// example, with reading "A1B0C1D0E512@" pin 3 gives "0". Any other pin returns null,
        /// whereas a missing marker gives an empty string.
        /// </summary>
        public string DigitalRead(int pin)
        {
            if (pin == 2)
            {
                return GetStringBetweenCharacters(reading, 'A', 'B');
            }
            else if (pin == 3)
            {
                return GetStringBetweenCharacters(reading, 'B', 'C');
            }
            else if (pin == 4)
            {
                return GetStringBetweenCharacters(reading, 'C', 'D');
            }
            else if (pin == 5)
            {
                return GetStringBetweenCharacters(reading, 'D', 'E');
            }
            else return null;

        }

        /// <summary>
        /// Each analog field opens with a letter from E to H and closes with a symbol. With reading
        /// "A1B0C1D0E512@", pin 0 finds the first 'E', right after "D0", and returns "512". Any
        /// other pin returns null.
        /// </summary>
        public string AnalogRead(int pin)
        {
            if (pin == 0)
            {
                return GetStringBetweenCharacters(reading, 'E', '@');
            }
            else if (pin == 1)
            {
                return GetStringBetweenCharacters(reading, 'F', '$');
            }
            else if (pin == 2)
            {
                return GetStringBetweenCharacters(reading, 'G', '%');
            }
            else if (pin == 3)
            {
                return GetStringBetweenCharacters(reading, 'H', '#');
            }
            else return null;
        }

        /// <summary>
        /// This is the same as AnalogRead(0). A1value through A3value mirror pins 1 to 3 in the
        /// same way.
        /// </summary>
        public string A0value()
        {
            return GetStringBetweenCharacters(reading, 'E', '@');
        }

        public string A1value()
        {
            return GetStringBetweenCharacters(reading, 'F', '$');
        }

        public string A2value()
        {
            return GetStringBetweenCharacters(reading, 'G', '%');
        }

        public string A3value()
        {
            return GetStringBetweenCharacters(reading, 'H', '#');
        }

        /// <summary>
        /// This reads a new line directly instead of using the stored snapshot, and it does not
        /// save that line into reading. Nothing is caught, so a null port or a 5-second timeout
        /// throws to the caller.
        /// </summary>
        public bool CheckBoard()
        {
            
            // CHECK IF BOARD IS CONNECTED TO CORRECT ARDUIO BOARD WITH FIRMWARE
            string line = port.ReadLine();
            // The board counts as recognised only when an H...# field is present and holds at
            // least one character; an empty "H#" gives false.
            string pdata = GetStringBetweenCharacters(line, 'H', '#');
            if (pdata != "")
            {
                return true;
            }
            else
            { 
                return false;
            }

        }

        // GROVE KIT 

        public string Sonar()
        {
            // The sensor fields use their own marker pairs: P..&, Q..* and R..!.
            return GetStringBetweenCharacters(reading, 'P', '&');
        }

        public string Humidity()
        {
            return GetStringBetweenCharacters(reading, 'Q', '*');
        }

        public string Temperature()
        {
            return GetStringBetweenCharacters(reading, 'R', '!');
        }

        /// <summary>
        /// DigitalRead_pin2 through DigitalRead_pin5 give the same results as DigitalRead with pins
        /// 2 to 5.
        /// </summary>
        public string DigitalRead_pin2()
        {
            return GetStringBetweenCharacters(reading, 'A', 'B');
        }

        public string DigitalRead_pin3()
        {
            return GetStringBetweenCharacters(reading, 'B', 'C');
        }

        public string DigitalRead_pin4()
        {
            return GetStringBetweenCharacters(reading, 'C', 'D');
        }

        public string DigitalRead_pin5()
        {
            return GetStringBetweenCharacters(reading, 'D', 'E');
        }

         /// <summary>
         /// This finds the first charFrom, then the first charTo after it, and returns the text
         /// between them, excluding both markers. For example, "xE512@y" with 'E' and '@' gives
         /// posFrom=1, posTo=5 and Substring(2,3)="512".
         /// </summary>
         static string GetStringBetweenCharacters(string input, char charFrom, char charTo)
        {
            // A null input throws inside IndexOf, and the catch turns that into an empty result.
            try
            {
                int posFrom = input.IndexOf(charFrom);
                if (posFrom != -1) //if found char
                {
                    // The search starts after the opening marker, so a closing marker that comes
                    // earlier in the line is ignored.
                    int posTo = input.IndexOf(charTo, posFrom + 1);
                    if (posTo != -1) //if found char
                    {
                        return input.Substring(posFrom + 1, posTo - posFrom - 1);
                    }
                }
            }
            catch
            {

            }
            // An empty string means either a missing marker or a field that is present but empty;
            // callers cannot tell the two apart.
            return string.Empty;
        }

        //============
        // DigitalWrite
        //============

        public void DigitalWrite(int pin, string status)
        {

            // Only the exact, case-sensitive strings "ON" and "OFF" send anything. Pins 6 to 10
            // each use a pair of letters (a/b, c/d, e/f, g/h, i/j): the first switches the pin on
            // and the second switches it off. Nothing is caught here, unlike in ONpin6 and the
            // related methods.
            if (status == "ON")
            {
                if (pin == 6)
                {
                    port.Write("a000" + Environment.NewLine);
                }
                else if (pin == 7)
                {
                    port.Write("c000" + Environment.NewLine);
                }
                else if (pin == 8)
                {
                    port.Write("e000" + Environment.NewLine);
                }
                else if (pin == 9)
                {
                    port.Write("g000" + Environment.NewLine);
                }
                else if (pin == 10)
                {
                    port.Write("i000" + Environment.NewLine);
                }
            }

            if (status == "OFF")
            {
                if (pin == 6)
                {
                    port.Write("b000" + Environment.NewLine);
                }
                else if (pin == 7)
                {
                    port.Write("d000" + Environment.NewLine);
                }
                else if (pin == 8)
                {
                    port.Write("f000" + Environment.NewLine);
                }
                else if (pin == 9)
                {
                    port.Write("h000" + Environment.NewLine);
                }
                else if (pin == 10)
                {
                    port.Write("j000" + Environment.NewLine);
                }
            }
        }

        /// <summary>
        /// Each ON/OFF pinN method sends the same command as DigitalWrite for that pin and state,
        /// but swallows any error.
        /// </summary>
        public void ONpin6()
        {
            try
            {

                port.Write("a000" + Environment.NewLine);

            }
            catch (Exception)
            {

            }
        }

        public void OFFpin6()
        {
            try
            {

                port.Write("b000" + Environment.NewLine);

            }
            catch (Exception)
            {

            }
        }

        public void ONpin7()
        {
            try
            {

                port.Write("c000" + Environment.NewLine);


            }
            catch (Exception)
            {

            }
        }

        public void OFFpin7()
        {
            try
            {
                port.Write("d000" + Environment.NewLine);
              }
            catch (Exception)
            {

            }
        }

        public void ONpin8()
        {
            try
            {
                port.Write("e000" + Environment.NewLine);
            }
            catch (Exception)
            {

            }
        }

        public void OFFpin8()
        {
            try
            {
                port.Write("f000" + Environment.NewLine);
            }
            catch (Exception)
            {

            }
        }

        public void ONpin9()
        {
            try
            {
                port.Write("g000" + Environment.NewLine);
            }
            catch (Exception)
            {

            }
        }

        public void OFFpin9()
        {
            try
            {
                port.Write("h000" + Environment.NewLine);
            }
            catch (Exception)
            {

            }
        }

        public void ONpin10()
        {
            try
            {
                port.Write("i000" + Environment.NewLine);
            }
            catch (Exception)
            {

            }
        }

        public void OFFpin10()
        {
            try
            {
                port.Write("j000" + Environment.NewLine);
            }
            catch (Exception)
            {

            }
        }

        //============
        // PwmWrite
        // To be used only on PIN 6,9 and 10
        //============
        public void PwmWrite(int pin, string pdata)
        {

            // The value is padded to three digits after a one-character pin prefix ('6' for pin 6,
            // '9' for pin 9, '7' for pin 10). For example, 5 gives "6005" and 200 gives "6200". A
            // value outside 0 to 255 sends nothing, and text that is not numeric throws and is
            // caught.
            try
            {
                if (pin == 6)
                {

                    // Parsing and re-formatting the text removes leading zeros and surrounding
                    // spaces, so "007" becomes "7" and then "6007". Convert.ToInt32 turns null
                    // into 0, so a null value sends "6000".
                    pdata = Convert.ToInt32(pdata).ToString();
                    if ((Convert.ToInt32(pdata) >= 0) && (Convert.ToInt32(pdata) <= 9))
                    {
                        port.Write("600" + pdata + Environment.NewLine);
                    }
                    else if ((Convert.ToInt32(pdata) >= 10) && (Convert.ToInt32(pdata) <= 99))
                    {
                        port.Write("60" + pdata + Environment.NewLine);
                    }
                    else if ((Convert.ToInt32(pdata) >= 100) && (Convert.ToInt32(pdata) <= 255))
                    {
                        port.Write("6" + pdata + Environment.NewLine);
                    }
                }

                if (pin == 9)
                {

                    pdata = Convert.ToInt32(pdata).ToString();
                    if ((Convert.ToInt32(pdata) >= 0) && (Convert.ToInt32(pdata) <= 9))
                    {
                        port.Write("900" + pdata + Environment.NewLine);
                    }
                    else if ((Convert.ToInt32(pdata) >= 10) && (Convert.ToInt32(pdata) <= 99))
                    {
                        port.Write("90" + pdata + Environment.NewLine);
                    }
                    else if ((Convert.ToInt32(pdata) >= 100) && (Convert.ToInt32(pdata) <= 255))
                    {
                        port.Write("9" + pdata + Environment.NewLine);
                    }
                }

                if (pin == 10)
                {

                    // int.Parse throws on null, where Convert.ToInt32 returns 0, so for pin 10 a
                    // null value sends nothing, while pins 6 and 9 send a zero command.
                    pdata = int.Parse(pdata).ToString();
                    if ((int.Parse(pdata) >= 0) && (int.Parse(pdata) <= 9))
                    {
                        port.Write("700" + pdata + Environment.NewLine);
                    }
                    else if ((int.Parse(pdata) >= 10) && (int.Parse(pdata) <= 99))
                    {
                        port.Write("70" + pdata + Environment.NewLine);
                    }
                    else if ((int.Parse(pdata) >= 100) && (int.Parse(pdata) <= 255))
                    {
                        port.Write("7" + pdata + Environment.NewLine);
                    }
                }
            }
            catch (Exception)
            {

            }
        }



        //============
        // Analog Write Pins
        // To be used only on PIN 6,9 and 10
        //============
        public void Apin6(string pdata)
        {
            // This behaves like PwmWrite(6, pdata); Apin9 and Apin10 match PwmWrite for pins 9 and
            // 10, including the '7' prefix for pin 10.
            try
            {
                pdata = Convert.ToInt32(pdata).ToString();
                if ((Convert.ToInt32(pdata) >= 0) && (Convert.ToInt32(pdata) <= 9))
                {
                    port.Write("600" + pdata + Environment.NewLine);
                }
                else if ((Convert.ToInt32(pdata) >= 10) && (Convert.ToInt32(pdata) <= 99))
                {
                    port.Write("60" + pdata + Environment.NewLine);
                }
                else if ((Convert.ToInt32(pdata) >= 100) && (Convert.ToInt32(pdata) <= 255))
                {
                    port.Write("6" + pdata + Environment.NewLine);
                }
            }
            catch (Exception)
            {

            }

        }

        public void Apin9(string pdata1)
        {
            try
            {
                pdata1 = Convert.ToInt32(pdata1).ToString();
                if ((Convert.ToInt32(pdata1) >= 0) && (Convert.ToInt32(pdata1) <= 9))
                {
                    port.Write("900" + pdata1 + Environment.NewLine);
                }
                else if ((Convert.ToInt32(pdata1) >= 10) && (Convert.ToInt32(pdata1) <= 99))
                {
                    port.Write("90" + pdata1 + Environment.NewLine);
                }
                else if ((Convert.ToInt32(pdata1) >= 100) && (Convert.ToInt32(pdata1) <= 255))
                {
                    port.Write("9" + pdata1 + Environment.NewLine);
                }
            }
            catch (Exception)
            {

            }
        }

        public void Apin10(string pdata2)
        {
            try
            {
                pdata2 = int.Parse(pdata2).ToString();
                if ((int.Parse(pdata2) >= 0) && (int.Parse(pdata2) <= 9))
                {
                    port.Write("700" + pdata2 + Environment.NewLine);
                }
                else if ((int.Parse(pdata2) >= 10) && (int.Parse(pdata2) <= 99))
                {
                    port.Write("70" + pdata2 + Environment.NewLine);
                }
                else if ((int.Parse(pdata2) >= 100) && (int.Parse(pdata2) <= 255))
                {
                    port.Write("7" + pdata2 + Environment.NewLine);
                }
            }


            catch (Exception)
            {

            }
        }



        // SERVO MOTOR
        // TO BE USED ON PIN 8,9,10,11,12 AND 13

        public void ServoMotor(int pin, string pdata, string Sspeed)
        {
            // Pins 8 to 13 map to the letters P, Q, R, S, W and X, followed by the angle, a comma
            // and the speed. For example, pin 9 with "90" and "5" sends "Q90,5". The values are
            // not checked, other pins send nothing, and errors reach the caller.
            if (pin == 8)
            {
                port.Write("P" + pdata + "," + Sspeed + Environment.NewLine);
            }

            if (pin == 9)
            {
                port.Write("Q" + pdata + "," + Sspeed + Environment.NewLine);
            }

            if (pin == 10)
            {
                port.Write("R" + pdata + "," + Sspeed + Environment.NewLine);
            }

            if (pin == 11)
            {
                port.Write("S" + pdata + "," + Sspeed + Environment.NewLine);
            }

            if (pin == 12)
            {
                port.Write("W" + pdata + "," + Sspeed + Environment.NewLine);
            }

            if (pin == 13)
            {
                port.Write("X" + pdata + "," + Sspeed + Environment.NewLine);
            }

        }

        // SEPERATE FUNCTIONS CAUSED OF THE MODIFICATIONS DONE TO THE ORIGINAL CODE
        public void Servo8(string Adata8, string Sspeed)
        {
            // Servo8 through Servo13 send the same commands as ServoMotor for their pins, but
            // swallow any error.
            try
            {
                port.Write("P" + Adata8 + "," + Sspeed + Environment.NewLine);
            }
            catch (Exception)
            {

            }
        }

        public void Servo9(string Adata9, string Sspeed)
        {
            try
            {
                port.Write("Q" + Adata9 + "," + Sspeed + Environment.NewLine);
            }
            catch (Exception)
            {

            }
        }

        public void Servo10(string Adata10, string Sspeed)
        {
            try
            {
                port.Write("R" + Adata10 + "," + Sspeed + Environment.NewLine);
            }
            catch (Exception)
            {

            }
        }

        public void Servo11(string Adata11, string Sspeed)
        {
            try
            {
                port.Write("S" + Adata11 + "," + Sspeed + Environment.NewLine);
            }
            catch (Exception)
            {

            }
        }

        public void Servo12(string Adata12, string Sspeed)
        {
            try
            {
                port.Write("W" + Adata12 + "," + Sspeed + Environment.NewLine);
            }
            catch (Exception)
            {

            }
        }

        public void Servo13(string Adata13, string Sspeed)
        {
            try
            {
                port.Write("X" + Adata13 + "," + Sspeed + Environment.NewLine);
            }
            catch (Exception)
            {

            }
        }

        // TONE FUNCTION ON PIN 8

        public void Tone(string Tdata1, string Tdata2)
        {
            // Tdata1 = Tone Frequency 
            // Tdata2 = Time Duration in miliseconds
            try
            {
                // Frequency 440 and duration 500, for example, send "B8,440,500".
                port.Write("B8" + "," + Tdata1 + "," + Tdata2 + Environment.NewLine);
            }
            catch (Exception)
            {

            }

        }

        // SHIFT OUT PIN 10 with Clock Pin 11

        public void ShiftWrite(int Spin, string Sbit)
        {
            try
            {
                // Spin is written as decimal text, so Spin 10 with "1" sends "A10,1".
                port.Write("A" + Spin + "," + Sbit + Environment.NewLine);
            }
            catch (Exception)
            {

            }

        }

        // ROBOTIC APPLICATION PIN 12
        // Please connect Servo to pin 12 (NOT SERVO PIN 8,9 10 AND 11)

        public void RoboticApp(string Spos, string SSpeed)
        {
            try
            {
                // The command is 'L', then the position, a comma and the speed, and the values are
                // sent unchecked.
                port.Write("L" + Spos + "," + SSpeed + Environment.NewLine);
            }
            catch (Exception)
            {

            }

        }


        public void LCDline1(string Stext1)
        {
            try
            {
                port.Write("4" + Stext1 + Environment.NewLine);
            }
            catch (Exception)
            {

            }
        }

        public void LCDline2(string Stext2)
        {
            try
            {
                port.Write("5" + Stext2 + Environment.NewLine);
            }
            catch (Exception)
            {

            }
        }


        //============================
        // Detect connected Arduino Port
        //============================
        public string DetectArduinoPort()
        {
            // The list starts empty, so a failed query skips the loop and the method falls back to
            // ComPort.
            List<ManagementObject> usbCollection = new List<ManagementObject>();

            try
            {
                // A ConfigManagerErrorCode of 0 keeps only Plug and Play devices that report no
                // configuration error.
                string qry = "SELECT * FROM Win32_PnPEntity WHERE ConfigManagerErrorCode = 0";
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(qry);
                usbCollection = searcher.Get().Cast<ManagementObject>().ToList();
                searcher.Dispose();
            }
            catch (Exception)
            {

            }
            // The first matching caption in the order WMI returns them wins. For example, a
            // caption "USB-SERIAL CH340 (COM5)" gives "COM5".
            foreach (var device in usbCollection)
            {

                var data = device["Caption"];
                if (data != null)
                {
                    string result = data.ToString();
                    if (result.Contains("USB-SERIAL CH340"))
                    {
                        // A matching caption with no parentheses returns an empty string, not
                        // ComPort.
                        result = GetStringBetweenCharacters(result, '(', ')');
                        return result;
                    }
                    else if (result.Contains("Arduino Uno"))
                    {
                        result = GetStringBetweenCharacters(result, '(', ')');
                        return result;
                    }
                }
            }

            // This is reached only when no caption matched or the query failed.
            return ComPort;
        }

        // SEND DATA2THINGSPEAK

        public async void send2ThingSpeak(string apikey, string data1, string data2, string data3, string data4, string data5, string data6, string data7, string data8)
        {
            // Awaiting the delay lets the caller continue before the upload starts. Because the
            // method is async void, the caller cannot await it, so a failed upload is swallowed.
            await Task.Delay(1);
            using WebClient webclient = new WebClient();
            // All eight fields are always included; a null value adds nothing, so data3 = null
            // gives "&field3=&field4=". Values are appended exactly as given.
            string webMethod = "update?api_key="+apikey+"&field1="+ data1 +"&field2="+data2+"&field3="+data3+"&field4="+data4+"&field5="+data5+"&field6="+data6+"&field7="+data7+"&field8="+data8;
            string uri = ThingSpeakServer + webMethod;
            try
            {
                // The parameters travel in the query string, the POST body is empty and the server
                // response is discarded.
                webclient.UploadString(uri, "POST", "");
            }
            catch (Exception)
            {

            }
        }




    }
}
