/*
 * Holds the state of one dispenser address and turns it into serial command frames and API calls.
 * Trk calls the getCommand* methods to build frames and passes each reply to runCommand.
 * runCommand updates the nozzle position, statusTrk and the volume from status codes or digit
 * replies. Server calls run on separate threads: nozzle updates, fetching the pending transaction,
 * reporting the volume, and ending the transaction. Those threads write fields that the polling
 * thread reads without locking. Every step of the session is written to the address's log.
 */
using System;

using RestSharp;
using Newtonsoft.Json;
using trk.ApiResponse;

namespace trk
{
    class TrkAddress
    {
        public int id;
        public int address;
        public int id_transaction = 0;
        /// <summary>
        /// Changes only after the server accepts an update; see the Nozle setter.
        /// </summary>
        private string nozle = "down";
        /// <summary>
        /// Set when a volume request is sent, so the next reply is read as digits rather than as a
        /// status code. markerGetFullVolume does the same for the final volume.
        /// </summary>
        private Boolean markerGetVolume = false;
        private Boolean markerGetFullVolume = false;
        /// <summary>
        /// True while no transaction has been fetched for the current nozzle lift. It is cleared
        /// once one is loaded or a volume is reported, and set again when the nozzle is hung up.
        /// </summary>
        private Boolean markerTransaction = true;
        /// <summary>
        /// Values used here: "create", "set-doza", "set-doza-ok", "fuel" and "end".
        /// </summary>
        public string statusTrk = "create";
        private double volume = 0;
        private double volumeStart = 0;
        private double price = 0;

        /// <summary>
        /// Set to null on nozzle down and recreated on the next lift, so each fuelling session gets
        /// its own log file.
        /// </summary>
        private Log log;

        public TrkAddress()
        {
            log = new Log(address);
        }

        public string Nozle 
        {
            get { return nozle; } 
            // Does not assign the field. It starts a thread that calls the server, and the field
            // changes only when the server returns 200, so repeated sets before that each start a
            // request.
            set 
            {
                if (nozle != value)
                {
                    System.Threading.Thread thread = new System.Threading.Thread(this.sendRequestUpdateStatus);
                    thread.Start(value);
                }
            } 
        }
        public double Volume { 
            get { return volume; } 
            // Every assignment, including one with an unchanged value, starts a thread that
            // reports the volume to the server.
            set { 
                volume = value;

                System.Threading.Thread thread = new System.Threading.Thread(this.sendRequestSetFuelVolume);
                thread.Start();

            } 
        }

        public double VolumeStart { get { return volumeStart; } set { volumeStart = value; } }

        public byte[] getCommandStatusWrite()  
        {
            return getCommandWrite( 0x31);
        }

        public byte[] getCommandNowVolume()
        {
            // The flag makes runCommand parse the next reply with setVolume.
            markerGetVolume = true;
            return getCommandWrite( 0x34);
        }

        public byte[] getCommandNowFullVolume()
        {
            // The flag makes runCommand parse the next reply as a volume and then clear this flag.
            markerGetFullVolume = true;
            return getCommandWrite( 0x35);
        }

        public byte[] getCommandEnd() 
        {
            log.WriteLine("Завершение транзакции ТРК");
            return getCommandWrite( 0x38);
        }

        /// <summary>
        /// Builds 127, 2, then address+0x20, the command and each data byte, each followed by its
        /// complement (127 minus that byte), then 3, 3 and the checksum. The checksum XORs the
        /// address, command and data bytes, then 3, then ORs in 0x40. Example: address 1, command
        /// 0x31 gives 7F 02 21 5E 31 4E 03 03 53. Each data byte adds two bytes, so 4 data bytes
        /// give 17 bytes.
        /// </summary>
        public byte[] getCommandWrite(byte command, byte[] data=null)
        {
            int commandLength = 9;

            if (data != null && data.Length > 0)
            {
                commandLength = commandLength + (data.Length * 2); 
            }

            byte[] commandArray = new byte[commandLength];

            commandArray[0] = 0x7F; 
            commandArray[1] = 0x02;

            // Convert.ToByte throws an OverflowException if address+0x20 falls outside 0–255.
            commandArray[2] = Convert.ToByte(0x20 + Convert.ToByte(address));
            commandArray[3] = (byte)(commandArray[0] - commandArray[2]);

            commandArray[4] = command;
            commandArray[5] = (byte)(commandArray[0] - commandArray[4]);

            byte xc = (byte)(commandArray[2] ^ commandArray[4]);

            // j ends at the last written byte: index 5 without data. With data the loop leaves it
            // one past the last pair, and the step back below corrects it, so the trailer always
            // starts right after the final complement.
            int j = 5;
            if (data != null && data.Length > 0)
            {
                j = 6;
                for (int i = 0; i < data.Length; i++)
                {
                    commandArray[j] = data[i];
                    commandArray[j + 1] = (byte)(commandArray[0] - commandArray[j]);
                    xc = (byte)(xc ^ commandArray[j]);

                    j = j + 2;
                }
                j = j - 1;
            }

            commandArray[j + 1] = 0x03; 
            commandArray[j + 2] = 0x03;

            xc = (byte)(xc ^ 0x03);

            xc = (byte)(xc | 0x40);

            commandArray[j + 3] = xc;
            return commandArray;
        }

