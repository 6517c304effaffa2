using System;
using System.Net;  
using System.Threading;
using System.IO;
using System.Text;
using System.Configuration;

namespace CSSample
{
    class Tester
    {       
        private OPC.Data.OpcServer theSrv;
        private OPC.Data.OpcGroup theGrp;

        // основные настройки программы из конфиг-файла App.config
        private string serverProgID = ConfigurationManager.AppSettings["opcID"];  // идентификаторв серверов ОРС
        private static string[] tags = ConfigurationManager.AppSettings["checkTags"].Split(',');  // проверяемые теги с разделением через запятую
        /// <summary>
        /// Values start at zero. A tag not yet reported is checked as 0 whenever any other tag
        /// changes.
        /// </summary>
        private static float[] currentValues = new float[tags.Length];
        private static string[] conditions = ConfigurationManager.AppSettings["tagsConditions"].Split(',');  // условия выполнения телеграммы
        /// <summary>
        /// Split on commas, so a single message cannot contain a comma.
        /// </summary>
        private static string[] message = ConfigurationManager.AppSettings["message"].Split(',');  // информация сообщения
        private static bool[] sndstat = new bool[tags.Length];  // для отправки только ОДНОЙ телеграммы при выполнении условия
        private static string consoleOut = ConfigurationManager.AppSettings["consoleOutput"];   // = yes - выводить лог в консоль
        private static int timeref = int.Parse(ConfigurationManager.AppSettings["refreshTime"]);  // интервал считывания данных OPC 
        private static string urlPrefix = ConfigurationManager.AppSettings["urlPrefix"];  // адрес запроса (с ключом)
        

        public void Work()
        {
            theSrv = new OPC.Data.OpcServer();

            theSrv.Connect(serverProgID);

            Thread.Sleep(500);


            // The group is created inactive with an update rate of refreshTime ms. It is activated
            // only after the items are added.
            theGrp = theSrv.AddGroup("OPCCSharp-Group", false, timeref);

            // определение тегов ОРС и подключение по group.Handle
            OPC.Data.OPCItemDef[] itemDef = new OPC.Data.OPCItemDef[tags.Length];
            OPC.Data.OPCItemResult[] results;

            for (int i = 0; i < tags.Length; i++)
            {
                // The client handle is set to the tag's index, so handlers can use HandleClient to
                // index currentValues, conditions and message.
                itemDef[i] = new OPC.Data.OPCItemDef(tags[i], true, i, System.Runtime.InteropServices.VarEnum.VT_EMPTY);
            }


            theGrp.AddItems(itemDef, out results);

            if (results == null) return; //something is Very Wrong

            if (Array.Exists(results, r => OPC.Common.HRESULTS.Failed(r.Error)))
            {
                Console.WriteLine("OPC Tester: AddItems - some failed");
                theGrp.Remove(true);
                theSrv.Disconnect();
                return;
            }

            int[] serverHandles = new int[itemDef.Length];
            for (int i = 0; i < itemDef.Length; i++)
            {
                serverHandles[i] = results[i].HandleServer;
            }

            currentValues = new float[itemDef.Length];   // начальное соответствие значений тэгов

            theGrp.SetEnable(true);           //    // I forgot this, once
            theGrp.Active = true;
            theGrp.DataChanged +=
              new OPC.Data.DataChangeEventHandler(theGrp_DataChange);
            theGrp.ReadCompleted +=
              new OPC.Data.ReadCompleteEventHandler(theGrp_ReadComplete);

            int transactionID = 55667788;
            int cancelID = 0;
            int[] errors = null;
            // Asynchronous read. Its results arrive in theGrp_ReadComplete with this transaction
            // ID.
            theGrp.Read(serverHandles, transactionID, ref cancelID, ref errors);

            // ждем получения данных по подписке
            Thread.Sleep(500);
         
            Console.WriteLine("************************************** hit <return> to close...");
            // Blocks here while DataChanged callbacks keep running; all monitoring happens during
            // this wait.
            Console.ReadLine();

            theGrp.ReadCompleted -=
                        new OPC.Data.ReadCompleteEventHandler(theGrp_ReadComplete);


            theGrp.RemoveItems(serverHandles, out errors);
            theGrp.Remove(false);
            theSrv.Disconnect();
            theGrp = null;
            theSrv = null;
        }
        public void theGrp_DataChange(object sender, OPC.Data.DataChangeEventArgs e)
        {
            // при получении информации по подписке
            foreach (OPC.Data.OPCItemState opcItemState in e.sts)
            {
                if (OPC.Common.HRESULTS.Succeeded(opcItemState.Error))
                {
                        if (consoleOut == "yes")
                        {
                            Console.WriteLine(" ih={0} v={1} q={2} t={3}",
                            opcItemState.HandleClient, opcItemState.DataValue, opcItemState.Quality, opcItemState.TimeStamp);
                        }
                        // Convert.ToSingle throws if the tag value is not numeric.
                        currentValues[opcItemState.HandleClient] = Convert.ToSingle(opcItemState.DataValue);   // выделение по id тега
                    }


                else
                    Console.WriteLine(" ih={0}    ERROR=0x{1:x} !", opcItemState.HandleClient, opcItemState.Error);
            }

            // цикл проверки условий
            for (int i = 0; i < tags.Length; i++)
            {
                // conditions[i] and message[i] pair with tags[i] by position, so each list needs
                // at least as many comma-separated entries as checkTags.
                bool check = checkcond(conditions[i], i);
                // Edge trigger. It sends only when the condition turns true and stays latched
                // until the condition is false again. The latch is set even if the send failed,
                // because telegramsend catches its own errors.
                if ((check == true) && (sndstat[i] == false))
                {
                    telegramsend(message[i]);
                    sndstat[i] = true;
                }
                
                    
                else if (check==false)
                       sndstat[i] = false;

            }
        }
        
