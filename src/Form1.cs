using System;
using System.Windows.Forms;
using System.Drawing;
using System.Diagnostics;
using System.Net;
using System.Runtime.CompilerServices;
using IO = System.IO;
using System.Text;
using System.Management;

namespace CalroVex {
    /// <summary>
    /// Hoofdklasse tijdens het uitvoeren van het programma.
    /// Bevat de graphical user interface en bepaalde functionaliteiten zoals het detail-scherm en het uitvoeren van de tests.
    /// </summary>
	public class Form1 : Form {
		public static ListView testCaseView;
		public Tester tester = new Tester();
		public Button test;
		private RichTextBox detail;
		public CustomProgressBar progress;
		public NumericUpDown BeginVanaf;
		/// <summary>
		/// Integers gebruikt in de Custom taskmanager.
		/// </summary>
		public static int Processors = 0;
		public static int RealCores = 0;
		public static int VirtualCores = 0;
		/// <summary>
		/// De globale interface-elementen voor extra informatie tijdens het uitvoeren van de testcases
		/// </summary>
		public static RichTextBox ExtraInfo;
		public static RichTextBox[] Consoles;
		public static DataGridView DistanceTable;
		public static CheckBox PauzeerBijFout;
		public static CheckBox VertraagBerichten;
		public static CheckBox GeenGUI;
		public static Button Pauzeer;
		/// <summary>
		/// De globale Form1 instance (singleton-pattern). Hier wordt gebruik van gemaakt in onder anderen de testcases waarin terugkoppeling nodig is.
		/// </summary>
		public static Form1 Instance;

