// Stand-in for the OPC DA client wrapper and for the OPC server behind it, since OPC DA needs
// COM/DCOM. The server that a ProgID names is the text file <ProgID>.tags in the current folder,
// one name=value line an item; it is read again on every update and read.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace OPC.Common
{
    public static class HRESULTS
    {
        public const int S_OK = 0;
        public const int S_FALSE = 1;
        public const int OPC_E_INVALIDHANDLE = unchecked((int)0xC0040001);
        public const int OPC_E_UNKNOWNITEMID = unchecked((int)0xC0040007);

        public static bool Failed(int hr)
        {
            return hr < 0;
        }

        public static bool Succeeded(int hr)
        {
            return hr >= 0;
        }
    }
}

namespace OPC.Data
{
    using OPC.Common;

    public delegate void DataChangeEventHandler(object sender, DataChangeEventArgs e);
    public delegate void ReadCompleteEventHandler(object sender, ReadCompleteEventArgs e);

    public class OPCItemDef
    {
        public string ItemID;
        public bool Active;
        public int HandleClient;

        /// <summary>
        /// requestedType is ignored here, so an item's value is a double when its text parses as
        /// one and the text otherwise; an OPC DA server instead converts the value to the requested
        /// type.
        /// </summary>
        public OPCItemDef(string id, bool active, int handleClient, VarEnum requestedType)
        {
            ItemID = id;
            Active = active;
            HandleClient = handleClient;
        }
    }

    public class OPCItemResult
    {
        public int Error;
        public int HandleServer;
    }

    public class OPCItemState
    {
        public int Error;
        public int HandleClient;
        public object DataValue;
        public short Quality;
        public DateTime TimeStamp;
    }

    public class DataChangeEventArgs : EventArgs
    {
        public OPCItemState[] sts;
    }

    public class ReadCompleteEventArgs : EventArgs
    {
        public int groupHandleClient;
        public int transactionID;
        public int masterError;
        public short masterQuality;
        public OPCItemState[] sts;
    }

    public class OpcServer
    {
        private string file;
        private List<OpcGroup> groups = new List<OpcGroup>();

        public void Connect(string progID)
        {
            if (!File.Exists(progID + ".tags"))
                throw new FileNotFoundException("OPC server '" + progID + "' not found: no file " + progID + ".tags in " + Directory.GetCurrentDirectory());
            file = Path.GetFullPath(progID + ".tags");
        }

        public OpcGroup AddGroup(string groupName, bool setActive, int requestedUpdateRate)
        {
            groups.Add(new OpcGroup { file = file, handleClient = groups.Count + 1, active = setActive, updateRate = requestedUpdateRate });
            return groups[groups.Count - 1];
        }

        public void Disconnect()
        {
            foreach (OpcGroup grp in groups)
                grp.Remove(true);
            groups.Clear();
        }
    }

    public class OpcGroup
    {
        internal string file;
        internal int handleClient;
        internal int updateRate;
        internal bool active;
        private bool enabled;
        private int lastHandle;
        private Dictionary<int, OPCItemDef> items = new Dictionary<int, OPCItemDef>();
        private Dictionary<int, string> sent = new Dictionary<int, string>();  // null: line gone
        private Timer timer;

        public event DataChangeEventHandler DataChanged;
        public event ReadCompleteEventHandler ReadCompleted;

        public bool Active
        {
            set { active = value; Restart(); }
        }

        public void SetEnable(bool enable)
        {
            enabled = enable;
            Restart();
        }

        public void AddItems(OPCItemDef[] defs, out OPCItemResult[] results)
        {
            Dictionary<string, string> values = ReadValues();
            results = new OPCItemResult[defs.Length];
            lock (items)
            {
                for (int i = 0; i < defs.Length; i++)
                {
                    results[i] = new OPCItemResult();
                    if (values.ContainsKey(defs[i].ItemID))
                        items.Add(results[i].HandleServer = ++lastHandle, defs[i]);
                    else
                        results[i].Error = HRESULTS.OPC_E_UNKNOWNITEMID;
                }
            }
        }

        public void RemoveItems(int[] serverHandles, out int[] errors)
        {
            lock (items)
                errors = serverHandles.Select(h => items.Remove(h) ? HRESULTS.S_OK : HRESULTS.OPC_E_INVALIDHANDLE).ToArray();
        }

        // Returns at once; the states follow in ReadCompleted on a pool thread.
        public void Read(int[] serverHandles, int transactionID, ref int cancelID, ref int[] errors)
        {
            // cancelID is left as given here, while an OPC DA server returns in it an ID with
            // which the client can cancel this read.
            OPCItemDef[] read;
            lock (items)
            {
                errors = serverHandles.Select(h => items.ContainsKey(h) ? HRESULTS.S_OK : HRESULTS.OPC_E_INVALIDHANDLE).ToArray();
                read = serverHandles.Where(items.ContainsKey).Select(h => items[h]).ToArray();
            }
            ThreadPool.QueueUserWorkItem(delegate
            {
                Dictionary<string, string> values = ReadValues();
                ReadCompleteEventArgs e = new ReadCompleteEventArgs();
                e.groupHandleClient = handleClient;
                e.transactionID = transactionID;
                e.sts = read.Select(def => State(def, values.GetValueOrDefault(def.ItemID))).ToArray();
                bool good = e.sts.All(s => s.Quality == QualityGood);
                e.masterError = good ? HRESULTS.S_OK : HRESULTS.S_FALSE;
                e.masterQuality = good ? QualityGood : (short)0;
                ReadCompleted?.Invoke(this, e);
            });
        }

        public void Remove(bool force)
        {
            lock (items)
                items.Clear();
            Active = false;
        }

        private void Restart()
        {
            lock (items)
            {
                timer?.Dispose();
                timer = null;
                sent.Clear();
                if (active && enabled)
                    timer = new Timer(Update, null, updateRate, updateRate);
            }
        }

        // Sends the active items whose value changed since they were last sent.
        private void Update(object unused)
        {
            lock (items)
            {
                if (timer == null) return;
                Dictionary<string, string> values = ReadValues();
                List<OPCItemState> changed = new List<OPCItemState>();
                foreach (KeyValuePair<int, OPCItemDef> item in items.Where(i => i.Value.Active))
                {
                    string value, old;
                    values.TryGetValue(item.Value.ItemID, out value);
                    if (sent.TryGetValue(item.Key, out old) && old == value) continue;
                    sent[item.Key] = value;
                    changed.Add(State(item.Value, value));
                }
                if (changed.Count > 0)
                    DataChanged?.Invoke(this, new DataChangeEventArgs { sts = changed.ToArray() });
            }
        }

        private const short QualityGood = 0xC0;

        // text is null when the item's line is gone from the file.
        private static OPCItemState State(OPCItemDef def, string text)
        {
            OPCItemState state = new OPCItemState();
            state.HandleClient = def.HandleClient;
            // The time stamp is the time this state is built, on every update and read, while an
            // OPC DA server stamps the time the value itself was obtained.
            state.TimeStamp = DateTime.Now;
            if (text == null)
            {
                state.Error = HRESULTS.OPC_E_UNKNOWNITEMID;
                return state;
            }
            double number;
            state.DataValue = double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number) ? number : text;
            state.Quality = QualityGood;
            return state;
        }

        private Dictionary<string, string> ReadValues()
        {
            Dictionary<string, string> values = new Dictionary<string, string>();
            foreach (string line in File.ReadAllLines(file))
            {
                int eq = line.IndexOf('=');
                if (eq > 0)
                    values[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            return values;
        }
    }
}
