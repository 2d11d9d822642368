using System;
using System.Collections;
using System.IO.Ports;
using ConsoleApplication1.Properties;

namespace ConsoleApplication1
{
    /// <summary>
    /// Builds command frames for the microcontroller and checks its replies. Each frame is a
    /// header, then data bytes, then a check byte that is the XOR of all earlier bytes.
    /// </summary>
    public class CommunicationProtocol
    {
        #region Odesílání inicializace regulace
        /// <summary>
        /// Příkaz k iniciaci regulace
        /// </summary>
        /// <returns>Pole odesílaných bytů</returns>
        public byte[] ZapniRegulaci()
        {
            byte[] SendBytes = new byte[2];
            // The header is 0x10 and the check is 0x10 XOR 0, so the frame is 0x10 0x10.
            SendBytes[0] = Hlavicka(0x01, 0x00);
            SendBytes[1] = KontrolniByte(SendBytes[0], 0x00);
            return SendBytes;
        }
        /// <summary>
        /// Příkaz k zastavení regulace
        /// </summary>
        /// <returns>Pole odesílaných bytů</returns>
        public byte[] VypniRegulaci()
        {
            byte[] SendBytes = new byte[2];
            // The frame is 0x20 0x20.
            SendBytes[0] = Hlavicka(0x02, 0x00);
            SendBytes[1] = KontrolniByte(SendBytes[0], 0x00);
            return SendBytes;
        }
        #endregion
        #region Připojení zatěžovacího modulu u DC motoru
        /// <summary>
        /// Potřebné parametry připojení zatěžovacího modulu
        /// </summary>
        /// <returns> Pole odesílaných bytů (při zapnutí brzdy se odesílají 2) </returns>
        public byte[] ModRegulace(int mod, params int[] parametry)
        {
            byte[] SendBytes = new byte[] { };
            // Mode 0 takes exactly two extra parameters and builds a 5-byte frame with header
            // 0x33. Modes 1..3 build a 3-byte frame with header 0x31. Any other input returns an
            // empty array.
            if (mod == 0 && parametry.Length == 2)
            {
                SendBytes = new byte[5];
                SendBytes[0] = Hlavicka(0x03, 0x03);
                SendBytes[1] = DatovyBajt(mod);
                SendBytes[2] = DatovyBajt(parametry[0]);
                SendBytes[3] = DatovyBajt(parametry[1]);
                SendBytes[4] = KontrolniByte(SendBytes[0], SendBytes[1]);
                for (int i = 2; i <= 3; i++)
                    SendBytes[4] = KontrolniByte(SendBytes[4], SendBytes[i]);
            }
            else if (mod > 0 && mod <= 3)
            {
                SendBytes = new byte[3];
                SendBytes[0] = Hlavicka(0x03, 0x01);
                SendBytes[1] = DatovyBajt(mod);
                SendBytes[2] = KontrolniByte(SendBytes[0], SendBytes[1]);
            }
            return SendBytes;
        }
        #endregion
        #region Přijetí požadované (vstupní) hodnoty
        /// <summary>
        /// Zavoláním této metody se požaduje o zisk nové vstupní hodnoty
        /// </summary>
        public byte[] ZadanaHodnota(short hodnota)
        {
            byte[] SendBytes = new byte[4];
            SendBytes[0] = Hlavicka(0x04, 0x02);
            // The value is sent big-endian in two's complement. For example, 1000 = 0x03E8 gives
            // header 0x42, data 0x03 0xE8 and check 0x42^0x03^0xE8 = 0xA9, while -1 is sent as
            // 0xFF 0xFF.
            SendBytes[1] = (byte)(hodnota >> 8);
            SendBytes[2] = (byte)(hodnota);
            SendBytes[3] = KontrolniByte(SendBytes[0], SendBytes[1]);
            SendBytes[3] = KontrolniByte(SendBytes[3], SendBytes[2]);
            return SendBytes;
        }
        #endregion
        #region Přečtení parametrických instrukcí
        /// <summary>
        /// Požádání o přečtení konkrétního parametru instrukce S regulátoru
        /// </summary>
        /// <param name="parametr">Číslo požadovaného parametru</param>
        public byte[] CteniParametru(int parametr)
        {
            byte[] SendBytes = new byte[3];
            SendBytes[0] = Hlavicka(0x05, 0x01);
            // Only the low 8 bits of the parameter number are sent.
            SendBytes[1] = DatovyBajt(parametr);
            SendBytes[2] = KontrolniByte(SendBytes[0], SendBytes[1]);
            return SendBytes;
        }
        #endregion
        #region Nastavení parametrické instrukce
        /// <summary>
        /// Poslání daného parametru do mikroprocesoru
        /// </summary>
        public byte[] NastaveniParametru(int parametr, double hodnota)
        {
            // The value is scaled by 100000 and truncated toward zero, so 1.5 becomes 150000 =
            // 0x000249F0 and is sent as 00 02 49 F0. A magnitude above about 21474.8 does not fit
            // in an int, and the cast then gives no defined value.
            int hodnotaCely = (int)(hodnota * 100000);
            byte[] SendBytes = new byte[7];
            SendBytes[0] = Hlavicka(0x06, 0x05);
            SendBytes[1] = DatovyBajt(parametr);
            SendBytes[2] = (byte)(hodnotaCely >> 24);
            SendBytes[3] = (byte)(hodnotaCely >> 16);
            SendBytes[4] = (byte)(hodnotaCely >> 8);
            SendBytes[5] = (byte)hodnotaCely;
            SendBytes[6] = KontrolniByte(SendBytes[0], SendBytes[1]);
            for(int i=2;i<=5;i++)
                SendBytes[6] = KontrolniByte(SendBytes[6], SendBytes[i]);
            return SendBytes;
           
        }
        #endregion
        #region Vyčtení hodnot oběma metodami
        /// <summary>
        /// Vyčtení n hodnot jednorázově
        /// </summary>
        /// <param name="parametry">Požadované hodnoty</param>
        public byte[] VycteniHodnotJednorazove(params int[] parametry)
        {
            byte[] SendBytes = new byte[parametry.Length + 2];
            // The limit of 15 matches the 4-bit count in the header. Outside 1..15 the method
            // returns Length+2 zero bytes, which is two zero bytes when there are no parameters.
            if (parametry.Length > 0 && parametry.Length <= 15)
            {
                SendBytes[0] = Hlavicka(0x07, parametry.Length);
                for (int i = 1; i <= parametry.Length; i++)
                    SendBytes[i] = DatovyBajt(parametry[i - 1]);
                SendBytes[parametry.Length + 1] = KontrolniByte(SendBytes[0], SendBytes[1]);
                // With a single parameter this loop does not run, and the check byte is header XOR
                // data byte.
                for (int i = 2; i <= parametry.Length; i++)
                    SendBytes[parametry.Length + 1] = KontrolniByte(
                                        SendBytes[parametry.Length + 1], SendBytes[i]);
            }
            return SendBytes;
        }
        /// <summary>
        /// Vyčtení n hodnot periodicky
        /// </summary>
        /// <param name="parametry">Požadované hodnoty</param>
        public byte[] VycteniHodnotPeriodicky(params int[] parametry)
        {
            byte[] SendBytes = new byte[parametry.Length + 2];
            // Only 1..5 values can be requested periodically. Outside that range the method
            // returns Length+2 zero bytes.
            if (parametry.Length > 0 && parametry.Length <= 5)
            {
                SendBytes[0] = Hlavicka(0x08, parametry.Length);
                for (int i = 1; i <= parametry.Length; i++)
                    SendBytes[i] = DatovyBajt(parametry[i - 1]);
                SendBytes[parametry.Length + 1] = KontrolniByte(SendBytes[0], SendBytes[1]);
                for (int i = 2; i <= parametry.Length; i++)
                    SendBytes[parametry.Length + 1] = KontrolniByte(
                                        SendBytes[parametry.Length + 1], SendBytes[i]);
            }
            return SendBytes;
        }