        // проверка условий (пример: rot_n;lt;0 - матрица_проверяемый_тэг;оператор_сравнения;порог)
        private static bool checkcond(string strcond, int index)
        {
            // The threshold is the text after the last ';'. For "rot_n;lt;0" that gives limit 0
            // with operator lt. The limit is written with a dot decimal, whatever the culture.
            int pos = strcond.LastIndexOf(";");
            float limit = float.Parse(strcond.Substring(pos + 1), System.Globalization.CultureInfo.InvariantCulture);
            // The operator is the middle field, looked for in the order gt, lt, le, ge, ee, ne.
            if (strcond.Contains(";gt;"))
            {
                if (currentValues[index] > limit)
                { return true; }
                else { return false; }

            }

            else if (strcond.Contains(";lt;"))
            {
                
                if (currentValues[index] < limit)
                { return true; }
                else { return false; }
            }

            else if (strcond.Contains(";le;"))
            {
                if (currentValues[index] <= limit)
                { return true; }
                else { return false; }
            }

            else if (strcond.Contains(";ge;"))
            {
                if (currentValues[index] >= limit)
                { return true; }
                else { return false; }
            }

            else if (strcond.Contains(";ee;"))
            {
                // Exact float equality, so ee only matches values that equal the parsed limit
                // exactly.
                if (currentValues[index] == limit)
                { return true; }
                else { return false; }
            }

            else if (strcond.Contains(";ne;"))
            {
                if (!(currentValues[index] == limit))
                { return true; }
                else { return false; }
            }

            else
                return false; // не известное условие

        }
        // отправка сообщения по api telegram
        private static void telegramsend(string msg)
        {
            if (consoleOut == "yes") Console.WriteLine("tgsend message: " + msg);
            string[] abons = ConfigurationManager.AppSettings["abonents"].Split(',');
            for (int i = 0; i < abons.Length; i++)
            {
                try
                {
                    using WebClient client = new WebClient();
                    client.Encoding = Encoding.UTF8;
                    // The time is prepended to the text, giving for example "14:05:09 Pump
                    // stopped", and the whole is URL-escaped.
                    string requestUrl = urlPrefix + "?text=" + Uri.EscapeDataString(DateTime.Now.ToString("HH:mm:ss ") + msg) + "&chat_id=" + abons[i];

                    // A failed request is logged, and the later subscribers are still sent to.
                    string result = client.DownloadString(requestUrl);
                    if (consoleOut == "yes") Console.WriteLine(result);
                }

 
                catch (Exception e)
                {
                    // The file name has one-second resolution, so errors in the same second, such as
                    // err_tgend_140509.txt, are appended to one file.
                    File.AppendAllText(@"C:\logs\err_tgend_" + DateTime.Now.ToString("HHmmss") + ".txt", "tgsend: " + e.ToString() + "\n " + e.Message);
                }
            }
 
        }


        public void theGrp_ReadComplete(object sender, OPC.Data.ReadCompleteEventArgs e)
        {
            Console.WriteLine("ReadComplete event: gh={0} id={1} me={2} mq={3}",
            e.groupHandleClient,
                e.transactionID,
                    e.masterError,
                        e.masterQuality);

            foreach (OPC.Data.OPCItemState opcItemState in e.sts)
            {
                if (OPC.Common.HRESULTS.Succeeded(opcItemState.Error))
                {
                    Console.WriteLine(" ih={0} v={1} q={2} t={3}",
                        opcItemState.HandleClient,
                        opcItemState.DataValue,
                        opcItemState.Quality,
                        opcItemState.TimeStamp);

                }
                else
                    Console.WriteLine(" ih={0}    ERROR=0x{1:x} !",
                        opcItemState.HandleClient,
                            opcItemState.Error);
            }
        }

        private static void Main(string[] args)
        {
            // The error log in telegramsend writes here, so the folder must exist first.
            Directory.CreateDirectory("C:\\logs\\");  // для логов
            Tester me = new Tester();
            me.Work();
        }
    }
}
