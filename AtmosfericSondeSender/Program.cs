/*
 * Simulates an atmospheric probe on a serial port named by the first argument. Once the port
 * opens, a background thread writes one line of four readings every two seconds and raises each
 * reading by 0.01 after every send. Meanwhile the main thread forwards each typed console line to
 * the same port. Typing "quit" sets the shared konec flag, signals EventStopThread and waits for
 * the thread before closing the port.
 */
using System;
using System.Threading;
using System.IO.Ports;
using System.Globalization;

namespace ConsoleApplication1
{
    class Program
    {
        /// <summary>
        /// Stays null when no argument is given, which skips both the open and the send loop.
        /// </summary>
        static SerialPort comport;

        /// <summary>
        /// Set only by Main on "quit"; ends Main's input loop and is tested by the sender's while
        /// loop.
        /// </summary>
        static bool konec = false;

        static string odesli = null;

        static Thread PracovniVlakno = new Thread(Vlakno);

        static ManualResetEvent EventStopThread = new ManualResetEvent(false);

        /// <summary>
        /// Set by the sender just before it returns.
        /// </summary>
        static ManualResetEvent EventThreadStopped = new ManualResetEvent(false);

        static void Main(string[] args)
        {
            Console.Clear();

            // Opened at 19200 baud with no parity, 8 data bits and one stop bit.
            if (args.Length != 0)
                comport = new SerialPort(args[0], 19200, Parity.None, 8, StopBits.One);

            //otevreni portu
            try
            {
                if (comport != null)
                    comport.Open();
                else
                    Console.WriteLine("Zadejte parametr jmeno portu, napr \"AtmosfericSondeSender.exe COM1\"");
            }
            catch (Exception e) when (e is System.IO.IOException || e is UnauthorizedAccessException)
            {
                // After these exceptions the port stays closed, so the IsOpen test below skips the
                // rest.
                if (args.Length != 0)
                    Console.WriteLine("Nepodarilo se pripravit port:{0}", args[0]);
            }


            if ((comport != null) && comport.IsOpen)
            {
                PracovniVlakno.Start();

                Console.WriteLine("***********************************************************");
                Console.WriteLine("Konzolova aplikace pro simulaci pripojene sondy\r\n");
                Console.WriteLine("Pripraveno pro zasilani z portu: {0}\n", args[0]);
                Console.WriteLine();
                Console.WriteLine("Pro ukonceni aplikace napiste quit.");
                Console.WriteLine("***********************************************************");

                do
                {
                    odesli = Console.ReadLine();
                    if (odesli == "quit")
                    {
                        konec = true;
                        // The sender returns at its next check of EventStopThread, after its
                        // two-second pause; joining it first keeps it from writing to a closed port.
                        if ((PracovniVlakno != null) && (PracovniVlakno.IsAlive))
                        {
                            EventStopThread.Set();
                            PracovniVlakno.Join();
                        }
                    }
                    else
                    {
                        // Typed lines go out unchanged, interleaved with the thread's readings.
                        comport.WriteLine(odesli);
                    }
                } while (!konec);

                comport.Close();
            }

            System.Threading.Thread.Sleep(500);
        }

        static void Vlakno()
        {
            string s = null;

            double DP = 4.44;
            double AT = 20.1;
            double Pmb = 967.0;
            double RH = 26.0;


            // After "quit" the thread ends at the EventStopThread check that follows its pause,
            // so no line is sent after it.
            while (!konec)
            {
                    // Invariant culture keeps a dot as decimal separator; the first line is
                    // "DP°C=4.44,AT°C=20.10,Pmb=967.00,%RH=26.00".
                    s = "DP°C=" + DP.ToString("#0.00", CultureInfo.InvariantCulture) + ",AT°C=" + AT.ToString("#0.00", CultureInfo.InvariantCulture) + ",Pmb=" + Pmb.ToString("##0.00", CultureInfo.InvariantCulture) + ",%RH=" + RH.ToString("#0.00", CultureInfo.InvariantCulture);
                    
                    comport.WriteLine(s);
                    Console.WriteLine("Odeslano z terminalu >> {0}", s);

                    Thread.Sleep(2000); //zpozdeni 2 sekundy

                    // The second line therefore reads DP 4.45, AT 20.11, Pmb 967.01, %RH 26.01.
                    DP = DP + 0.01;
                    AT = AT + 0.01;
                    Pmb = Pmb + 0.01;
                    RH = RH + 0.01;

                    //test statusu threadu
                    if (EventStopThread.WaitOne(10, true))
                    {
                        EventThreadStopped.Set();
                        // Drops bytes still waiting to be sent before the thread ends.
                        comport.DiscardOutBuffer();
                        return;
                    }

            }
        }

    }
}
