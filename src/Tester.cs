/*
 * Runs a fixed list of network test scenarios on a background thread and reports each checked step
 * as a row in the form's result list. Run records the starting test number and starts
 * TesterThread. TesterThread walks the Tests array built by AddGroups, resets the form's distance
 * table and consoles, reseeds Rand and calls each scenario. A scenario puts a new NetChangeTest in
 * the static test field, sets Title and CurrentPart, and calls AddResult after each step.
 * AddResult builds a row from test's Error, Extra, Log and Outputs and scores it through calc.
 * AddGroups must run before Run, because Tests and Groups are only filled there.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Drawing;

namespace CalroVex { 
    public class Tester {
        /// <summary>
        /// TesterThread checks this before each test and again after each scenario returns;
        /// clearing it ends the loop, and AddResult only pauses while it is set.
        /// </summary>
        public static bool Running=false;
        Thread TestThread;
        public static string currentfile;
        /// <summary>
        /// The one-based number of the current test. It is used for the row text, the progress bar
        /// and as Groups[currentCount-1], so it must stay within the 18 entries AddGroups creates.
        /// </summary>
        int currentCount;
        public delegate void Test();
        /// <summary>
        /// The GlobalTimer reading at the previous row, so consecutive steps of one test get split
        /// times; TesterThread resets it to 0 before each test.
        /// </summary>
        long timesubtract;
        /// <summary>
        /// Static and replaced by each scenario, so AddResult and the catch blocks in TesterThread
        /// act on whichever network the running scenario created.
        /// </summary>
        public static NetChangeTest test;
        string title;
        string currentPart;
        /// <summary>
        /// Reseeded with the loop index before each test, so a position in Tests draws the same
        /// sequence on every run; position 1 and position 6 both run Test2 but with seeds 1 and 6.
        /// </summary>
        public static Random Rand;
        public CijferCalc calc;
        /// <summary>
        /// Tests numbered below this are skipped, but each skip still advances currentCount so the
        /// numbering and groups stay aligned.
        /// </summary>
        int beginVanaf;
        ListViewGroup [] Groups;
        Test [] Tests;
        
        public Tester() {
        }
        /// <summary>
        /// Each call resets the counter to 1 and starts a new thread without waiting for it.
        /// </summary>
        public void Run(string filename)  {
            beginVanaf = (int)Form1.Instance.BeginVanaf.Value;
            Running = true;
            currentfile = filename;
            currentCount = 1;
            TestThread = new Thread(TesterThread);
            TestThread.Start();
        }
        /// <summary>
        /// The status is chosen in this order: TIMEOUT first, then any other non-empty Error, then
        /// the Correct flag. For example, Correct=true with Error "x" gives "Error", a red cell and
        /// calc.Incorrect.
        /// </summary>
        public ListViewItem AddResult(bool Correct) {
            ListViewItem entry = new ListViewItem();
            entry.UseItemStyleForSubItems = false;
            entry.Text = currentCount.ToString();
            entry.SubItems.Add(Title);
            // Error is cleared here, so the message built below carries the timeout text only
            // through Extra, where TesterThread put it.
            if (test.Error == "TIMEOUT") {
                entry.SubItems.Add("Timeout");
                test.Error="";               
            }
            else
                if (test.Error != "")
                     entry.SubItems.Add("Error");
                else
                    if (Correct)
                        entry.SubItems.Add("Correct");
                    else
                        entry.SubItems.Add("Incorrect");
            // Only "Correct" is scored as correct; Timeout, Error and Incorrect all go to
            // calc.Incorrect.
            if (entry.SubItems[2].Text == "Correct") {
                entry.SubItems[2].BackColor = Color.Green;
                calc.Correct();
            }
            else {
                entry.SubItems[2].BackColor = Color.Red;
                calc.Incorrect();
            }
            // Elapsed seconds since the previous row, with two decimals: timer 12340 ms and
            // timesubtract 2000 give 10340 / 1000.0, shown as 10.34 in the current culture's
            // format.
            entry.SubItems.Add(string.Format("{0:0.00}", (test.GlobalTimer.ElapsedMilliseconds - timesubtract) / 1000.0));
            timesubtract = test.GlobalTimer.ElapsedMilliseconds;
            entry.SubItems.Add(CurrentPart);
            string message = "Test " + currentCount.ToString() + " - " + Title;
            message += test.Error.TrimEnd();
            // The row's Tag collects title, error, extra text, the log and each process's output;
            // the result list keeps it as the detail text for that row.
            string extra = test.Extra.ToString().Trim();
            if (extra != "")
                message += "\r\n\r\n" + extra;
            string logging = "";
            // Both Log and each entry of Outputs are read while holding the lock on test.Log.
            lock (test.Log)
                logging = test.Log.ToString().Trim();
            
            message += "\r\n\r\n"+"Log\r\n";
            message += logging;
            // An empty log gets a placeholder instead of an empty section.
            if (logging == "")
                message += "(niet gestart)";
            // Processes with no output get no section; each header shows the index shifted by
            // NetChangeTest.PortOffset.
            for (int i = 0; i < test.Instances.Length; i++) {
                string pOut;
                lock (test.Log)
                    pOut = test.Outputs[i].ToString().Trim();
                if (pOut == "")
                    continue;
                message += "\r\n\r\n"+"Process " + (i + NetChangeTest.PortOffset).ToString()+":\r\n";
                message += pOut;
            }
            entry.Tag = message.Trim();

            AddItem(entry);
            try {
                // MessageBox is shown on this worker thread, so the test loop blocks until OK is
                // clicked; any exception from the pause controls is swallowed so testing
                // continues.
                if(Form1.PauzeerBijFout.Checked && entry.SubItems[2].Text!="Correct" && Running)
                    MessageBox.Show("Fout bij test. Klik op OK om verder te testen.", "Testen onderbroken");

            else if (Running && Form1.Pauzeer.Text == "Pauzeren...") {
                MessageBox.Show("Pauze! Klik op OK om verder te testen.", "Testen onderbroken");
                // The button text is restored on its own thread through Invoke.
                Form1.Pauzeer.Invoke(new Action(() => Form1.Pauzeer.Text = "Pauzeer tests"));
            }
            } catch {
            }

            return entry;
        }
        
        public void TesterThread() {
            // A new CijferCalc per run, so scores from an earlier run do not carry over.
            calc = new CijferCalc();
            for(int i = 0; i < Tests.Length; i++) {
                if (!Running)
                    break;
                if (currentCount < beginVanaf) { 
                    currentCount++;
                    continue;
                }
                try {
                    // Clears the 17 consoles and the 17 by 17 distance grid before each test; a
                    // failure here is ignored and the test still runs.
                    Form1.DistanceTable.Invoke(new Action(() => {
                        Form1.ExtraInfo.Clear();
                        for (int j = 0; j < 17; j++) {
                            Form1.Consoles[j].Text = "Proces " + j.ToString() + "\r\n";
                            for (int k = 0; k < 17; k++) {
                                Form1.DistanceTable.Rows[j].Cells[k].Value = "";
                                Form1.DistanceTable.Rows[j].Cells[k].Style.BackColor = Color.White;
                                Form1.DistanceTable.Rows[j].Cells[k].Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
                            }
                        }
                    }));
                } catch {
                }

                try {
                    Form1.Instance.Invoke(new Action(() => {
                        Form1.Instance.progress.CustomText = "Test " + currentCount.ToString();
                        // Integer arithmetic: with currentCount 10 and 18 tests, 1 + 99*9/18 = 1 +
                        // 891/18 = 1 + 49 = 50. Math.Min caps the value at 100.
                        Form1.Instance.progress.Value = Math.Min(1 + 99 * (currentCount - 1) / Tests.Length, 100);
                        Form1.Instance.Invalidate();
                    }));
                    timesubtract = 0;
                    Rand = new Random(i);
                    Tests[i]();
                    // A stop during a scenario leaves the method here, so the end-of-run block
                    // below (report, button text, progress) does not run.
                    if (!Running)
                        return;
                }
                catch (RunErrorException) {
                    test.Abort();
                    AddResult(false);
                }
                catch (TestError e) {
                    test.Abort();
                    test.Extra.Insert(0,e.Message + "\r\n");
                    AddResult(false);
                }
                catch (TestTimeout e) {
                    test.Abort();
                    test.Extra.Insert(0,e.Message+"\r\n");
                    // Makes AddResult show this row as "Timeout" rather than "Error".
                    test.Error = "TIMEOUT";
                    AddResult(false);
                }
                // Every test ends with an abort, including tests whose catch block already
                // aborted.
                test.Abort();
                currentCount++;
            }
            Running = false;
            try {
                Form1.Instance.Invoke(new Action(() => {
                    Form1.Instance.test.Text = "Draai tests";
                    Form1.Instance.Cursor = Cursors.Default;
                    Form1.Instance.GenerateReport();
                    Form1.Instance.progress.Value = 100;

                    Form1.Instance.progress.CustomText = "";
                    Form1.Instance.progress.Style = ProgressBarStyle.Blocks;
                }));

            }
            catch { 
            }
        }



        /// <summary>
        /// Runs on the form's thread through Invoke and puts the row in the group for the current
        /// test number. If Invoke throws, the running network is aborted instead.
        /// </summary>
        public void AddItem(ListViewItem item) {
            try {
                Form1.Instance.Invoke(new Action(() => {
                    Form1.testCaseView.Items.Add(item);
                    Form1.testCaseView.SelectedItems.Clear();
                    item.Group = Groups[currentCount-1];
                    item.Selected = true;
                    item.EnsureVisible();
                }));

            } catch {
                try {
                    test.Abort();
                } catch { }
            }
        }

        public string Title {
            get { return title; }
            set { title = value; }
        }

        /// <summary>
        /// The setter updates the progress text synchronously before storing the value, using the
        /// current count and Title, e.g. "#3 2xStandaard - Opstarten netwerk". This is why
        /// scenarios set Title before CurrentPart.
        /// </summary>
        public string CurrentPart {
            get { return currentPart; }
            set {
                Form1.Instance.progress.Invoke(new Action(() => {
                    Form1.Instance.progress.CustomText=$"#{currentCount} {Title} - {value}";
                }));
                currentPart = value;
            }

        }

        /// <summary>
        /// Every step names its scoring category with calc.Attempt and then adds a row. Reaching
        /// AddResult(true) means the checks before it did not throw; failures arrive as the
        /// exceptions caught in TesterThread.
        /// </summary>
        public void Test1() {
            Title="Standaard";
            CurrentPart="Opstarten netwerk";
            calc.Attempt("std-Opstarten");
            test = new NetChangeTest(Network.Standaard);
            test.StartupCheck(25000);
            AddResult(true);
            test.Clear();
            CurrentPart="Berichten sturen";
            calc.Attempt("std-Berichten");
            bool berichtcorrect = test.BerichtCheck(3, 5);
            // &= does not short-circuit, so all five message checks run even after one fails, and
            // the row is correct only if every check returned true.
            berichtcorrect &= test.BerichtCheck(4, 3);
            berichtcorrect &= test.BerichtCheck(1, 5);
            berichtcorrect &= test.BerichtCheck(1, 0);
            berichtcorrect &= test.BerichtCheck(5, 0);
            AddResult(berichtcorrect);
            test.Clear();
            CurrentPart="Verbindingen aanleggen met C";
            calc.Attempt("std-Connect");
            test.Verbind(0, 3);
            test.TopoChangeCheck(10000);
            // Message checks run between the connects, but their combined result is reported in a
            // separate row after the connect row.
            berichtcorrect = test.BerichtCheck(5, 0);
            test.Verbind(5, 1);
            test.TopoChangeCheck(10000);
            berichtcorrect &= test.BerichtCheck(2, 1);
            AddResult(true);
            calc.Attempt("std-Berichten");
            CurrentPart="Berichten sturen in gewijzigd netwerk";
            AddResult(berichtcorrect);
            test.Clear();

            CurrentPart = "Verbindingen verbreken";
            calc.Attempt("std-Disconnect");
            test.Verbreek(0, 3);
            test.TopoChangeCheck(10000);
            berichtcorrect = test.BerichtCheck(5, 0);
            test.Verbreek(2, 1);
            test.TopoChangeCheck(10000);
            berichtcorrect &= test.BerichtCheck(2, 1);
            AddResult(true);
            CurrentPart = "Berichten sturen in gewijzigd netwerk";
            calc.Attempt("std-BerichtNaVerandering");
            AddResult(berichtcorrect);
            test.Clear();

            calc.Attempt("std-NetwerkPartitie");
            CurrentPart="Netwerk onsamenhangend maken";
            test.Verbreek(2, 3);
            test.Verbreek(2, 4);
            test.Verbreek(1, 5);
            test.TopoChangeCheck(15000);
            AddResult(true);
            CurrentPart="Variabele bovengrens";
            // This row is correct only when fixedLimit is false, and the same flag is passed on to
            // calc.
            AddResult(!test.fixedLimit);
            calc.FixedLimit = test.fixedLimit;
            test.Clear();
            CurrentPart="Berichten sturen in onsamenhangend netwerk";
            calc.Attempt("std-BerichtNaVerandering");
            AddResult(test.BerichtCheckRandom(3));

        }

        public void Test2() {
            Title="Random";
            CurrentPart="Opstarten netwerk";
            calc.Attempt("Opstarten");
            // Matches the group label: 9 nodes with the factor 0.6.
            test = new NetChangeTest(Network.Random(9, 0.6));
            test.StartupCheck(35000);
            AddResult(true);
            test.Clear();
            CurrentPart="Berichten sturen";
            calc.Attempt("Berichten");
            AddResult(test.BerichtCheckRandom(10));
            test.Clear();
            CurrentPart="Verbindingen verbreken";
            calc.Attempt("Disconnect");
            test.DisconnectRandom(4);
            test.TopoChangeCheck(15000);
            AddResult(true);
            test.Clear();
            CurrentPart="Verbindingen maken";
            calc.Attempt("Connect");
            test.ConnectRandom(4);
            test.TopoChangeCheck(15000);
            AddResult(true);
            test.Clear();
            CurrentPart="Berichten sturen in gewijzigd netwerk";
            calc.Attempt("BerichtNaVerandering");
            AddResult(test.BerichtCheckRandom(5));
            test.Clear();
            CurrentPart="Routingtabelcheck (zijn buurnodes correct?)";
            calc.Attempt("Connect");
            // RAll is followed by a topology check, and the row counts as correct only if neither
            // call throws.
            test.RAll();
            test.TopoChangeCheck(5000);
            AddResult(true);
        }

        public void Test3() {
            Title="2xStandaard";
            CurrentPart="Opstarten netwerk";
            calc.Attempt("Opstarten");
            // StandaardPlus is joined by connecting 0 to 6 and 2 to 9, and later split again by
            // breaking those same two links.
            test = new NetChangeTest(Network.StandaardPlus);
            test.StartupCheck(40000);
            AddResult(true);
            test.Clear();
            CurrentPart="Samenvoegen netwerken 1";
            calc.Attempt("Connect");
            test.Verbind(0, 6);
            test.TopoChangeCheck(20000);
            AddResult(true);
            test.Clear();
            CurrentPart="Samenvoegen netwerken 2";
            calc.Attempt("Connect");
            test.Verbind(2, 9);
            test.TopoChangeCheck(10000);
            AddResult(true);
            test.Clear();
            CurrentPart="Berichten sturen in samengevoegd netwerk";
            calc.Attempt("BerichtNaVerandering");
            AddResult(test.BerichtCheckRandom(7));
            test.Clear();
            CurrentPart="Disconnects";
            calc.Attempt("NetwerkPartitie");
            test.Verbreek(0,6);
            test.Verbreek(2,9);
            test.DisconnectRandom(3);
            test.TopoChangeCheck(25000);
            AddResult(true);
            test.Clear();
        }

        public void Test4() {
            Title="Lijn-netwerk";
            CurrentPart="Opstarten netwerk";
            calc.Attempt("Opstarten");
            test = new NetChangeTest(Network.Line(15));
            test.StartupCheck(40000);
            AddResult(true);
            test.Clear();
            CurrentPart="Berichten sturen";
            calc.Attempt("Berichten");
            AddResult(test.BerichtCheckRandom(10));
            test.Clear();
            CurrentPart="Verbindingen maken";
            calc.Attempt("Connect");
            test.ConnectRandom(20);
            test.TopoChangeCheck(25000);
            AddResult(true);
            test.Clear();
            CurrentPart="Verbindingen verbreken";
            calc.Attempt("Disconnect");
            test.DisconnectRandom(4);
            test.TopoChangeCheck(20000);
            AddResult(true);
            test.Clear();
            CurrentPart="Berichten sturen in gewijzigd netwerk";
            calc.Attempt("BerichtNaVerandering");
            AddResult(test.BerichtCheckRandom(5));
            test.Clear();
            CurrentPart="Routingtabelcheck (zijn buurnodes correct?)";
            calc.Attempt("Connect");
            test.RAll();
            test.TopoChangeCheck(5000);
            AddResult(true);
        }

        public void Test5() {
            Title="Connected";
            CurrentPart="Opstarten netwerk";
            test = new NetChangeTest(Network.Connected(17));
            test.StartupCheck(90000);
            AddResult(true);
            calc.Connected--;
        }

        /// <summary>
        /// Groups and Tests both hold 18 entries at matching positions. TesterThread indexes Tests
        /// by loop index and Groups by currentCount-1, which are equal, so adding a test needs a
        /// group at the same position.
        /// </summary>
        public void AddGroups(ListView view) {
            Groups=new ListViewGroup[18];
            // The first five entries are the main scenarios. The rest repeat them under
            // "Herkansing" labels: positions 5 to 8 run Test1 to Test4, 9 to 13 run Test1 to
            // Test5, and 14 to 17 run Test1 to Test4.
            Tests=new Test[] { Test1, Test2, Test3, Test4, Test5, Test1, Test2, Test3, Test4,
                Test1, Test2, Test3, Test4, Test5, Test1, Test2, Test3, Test4};
            int pos = 0;
            view.Groups.Add(Groups[pos++]=new ListViewGroup("Standaard - Tests met voorbeeldnetwerk uit opdracht"));
            view.Groups.Add(Groups[pos++]=new ListViewGroup("Random gegenereerd netwerk (N=9, d=0.6)"));
            view.Groups.Add(Groups[pos++]=new ListViewGroup("Twee disjuncte netwerken samenvoegen"));
            view.Groups.Add(Groups[pos++]=new ListViewGroup("Lijn-netwerk (N=15)"));
            view.Groups.Add(Groups[pos++]=new ListViewGroup("Connected (alles met alles verbonden, N=17)"));
            view.Groups.Add(Groups[pos++]=new ListViewGroup("Herkansing - Standaard"));
            view.Groups.Add(Groups[pos++]=new ListViewGroup("Herkansing - Random gegenereerd netwerk"));
            view.Groups.Add(Groups[pos++]=new ListViewGroup("Herkansing - Disjuncte netwerken"));
            view.Groups.Add(Groups[pos++]=new ListViewGroup("Herkansing - Lijn-netwerk"));
            view.Groups.Add(Groups[pos++]=new ListViewGroup("Herkansing - Standaard"));
            view.Groups.Add(Groups[pos++]=new ListViewGroup("Herkansing - Random gegenereerd netwerk"));
            view.Groups.Add(Groups[pos++]=new ListViewGroup("Herkansing - Disjuncte netwerken"));
            view.Groups.Add(Groups[pos++]=new ListViewGroup("Herkansing - Lijn-netwerk"));
            view.Groups.Add(Groups[pos++]=new ListViewGroup("Herkansing - Connected"));
            view.Groups.Add(Groups[pos++]=new ListViewGroup("Herkansing - Standaard"));
            view.Groups.Add(Groups[pos++]=new ListViewGroup("Herkansing - Random gegenereerd netwerk"));
            view.Groups.Add(Groups[pos++]=new ListViewGroup("Herkansing - Disjuncte netwerken"));
            view.Groups.Add(Groups[pos++]=new ListViewGroup("Herkansing - Lijn-netwerk"));
        }
    }
}
