/*
 * Drives one fuel dispenser over a serial port. On every timer tick it polls each configured
 * address in turn and steps it through its transaction states. For each address it writes a frame
 * built by TrkAddress, reads bytes until they form a complete reply, and hands that reply back to
 * the same address's runCommand. runCommand updates statusTrk, and statusTrk decides which further
 * frames are sent during the same pass. A single lock object guards the port, and indexAddressNow
 * tells the reader which address owns the current reply, so the writes and reads must stay
 * strictly paired.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace trk
{
    class Trk
    {
        public int id { get; set; }
        public int port { get; set; }


        public System.IO.Ports.SerialPort serialPort;
        public TrkAddress[] addresses;
        private object locker = new object();
        /// <summary>
        /// Must be set before each write/read pair, since getResponseTrk dispatches the reply to
        /// addresses[indexAddressNow].
        /// </summary>
        public int indexAddressNow;

        /// <summary>
        /// Configures the port as COM&lt;port&gt; with 4800 baud, 7 data bits, even parity and two
        /// stop bits. A failed Open is only printed, so later writes and reads fail and send the
        /// tick into its catch path.
        /// </summary>
        public void install() 
        {
            string namePort = "COM" + port;

            serialPort = new System.IO.Ports.SerialPort(namePort);
            serialPort.BaudRate = 4800;
            serialPort.Parity = System.IO.Ports.Parity.Even;
            serialPort.StopBits = System.IO.Ports.StopBits.Two;
            serialPort.DataBits = 7;
            serialPort.Handshake = System.IO.Ports.Handshake.None;
            serialPort.RtsEnable = true;
            // With these 400 ms timeouts, a silent dispenser makes ReadByte throw instead of
            // blocking the tick forever.
            serialPort.WriteTimeout = 400;
            serialPort.ReadTimeout  = 400;
            
            try
            {
                serialPort.Open();
            }catch(Exception e)
            {
                Console.WriteLine(namePort + " занят");
            }

            Log.install();
        }


        
        /// <summary>
        /// Timer callback. For each address it polls the status, and then adds a
        /// price/dose/authorise sequence for "set-doza", a current-volume read for "fuel", or a
        /// final-volume read plus an end command for "end".
        /// </summary>
        public void sendRequestTrkAddressesStatus(object sender)
        {
            // Timer ticks run on pool threads and can overlap; TryEnter drops a tick while the
            // previous pass is still talking to the port.
            if (!System.Threading.Monitor.TryEnter(locker))
            {
                return;
            }

            try
            {   
                Console.Clear();
                byte[] byteArray;
                for (int i = 0; i < addresses.Length; i++)
                {
                    indexAddressNow = i;
                    byteArray = addresses[i].getCommandStatusWrite();

                    serialPortWrite(byteArray);
                    // The reply is processed before the checks below, so a status change it causes
                    // takes effect in this same pass.
                    getResponseTrk();

                    if (addresses[i].statusTrk == "set-doza")
                    {
                        byteArray = addresses[i].getCommandSetPrice();
                        serialPortWrite(byteArray);
                        getResponseTrk();

                        byteArray = addresses[i].getCommandSetDoza();
                        serialPortWrite(byteArray);
                        getResponseTrk();

                        byteArray = addresses[i].getCommandAuthorization();
                        serialPortWrite(byteArray);
                        getResponseTrk();

                        // Marks the dose as sent, so the next tick only polls this address until a
                        // fuelling or end status arrives.
                        addresses[i].statusTrk = "set-doza-ok";
                    }

                    if (addresses[i].statusTrk == "fuel")
                    {
                        byteArray = addresses[i].getCommandNowVolume();
                        serialPortWrite(byteArray);
                        getResponseTrk();
                    }

                    if (addresses[i].statusTrk == "end")
                    {
                        byteArray = addresses[i].getCommandNowFullVolume();
                        serialPortWrite(byteArray);
                        getResponseTrk();

                        byteArray = addresses[i].getCommandEnd();
                        serialPortWrite(byteArray);
                        getResponseTrk();

                        addresses[i].sendRequestEnd();
                    }

                    Console.WriteLine("id: {0} address: {1} nozle: {2} status: {3} volume: {4}", id, addresses[indexAddressNow].address, addresses[indexAddressNow].Nozle, addresses[indexAddressNow].statusTrk, addresses[indexAddressNow].Volume);
                }

            }
            catch (Exception e)
            {
               // Any exception, including a read timeout, abandons the rest of this pass and
               // reopens the port with the same settings.
               Console.WriteLine(e.ToString());
               serialPort.Close();
               install();
            }
            finally
            {
                System.Threading.Monitor.Exit(locker);
            }
        }

        /// <summary>
        /// Reads one byte at a time until validCommand accepts the whole buffer. Monitor locks are
        /// re-entrant, so taking locker again here works from inside the tick that already holds
        /// it.
        /// </summary>
        public void getResponseTrk()
        {
            lock (locker)
            {
                List<byte> values = new List<byte>();

                while (!validCommand(values.ToArray()))
                {
                    values.Add((byte)serialPort.ReadByte());
                }

                addresses[indexAddressNow].runCommand(values.ToArray());
            }
        }

       
        /// <summary>
        /// Accepts a two-byte reply of 127 followed by 6 or 24. It also accepts a frame of at least
        /// 7 bytes that starts 127, 2 and ends 3, 3, checksum. The checksum XORs every second byte
        /// from index 2, stops at the first pair that contains a 3, XORs in 3 and sets bit 0x40.
        /// Example: 7F 02 21 5E 31 4E 03 03 53 gives 0x21^0x31=0x10, then ^3 = 0x13, then |0x40 =
        /// 0x53, which matches.
        /// </summary>
        bool validCommand(byte[] command) 
        {
            bool status = false;

            if (command.Length >= 7 && command[0] == 127 && command[1] == 2 && 
                command[command.Length - 3] == 3 && command[command.Length - 2] == 3)
            {

                int i = 2;
                byte CRC = 0;

                while ((!(command[i] == 3) && !(command[i+1] == 3)))
                {
                    CRC ^= command[i];
                    i += 2;
                }
                
                CRC ^= 3;
                CRC |= 0x40;
                
                if ( CRC == command[command.Length - 1])
                {
                    status = true;
                }
            }

            if (command.Length == 2 && command[0] == 127 && ( command[1] == 6 || command[1] == 24))
            {
                status = true;
            }

            return status;
        }

        /// <summary>
        /// A failed write is only printed, so the following read usually times out and triggers the
        /// port reset in the tick.
        /// </summary>
        private void serialPortWrite(byte[] command) 
        {
            lock (locker)
            {
                try
                {
                    serialPort.Write(command, 0, command.Length);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.ToString());
                }
            }
        }
       
    }
}