        /// <summary>
        /// Replies longer than two bytes are status frames unless a volume read is pending. In that
        /// case any reply goes to setVolume, and a final-volume reply also clears its flag.
        /// </summary>
        public void runCommand(byte[] commandArray)
        {
            if (commandArray.Length > 2
                && !markerGetVolume && !markerGetFullVolume)
            {
                switch (commandArray[2])
                {
                    // Nozzle hung up. It finalises an unfinished "end" with the server, closes the
                    // session log and re-arms the transaction fetch.
                    case 0x30:
                        Nozle = "down";
                        markerTransaction = true;

                        if (statusTrk == "end")
                        {
                            sendRequestEnd();
                        }
                        if (log != null)
                        {
                            log.WriteLine("Пистолет повешен");
                        }
                        log = null;
                        statusTrk = "create";
                       
                    
                        break;

                    // Nozzle lifted. It fetches the pending transaction in the background only
                    // while markerTransaction is still true, so repeated polls do not refetch it.
                    case 0x31:
                        Nozle = "up";

                        if (log == null)
                        {
                            log = new Log(address);
                            log.WriteLine("Пистолет поднят");
                        }


                        if (markerTransaction == true)
                        {
                            System.Threading.Thread thread = new System.Threading.Thread(this.sendRequestStatusTransaction);
                            thread.Start();
                        }
                        break;

                    case 0x33:
                        Nozle = "up";
                        statusTrk = "fuel";
                        break;

                    case 0x34:
                        Nozle = "down";
                        statusTrk = "end";
                        break;
                }
            }
            else if (markerGetVolume)
            {
                setVolume(commandArray);
            }
            else if (markerGetFullVolume)
            {
                setVolume(commandArray);
                endTransaction();
            }
        }

        /// <summary>
        /// Reads six digit bytes at indexes 2, 4 … 12 as 0x30 plus a digit, giving four integer
        /// digits and two fraction digits. Example: digits 0,0,1,2,3,4 give "0012,34", which is
        /// 12.34. An explicit comma separator makes parsing independent of the current culture.
        /// </summary>
        private void setVolume(byte[] command) 
        {
            int num0 = 0x30;

            int digit1 = command[2] - num0;
            int digit2 = command[4] - num0;
            int digit3 = command[6] - num0;
            int digit4 = command[8] - num0;

            int digit5 = command[10] - num0;
            int digit6 = command[12] - num0;

            string volumeStr = digit1.ToString() + digit2.ToString() + digit3.ToString() + digit4.ToString() + "," + digit5.ToString() + digit6.ToString();
            Volume = Convert.ToDouble(volumeStr, new System.Globalization.NumberFormatInfo { NumberDecimalSeparator = "," });

            markerGetVolume = false;
        }

        /// <summary>
        /// Clears the full-volume flag so later replies are read as status codes again.
        /// </summary>
        private void endTransaction() 
        {
            markerGetFullVolume = false;
        }


