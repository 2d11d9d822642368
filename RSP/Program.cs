/*
 * Simulates a terminal device on a serial port. Main opens the port named by the first argument
 * and polls the keyboard until konec is set, while odpovez handles each batch of received bytes on
 * the port's event thread. Each batch is turned into a string of the bytes' decimal values and
 * matched against fixed command strings, then against prefixes; replies are the acknowledgement
 * bytes 1, 1, stored parameter values, or measurement frames built through CommunicationProtocol.
 * Prefixes 129 to 133 start Vlakno on its own thread, which writes a frame roughly every 32 ms
 * until EventStopThread is set. The simulated values, target and step are static fields shared by
 * the keyboard, the receive handler and that thread, and the thread is stopped before the port is
 * closed.
 */
using System;
using System.IO.Ports;
using System.Collections;
using System.Threading;

namespace ConsoleApplication1
{
    class Program
    {
        /// <summary>
        /// Used by the receive handler, the worker thread and PosliHodnotuParametru to build frames
        /// and to decode received values.
        /// </summary>
        static CommunicationProtocol terminal = new CommunicationProtocol();
        /// <summary>
        /// Exit flag polled by Main's loop every 5 ms; set by Escape or by the "1452147" command,
        /// after which Main closes the port.
        /// </summary>
        static bool konec = false;
        /// <summary>
        /// Decimal digits of the last received batch, one byte after another with no separators;
        /// stays null when the batch held no bytes.
        /// </summary>
        static string prijato = null;
        static SerialPort comport;
        /// <summary>
        /// Reply buffer that the handler's branches reuse before each Write.
        /// </summary>
        static byte[] bajty;
        /// <summary>
        /// Number of values per frame, chosen by the 129–133 and 113–118 commands and read by
        /// Vlakno on each cycle, so changing it while the stream runs changes what the thread
        /// sends.
        /// </summary>
        static int kolikVysilat = 0;
        /// <summary>
        /// Set when Vlakno starts and cleared only by the "128128" branch; while it is true the
        /// "66" command changes the target without sending an acknowledgement.
        /// </summary>
        static bool vlaknopracuje = false;
        static Thread PracovniVlakno;
        /// <summary>
        /// Simulated measured values, starting at 1000, 100, 3000, 4000 and 5000; advanced by
        /// Vlakno on each cycle and by the one-shot commands 114–118.
        /// </summary>
        static int hodnota1 = 1000;
        static int hodnota2 = 100;
        static int hodnota3 = 3000;
        static int hodnota4 = 4000;
        static int hodnota5 = 5000;
        /// <summary>
        /// Step size for the simulated values; F1 sets 100, F2 50, F3 1, and each one-shot command
        /// 113–118 sends the current value and then adds one to it.
        /// </summary>
        static int increment = 1;
        /// <summary>
        /// Target for Vlakno's two-value mode: above zero hodnota1 walks toward it, zero makes it
        /// fall by the step, below zero makes it decay. Set by F1 (15000), F2 (-1), F3 (0) and by
        /// the "66" command.
        /// </summary>
        static int zadana = 0;
        /// <summary>
        /// Set to ask Vlakno to stop; reset before each new thread starts so that an earlier Set
        /// does not end the new run after its first frame.
        /// </summary>
        static ManualResetEvent EventStopThread = new ManualResetEvent(false);
        /// <summary>
        /// Set by Vlakno just before it leaves its loop; the "128128" branch waits on it in 10 ms
        /// steps.
        /// </summary>
        static ManualResetEvent EventThreadStopped = new ManualResetEvent(false);
        /// <summary>
        /// Stored parameter values keyed by the id in the second received byte: written by "101"
        /// commands and read back by "81" commands. Only parametr1 starts nonzero; ids with no
        /// field (for example 9 or 16) read back as 0.0 and are never stored.
        /// </summary>
        static double parametr1 = 1.0;
        static double parametr2 = 0.0;
        static double parametr3 = 0.0;
        static double parametr4 = 0.0;
        static double parametr5 = 0.0;
        static double parametr6 = 0.0;
        static double parametr7 = 0.0;
        static double parametr8 = 0.0;
        static double parametr10 = 0.0;
        static double parametr11 = 0.0;
        static double parametr12 = 0.0;
        static double parametr13 = 0.0;
        static double parametr14 = 0.0;
        static double parametr15 = 0.0;
        static double parametr20 = 0.0;
        static double parametr21 = 0.0;
        static double parametr22 = 0.0;
        static double parametr23 = 0.0;
        static double parametr24 = 0.0;
        static double parametr25 = 0.0;
        static double parametr26 = 0.0;
        static double parametr27 = 0.0;
        static double parametr28 = 0.0;
        static double parametr29 = 0.0;
        static double parametr30 = 0.0;
        static double parametr31 = 0.0;
        static double parametr40 = 0.0;
        static double parametr41 = 0.0;
        static double parametr42 = 0.0;
        static double parametr43 = 0.0;
        static double parametr44 = 0.0;
        static double parametr45 = 0.0;
        static double parametr46 = 0.0;

