/*
 * Port layout and per-zone plan. LfPorts derives every server port from one BasePort by fixed
 * offsets, plus two consecutive ranges sized by RunGateCount, and AllPorts gathers them into one
 * list. LfZonePlan pairs a zone's name, directory and ports with a list of conflicting ports, from
 * which HasConflict and StatusText follow.
 */
using System.Collections.Generic;

namespace ShortcutToolkit.Models
{
    public class LfPorts
    {
        /// <summary>
        /// Example with BasePort 7000: LoginGate 7000, SelGate 7001, M2Gate 6000, M2MsgSrv 6100,
        /// DbGate 5800, DbServer 6900, LogSrv 6300. BasePort must be above 1200 for DbGatePort to
        /// stay positive.
        /// </summary>
        public int BasePort;
        public int RunGateCount = 1;

        public int LoginGateGatePort => BasePort;
        public int SelGateGatePort => BasePort + 1;
        public int M2GatePort => BasePort - 1000;
        public int M2MsgSrvPort => BasePort - 900;
        public int DbGatePort => BasePort - 1200;
        public int DbServerPort => BasePort - 100;
        public int LoginSrvGatePort => BasePort - 950;
        public int LoginSrvServerPort => BasePort - 850;
        public int LoginSrvMonPort => BasePort - 800;
        public int LogSrvPort => BasePort - 700;
        /// <summary>
        /// Example with RunGateCount 3 and BasePort 7000: gate ports are 7002..7004 and DB ports
        /// 17002..17004. A base above 55533 pushes the DB range past 65535.
        /// </summary>
        public int[] RunGateGatePorts => BuildGateRange(BasePort + 2, RunGateCount);
        public int[] RunGateDbPorts => BuildGateRange(BasePort + 2 + 10000, RunGateCount);

        private static int[] BuildGateRange(int start, int count)
        {
            // A count of 0 yields an empty array, so that range simply contributes nothing.
            int[] ports = new int[count];
            for (int i = 0; i < count; i++)
            {
                ports[i] = start + i;
            }
            return ports;
        }

        /// <summary>
        /// Returns the 10 fixed ports followed by the gate range and then the DB range, giving 10 +
        /// 2×RunGateCount entries in that order.
        /// </summary>
        public List<int> AllPorts()
        {
            List<int> all = new List<int>();
            all.Add(LoginGateGatePort);
            all.Add(SelGateGatePort);
            all.Add(M2GatePort);
            all.Add(M2MsgSrvPort);
            all.Add(DbGatePort);
            all.Add(DbServerPort);
            all.Add(LoginSrvGatePort);
            all.Add(LoginSrvServerPort);
            all.Add(LoginSrvMonPort);
            all.Add(LogSrvPort);
            foreach (int p in RunGateGatePorts)
            {
                all.Add(p);
            }
            foreach (int p in RunGateDbPorts)
            {
                all.Add(p);
            }
            return all;
        }
    }

    public class LfZonePlan
    {
        public int Index;
        public string ZoneName = "";
        public string TargetDir = "";
        public int RunGateCount = 1;
        public int BasePort;
        public int AutoStartDelay = 60;
        public LfPorts Ports = new LfPorts();
        public List<int> ConflictPorts = new List<int>();
        /// <summary>
        /// Derived on each read from ConflictPorts, so it reflects the list's current contents.
        /// </summary>
        public bool HasConflict => ConflictPorts.Count > 0;
        public string StatusText => HasConflict ? "端口冲突" : "空闲可用";
    }
}
