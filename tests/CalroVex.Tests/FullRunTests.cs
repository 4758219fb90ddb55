/*
 * Runs the tests from number 14 through the main window's own controls. It then checks the result
 * list, the detail text of the first row and the report file written at the end.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using CalroVex;
using Xunit;

namespace CalroVex.Tests {
	[Collection("Form")]
	public class FullRunTests {
		readonly FormFixture fixture;

		public FullRunTests(FormFixture fixture) {
			this.fixture = fixture;
		}

		[Fact]
		public void DraaiTestsFromFourteenGivesCorrectRowsDetailsAndReport() {
			var form = fixture.Form;
			// Deleting the file first ensures the report read below was written by this run.
			File.Delete("report.csv");
			// The lambda returns 0 only because OnUi needs a value to return.
			fixture.OnUi(() => { form.BeginVanaf.Value = 14; form.test.PerformClick(); return 0; });
			var timer = Stopwatch.StartNew();
			// The button reads "Draai tests" again once the run has written its report.
			while (fixture.OnUi(() => form.test.Text) != "Draai tests" && timer.Elapsed.TotalMinutes < 15)
				Thread.Sleep(1000);
			// If the 15 minute limit ran out, the run is still going and this assertion fails.
			Assert.False(Tester.Running);

			var rows = fixture.OnUi(() => Form1.testCaseView.Items.Cast<ListViewItem>().Select(item => new[] { item.Text, item.SubItems[1].Text, item.SubItems[2].Text }).ToList());
			var titles = new[] { "Connected", "Standaard", "Random", "2xStandaard", "Lijn-netwerk" };
			// Exactly the five tests 14 to 18 must appear, each possibly on several rows, and each
			// title is matched by its offset from 14.
			Assert.Equal(Enumerable.Range(14, 5).Select(n => n.ToString()), rows.Select(row => row[0]).Distinct());
			Assert.All(rows, row => Assert.Equal(titles[int.Parse(row[0]) - 14], row[1]));
			Assert.All(rows, row => Assert.Equal("Correct", row[2]));

			var detail = fixture.OnUi(() => {
				Form1.testCaseView.Items[0].Selected = true;
				return form.Controls.OfType<RichTextBox>().First().Text;
			});
			Assert.StartsWith("Test 14 - Connected", detail);
			Assert.Contains("start NetChange.exe 55516 55500", detail);

			var report = File.ReadAllLines("report.csv");
			Assert.Equal("Onderdeel;Corrects;Attempts;Punten;Max", report[0]);
			Assert.Contains("std-Berichten;2;2;1;1", report);
			Assert.Contains(report, line => line.StartsWith("Totaal;"));
		}
	}
}
