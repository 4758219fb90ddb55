/*
 * Starts real node processes for a network through NetChangeTest and feeds it output lines by
 * hand, to check how routing tables, message routes and crashes are judged. WithNetwork sets the
 * static Tester state a run needs. It always aborts the processes and clears Running, even when a
 * check throws, so the next test starts clean.
 */
using System;
using System.Linq;
using CalroVex;
using Xunit;

namespace CalroVex.Tests {
	/// <summary>The checks a run rests on, through NetChangeTest on the stand-in's processes; the
	/// collection's main window is what Form1.Instance points at.</summary>
	[Collection("Form")]
	public class NetChangeTestTests {
		static void WithNetwork(int[][] network, Action<NetChangeTest> check) {
			Tester.currentfile = FormFixture.NodeProgram;
			Tester.Running = true;
			var test = new NetChangeTest(network);
			try {
				test.StartupCheck(40000);
				check(test);
			} finally {
				test.Abort();
				Tester.Running = false;
			}
		}

		[Fact]
		public void CheckRoutingTablesRejectsAWrongDistanceAndAfterRAllAWrongNextHop() {
			WithNetwork(Network.Standaard, test => {
				// HandleMessage takes the line as output of process 0, so that node's table now
				// claims a wrong distance.
				test.HandleMessage(0, "Distance to 55505 is now 4 via 55502");
				Assert.False(test.CheckRoutingTables(false));
				test.HandleMessage(0, "Distance to 55505 is now 3 via 55502");
				Assert.True(test.CheckRoutingTables(false));
				// StartupCheck ends with RAll, so next hops are checked too.
				test.HandleMessage(0, "55505 3 55501");
				Assert.False(test.CheckRoutingTables(false));
			});
		}

		[Fact]
		public void CheckRouteRejectsAHopBetweenNodesThatAreNotLinkedAndALoop() {
			WithNetwork(Network.Standaard, test => {
				Assert.True(test.BerichtCheck(0, 5));
				test.HandleMessage(1, "Message for 55505 is forwarded to 55505");
				Assert.False(test.CheckRoute(5, 0, true));
				Assert.Contains("daar is geen (directe) verbinding tussen", test.Extra.ToString());

				// Bounced between 55503 and 55505, neither of them next to the sender 55500.
				for (int i = 0; i < test.N; i++)
					test.LastForwardedTo[i] = -1;
				test.HandleMessage(3, "Message for 55505 is forwarded to 55505");
				test.HandleMessage(5, "Message for 55505 is forwarded to 55503");
				Assert.False(test.CheckRoute(5, 0, true));
				Assert.Contains("in een lus rondgestuurd", test.Extra.ToString());
			});
		}

		[Fact]
		public void ANetworkWithMoreNodesThanConsolesStartsAndCarriesMessages() {
			// A message between node 18 and node 0 must cross all 18 links of the line.
			WithNetwork(Network.Line(19), test => Assert.True(test.BerichtCheck(18, 0)));
		}

		[Fact]
		public void ALineOnStderrEndsTheStepAsError() {
			WithNetwork(Network.Standaard, test => {
				test.HandleError(2, "Unhandled Exception");
				// The stderr line makes the wait throw, and the crash also stops every process.
				Assert.Throws<RunErrorException>(() => test.WaitForIdle(10000, 1000));
				Assert.Contains("Process 55502 gercasht met foutmelding:Unhandled Exception", test.Error);
				Assert.True(test.Instances.All(process => process.HasExited));
			});
		}
	}
}
