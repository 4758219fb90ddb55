/*
 * Runs a test of a distributed routing program by starting one copy per node of an undirected
 * network, each given its own port (PortOffset plus the node index) followed by its neighbours'
 * ports, and reading every copy's stdout on a separate thread. HandleMessage turns the printed
 * lines into reported distances, next hops, forwarding steps and delivered texts, while
 * Connections holds the real topology and FW recomputes the true shortest distances from it. Test
 * code changes links with Verbind and Verbreek, sends messages with Bericht, and then polls with
 * WaitCond or WaitForIdle until CheckRoutingTables or CheckRoute agree with the true values.
 * Stderr output, a failed write, an impossible distance or an oversized log fill Error, which
 * CheckforErrors turns into an exception on the next poll.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Diagnostics;
using System.Collections.Concurrent;


namespace CalroVex
{
    public class NetChangeTest
    {
        /// <summary>
        /// Started at the end of the constructor; LastMessage and every timeout below are
        /// milliseconds on this clock.
        /// </summary>
        public Stopwatch GlobalTimer = new Stopwatch();
        public Process[] Instances;
        /// <summary>
        /// Empty means no failure so far; CheckforErrors throws as soon as it is non-empty.
        /// </summary>
        public string Error = "";
        /// <summary>
        /// Index of the first process that wrote to stderr, -1 while none has; Messages.Length + 1
        /// marks a log overflow.
        /// </summary>
        int ErrorProcess = -1;
        /// <summary>
        /// Node i listens on PortOffset + i, so ports in program output are turned back into
        /// indices by subtracting this.
        /// </summary>
        public static int PortOffset = 55500;

        public StringBuilder Log = new StringBuilder();
        public StringBuilder Extra = new StringBuilder();

        /// <summary>
        /// Adjacency matrix of the real links, 1 for linked, kept symmetric by the constructor,
        /// Verbind and Verbreek.
        /// </summary>
        int [,] Connections;
        /// <summary>
        /// True hop counts computed by FW from Connections; 21 stands for no route.
        /// </summary>
        int [,] Distance;
        /// <summary>
        /// Next hop reported by the program for each pair, already converted to a node index.
        /// </summary>
        public int [,] Neighbor;

        /// <summary>
        /// Distance reported by the program for each pair: 0 on the diagonal, -1 while unknown or
        /// reported unreachable.
        /// </summary>
        public int [,] ProgDistance;

        /// <summary>
        /// Last line per process that matched no known keyword, taken as a delivered message text.
        /// </summary>
        public string [] Messages;
        /// <summary>
        /// Neighbour index each node last forwarded a message to; BerichtCheck resets all to -1 and
        /// CheckRoute reads them.
        /// </summary>
        public int [] LastForwardedTo;
        

        public delegate bool BFunc();
        /// <summary>
        /// Time of the last parsed output line or sent command; all idle periods are measured from
        /// it.
        /// </summary>
        long LastMessage;

        public StringBuilder [] Outputs;
        public bool fixedLimit;
        /// <summary>
        /// True only after RAll asked every node for a fresh table; FW clears it because the
        /// topology changed, and while false CheckRoutingTables skips next-hop checks.
        /// </summary>
        bool NeighborsRecent;

        public int N;

        /// <summary>
        /// Without a running test only N is set and every array stays null. Example: node 0 with
        /// neighbour list {1, 2} is started with arguments "55500 55501 55502".
        /// </summary>
        public NetChangeTest(int[][] initialNetwork)
        {
            N = initialNetwork.Length;

            if(!Tester.Running)
                return;

            Instances = new Process[N];
            Connections = new int[N,N];
            Distance = new int[N,N];
            ProgDistance = new int[N,N];
            Neighbor = new int[N,N];
            Messages = new string[N];
            LastForwardedTo = new int[N];
            Outputs = new StringBuilder[N];

            // Reported distances start as 0 on the diagonal and -1 elsewhere until the program
            // prints something.
            for (int i = 0; i < N; i++)
            {
                ProgDistance[i,i] = 0;

                for (int j = 0; j < Instances.Length; j++)
                    if (j != i) {
                        ProgDistance[i,j] = -1;
                        ProgDistance[j,i] = -1;
                    }
            }

            for (int i = 0; i < N; i++)
            {
                string argv = (PortOffset + i).ToString();

                Connections[i,i] = 0;

                foreach (int j in initialNetwork[i])
                {
                    // Each neighbour list must be mirrored by the other node and exclude the node
                    // itself; otherwise an exception is thrown, with the processes of earlier
                    // nodes already running.
                    if (!initialNetwork[j].Contains(i))
                        throw new Exception("Verkeerde testcase sukkel!");

					if ( j == i)
						throw new Exception("Verkeerde testcase sukkel!");

                    // Argument string is the own port first, then one port per neighbour.
                    argv = argv + " " + (PortOffset + j).ToString();

                    Connections[i,j] = 1;
                    Connections[j,i] = 1;
                }

                Instances[i] = StartProc(argv);
                Outputs[i] = new StringBuilder();
                // A copy of i, so each lambda below captures its own index instead of the shared
                // loop variable.
                var procnum = i;

                Instances[i].StandardInput.AutoFlush = true;
                // Stderr is read asynchronously and every line counts as a crash of this process.
                Instances[i].ErrorDataReceived += (o, e) => { HandleError(procnum, e.Data); };
                Instances[i].BeginErrorReadLine();

                // Stdout gets its own thread because ReadLine blocks until the process writes a
                // line.
                var readerthread = new Thread(() => { MessageReader(procnum, Instances[procnum].StandardOutput); });
                readerthread.Start();		
            }

            // Computes the true distances of the initial network; NeighborsRecent is then set so
            // the first table check also tests next hops.
            FW();
            NeighborsRecent = true;

            // If testing stopped while the processes were starting, they are killed again.
            if(!Tester.Running)
                Abort();

            GlobalTimer.Start();
        }

        /// <summary>
        /// Stops when testing stops, the process exits, or the stream ends and ReadLine gives null.
        /// </summary>
        void MessageReader(int p, StreamReader inp)
        {
            while(Tester.Running && !Instances[p].HasExited)
            {
                string line = inp.ReadLine();
                if (line == null)
                    return;
                HandleMessage(p, line);
            }
        }

        void FW()
        {
            NeighborsRecent = false;
            // Works on a copy so relaxing never changes the real link matrix.
            Distance = (int [,]) Connections.Clone();

            for (int i = 0; i < N; i++)
                for (int j = 0; j < N; j++)
                    if (i != j && Connections[i,j] == 0)
                        Distance[i,j] = 21;   // Oneindig
                    else
                        if (i == j)
                            Distance[i,j] = 0;   // Anders, i == j, distance is 0

            for (int k = 0; k < N; k++) {
                for (int i = 0; i < N; i++) {
                    for (int j = 0; j < N; j++) {
                        if (Distance[i,j] > Distance[i,k] + Distance[k,j])
                            Distance[i,j] = Distance[i,k] + Distance[k,j];
                    }
                }
            }

            UpdateDistTable();
        }

        /// <summary>
        /// Redraws the whole grid on the UI thread through BeginInvoke; nothing happens in no-GUI
        /// mode, and an exception from BeginInvoke is swallowed so the test continues without the
        /// grid.
        /// </summary>
        void UpdateDistTable()
        {
            if(Form1.GeenGUI.Checked)
            {
                return;
            }

            try {
            Form1.DistanceTable.BeginInvoke(new Action(() => {
                for(int i = 0; i < N; i++)
                {
                    for(int j=0; j < N; j++)
                        UpdateDistTable_unsafe(i,j);
                }
            }));
            } catch{}
        }

        /// <summary>
        /// Must run on the UI thread. Each cell shows "reported/true" and is green when both
        /// strings match; -1 and 21 both become "-", so a pair reported unreachable that really has
        /// no route shows "-/-" in green.
        /// </summary>
        void UpdateDistTable_unsafe(int i, int j)
        {
            // The table has 17 rows and columns; larger networks show only that corner.
            if (i >= Form1.DistanceTable.RowCount || j >= Form1.DistanceTable.ColumnCount)
                return;
            string d1 = Distance[i,j].ToString();
            if (d1 == "-1" || d1 == "21") d1 = "-";
            string d2 = ProgDistance[i,j].ToString();
            if (d2 == "-1") d2 = "-";

            Form1.DistanceTable.Rows[i].Cells[j].Value = d2 + "/" + d1;

            if (d1 == d2)
                Form1.DistanceTable.Rows[i].Cells[j].Style.BackColor = System.Drawing.Color.Green;
            else
                Form1.DistanceTable.Rows[i].Cells[j].Style.BackColor = System.Drawing.Color.Red;
        }

        /// <summary>
        /// Single-cell variant, queued after each parsed output line.
        /// </summary>
        void UpdateDistTable(int i, int j)
        {
            if(Form1.GeenGUI.Checked)
            {
                return;
            }

            try {
            Form1.DistanceTable.BeginInvoke(new Action(() => { UpdateDistTable_unsafe(i,j); }));
            } catch {}
        }

        /// <summary>
        /// All three standard streams are redirected so commands can be written and output read;
        /// the caller must then enable AutoFlush and start the readers.
        /// </summary>
        Process StartProc(string argv)
        {
            ProcessStartInfo start = new ProcessStartInfo(Tester.currentfile);

            start.UseShellExecute = false;
			start.RedirectStandardInput = true;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            start.CreateNoWindow = true;
            start.Arguments = argv;

			lock(Log)
            {
                Log.AppendLine("start " + Path.GetFileName(Tester.currentfile) + " " + argv);
            }

			try {
        	if(!Form1.GeenGUI.Checked)
			{
				Form1.ExtraInfo.BeginInvoke(new Action(() => {
					Form1.ExtraInfo.AppendText("start " + Path.GetFileName(Tester.currentfile) + " " + argv + "\r\n");
				}));
			}
			} catch {}

            return Process.Start(start);
        }

        /// <summary>
        /// Called from each process's reader thread, so several calls can run at once. A line with
        /// too few words, a non-numeric field or an out-of-range port throws and is silently
        /// dropped, and then LastMessage is not refreshed either.
        /// </summary>
        public void HandleMessage(int process, string message)
        {
            try {
            // Only the first 17 nodes have a console in the form.
            if(process < Form1.Consoles.Length)
            {
                AddTextToRTB(Form1.Consoles[process], message);
            }
			lock(Log)
            {
                Outputs[process].AppendLine(message.Trim());
                Log.AppendLine((PortOffset + process).ToString() + " < " + message.Trim());
            }			

            // Lines starting with "//" are logged but change no state and do not count as
            // activity.
            if (message.Trim().StartsWith("//"))
                return;

            // Lowercased and split on whitespace, so keywords match regardless of case.
            string[] split = message.ToLower().Trim().Split();

            switch (split[0])
            {                
                // Expects a line like "Distance to 55503 is now 2 via 55501": word 2 is the target
                // port, word 5 the distance and word 7 the next hop, giving ProgDistance[p,3] = 2
                // and Neighbor[p,3] = 1.
                case "distance":
                    if (int.Parse(split[5]) > 8)
                        fixedLimit = true;
                    // Any estimate above 25 kills all processes and records an error that the next
                    // CheckforErrors throws.
                    if (int.Parse(split[5]) > 25)
                    {
                        Abort();
                        Error = "\r\n\r\nEen afstandschatting is groter dan 25 geworden, en dit zou niet mogen gebeuren. Let er op dat je netwerkpartities goed detecteert.";
                        return;
                    }
                    ProgDistance[process, int.Parse(split[2]) - PortOffset] = int.Parse(split[5]);
                    Neighbor[process, int.Parse(split[2]) - PortOffset] = int.Parse(split[7]) - PortOffset;
                    UpdateDistTable(process, int.Parse(split[2]) - PortOffset);
                    break;
                // A new link is recorded in both directions at distance 1, each side being the
                // other's next hop.
                case "connected:":
                    ProgDistance[process, int.Parse(split[1]) - PortOffset] = 1;
                    ProgDistance[int.Parse(split[1]) - PortOffset, process] = 1;
                    Neighbor[process, int.Parse(split[1]) - PortOffset] = int.Parse(split[1]) - PortOffset;
                    Neighbor[int.Parse(split[1]) - PortOffset, process] = process;
                    UpdateDistTable(process, int.Parse(split[1]) - PortOffset);
                    UpdateDistTable(int.Parse(split[1]) - PortOffset, process);
                    break;
                // Only this node's direction is cleared; the other end reports its own side.
                case "disconnected:":
                    ProgDistance[process, int.Parse(split[1]) - PortOffset] = -1;
                    UpdateDistTable(process, int.Parse(split[1]) - PortOffset);
                    break;
                case "unreachable:":
                    ProgDistance[process, int.Parse(split[1]) - PortOffset] = -1;
                    UpdateDistTable(process, int.Parse(split[1]) - PortOffset);
                    break;
                case "port:":
                    break;
                // Word 6 is the port the message went to next; values outside 0..N-1 are ignored.
                case "message":
                    var nbhr = int.Parse(split[6]) - PortOffset;
                    if (nbhr >= 0 && nbhr < N)
                        LastForwardedTo[process] = nbhr;
                    break;
                // A line starting with a number is a routing-table row "<port> <distance> <next
                // hop>" as printed after R; for the node's own row the next hop is not parsed.
                default:
                    int distantnode;
                    if (int.TryParse(split[0], out distantnode))
                    {
                        distantnode -= PortOffset;
                        ProgDistance[process, distantnode] = int.Parse(split[1]);
                        if (distantnode != process)
                            Neighbor[process, distantnode] = int.Parse(split[2]) - PortOffset;
                        UpdateDistTable(process, distantnode);
                        break;
                    }

                    // Any other line counts as a message delivered to this node.
                    Messages[process] = message.Trim();
                    break;
            }

            // Only reached when the whole line was handled without an exception.
            LastMessage = GlobalTimer.ElapsedMilliseconds;
            } catch {}
        }

        /// <summary>
        /// Only the first failing process is recorded and kills all the others; stderr from any
        /// other process is then ignored.
        /// </summary>
        public void HandleError(int p, string message)
        {
            // The lock lets the first failing process claim ErrorProcess; later lines from that
            // same process are still appended.
            lock(Error)
            {
                if (ErrorProcess >= 0 && ErrorProcess != p)
                    return;
                ErrorProcess = p;
            }

            LastMessage = GlobalTimer.ElapsedMilliseconds;

            // All other processes are killed so that no more output arrives; the failing one is
            // left as it is.
            for (int i = 0; i < N; i++)
                if (i != p) {
                    try{
                        Instances[i].Kill();
                    } catch{}
                }

            // The first line gets a header with the port; later lines are appended under it.
            if (Error != "")
                Error = Error + "\r\n" + message;
            else
                Error = "\r\n\r\nProcess " + (PortOffset + p).ToString() + " gercasht met foutmelding:" + message;
        }

        /// <summary>
        /// Stderr reading is cancelled before killing, so output produced while processes die is
        /// not taken as a crash; then all are killed, stray processes of the same executable too,
        /// and each gets up to 2 s to exit.
        /// </summary>
        public void Abort()
        {
            foreach (Process p in Instances) {
                try {
                    p.CancelErrorRead();
                } catch{}
            }

            foreach (Process p in Instances) {
                try {
                    p.Kill();
                } catch{}
            }

            Form1.Instance.KillProcesses(Tester.currentfile);

            foreach(Process p in Instances) {
                try {
                    p.WaitForExit(2000);
                } catch {}
            }
        }

        /// <summary>
        /// Called from every wait loop. After an error it sleeps 2 s so remaining stderr lines can
        /// arrive, aborts and throws; a log above 2,500,000 characters is treated as an error
        /// unless one is already recorded.
        /// </summary>
        public void CheckforErrors()
        {
            int loglength = 0;
            if (Error != "") {
                Thread.Sleep(2000);
                Abort();
                throw new RunErrorException("Programmafout.");
            }
        
            lock(Log) {
                loglength = Log.Length;
            }

            if (loglength > 2500000) {
                lock(Error) {
                if (ErrorProcess >= 0)
                    return;
                    // N + 1 matches no process index, so HandleError ignores all stderr from now
                    // on.
                    ErrorProcess = Messages.Length + 1;
                    Error = "\r\n\r\nLog-overflow: de log met uitvoer van de programma's is groter dan 5MB geworden. Hoe je dit voor elkaar hebt gekregen is onduidelijk maar het is niet goed! Handel je misschien het upcyclen van de programma's bij een netwerkpartitie niet goed af?";
                    Abort();
                    throw new RunErrorException("Log-overflow");
                }
            }
        }

        /// <summary>
        /// Only node a gets the C command; the link is recorded both ways, assumed to have distance
        /// 1, and the true distances are recomputed.
        /// </summary>
        public void Verbind(int a, int b)
        {
            AddLine(string.Format("Verbinding van {0} naar {1} gemaakt.", a, b));
            SendCommand(a, "C " + (PortOffset + b).ToString());
            Connections[a,b] = 1;
            Connections[b,a] = 1;
            ProgDistance[a,b] = 1;
            FW();
        }

        /// <summary>
        /// Only node a gets the D command; the link is removed both ways and the true distances are
        /// recomputed.
        /// </summary>
        public void Verbreek(int a, int b)
        {
            AddLine(string.Format("Verbinding van {0} naar {1} verbroken.", a, b));
            SendCommand(a, "D " + (PortOffset + b).ToString());
            Connections[a,b] = 0;
            Connections[b,a] = 0;
            ProgDistance[a,b] = -1;
            FW();
        }

        /// <summary>
        /// Node a is told to send msg to the port of node b.
        /// </summary>
        public void Bericht(int a, int b, string msg)
        {
            SendCommand(a, "B " + (PortOffset + b).ToString() + " " + msg);
        }

        /// <summary>
        /// Asks node a to print its routing table; its rows are parsed by the default branch of
        /// HandleMessage.
        /// </summary>
        public void R(int a)
        {
            SendCommand(a, "R");
        }

        public void RAll()
        {
            // Set before the requests, because the fresh table rows will bring current next hops.
            NeighborsRecent = true;
            for (int i = 0; i < N; i++)
                R(i);
        }

        /// <summary>
        /// Logs the command, writes it and pauses: 200 ms for R or 1000 ms otherwise in slow mode,
        /// else 100 ms after every command except R. A failed write counts as a crash of that
        /// process and CheckforErrors throws at once.
        /// </summary>
        public void SendCommand(int a, string command)
        {
            LastMessage = GlobalTimer.ElapsedMilliseconds;

            lock(Log)
            {
                Outputs[a].AppendLine("> " + command);
                Log.AppendLine((PortOffset + a).ToString() + " > " + command);
            }


            try {
                Instances[a].StandardInput.WriteLine(command);
                Instances[a].StandardInput.Flush();
            } catch {
                HandleError(a, "Fout bij schrijven naar process " + (a + PortOffset).ToString() + " - testen wordt afgebroken.");
                CheckforErrors();
            }

            if (a < Form1.Consoles.Length)
                AddTextToRTB(Form1.Consoles[a], "> " + command);
            
			if (Form1.VertraagBerichten.Checked)
                Thread.Sleep(command == "R" ? 200 : 1000);
            if(!Form1.VertraagBerichten.Checked && command != "R")
                Thread.Sleep(100);   // Even wachten met 200 wil de test nog wel eens falen
        }

        public bool CheckRoutingTables(bool showerrors)
        {
            bool result = true;

            for (int i = 0; i < N; i++)
            {
                for (int j = 0; j < N; j++)
                {
                    if (ProgDistance[i,j] == -1)   // Check: wordt een verbonden knooop niet gezien?
                    {
                        if (Distance[i,j] < 20)
                        {
                            if (showerrors)
                                AddLine(string.Format("Het programma ziet de verbinding van {0} naar {1} niet.", i + PortOffset, j + PortOffset));
                            result = false;
                        }
                    }
                    else if (ProgDistance[i,j] != Distance[i,j])   // Check: is de afstand wel goed?
                    {
                        // True distance 21 means a partition, where any reported value other than
                        // -1 is wrong.
                        if (showerrors)
                            if (Distance[i,j] < 21)
                                AddLine(string.Format("De afstand van {0} naar {1} is niet correct (programma denkt {2} moet {3} zijn).", i + PortOffset, j + PortOffset, ProgDistance[i,j], Distance[i,j]));
                            else
                                AddLine(string.Format("De afstand van {0} naar {1} is niet correct (netwerkpartitie, er is geen route van {0} naar {1}).", i + PortOffset, j + PortOffset, ProgDistance[i,j]));
                        result = false;
                    }
                    else   // Check: is de verstuurknooop voor in de routing table wel goed?
                    {
                        if (NeighborsRecent)
                        {
                            if (i != j)
                            {
                                if (Neighbor[i,j] < 0 || Neighbor[i,j] >= N)
                                {
                                    if (showerrors)
                                        AddLine(string.Format("De neighbor van {0} naar {1} is out of bounds ({2}).", i + PortOffset, j + PortOffset, Neighbor[i,j]));
                                    result = false;
                                }
                                else if (Distance[i,j] != Distance[Neighbor[i,j],j] + 1)
                                {
                                    if (showerrors)
                                        AddLine(string.Format("De neighbor van {0} naar {1} is incorrect ({2}).", i + PortOffset, j + PortOffset, Neighbor[i,j]));
                                    result = false;
                                }

                            }
                        }
                    }
                }
            }

            return result;
        }

        // Loopt alle nodes af door Distance 1 kleiner te nemen.
        // Mag, gebruikt voor testcases zodat ze wat sneller kunnen
        public bool CheckRoute(int b, int a, bool verbose, int hops = 0) 
        {
            // Walks back from b through the node that forwarded to it until it reaches a node next
            // to the sender a. A route without a loop takes fewer than N steps back.
            if (Distance[b,a] == 1)
                return true;

            if (hops >= N)
            {
                if (verbose)
                    AddLine(string.Format(" - Het bericht is in een lus rondgestuurd (via node {0}), de route komt nooit bij {1} uit.",
                        b + PortOffset, a + PortOffset));
                return false;
            }

            int d = -1;

            for (int i = 0; i < N; i++)
            {
                if (LastForwardedTo[i] == b)
                {
                    if (d < 0)
                        d = i;
                    else
                    {
                        if (verbose)
                            AddLine(string.Format(" - Bericht is niet goed naar node {0} gestuurd, komt van twee verschillende nodes {1} en {2}. (Beetje gekke fout eigenlijk!)",
                                b + PortOffset, i + PortOffset, d + PortOffset));
                        return false;
                    }
                    if (Distance[i,b] != 1)
                    {
                        if (verbose)
                            AddLine(string.Format(" - Het bericht is van {0} naar {1} gestuurd, maar dat kan niet - daar is geen (directe) verbinding tussen.",
                                i + PortOffset, b + PortOffset));
                        return false;
                    }
                }
            }

            if (d == -1)
            {
                if (verbose)
                    AddLine(string.Format(" - Het bericht is op magische wijze van {1} in node {0} gekomen, er is geen predecessor!",
                        b + PortOffset, a + PortOffset));
                return false;
            }

            return CheckRoute(d, a, verbose, hops + 1);
        }

        /// <summary>
        /// Resets reported distances to their initial state, leaving Neighbor as it is; used before
        /// RAll so only freshly printed rows count.
        /// </summary>
        public void ClearRoutingData()
        {
            for (int i = 0; i < N; i++)
            {
                for (int j = 0; j < N; j++)
                {
                    if (i == j)
                        ProgDistance[i,j] = 0;
                    else
                        ProgDistance[i,j] = -1;
                }
            }
        }

        /// <summary>
        /// Polls every 200 ms, checking for errors first, until the condition holds, nothing
        /// happened for maxidle ms, the total timeout passes, or testing stops; then it throws if
        /// message is set, else returns one final evaluation. Example: timeout 10000 and maxidle
        /// 3000 give up after 3 s of silence.
        /// </summary>
        public bool WaitCond(BFunc cond, long timeout, long maxidle, string message)
        {
            // Wacht tot een conditie is voltooid (geeft true), waarbij de tijd 'timeout' in milliseconden wordt gerekend (wordt false als de tijd om is).
            // Gooit een TestTimeout exceptie als de maximale tijd niet langer dan 'maxidle' sinds het laatste bericht aan de instances.

            timeout += GlobalTimer.ElapsedMilliseconds;

            while (GlobalTimer.ElapsedMilliseconds - LastMessage < maxidle && GlobalTimer.ElapsedMilliseconds < timeout && Tester.Running)
            {
                CheckforErrors();
                if(cond())
                    return true;

                Thread.Sleep(200);
            }

            if (message != null)
                throw new TestTimeout(message);

            return cond();
        }

        /// <summary>
        /// Idle limit equal to the timeout and no exception.
        /// </summary>
        public bool WaitCond(BFunc cond, long timeout)
        {
            return WaitCond(cond, timeout, timeout, null);
        }

        public bool WaitCond(BFunc cond, long timeout, long maxidle)
        {
            return WaitCond(cond, timeout, maxidle, null);
        }

        /// <summary>
        /// The condition also counts as met once nothing happened for idle ms.
        /// </summary>
        public bool WaitForIdleOrCond(BFunc cond, long timeout, int idle, string message)
        {
            return WaitCond(() => { return GlobalTimer.ElapsedMilliseconds - LastMessage >= idle || cond(); }, timeout, idle, message);
        }

        public bool WaitForIdle(long timeout, int idle)
        {
            return WaitForIdle(timeout, idle, null);
        }

        public bool WaitForIdle(long timeout, int idle, string errorMessage)
        {
            // Returns true if no message has been sent by the net instances in the last 'idle' milliseconds. Returns false and waits until timeout 
            // otherwise.
            // If 'errorMessage' is set as an argument, throws a TestTimeout(errorMessage) exception if timeout is reached (instead of returning false).

            timeout += GlobalTimer.ElapsedMilliseconds;
            Thread.Sleep(idle);		// But wait at least 'idle' ms.

            // Errors are checked every 200 ms while waiting for quiet.
            while(GlobalTimer.ElapsedMilliseconds - LastMessage < idle && GlobalTimer.ElapsedMilliseconds < timeout && Tester.Running)
            {
                Thread.Sleep(200);
                CheckforErrors();
            }

            if (GlobalTimer.ElapsedMilliseconds > timeout && errorMessage != null)
                throw new TestTimeout(errorMessage);

            return GlobalTimer.ElapsedMilliseconds < timeout;
        }

        /// <summary>
        /// Also kept in Extra, which is filled even in no-GUI mode.
        /// </summary>
        public void AddLine(string line)
        {
            AddTextToRTB(Form1.ExtraInfo, line);
            Extra.AppendLine(line);
        }

        /// <summary>
        /// Cleared under the Log lock, the same lock used while the buffers are appended to.
        /// </summary>
        public void Clear()
        {
            lock(Log)
            {
                Log.Clear();
                Extra.Clear();
                foreach(StringBuilder sb in Outputs)
                    sb.Clear();
            }
        }

        /// <summary>
        /// Appends on the UI thread and stops adding once the box holds more than 50000 characters;
        /// Log and Outputs keep everything.
        /// </summary>
        void AddTextToRTB(System.Windows.Forms.RichTextBox rtb, string text)
        {
            if(Form1.GeenGUI.Checked)
            {
                return;
            }

            try {
            rtb.BeginInvoke(new Action(() => {
                if (rtb.Text.Length > 50000) return;
                rtb.AppendText("\r\n" + text);
            }));
			} catch {}
        }

		/// <summary>
		/// First gives the program's own updates up to timeout (10 s idle) to get the tables right;
		/// then it clears, asks for fresh tables, needs 2 s of quiet within 10 s and checks
		/// strictly. Passing only in this second check gives a warning.
		/// </summary>
		public void StartupCheck(long timeout)
		{
            bool fixedBefore = WaitCond(() => {return CheckRoutingTables(false); }, timeout, 10000);

            ClearRoutingData();
			RAll();

		    if(!WaitForIdle(10000, 2000))
		        throw new TestTimeout(string.Format("Timeout bij het opzetten van het netwerk ({0}s max.)", timeout / 1000 + 10));

			if (!CheckRoutingTables(true))
				throw new TestError("Fout bij opzetten netwerk - de routing-tabel is incorrect.");

            if (!fixedBefore)
                AddLine("WAARSCHUWING: de afstandupdates ('Afstand naar ... is nu ... via ...') worden mogelijk niet goed weergegeven!");

			AddLine("Correct: opstarten geslaagd, R-tabel in orde.");
		}

        /// <summary>
        /// Like StartupCheck but with 3 s idle; when the pushed updates are already right, no
        /// tables are requested.
        /// </summary>
        public void TopoChangeCheck(long timeout)
        {
            bool correctAllAlong = WaitCond(() => {return CheckRoutingTables(false); }, timeout, 3000);

            if (correctAllAlong)
            {

                AddLine("Correct: na verandering klopt netwerk weer.");
            }
            else
            {
                ClearRoutingData();
	            RAll();

                if (!WaitForIdle(10000, 2000))
                    throw new TestTimeout(string.Format("Timeout bij het opnieuw berekenen van afstanden ({0}s max.)", timeout / 1000 + 10));
                if (!CheckRoutingTables(true))
                    throw new TestError("Fout bij opnieuw berekenen netwerk - de routing-tabel is incorrect.");

                if (!correctAllAlong)
                    AddLine("WAARSCHUWING: de afstandupdates ('Afstand naar ... is nu ... via ...') worden mogelijk niet goed weergegeven!");

                AddLine("Correct: na verandering klopt het netwerk weer.");
            }
        }

        /// <summary>
        /// Numbers each test message so an old Messages entry can never match a new text.
        /// </summary>
        int bercounter = 0;
        /// <summary>
        /// Waits up to 10 s (5 s idle) for b to print the exact text, then for CheckRoute to pass;
        /// on a wrong route it repeats the walk verbosely to print why.
        /// </summary>
        public bool BerichtCheck(int a, int b)
        {
            string msg = "HOI" + (bercounter++).ToString();

            for (int i = 0; i < N; i++)
                LastForwardedTo[i] = -1;

            Bericht(a, b, msg);

            if (!WaitCond(() => { return Messages[b] == msg; }, 10000, 5000))
            {
                AddLine(string.Format("INCORRECT: Berichtcheck - van {0} naar {1} niet (snel genoeg) aangekomen!", PortOffset + a, PortOffset + b));
				return false;
            }
            else if (WaitCond(() => { return CheckRoute(b, a, false); }, 10000, 5000))
                AddLine(string.Format("Correct: Berichtcheck - van {0} naar {1}", PortOffset + a, PortOffset + b));
            else
            {
                AddLine(string.Format("INCORRECT: Berichtcheck - van {0} naar {1} verkeerde route genomen!", PortOffset + a, PortOffset + b));
                CheckRoute(b, a, true);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Draws random pairs, skipping equal and unreachable ones, until aantal checks ran; one
        /// failure makes the result false but all checks still run.
        /// </summary>
        public bool BerichtCheckRandom(int aantal)
        {
            bool res = true;

            while(aantal > 0)
            {
                int a = Tester.Rand.Next(N);
                int b = Tester.Rand.Next(N);

                if(a != b && Distance[a,b] < 20) // Node bereikbaar?
                {
                    res &= BerichtCheck(a, b);
                    aantal--;
                }
            }

            return res;
        }

        /// <summary>
        /// Adds aantal links between randomly drawn pairs that are not linked yet, drawing again on
        /// a miss.
        /// </summary>
        public void ConnectRandom(int aantal)
        {
            while(aantal > 0)
            {
                int a = Tester.Rand.Next(N);
                int b = Tester.Rand.Next(N);

                if (a != b && Connections[a, b] == 0) // Already connected?
                {
                    Verbind(a, b);
                    aantal--;
                }
            }
        }

        /// <summary>
        /// Removes aantal existing links between randomly drawn linked pairs, drawing again on a
        /// miss.
        /// </summary>
        public void DisconnectRandom(int aantal)
        {
            while (aantal > 0)
            {
                int a = Tester.Rand.Next(N);
                int b = Tester.Rand.Next(N);

                if (a != b && Connections[a, b] != 0) // Connected?
                {
                    Verbreek(a, b);
                    aantal--;
                }
            }
        }

    }
}