		public Form1(String[] argv) {
			Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
			var wb = new WebClient();
			wb.DownloadStringCompleted += (o, s) => {
				try {
					// The server replies with a plain version number; anything above 14 triggers
					// the message. Parse errors and network failures are swallowed so startup
					// never fails on this check.
					if (s.Error == null && !s.Cancelled && Int32.Parse(s.Result) > 14) {
						MessageBox.Show("Er is een nieuwe versie van CalroVex beschikbaar. Download deze via de concurrency-website.", "Nieuwe versie", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
					}
				} catch { }
			};
			wb.DownloadStringAsync(new Uri("http://courses.example/prak/TJ2v.txt"));
            // A path given on the command line replaces the executable search in ToggleTest.
            if (argv.Length != 0) filename = argv[0];
			// Set before building controls, because test code reaches the form and its static
			// controls through Instance.
			Instance = this;
			// Maak de interface aan.
			FormBorderStyle = FormBorderStyle.Fixed3D;
			ClientSize = new Size(1300, 750);
			// Minimum and maximum equal to the size keep the fixed absolute layout from being
			// resized.
			this.MinimumSize = this.Size;
			this.MaximumSize = this.Size;
			this.MaximizeBox = false;
			this.Text = "CalroVex - P2 Concurrency";
			testCaseView = new ListView();
			testCaseView.Location = new Point(7, 7);
			testCaseView.Size = new Size(586, 300);
			tester.AddGroups(testCaseView);
			testCaseView.View = View.Details;
			testCaseView.GridLines = true;
			testCaseView.FullRowSelect = true;
			testCaseView.Columns.Add("#", 20);
			testCaseView.Columns.Add("Naam", 100);
			testCaseView.Columns.Add("Status", 70);
			testCaseView.Columns.Add("Tijd", 45);
			testCaseView.Columns.Add("Omschrijving", 325);
			testCaseView.SelectedIndexChanged += new EventHandler(SetDetail);
			Controls.Add(testCaseView);
			test = new Button();
			test.Location = new Point(7, 514);
			test.Width = 120;
			test.Height = 30;
			test.Text = "Draai tests";
			test.Click += new EventHandler(ToggleTest);
			Controls.Add(test);
			var laB = new Label();
			laB.Location = new Point(134, 522);
			laB.Text = "Begin vanaf:";
			laB.Width = 70;
			Controls.Add(laB);
			BeginVanaf = new NumericUpDown();
			BeginVanaf.Location = new Point(204, 519);
			BeginVanaf.Width = 40;
			BeginVanaf.Minimum = 1;
			// The upper limit matches the 14 test cases offered as a start point.
			BeginVanaf.Maximum = 14;
			Controls.Add(BeginVanaf);
			progress = new CustomProgressBar();
			progress.Location = new Point(261, 514);
			progress.Width = 332;
			progress.Height = 30;
			Controls.Add(progress);
			detail = new RichTextBox();
			detail.Location = new Point(7, 314);
			detail.Size = new Size(586, 193);
			detail.ReadOnly = true;
			detail.BackColor = Color.White;
			detail.Text = "Hier verschijnt de omschrijving van de testresultaten.\r\n\r\nComputerinformatie:\r\n" + ComputerInfo();
			Controls.Add(detail);

			PauzeerBijFout = new CheckBox {
				Location = new Point(7, 544),
				Text = "Pauzeer tests bij fout",
				Width = 150
			};
			Controls.Add(PauzeerBijFout);

			VertraagBerichten = new CheckBox {
				Location = new Point(157, 544),
				Text = "Vertraag testinvoer",
				Width = 150
			};
			Controls.Add(VertraagBerichten);

			GeenGUI = new CheckBox {
				Location = new Point(307, 544),
				Text = "Toon geen updates",
				Width = 150
			};
			Controls.Add(GeenGUI);

			Pauzeer = new Button {
				Location = new Point(493, 546),
				Text = "Pauzeer tests",
				Width = 100
			};
			Pauzeer.Click += (o, e) => Pauzeer.Text = "Pauzeren...";
			Controls.Add(Pauzeer);

			FormClosing += (o, e) => {
				try {
					Tester.Running = false;
					// Aborting the test thread on close keeps it from touching disposed controls;
					// exceptions are ignored because the thread can be null or already finished.
					Tester.test.Abort();
				} catch { }
			};

			// Maak custom taskmanager
			var tasks = new Panel { AutoScroll = true, Location = new Point(607, 7), Size = new Size(686, 736) };
			Controls.Add(tasks);

			// 17 consoles, one per process 0 to 16, matching the 17 rows and columns of
			// DistanceTable.
			Consoles = new RichTextBox[17];
			for (var i = 1; i < 18; i++) {
				// Two per row: odd i goes to the left column and even i to the right, 148 pixels
				// per row, below the 265-pixel-high distance table area. With i=1, x=0 and y=413;
				// with i=2, x=333 and y=413.
				var loc = (new Point(0, 0)) + new Size(333 * ((i + 1) % 2), 0) + new Size(0, 148 * ((i + 1) / 2)) + new Size(0, 265);
				Consoles[i - 1] = new RichTextBox { Location = loc, BackColor = Color.Black, BorderStyle = BorderStyle.None, Size = new Size(327, 141), ForeColor = Color.White, Font = new Font("Consolas", 9), ReadOnly = true, HideSelection = false, Text = "Proces " + (i - 1) + "\r\n" };
				tasks.Controls.Add(Consoles[i - 1]);
			}
			ExtraInfo = new RichTextBox { Location = new Point(7, 572), Size = new Size(586, 167), BorderStyle = BorderStyle.None, Font = new Font("Consolas", 9), BackColor = Color.White, ReadOnly = true, HideSelection = false };
			Controls.Add(ExtraInfo);
			DistanceTable = new DataGridView { Location = new Point(0, 0), Size = new Size(661, 400), EditMode = DataGridViewEditMode.EditProgrammatically, RowHeadersWidth = 46, AllowUserToAddRows = false };
			for (var i = 0; i <= 16; i++) {
				DistanceTable.Columns.Add(i + "", i + "");
				DistanceTable.Columns[i].Width = 36;
			}
			for (var i = 0; i <= 16; i++) {
				DistanceTable.Rows.Add();
				DistanceTable.Rows[i].HeaderCell.Value = "" + i;
				DistanceTable.Rows[i].HeaderCell.Style.Padding = new Padding(3);
			}
            
			tasks.Controls.Add(DistanceTable);
		}
		
        /// <summary>
        /// Het verzamelen van computerinformatie om het besturingssysteem op te halen waarop de tests draaien.
        /// </summary>
        public string ComputerInfo() { 
			// Defaults if WMI fails: one processor, and the logical processor count used for
			// cores.
			Processors = 1;RealCores=0;VirtualCores = Environment.ProcessorCount;
			try {
                foreach (ManagementObject item in new ManagementObjectSearcher("Select * from Win32_ComputerSystem").Get()) {
                    Processors = Int32.Parse(item["NumberOfProcessors"].ToString());
                }
            } catch { }
			try {
				foreach (ManagementObject item in new ManagementObjectSearcher("Select * from Win32_Processor").Get()) { 
					// Cores are summed over all processor sockets; if any query fails, the logical
					// count is used instead.
					RealCores += Int32.Parse(item["NumberOfCores"].ToString());
				}
			} catch { RealCores = Environment.ProcessorCount; }

			return Environment.OSVersion +" (" +(Environment.Is64BitOperatingSystem ? "x64" : "x86") + ")\r\n.NET version: " +Environment.Version + "\r\n" + RealCores + " physical core(s), " + VirtualCores + " virtual core(s) (hyperthreading), " + Processors + " processor(s)";
		}
		/// <summary>
		/// Het genereren van een csv-file en deze wegschrijven om te uploaden.
		/// </summary>
		public void GenerateReport() {
			var builder = new StringBuilder();
			builder.AppendLine(this.tester.calc.Cijfer());
			builder.AppendLine("Let op: deze berekening is niet het definitieve cijfer. Dit is alleen maar een automatisch gegenereerde score voor het testbare gedeelte, en het staat nog niet vast dat we dit bij de beoordeling gebruiken.");
			builder.AppendLine("");
			builder.AppendLine("------------------------------------");
			builder.AppendLine("");
			builder.Append("Testcase;Status;Tijd;Omschrijving");
			foreach (ListViewItem t in testCaseView.Items)
				builder.Append(String.Format("\r\n{0};{1};{2};{3}", t.SubItems[1].Text, t.SubItems[2].Text, t.SubItems[3].Text, t.SubItems[4].Text));
			builder.Append("\r\n");
			foreach (ListViewItem t in testCaseView.Items) {
				builder.Append("\r\n------------------------------------\r\n");
				builder.Append(String.Format("\r\n{4};{0};{1};{2};{3}", t.SubItems[1].Text, t.SubItems[2].Text, t.SubItems[3].Text, t.SubItems[4].Text, t.SubItems[0].Text));
				// Each item's Tag holds the full test description; a null Tag would throw here.
				builder.Append("\r\n" + t.Tag.ToString().Trim() + "\r\n");
			}

			// Schrijf weg als report.csv
			try {
				// Written relative to the current working directory; a file locked by a
				// spreadsheet makes opening fail and shows the message.
				var w = new IO.StreamWriter("report.csv");
				w.Write(builder.ToString());
				w.Write("\r\n"+ComputerInfo());
				w.Close();
			} catch {
				MessageBox.Show("Kon het bestand report.csv niet openen om het testrapport weg te schrijven. Maak het bestand beschikbaar voor schrijven en probeer opnieuw.", "Fout bij schrijven", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}
        /// <summary>
        /// Na het uitvoeren van de tests moet wanneer precies het testresult aangeklikt wordt de omschrijving worden weergegeven.
        /// </summary>
        public void SetDetail(object o, EventArgs ea) {
			if (testCaseView.SelectedItems.Count < 1) return;
			detail.Text = testCaseView.SelectedItems[0].Tag.ToString().Trim();
		}

		private String filename = null;
        /// <summary>
        /// Zoek het juiste exe-bestand wat gedraaid moet worden en deze toe te kennen aan filename zodat deze uitgevoerd kan worden.
        /// Indien de tests al draaien worden deze afgebroken.
        /// </summary>
		public void ToggleTest(object o, EventArgs ea) {
			if (Tester.Running) {
				Tester.Running = false;
				test.Text = "Draai tests";
				this.Cursor = Cursors.Default;
				detail.Text = "Het testen wordt afgebroken...";
				// The progress bar is filled to show the run is over, before the test thread is
				// aborted.
				progress.Value = 100;
				progress.CustomText = "";
				progress.Style = ProgressBarStyle.Blocks;
				this.Invalidate();
				if (Tester.test != null)
					Tester.test.Abort();
			} else {
                // Testen begint misschien pas bij nieuwe task, dus resetten.
				progress.Value = 0;
				var path = this.filename;
                // A given filename that does not exist stops here without searching elsewhere.
                if (this.filename != null && !IO.File.Exists(filename)) {
					MessageBox.Show("Het bestand '" + filename + "' bestaat niet.", "Bestand niet gevonden", MessageBoxButtons.OK, MessageBoxIcon.Error);
				} else {
					if (path == null && IO.Directory.Exists("./.stack-work/")) {
						// Vind .exe in .stack-work (recursief)
						foreach (var file in IO.Directory.EnumerateFiles("./.stack-work/", "*.exe", IO.SearchOption.AllDirectories))
							if ((path = file) != null)
								break;
					}
					if (path == null)
						path = FindFile("./src/");
					if (path == null) {	// Vind .exe in projectfolder/solutionfolder/src (*/src/)
						foreach (var dir in IO.Directory.EnumerateDirectories("./"))
							if ((path = FindFile(dir + "/src/")) != null)
								break;
					} 
					if (path == null) { // Vind .exe in een submap (*/)
						foreach (var dir in IO.Directory.EnumerateDirectories("./"))
							if ((path = FindFile(dir)) != null)
								break;
					} 
					if (path == null) // Vind een exe in de huidige map (./)
						path = FindFile("./");

					if (path == null || !IO.File.Exists(path)) {
						MessageBox.Show("Kon geen executable vinden. Zorg ervoor dat het programma in dezelfde map staat als je .cs bestanden en dat je eerst hebt gecompileerd (F5 of F6 in visual studio).", "Bestand niet gevonden", MessageBoxButtons.OK, MessageBoxIcon.Error);
					} else {
						// Clear een eventuele vorige exe die nog niet is beeindigd (kan niet draaien door 'file denied')
						KillProcesses(path);
						testCaseView.Items.Clear();
						this.Cursor = Cursors.WaitCursor;
						test.Cursor = Cursors.Default;
						test.Text = "Stop tests";
						detail.Text = "Hier verschijnt de omschrijving van de testresultaten.";
						tester.Run(path);
					}
				}
			}
		}

		private string FindFile(string directory) {
			if (IO.Directory.Exists(directory))
				foreach (var file in IO.Directory.EnumerateFiles(directory, "*.exe"))
					if (!file.EndsWith(".vshost.exe") && !file.EndsWith("CalroVex1.exe") && !file.EndsWith("CalroVex2.exe") && !file.EndsWith("CalroVex3.exe") && !file.EndsWith("CalroVex.exe"))
						return file;
			return null;
		}

        /// <summary>
        /// Indien een exe-bestand om welke reden dan ook nog blijft draaien deze met keihard over alle pids lopen en deze processen
        /// afsluiten.
        /// Handig is dit bijvoorbeeld in geval van vastzittende netwerkdraden op de server (overmatig geflood met onnodige foutmeldingen).
        /// </summary>
        /// <param name="filename">Het pad van het uitvoerbare bestand.</param>
		public void KillProcesses(String filename) {
			try {
				// Paths are compared in lower case because Windows paths are not case-sensitive.
				filename = IO.Path.GetFullPath(filename).ToLower();
				var vshost = filename.Replace(".exe", ".vshost.exe");
				// Query
				var query = new ManagementObjectSearcher("SELECT ExecutablePath, ProcessID FROM Win32_Process");
				// Vergelijk ieder proces met het uitvoerbare bestand
				foreach (ManagementObject manObj in query.Get()) {
					try {
						var pid = manObj["ProcessID"];
						var other = (string)manObj["ExecutablePath"];
						// ExecutablePath is null for processes without access, so they are skipped
						// rather than matched.
						if (other == null) continue; // Soms zijn processen met speciale rechten niet te benaderen
						other = other.ToLower();
						// Error-reporting processes are also killed, since a crash dialog for the
						// student program can keep it alive.
						if (other == filename || other == vshost || other.Contains("werfault.exe"))
							Process.GetProcessById(Int32.Parse(pid.ToString())).Kill();
					} catch { }
				}
			} catch { }
		}
    }
}