        /// <summary>
        /// Returns without opening anything when no port name is given; otherwise opens the port
        /// and runs the keyboard loop until konec is set.
        /// </summary>
        static void Main(string[] args)
        {
            const int DATABITS = 8;
            const int BAUDRATE = 56700;
            // With this set, Ctrl+C arrives as an ordinary key instead of ending the process, so
            // the loop below is left through Escape or the shutdown command.
            Console.TreatControlCAsInput = true;
            Console.Clear();
            // Without an argument comport stays null, so the handler hookup and Open are skipped
            // and the usage text is printed instead.
            if (args.Length != 0)
                comport = new SerialPort(args[0],
                      BAUDRATE, Parity.None, DATABITS, StopBits.One);
            // The handler is attached before Open, so bytes arriving right after the port opens
            // are dispatched as well.
            if (comport != null)
                comport.DataReceived += new SerialDataReceivedEventHandler(odpovez);
            // Only IOException and UnauthorizedAccessException are caught here; any other
            // exception from Open leaves Main.
            try
            {
                if (comport != null) comport.Open();
                else Console.WriteLine("Zadejte parametr jmeno portu, napr \"RSP.exe COM1\"");
            }
            catch (Exception e) when (e is System.IO.IOException || e is UnauthorizedAccessException)
            { if (args.Length != 0) Console.WriteLine("Nepodarilo se pripravit port:{0}", args[0]); }

            // After a failed Open the port stays closed, so this block is skipped and the program
            // just ends.
            if (comport != null && comport.IsOpen)
            {
                Console.WriteLine("***********************************************************");
                Console.WriteLine("Konzolova aplikace pro simulaci pripojeneho terminalu\r\n");
                Console.WriteLine("Pripraveno pro cteni z portu: {0}\n", args[0]);
                Console.WriteLine("F1 - Plny plyn");
                Console.WriteLine("F2 - Zadny plyn + spojka");
                Console.WriteLine("F3 - Resetovani inkrementace");
                Console.WriteLine();
                Console.WriteLine("Pro ukonceni aplikace stisknete ESC.");
                Console.WriteLine("***********************************************************");
                // Polling KeyAvailable instead of blocking in ReadKey lets the loop also notice
                // konec when the receive handler sets it.
                do
                {
                    if (Console.KeyAvailable)
                        KeyPressed(Console.ReadKey(true));
                    Thread.Sleep(5);
                } while (!konec);
                // Both paths that set konec first join a running worker, so the stream has ended
                // before Close.
                comport.Close();
            }
            Thread.Sleep(500);
        }