        /// <summary>
        /// Zastavení periodického vyčtení
        /// </summary>
        public byte[] VypnutiVycitaniPeriodicky()
        {
            byte[] SendBytes = new byte[2];
            // A periodic read with a count of zero stops periodic reading. The frame is 0x80 0x80.
            SendBytes[0] = Hlavicka(0x08, 0x00);
            SendBytes[1] = KontrolniByte(SendBytes[0], 0x00);
            return SendBytes;
        }
        #endregion
        #region Vypíná periodické posílání digitálního výstupu po splnění požadavku
        /// <summary>
        /// Povolí digitální výstup po splnění požadavku, tudíž periodické posílání inkrementálních dat
        /// </summary>
        public byte[] VypniModDO()
        {
            byte[] SendBytes = new byte[3];
            SendBytes[0] = Hlavicka(0x09, 0x01);
            // The data byte 0x02 gives the frame 0x91 0x02 0x93.
            SendBytes[1] = DatovyBajt(0x02);
            SendBytes[2] = KontrolniByte(SendBytes[0], SendBytes[1]);
            return SendBytes;
        }
        #endregion
        #region Potvrzovací bajt funkce
        #region Status
        /// <summary>
        /// Informace o statutu daného potvrzovacího bajtu
        /// -9 případ mikroprocesoru kdy ten přestal vykonávat tuto instrukci
        /// -10 případ kdy mikroprocesor nepovažuje hodnotu na jeho vstupu za validní
        /// V případ že pole není ani jedna z těchto hodnot tak nese informaci o tom že instrukce skončila úspěchem
        /// </summary>
        /// <param name="BytesInput">Pole přijatých dat</param>
        public int Status(ArrayList BytesInput)
        {
            int Return;
            if (BytesInput.Count == 2)
            {
                // XOR with zero leaves a byte unchanged, so a reply passes this check only when
                // both of its bytes are equal.
                if ((int)BytesInput[0] == KontrolniByte((byte)(int)BytesInput[1], 0x00))
                {
                    // Codes 0x01..0x0A come back unchanged and any other matching code returns
                    // 0x0B. A failed check returns 0x0C and a reply that is not two bytes long
                    // returns 0x00.
                    switch ((int)BytesInput[0])
                    {
                        case 0x01:
                            Return = 0x01;//regulace zapnuta
                            break;
                        case 0x02:
                            Return = 0x02;//regulace vypnuta
                            break;
                        case 0x03:
                            Return = 0x03;//nějaký prikaz k diskretnim výstupům, například nastavení brzdy
                            break;
                        case 0x04:
                            Return = 0x04;//uspesne zadani hodnot
                            break;
                        case 0x05:
                            Return = 0x05;//čtení parametru
                            break;
                        case 0x06:
                            Return = 0x06;//zadani nove hodnoty parametru
                            break;
                        case 0x07:
                            Return = 0x07;//vycteni hodnot jednorazove
                            break;
                        case 0x08:
                            Return = 0x08;//vycteni hodnot periodicky
                            break;
                        case 0x09:
                            Return = 0x09;//zapiski digitalniho vystupu z informaci inkrementalnich dat
                            break;
                        case 0x0A:
                            Return = 0x0A;//mikroprocesor nepovazuje velicinu za validni
                            break;
                        default:
                            Return = 0x0B;//Uspesne ukonceni operace
                            break;
                    }
                }
                else
                    Return = 0x0C;       //chyba ověření potvrzovacího bajtu
            }
            else
                Return = 0x00;          //nebylo vráceno 2 byty rovnou informace o validitě
            return Return;
        }
        #endregion
        /// <summary>
        /// Hodnota daného parametru
        /// </summary>
        /// <param name="BytesInput">Pole přijatých dat</param>
        public double HodnotaParametru(ArrayList BytesInput)
        {
            double Return = 0;

            if (BytesInput.Count == 6)
            {
                byte[] bytes = new byte[6];
                for (int i = 0; i <= 5; i++) bytes[i] = (byte)(int)BytesInput[i];
                byte temp = KontrolniByte(bytes[0], bytes[1]);

                for (int i = 2; i <= 4; i++) temp = KontrolniByte(temp, bytes[i]);

                if (temp == bytes[5])
                {
                    // bytes[1] << 24 is an int, so a set top bit makes the value negative. A wrong
                    // length or a failed check returns 0.
                    Return = Return + (bytes[1] << 24);
                    Return = Return + (bytes[2] << 16);
                    Return = Return + (bytes[3] << 8);
                    Return = Return + bytes[4];
                }
            }
            return Return/100000;
        }
        public double HodnotaParametruTerminal(ArrayList BytesInput)
        {
            uint Return = 0;

            if (BytesInput.Count == 7)
            {
                byte[] bytes = new byte[7];
                for (int i = 0; i <= 6; i++) bytes[i] = (byte)BytesInput[i];
                byte temp = KontrolniByte(bytes[0], bytes[1]);

                for (int i = 2; i <= 5; i++) temp = KontrolniByte(temp, bytes[i]);

                if (temp == bytes[6])
                {
                    // The value is read from bytes 2..5 as unsigned, so the result is never
                    // negative. For example, 150000 / 100000 = 1.5.
                    Return = Return + ((uint)bytes[2] << 24);
                    Return = Return + ((uint)bytes[3] << 16);
                    Return = Return + ((uint)bytes[4] << 8);
                    Return = Return + bytes[5];
                }
            }
            return (double)((decimal)Return / 100000);
        }
        /// <summary>
        /// Načtení daných hodnot, vrací
        /// </summary>
        /// <param name="BytesInput">Pole přijatých dat</param>
        public ArrayList VycteniHodnot(ArrayList BytesInput)
        {
            ArrayList ReturnArrayList = new ArrayList();
            // Every element must be a boxed int, and at least two elements are needed because
            // bytes[1] is read below.
            byte[] bytes = new byte[BytesInput.Count];
            for (int i = 0; i <= BytesInput.Count - 1; i++)
                bytes[i] = (byte)(int)BytesInput[i];
            byte temp = KontrolniByte(bytes[0], bytes[1]);

            for (int i = 2; i <= BytesInput.Count - 2; i++) temp = KontrolniByte(temp, bytes[i]);

            if (temp == bytes[BytesInput.Count - 1])
            {
                // Data bytes come in big-endian pairs between the leading byte and the check byte.
                // If the check fails, the list is returned empty.
                for (int i = 1; i <= BytesInput.Count - 2; i += 2)
                    ReturnArrayList.Add(DoubleByte(bytes[i], bytes[i + 1]));
            }
            return ReturnArrayList;
        }
        /// <summary>
        /// Převod 8bitu ve vstupě na jeden 16bitový signedInteger
        /// </summary>
        /// <param name="HiByte">Horní bit short</param>
        /// <param name="LowByte">Dolní bit short</param>
        public short DoubleByte(byte HiByte, byte LowByte)
        {
            // The bits are reinterpreted as signed, so 0xFF, 0x38 gives 0xFF38 = -200.
            return (short)((HiByte << 8) + LowByte);
        }
        #endregion
        #region Spočítání kontrolního bytu
        /// <summary>
        /// Funkce bere číslo na vstupu, jedná se o XOR hodnot na pozicích bitu přičtené o nejakou hodnotu.
        /// </summary>
        /// <param name="vystupniByte">Požadovaná hodnota</param>
        /// <param name="vstupniByte">Hodnota která je přičtena.</param>
        public byte KontrolniByte(byte vystupniByte, byte vstupniByte)
        {
            // This returns the bitwise XOR of the two bytes, for example 0x65 ^ 0x03 = 0x66. A
            // frame's check byte comes from folding this over the bytes in order.
            byte outputByte = 0;        //outputbyte do kterého se budou zaznamenávat k vystupuBytes senzoru\
            BitArray vystupniBits = new BitArray(8);
            for (int i = 7; i >= 0; i--)
                vystupniBits[i] = ((vystupniByte >> i) & 1) == 1;

            BitArray vstupniBits = new BitArray(8);
            for (int i = 7; i >= 0; i--)
                vstupniBits[i] = ((vstupniByte >> i) & 1) == 1;

            vystupniBits.Xor(vstupniBits);
            for (byte i = 0; i < 8; i++)
            {
                outputByte |= (byte)(vystupniBits[i] ? (1 << i) : 0);
            }
            return outputByte;
        }

