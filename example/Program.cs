using System;

// The part that a COM client plays: the object is held late-bound and its members are called by name.
dynamic arduino = new DALVOLIO.Arduino();
string port = args.Length > 0 ? args[0] : arduino.DetectArduinoPort();
arduino.Connect(port);
Console.WriteLine("Port: " + port);
Console.WriteLine("CheckBoard: " + arduino.CheckBoard());
for (int pin = 2; pin <= 5; pin++)
{
    Console.WriteLine("Digital " + pin + ": " + arduino.DigitalRead(pin));
}
for (int pin = 0; pin <= 3; pin++)
{
    Console.WriteLine("Analog " + pin + ": " + arduino.AnalogRead(pin));
}
Console.WriteLine("Sonar: " + arduino.Sonar());
Console.WriteLine("Humidity: " + arduino.Humidity());
Console.WriteLine("Temperature: " + arduino.Temperature());
arduino.DigitalWrite(6, "ON");
arduino.LCDline1("Hello");
arduino.Disconnect();