        #region odpověz
        /// <summary>
        /// DataReceived handler, raised by SerialPort on a thread of its own. It drains the input
        /// buffer into arr, joins the bytes as decimal text, and dispatches on exact command
        /// strings first and then, in the default branch, on prefixes of that text. For example,
        /// bytes 16 and 16 give "1616", which is answered with 1, 1 and a log line.
        /// </summary>
        private static void odpovez(object sender, SerialDataReceivedEventArgs e)
        {
            // Reset so that an empty batch leaves prijato null and skips the switch; += on a null
            // string starts from an empty string.
            prijato = null;
            ArrayList arr = new ArrayList();
            // Reads until the buffer is empty at a check; the 2 ms pause before each read gives
            // the rest of a frame time to arrive, so a frame is more likely to be handled as one
            // batch.
            while (comport.BytesToRead != 0)
            {
                Thread.Sleep(2);
                arr.Add((byte)comport.ReadByte());
            }
            // Each byte prints as its decimal value with no separator, so bytes 66, 3 and 232
            // become "663232".
            foreach (Object obj in arr)
                prijato += obj.ToString();
            if (prijato != null)
                switch (prijato)
                {
                    // Stops the stream without acknowledging: it signals the worker and loops
                    // until the worker reports EventThreadStopped or is no longer alive. The log
                    // line is written even when no stream was running.
                    case "128128":
                        if (PracovniVlakno != null && PracovniVlakno.IsAlive)
                        {
                            EventStopThread.Set();
                            // WaitAll on the single event with a 10 ms timeout; the surrounding
                            // loop also ends once the thread has finished, even if the event was
                            // not seen.
                            while (PracovniVlakno.IsAlive)
                            {
                                if (WaitHandle.WaitAll(new WaitHandle[] { EventThreadStopped }, 10, true))
                                    break;
                            }
                            // Clearing the flag here lets later "66" commands be acknowledged
                            // again.
                            vlaknopracuje = false;
                        }
                        Console.WriteLine("Periodické vyčítání vypnuto >> {0}", prijato);
                        break;
                    // Apart from "1452147", the exact-match cases below only reply with 1, 1 and
                    // log the text, changing no field other than bajty.
                    case "49251":
                        bajty = new byte[2] { 1, 1 };
                        comport.Write(bajty, 0, 2);
                        Console.WriteLine("Mod regulace 2 >> {0}", prijato);
                        break;
                    case "49350":
                        bajty = new byte[2] { 1, 1 };
                        comport.Write(bajty, 0, 2);
                        Console.WriteLine("Mod regulace 3 >> {0}", prijato);
                        break;
                    case "49148":
                        bajty = new byte[2] { 1, 1 };
                        comport.Write(bajty, 0, 2);
                        Console.WriteLine("Mod regulace 1 >> {0}", prijato);
                        break;
                    case "1452147":
                        // The stream is stopped first, so Main does not close the port under it
                        // and its final DiscardOutBuffer cannot drop the acknowledgement.
                        if (PracovniVlakno != null && PracovniVlakno.IsAlive)
                        {
                            EventStopThread.Set();
                            PracovniVlakno.Join();
                        }
                        // The acknowledgement is written before konec is set, so Main cannot reach
                        // Close before this Write call has returned.
                        bajty = new byte[2] { 1, 1 };
                        comport.Write(bajty, 0, 2);
                        konec = true;
                        Console.WriteLine("Vypnuti DO >> {0}", prijato);
                        break;
                    case "1616":
                        bajty = new byte[2] { 1, 1 };
                        comport.Write(bajty, 0, 2);
                        Console.WriteLine("Zapnuta regulace >> {0}", prijato);
                        break;
                    case "3232":
                        bajty = new byte[2] { 1, 1 };
                        comport.Write(bajty, 0, 2);
                        Console.WriteLine("Vypnuta regulace >> {0}", prijato);
                        break;
                    case "5100051":
                        bajty = new byte[2] { 1, 1 };
                        comport.Write(bajty, 0, 2);
                        Console.WriteLine("Mod regulace 0 - I (regulace pomerneho otevreni) - Motor >> {0}", prijato);
                        break;
                    case "5101050":
                        bajty = new byte[2] { 1, 1 };
                        comport.Write(bajty, 0, 2);
                        Console.WriteLine("Mod regulace 0 - I (regulator PI) - Motor >> {0}", prijato);
                        break;
                    case "5102049":
                        bajty = new byte[2] { 1, 1 };
                        comport.Write(bajty, 0, 2);
                        Console.WriteLine("Mod regulace 0 - I (regulator dvoustavovy) - Motor >> {0}", prijato);
                        break;
                    case "5100150":
                        bajty = new byte[2] { 1, 1 };
                        comport.Write(bajty, 0, 2);
                        Console.WriteLine("Mod regulace 0 - I (regulace pomerneho otevreni) - Kolo >> {0}", prijato);
                        break;
                    case "5101151":
                        bajty = new byte[2] { 1, 1 };
                        comport.Write(bajty, 0, 2);
                        Console.WriteLine("Mod regulace 0 - I (regulator PI) - Kolo >> {0}", prijato);
                        break;
                    case "5102148":
                        bajty = new byte[2] { 1, 1 };
                        comport.Write(bajty, 0, 2);
                        Console.WriteLine("Mod regulace 0 - I (regulator dvoustavovy) - Kolo >> {0}", prijato);
                        break;
                    case "5100249":
                        bajty = new byte[2] { 1, 1 };
                        comport.Write(bajty, 0, 2);
                        Console.WriteLine("Mod regulace 0 - I (regulace pomerneho otevreni) - Válec >> {0}", prijato);
                        break;
                    case "5101248":
                        bajty = new byte[2] { 1, 1 };
                        comport.Write(bajty, 0, 2);
                        Console.WriteLine("Mod regulace 0 - I (regulator PI) - Válec >> {0}", prijato);
                        break;
                    case "5102251":
                        bajty = new byte[2] { 1, 1 };
                        comport.Write(bajty, 0, 2);
                        Console.WriteLine("Mod regulace 0 - I (regulator dvoustavovy) - Válec >> {0}", prijato);
                        break;
                    case "51010259":
                        bajty = new byte[2] { 1, 1 };
                        comport.Write(bajty, 0, 2);
                        Console.WriteLine("Mod regulace 0 - M (M prepocet na I) - Válec >> {0}", prijato);
                        break;
                    case "51010156":
                        bajty = new byte[2] { 1, 1 };
                        comport.Write(bajty, 0, 2);
                        Console.WriteLine("Mod regulace 0 - M (M prepocet na I) - Kolo >> {0}", prijato);
                        break;
                    case "51010057":
                        bajty = new byte[2] { 1, 1 };
                        comport.Write(bajty, 0, 2);
                        Console.WriteLine("Mod regulace 0 - M (M prepocet na I) - Motor >> {0}", prijato);
                        break;
                    case "51011056":
                        bajty = new byte[2] { 1, 1 };
                        comport.Write(bajty, 0, 2);
                        Console.WriteLine("Mod regulace 0 - M (dvoustavovy) - Motor >> {0}", prijato);
                        break;
                    case "51011157":
                        bajty = new byte[2] { 1, 1 };
                        comport.Write(bajty, 0, 2);
                        Console.WriteLine("Mod regulace 0 - M (dvoustavovy) - Kolo >> {0}", prijato);
                        break;
                    case "51011258":
                        bajty = new byte[2] { 1, 1 };
                        comport.Write(bajty, 0, 2);
                        Console.WriteLine("Mod regulace 0 - M (dvoustavovy) - Válec >> {0}", prijato);
                        break;
                    case "51012063":
                        bajty = new byte[2] { 1, 1 };
                        comport.Write(bajty, 0, 2);
                        Console.WriteLine("Mod regulace 0 - M (PI) - Motor >> {0}", prijato);
                        break;
                    case "51012162":
                        bajty = new byte[2] { 1, 1 };
                        comport.Write(bajty, 0, 2);
                        Console.WriteLine("Mod regulace 0 - M (PI) - Kolo >> {0}", prijato);
                        break;
                    case "51012261":
                        bajty = new byte[2] { 1, 1 };
                        comport.Write(bajty, 0, 2);
                        Console.WriteLine("Mod regulace 0 - M (PI) - Válec >> {0}", prijato);
                        break;
                    case "51020039":
                        bajty = new byte[2] { 1, 1 };
                        comport.Write(bajty, 0, 2);
                        Console.WriteLine("Mod regulace 0 - N (PID + M přep na I + PI) - Motor >> {0}", prijato);
                        break;
                    case "51020138":
                        bajty = new byte[2] { 1, 1 };
                        comport.Write(bajty, 0, 2);
                        Console.WriteLine("Mod regulace 0 - N (PID + M přep na I + PI) - Kolo >> {0}", prijato);
                        break;
                    case "51020237":
                        bajty = new byte[2] { 1, 1 };
                        comport.Write(bajty, 0, 2);
                        Console.WriteLine("Mod regulace 0 - N (PID + M přep na I + PI) - Válec >> {0}", prijato);
                        break;
                    case "51021038":
                        bajty = new byte[2] { 1, 1 };
                        comport.Write(bajty, 0, 2);
                        Console.WriteLine("Mod regulace 0 - N (PID + M dvoustavovy) - Motor >> {0}", prijato);
                        break;
                    case "51021139":
                        bajty = new byte[2] { 1, 1 };
                        comport.Write(bajty, 0, 2);
                        Console.WriteLine("Mod regulace 0 - N (PID + M dvoustavovy) - Kolo >> {0}", prijato);
                        break;
                    case "51021236":
                        bajty = new byte[2] { 1, 1 };
                        comport.Write(bajty, 0, 2);
                        Console.WriteLine("Mod regulace 0 - N (PID + M dvoustavovy) - Válec >> {0}", prijato);
                        break;
                    case "51022037":
                        bajty = new byte[2] { 1, 1 };
                        comport.Write(bajty, 0, 2);
                        Console.WriteLine("Mod regulace 0 - N (PID přímý) - Motor >> {0}", prijato);
                        break;
                    case "51022136":
                        bajty = new byte[2] { 1, 1 };
                        comport.Write(bajty, 0, 2);
                        Console.WriteLine("Mod regulace 0 - N (PID přímý) - Kolo >> {0}", prijato);
                        break;
                    case "51022239":
                        bajty = new byte[2] { 1, 1 };
                        comport.Write(bajty, 0, 2);
                        Console.WriteLine("Mod regulace 0 - N (PID přímý) - Válec >> {0}", prijato);
                        break;
                    default:
                        // Target update: bytes 1 and 2 are combined by terminal.DoubleByte into
                        // the new zadana, which Vlakno's two-value mode steers toward. The count
                        // check keeps the indexing in range; a "66" batch with fewer bytes falls
                        // through to the later tests.
                        if (prijato.StartsWith("66") && arr.Count >= 3)
                        {
                            bajty = new byte[2] { 1, 1 };
                            // No acknowledgement is sent while the worker is streaming, but the
                            // new target still takes effect on its next cycle.
                            if(!vlaknopracuje)
                            comport.Write(bajty, 0, 2);
                            int hodnota = terminal.DoubleByte((byte)arr[1], (byte)arr[2]);
                            zadana = hodnota;
                            Console.WriteLine("Hodnota zmenena na {1} >> {0}", prijato, hodnota);
                        }
                        else if (prijato.StartsWith("81") && arr.Count >= 2)
                        {
                            // Read request: the id is the second byte, and the reply is the
                            // six-byte frame from PosliHodnotuParametru.
                            int paramid = (byte)arr[1];
                            double hodnotaparametru = 0.0;
                            switch (paramid)
                            {
                                case 1:
                                    hodnotaparametru = parametr1; break;
                                case 2:
                                    hodnotaparametru = parametr2; break;
                                case 3:
                                    hodnotaparametru = parametr3; break;
                                case 4:
                                    hodnotaparametru = parametr4; break;
                                case 5:
                                    hodnotaparametru = parametr5; break;
                                case 6:
                                    hodnotaparametru = parametr6; break;
                                case 7:
                                    hodnotaparametru = parametr7; break;
                                case 8:
                                    hodnotaparametru = parametr8; break;
                                case 10:
                                    hodnotaparametru = parametr10; break;
                                case 11:
                                    hodnotaparametru = parametr11; break;
                                case 12:
                                    hodnotaparametru = parametr12; break;
                                case 13:
                                    hodnotaparametru = parametr13; break;
                                case 14:
                                    hodnotaparametru = parametr14; break;
                                case 15:
                                    hodnotaparametru = parametr15; break;
                                case 20:
                                    hodnotaparametru = parametr20; break;
                                case 21:
                                    hodnotaparametru = parametr21; break;
                                case 22:
                                    hodnotaparametru = parametr22; break;
                                case 23:
                                    hodnotaparametru = parametr23; break;
                                case 24:
                                    hodnotaparametru = parametr24; break;
                                case 25:
                                    hodnotaparametru = parametr25; break;
                                case 26:
                                    hodnotaparametru = parametr26; break;
                                case 27:
                                    hodnotaparametru = parametr27; break;
                                case 28:
                                    hodnotaparametru = parametr28; break;
                                case 29:
                                    hodnotaparametru = parametr29; break;
                                case 30:
                                    hodnotaparametru = parametr30; break;
                                case 31:
                                    hodnotaparametru = parametr31; break;
                                case 40:
                                    hodnotaparametru = parametr40; break;
                                case 41:
                                    hodnotaparametru = parametr41; break;
                                case 42:
                                    hodnotaparametru = parametr42; break;
                                case 43:
                                    hodnotaparametru = parametr43; break;
                                case 44:
                                    hodnotaparametru = parametr44; break;
                                case 45:
                                    hodnotaparametru = parametr45; break;
                                case 46:
                                    hodnotaparametru = parametr46; break;
                                // Ids without a field are answered with the encoding of 0.0.
                                default:
                                    hodnotaparametru = 0.0; break;
                            }
                            bajty = PosliHodnotuParametru(hodnotaparametru);
                            comport.Write(bajty, 0, 6);
                            Console.WriteLine("Hodnota parametru {1} nastavena na {2} >> {0}", prijato, paramid, hodnotaparametru);
                        }
                        else if (prijato.StartsWith("101") && arr.Count >= 7)
                        {
                            // Only the first seven bytes are passed to HodnotaParametruTerminal;
                            // any further bytes in the batch are ignored.
                            ArrayList nova = new ArrayList();
                            nova.Add(arr[0]);
                            nova.Add(arr[1]);
                            nova.Add(arr[2]);
                            nova.Add(arr[3]);
                            nova.Add(arr[4]);
                            nova.Add(arr[5]);
                            nova.Add(arr[6]);
                            // An id with no matching case stores nothing, yet the acknowledgement
                            // below is still sent.
                            int paramid = (byte)arr[1];
                            switch (paramid)
                            {
                                case 1:
                                    parametr1 = terminal.HodnotaParametruTerminal(nova); break;
                                case 2:
                                    parametr2 = terminal.HodnotaParametruTerminal(nova); break;
                                case 3:
                                    parametr3 = terminal.HodnotaParametruTerminal(nova); break;
                                case 4:
                                    parametr4 = terminal.HodnotaParametruTerminal(nova); break;
                                case 5:
                                    parametr5 = terminal.HodnotaParametruTerminal(nova); break;
                                case 6:
                                    parametr6 = terminal.HodnotaParametruTerminal(nova); break;
                                case 7:
                                    parametr7 = terminal.HodnotaParametruTerminal(nova); break;
                                case 8:
                                    parametr8 = terminal.HodnotaParametruTerminal(nova); break;
                                case 10:
                                    parametr10 = terminal.HodnotaParametruTerminal(nova); break;
                                case 11:
                                    parametr11 = terminal.HodnotaParametruTerminal(nova); break;
                                case 12:
                                    parametr12 = terminal.HodnotaParametruTerminal(nova); break;
                                case 13:
                                    parametr13 = terminal.HodnotaParametruTerminal(nova); break;
                                case 14:
                                    parametr14 = terminal.HodnotaParametruTerminal(nova); break;
                                case 15:
                                    parametr15 = terminal.HodnotaParametruTerminal(nova); break;
                                case 20:
                                    parametr20 = terminal.HodnotaParametruTerminal(nova); break;
                                case 21:
                                    parametr21 = terminal.HodnotaParametruTerminal(nova); break;
                                case 22:
                                    parametr22 = terminal.HodnotaParametruTerminal(nova); break;
                                case 23:
                                    parametr23 = terminal.HodnotaParametruTerminal(nova); break;
                                case 24:
                                    parametr24 = terminal.HodnotaParametruTerminal(nova); break;
                                case 25:
                                    parametr25 = terminal.HodnotaParametruTerminal(nova); break;
                                case 26:
                                    parametr26 = terminal.HodnotaParametruTerminal(nova); break;
                                case 27:
                                    parametr27 = terminal.HodnotaParametruTerminal(nova); break;
                                case 28:
                                    parametr28 = terminal.HodnotaParametruTerminal(nova); break;
                                case 29:
                                    parametr29 = terminal.HodnotaParametruTerminal(nova); break;
                                case 30:
                                    parametr30 = terminal.HodnotaParametruTerminal(nova); break;
                                case 31:
                                    parametr31 = terminal.HodnotaParametruTerminal(nova); break;
                                case 40:
                                    parametr40 = terminal.HodnotaParametruTerminal(nova); break;
                                case 41:
                                    parametr41 = terminal.HodnotaParametruTerminal(nova); break;
                                case 42:
                                    parametr42 = terminal.HodnotaParametruTerminal(nova); break;
                                case 43:
                                    parametr43 = terminal.HodnotaParametruTerminal(nova); break;
                                case 44:
                                    parametr44 = terminal.HodnotaParametruTerminal(nova); break;
                                case 45:
                                    parametr45 = terminal.HodnotaParametruTerminal(nova); break;
                                case 46:
                                    parametr46 = terminal.HodnotaParametruTerminal(nova); break;
                            }
                            bajty = new byte[2] { 1, 1 };
                            comport.Write(bajty, 0, 2);
                            Console.WriteLine("Poslana hodnota parametru {1} - >> {0}", prijato, arr[1].ToString());

                        }
                        else if (prijato.StartsWith("129"))
                        {
                            // Prefixes 129 to 133 start the stream with 1 to 5 values per frame
                            // and send no acknowledgement. Both events are reset before Start, so
                            // the new thread sees no old stop request and "128128" waits for this
                            // run's stopped signal.
                            kolikVysilat = 1;
                            EventThreadStopped.Reset();
                            EventStopThread.Reset();
                            PracovniVlakno = new Thread(Vlakno);
                            PracovniVlakno.Start();
                            Console.WriteLine("Bude periodicky posilano {0} hodnot >> {1}", kolikVysilat, prijato);
                        }
                        else if (prijato.StartsWith("130"))
                        {
                            kolikVysilat = 2;
                            EventThreadStopped.Reset();
                            EventStopThread.Reset();
                            PracovniVlakno = new Thread(Vlakno);
                            PracovniVlakno.Start();
                            Console.WriteLine("Bude periodicky posilano {0} hodnot >> {1}", kolikVysilat, prijato);
                        }
                        else if (prijato.StartsWith("131"))
                        {
                            kolikVysilat = 3;
                            EventThreadStopped.Reset();
                            EventStopThread.Reset();
                            PracovniVlakno = new Thread(Vlakno);
                            PracovniVlakno.Start();
                            Console.WriteLine("Bude periodicky posilano {0} hodnot >> {1}", kolikVysilat, prijato);
                        }
                        else if (prijato.StartsWith("132"))
                        {
                            kolikVysilat = 4;
                            EventThreadStopped.Reset();
                            EventStopThread.Reset();
                            PracovniVlakno = new Thread(Vlakno);
                            PracovniVlakno.Start();
                            Console.WriteLine("Bude periodicky posilano {0} hodnot >> {1}", kolikVysilat, prijato);
                        }
                        else if (prijato.StartsWith("133"))
                        {
                            kolikVysilat = 5;
                            EventThreadStopped.Reset();
                            EventStopThread.Reset();
                            PracovniVlakno = new Thread(Vlakno);
                            PracovniVlakno.Start();
                            Console.WriteLine("Bude periodicky posilano {0} hodnot >> {1}", kolikVysilat, prijato);
                        }
                        else if (prijato.StartsWith("113"))
                        {
                            kolikVysilat = 1;
                            // One-shot frames: each argument is passed before its post-increment,
                            // so with increment at 1 the frame is built from 1 and increment
                            // becomes 2, which also changes the step Vlakno uses.
                            byte[] periodika = terminal.PeriodickePosilaniParametru(increment++);
                            comport.Write(periodika, 0, periodika.Length);
                            Console.WriteLine("Jednorazova vycteni{0} merenych parametru >> {1}", kolikVysilat, prijato);
                        }
                        else if (prijato.StartsWith("114"))
                        {
                            kolikVysilat = 2;
                            // hodnota1 is also sent and raised by one, so a later one-shot or
                            // stream cycle continues from the next value.
                            byte[] periodika = terminal.PeriodickePosilaniParametru(increment++, hodnota1++);
                            comport.Write(periodika, 0, periodika.Length);
                            Console.WriteLine("Jednorazova vycteni{0} merenych parametru >> {1}", kolikVysilat, prijato);
                        }
                        else if (prijato.StartsWith("115"))
                        {
                            kolikVysilat = 3;
                            byte[] periodika = terminal.PeriodickePosilaniParametru(increment++, hodnota1++, hodnota2++);
                            comport.Write(periodika, 0, periodika.Length);
                            Console.WriteLine("Jednorazova vycteni{0} merenych parametru >> {1}", kolikVysilat, prijato);
                        }
                        else if (prijato.StartsWith("116"))
                        {
                            kolikVysilat = 4;
                            byte[] periodika = terminal.PeriodickePosilaniParametru(increment++, hodnota1++, hodnota2++, hodnota3++);
                            comport.Write(periodika, 0, periodika.Length);
                            Console.WriteLine("Jednorazova vycteni{0} merenych parametru >> {1}", kolikVysilat, prijato);
                        }
                        else if (prijato.StartsWith("117"))
                        {
                            kolikVysilat = 5;
                            byte[] periodika = terminal.PeriodickePosilaniParametru(increment++, hodnota1++, hodnota2++, hodnota3++, hodnota4++);
                            comport.Write(periodika, 0, periodika.Length);
                            Console.WriteLine("Jednorazova vycteni{0} merenych parametru >> {1}", kolikVysilat, prijato);
                        }
                        else if (prijato.StartsWith("118"))
                        {
                            // Vlakno has no case for 6; if the stream is running, its switch then
                            // matches nothing and it writes its last built frame again.
                            kolikVysilat = 6;
                            byte[] periodika = terminal.PeriodickePosilaniParametru(increment++, hodnota1++, hodnota2++, hodnota3++, hodnota4++, hodnota5++);
                            comport.Write(periodika, 0, periodika.Length);
                            Console.WriteLine("Jednorazova vycteni{0} merenych parametru >> {1}", kolikVysilat, prijato);
                        }
                        else
                        {
                            // Unrecognised text is echoed without a newline, so consecutive
                            // unknown batches run together on the console.
                            Console.Write(prijato);
                        }
                        break;
                }
            return;
        }