        #endregion
        #region Periodické posílání parametru
        public byte[] PeriodickePosilaniParametru(params int[] parametry)
        {
            // Outside 1..6 parameters the method returns the zero-filled array unchanged.
            byte[] SendBytes = new byte[parametry.Length * 2 + 2];
            if (parametry.Length > 0 && parametry.Length <= 6)
            {
                // This frame starts with a fixed 0x01 byte instead of a Hlavicka header. Each
                // parameter is truncated to short and sent high byte first, so the frame is 2n+2
                // bytes long for n = 1..6.
                SendBytes[0] = 0x01;
                for (int i = 1; i <= parametry.Length * 2; i+=2)
                {
                    SendBytes[i] = HiByte((short)parametry[(i-1)/2]);
                    SendBytes[(i + 1)] = LowByte((short)parametry[(i-1)/2]);
                }
                SendBytes[parametry.Length * 2 + 1] = KontrolniByte(SendBytes[0], SendBytes[1]);
                for (int i = 2; i <= parametry.Length * 2; i++)
                    SendBytes[parametry.Length * 2 + 1] = KontrolniByte(SendBytes[parametry.Length * 2 + 1], SendBytes[i]);
            }
            return SendBytes;
        }
        #endregion
        #region Privatní pomocné funkce
        /// <summary>
        /// Vrací první Byte hlavičky, kterou je před každým příkazem nutné poslat jakožto první.
        /// Nejzasnamnějších 8bitů(4bitů) první hlavičky obsahuje kod požadavku, poslední 4bity slouží jako informace o velikosti navazujících bytů a to v pocrtu od 
        /// 0 do 15, navazující byty se totiž počítají od 1 do 16, protože dané velikosti navazujících bytu
        /// </summary>
        /// <param name="kodPrikazu">Musí se jednat o příkaz který je popsaný v dokumentaci</param>
        /// <param name="datBajtu">Množství bytů která se posílaji jako instrukce, pokud mají být posílány hodnoty přibývají dva byty, tak bere hodnotu rovnou 2, atd.</param>
        private byte Hlavicka(int kodPrikazu, int datBajtu)
        {
            // The high nibble holds the command code and the low nibble holds the count of data
            // bytes, so the count must be 0..15. For example, Hlavicka(0x06, 0x05) gives 0x65. A
            // count above 15 carries into the command nibble.
            return (byte)((kodPrikazu << 4) + datBajtu);
        }

        private byte DatovyBajt(int hodnota)
        {
            return (byte)hodnota;
        }
        private byte HiByte(short hodnota)
        {
            return (byte)(hodnota >> 8);
        }
        private byte LowByte(short hodnota)
        {
            return (byte)(hodnota);
        }
        #endregion
    }
}
