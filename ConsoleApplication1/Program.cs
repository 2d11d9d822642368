/*
 * Polls a serial port, reopening it on each pass, waiting 1.5 seconds and printing any text that
 * arrived, until one read is exactly "END"; then it prints a closing message.
 */
using System;

namespace ConsoleApplication1
{
    class Program
    {
        static void Main(string[] args)
        {
            System.IO.Ports.SerialPort port = new System.IO.Ports.SerialPort("COM12", 56700, System.IO.Ports.Parity.None, 8, System.IO.Ports.StopBits.One);
            string data = "";
            do
            {
                port.Open();
                if (port.IsOpen)
                {
                    System.Threading.Thread.Sleep(1500);
                    // The loop ends only when a single read equals "END" exactly, so "END" split
                    // across reads or followed by a newline keeps it polling.
                    data=port.ReadExisting();
                    if(data!="")
                    System.Console.WriteLine(data);
                }
                port.Close();
            }
            while (data != "END");
            System.Console.WriteLine("THANKS FOR TESTING");
            System.Threading.Thread.Sleep(2000);
        }
    }
}