        /// <summary>
        /// Encodes a parameter as six bytes: 1, then the value times 100000 rounded to a 32-bit
        /// unsigned integer in big-endian order, then a last byte folded from bytes 0 to 4 through
        /// terminal.KontrolniByte. For 1.0, 100000 is 0x000186A0, giving 1, 0, 1, 134, 160 and then
        /// the folded byte.
        /// </summary>
        private static byte[] PosliHodnotuParametru(double hodnota)
        {
            // The scaled value has to fit in a uint, which bounds parameters to the range 0 to
            // about 42949.67295, with five decimals kept.
            uint hodnotaU = (uint)Math.Round(hodnota*100000);
            byte[] data = new byte[6];
            data[0] = 1;
            data[1] = (byte)(hodnotaU >> 24);
            data[2] = (byte)(hodnotaU >> 16);
            data[3] = (byte)(hodnotaU >> 8);
            data[4] = (byte)hodnotaU;
            // The fold starts from bytes 0 and 1, and the loop then adds bytes 2, 3 and 4 in
            // order, so byte 5 depends on all five bytes before it.
            data[5] = terminal.KontrolniByte(data[0], data[1]);
            for (int j = 2; j <= 4; j++)
            {
                data[5] = terminal.KontrolniByte(data[5], data[j]);
            }
            return data;
        }