        /// <summary>
        /// The new nozzle value arrives as an object because it is started through
        /// Thread.Start(value).
        /// </summary>
        public void sendRequestUpdateStatus(object newStatus) 
        {
            var client = new RestClient("http://api");
            var request = new RestRequest("trk-address/update-status", Method.GET);
            request.AddParameter("id", id);
            request.AddParameter("nozle", (string)newStatus);
            IRestResponse response = client.Execute(request);

            try
            {
                var data = JsonConvert.DeserializeObject<Response>(response.Content);

                if (data.status == 200)
                {
                    nozle = (string)newStatus;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Проблемы с сервером!");
            }
        }


        /// <summary>
        /// On status 200 it stores the transaction's dose, price and id and moves to "set-doza",
        /// which the next polling pass turns into the price/dose/authorise frames.
        /// </summary>
        public void sendRequestStatusTransaction() 
        {
            var client = new RestClient("http://api");
            var request = new RestRequest("transaction/get-status", Method.GET);
            request.AddParameter("id_trk_address", id);
            request.AddParameter("expand", "volumeStart");
            IRestResponse response = client.Execute(request);

            if (log == null)
            {
                log = new Log(address);
            }

            log.WriteLine("Запрос transaction/get-status");

            try
            {
                var data = JsonConvert.DeserializeObject<ApiResponseTransaction>(response.Content);

                if (data.status == 200)
                {
                    statusTrk = "set-doza";
                    volumeStart = data.data.volumeStart;
                    price = data.data.price;
                    id_transaction = data.data.id;
                    markerTransaction = false;

                    log.WriteLine("Ответ transaction/get-status успешно");
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Проблемы с сервером! " + e.ToString());
                log.WriteLine("Запрос transaction/get-status ошибка: " + e.ToString());
            }
        }

        /// <summary>
        /// Encodes volumeStart as three integer and two fraction digits, then builds command 0x54.
        /// Example: 25.5 gives num 25, fraction 50, digits 0,2,5,5,0, sent as "02550".
        /// </summary>
        public byte[] getCommandSetDoza() 
        {
            byte[] doza = new byte[5];


            int num = (Int32)volumeStart;
            int fraction = (Int32)Math.Round((volumeStart - num) * 100);
          

            int num1 = num / 100;
            int num2 = (num - (num1 * 100)) / 10;
            int num3 = (num - (num1 * 100)) - (num2 * 10);

            int fraction1 = fraction / 10;
            int fraction2 = fraction - (fraction1 * 10);

            int num0 = 0x30;

            doza[0] = (byte)(num0 + num1);
            doza[1] = (byte)(num0 + num2);
            doza[2] = (byte)(num0 + num3);
            doza[3] = (byte)(num0 + fraction1);
            doza[4] = (byte)(num0 + fraction2);

            log.WriteLine("Задана доза: " + volumeStart);
            return getCommandWrite(0x54, doza);
        }

        /// <summary>
        /// Encodes the price as two integer and two fraction digits, then builds command 0x51.
        /// Example: 45.99 gives num 45, fraction 99, digits 4,5,9,9.
        /// </summary>
        public byte[] getCommandSetPrice()
        {
            byte[] price = new byte[4];

            int num = (Int32)this.price;
            int fraction = (Int32)Math.Round((this.price - num) * 100);
            

            int num1 = num / 10;
            int num2 = num - (num1 * 10);

            int fraction1 = fraction / 10;
            int fraction2 = fraction - (fraction1 * 10);

            int num0 = 0x30;

            price[0] = (byte)(num0 + num1);
            price[1] = (byte)(num0 + num2);
            price[2] = (byte)(num0 + fraction1);
            price[3] = (byte)(num0 + fraction2);

            log.WriteLine("Установка цены: " + this.price);

            return getCommandWrite(0x51, price);
        }

        public byte[] getCommandAuthorization()
        {
            log.WriteLine("Санкционирование");
            return getCommandWrite(0x32);
        }


        /// <summary>
        /// The response is not checked; the call only reports the current volume and clears
        /// markerTransaction.
        /// </summary>
        public void sendRequestSetFuelVolume(object sender) 
        {
            var client = new RestClient("http://api");
            var request = new RestRequest("transaction/set-fuel-volume", Method.GET);
            request.AddParameter("id", id_transaction);
            request.AddParameter("volume", volume);
            request.AddParameter("id_trk_address", id);
            IRestResponse response = client.Execute(request);
            markerTransaction = false;

            log?.WriteLine("Заправка: " + volume);
        }

        /// <summary>
        /// Resets the transaction fields and returns to "create" only when the server returns 200
        /// and the transaction's own status equals 3. Otherwise the address stays in "end", and the
        /// next pass repeats the end sequence.
        /// </summary>
        public void sendRequestEnd()
        {
            var client = new RestClient("http://api");
            var request = new RestRequest("transaction/end-transaction", Method.GET);
            request.AddParameter("id", id_transaction);
            request.AddParameter("volume", volume);
            request.AddParameter("id_trk_address", id);
            IRestResponse response = client.Execute(request);

            log.WriteLine("Запрос transaction/end-transaction");

            try
            {
                var data = JsonConvert.DeserializeObject<ApiResponseTransaction>(response.Content);

                if (data.status == 200 && data.data.status == 3)
                {
                    statusTrk = "create";

                    volumeStart = 0;
                    volume = 0;
                    id_transaction = 0;

                    log.WriteLine("Ответ transaction/end-transaction успешно");
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Проблемы с сервером! " + e.ToString());
                log.WriteLine("Запрос transaction/end-transaction ошибка " + e.ToString());
            }
        }
    }
}