        /// <summary>
        /// Renders a frame the same way received bytes become prijato, for example 1, 2, 255 as
        /// "12255", for the worker's log line.
        /// </summary>
        private static string VratString(byte[] periodika)
        {
            string data = "";
            for (int i = 0; i <= periodika.Length - 1; i++)
            {
                data = data + periodika[i];
            }
            return data;
        }

        /// <summary>
        /// Runs on Main's thread; the four key tests are separate ifs, but any key matches at most
        /// one of them.
        /// </summary>
        private static void KeyPressed(ConsoleKeyInfo keypressed)
        {
            if (keypressed.Key == ConsoleKey.Escape)
            {
                // Vlakno loops until EventStopThread is set, so Escape sets it and waits for the
                // thread to end before the port is closed.
                if (PracovniVlakno != null && PracovniVlakno.IsAlive)
                {
                    EventStopThread.Set();
                    PracovniVlakno.Join();
                }
                konec = true;
            }
            // In two-value mode this makes hodnota1 climb by 100 per cycle toward 15000.
            if (keypressed.Key == ConsoleKey.F1)
            {
                zadana = 15000;
                increment = 100;
                Console.WriteLine("Plny plyn");
            }
            if (keypressed.Key == ConsoleKey.F2)
            {
                // A negative target switches Vlakno's two-value mode to proportional decay, with
                // increment 50 as the divisor.
                zadana = -1;
                increment = 50;
                Console.WriteLine("Plyn nula + spojka");
            }
            if (keypressed.Key == ConsoleKey.F3)
            {
                // Restores the unit step and a zero target, which makes two-value mode count
                // hodnota1 down by one per cycle.
                increment = 1;
                zadana = 0;
                Console.WriteLine("Ikrementace resetovana");
            }
        }
        #endregion

        #region Thread
        /// <summary>
        /// Worker loop started by the 129–133 commands. It builds a frame for the current
        /// kolikVysilat, writes and logs it, then pauses 22 ms plus up to 10 ms waiting on
        /// EventStopThread. A stop request is noticed only after a frame has been written, so each
        /// run sends at least one frame.
        /// </summary>
        private static void Vlakno()
        {
            vlaknopracuje = true;
            // Starts empty, so a kolikVysilat with no case writes zero bytes on the first cycle.
            byte[] periodika = new byte[0];
            while (true)
            {
                switch (kolikVysilat)
                {
                    // Modes 1, 3, 4 and 5 send the current values and then add increment to each;
                    // mode 2 updates first and sends afterwards.
                    case 1:
                        periodika = terminal.PeriodickePosilaniParametru(hodnota1);
                        hodnota1 += increment;
                        break;
                    case 2:
                        // Steps toward the target by increment. With hodnota1 1000, zadana 15000
                        // and increment 100 it reaches 15000 after 140 cycles; if the gap is not a
                        // multiple of the step, it alternates around the target within one step.
                        // hodnota2 follows as hodnota1 / 10 rounded, so 1100 gives 110.
                        if (zadana > 0)
                        {
                            if (hodnota1 < zadana)
                                hodnota1 += increment;
                            else if (hodnota1 > zadana)
                                hodnota1 -= increment;
                            hodnota2 = (int)Math.Round(hodnota1 / 10.0, 0);
                        }
                        // A zero target lowers hodnota1 by increment on each cycle, with no lower
                        // limit in this loop, so it goes below zero if left running.
                        if (zadana == 0)
                        {
                            hodnota1 -= increment;
                            hodnota2 = (int)Math.Round(hodnota1 / 10.0, 0);
                        }
                        if (zadana < 0)
                        {
                            // Integer division: 15000 with increment 50 loses 300 and becomes
                            // 14700, so the value shrinks by about 1/increment per cycle. Once
                            // hodnota1 is smaller in magnitude than increment, the quotient is 0
                            // and the value stops changing.
                            hodnota1 -= hodnota1 / increment;
                            // For 14700 and increment 50, hodnota2 becomes 14700 / 50 / 2 = 147.
                            hodnota2 = (int)Math.Round((double)hodnota1 / increment / 2.0, 0);
                        }
                        periodika = terminal.PeriodickePosilaniParametru(hodnota1, hodnota2);
                        break;
                    case 3:
                        periodika = terminal.PeriodickePosilaniParametru(hodnota1, hodnota2, hodnota3);
                        hodnota1 += increment;
                        hodnota2 += increment;
                        hodnota3 += increment;
                        break;
                    case 4:
                        periodika = terminal.PeriodickePosilaniParametru(hodnota1, hodnota2, hodnota3, hodnota4);
                        hodnota1 += increment;
                        hodnota2 += increment;
                        hodnota3 += increment;
                        hodnota4 += increment;
                        break;
                    case 5:
                        periodika = terminal.PeriodickePosilaniParametru(hodnota1, hodnota2, hodnota3, hodnota4, hodnota5);
                        hodnota1 += increment;
                        hodnota2 += increment;
                        hodnota3 += increment;
                        hodnota4 += increment;
                        hodnota5 += increment;
                        break;
                }
                // The log line shows the frame as decimal digits, followed by hodnota1 and
                // hodnota2 whatever the mode.
                comport.Write(periodika, 0, periodika.Length);
                Console.WriteLine("Odeslano z terminalu {0} >> {1} , {2}", VratString(periodika), hodnota1.ToString(), hodnota2.ToString());
                Thread.Sleep(22);
                // The stop check comes after the write and the pause; when the event is set, the
                // thread signals EventThreadStopped and leaves the loop with vlaknopracuje still
                // true.
                if (EventStopThread.WaitOne(10, true))
                {
                    EventThreadStopped.Set();
                    // Frames still queued in the output buffer are dropped rather than sent after
                    // the stream has been stopped.
                    comport.DiscardOutBuffer();
                    break;
                }
            }
        }
        #endregion
    }

}
