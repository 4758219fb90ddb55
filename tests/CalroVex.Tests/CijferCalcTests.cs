/*
 * Tests CijferCalc's grading by driving it through Attempt followed by Correct or Incorrect, then
 * reading single rows out of the semicolon-separated table that Cijfer returns. Each test builds
 * its own calculator, so no state is shared between tests.
 */
using System;
using System.Linq;
using CalroVex;
using Xunit;

namespace CalroVex.Tests {
	/// <summary>The grading rules, fed as Tester feeds them: Attempt, then Correct or Incorrect.</summary>
	public class CijferCalcTests {
		/// <summary>
		/// The first corrects attempts succeed and the rest fail, so Feed(calc, "Connect", 3, 1)
		/// gives one Correct and then two Incorrect.
		/// </summary>
		static void Feed(CijferCalc calc, string name, int attempts, int corrects) {
			for (int i = 0; i < attempts; i++) {
				calc.Attempt(name);
				if (i < corrects) calc.Correct(); else calc.Incorrect();
			}
		}

		static string Row(string table, string name) {
			// Single fails unless exactly one line matches, and the trailing semicolon keeps a
			// name from also matching a longer name that begins with it.
			return table.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None).Single(line => line.StartsWith(name + ";"));
		}

		static string Total(double score) {
			// This is formatted with the current culture, as are the fractional expectations
			// below, so both sides use the same decimal separator.
			return String.Format("Totaal;-;-;{0};(van 18)", score);
		}

		[Fact]
		public void AllPartsCorrectWithoutFixedLimitGiveFullPoints() {
			var calc = new CijferCalc { Connected = 0, FixedLimit = false };
			foreach (var name in new[] { "Opstarten", "Connect", "Disconnect", "Berichten", "BerichtNaVerandering", "NetwerkPartitie" }) {
				Feed(calc, name, 1, 1);
				Feed(calc, "std-" + name, 1, 1);
			}
			var table = calc.Cijfer();
			Assert.Equal("std-Opstarten;3;3;4;4", Row(table, "std-Opstarten"));
			Assert.Equal("BovenLimiet;1;1;1;1", Row(table, "BovenLimiet"));
			Assert.DoesNotContain("Fout in de locking", table);
			Assert.Equal(Total(18), Row(table, "Totaal"));
		}

		[Fact]
		public void AttemptsAboveTwiceTheCorrectsGiveHalfPointsAndThePenalty() {
			var calc = new CijferCalc { Connected = 0 };
			Feed(calc, "Connect", 3, 1);
			var table = calc.Cijfer();
			// Three attempts exceed twice the one correct answer, so Connect earns 0.5, the
			// locking row takes 0.5 back and the total comes to 0.
			Assert.Equal(String.Format("Connect;1;3;{0};1", 0.5), Row(table, "Connect"));
			Assert.Equal(String.Format("Fout in de locking;-;-;{0};-", -0.5), Row(table, "Fout in de locking"));
			Assert.Equal("BovenLimiet;0;1;0;1", Row(table, "BovenLimiet"));
			Assert.Equal(Total(0), Row(table, "Totaal"));
		}

		[Fact]
		public void LockingPenaltyIsAtMostTwoAndAtMostThePointsAtRisk() {
			var calc = new CijferCalc { Connected = 0 };
			Feed(calc, "Disconnect", 2, 1);
			Feed(calc, "NetwerkPartitie", 2, 1);
			Feed(calc, "Berichten", 2, 1);
			var table = calc.Cijfer();
			// Three parts that each got one correct and one incorrect answer still cost no more
			// than 2 in all.
			Assert.Equal("Fout in de locking;-;-;-2;-", Row(table, "Fout in de locking"));
			Assert.Equal(Total(1), Row(table, "Totaal"));

			calc = new CijferCalc { Connected = 0 };
			Feed(calc, "BerichtNaVerandering", 2, 1);
			Feed(calc, "Connect", 1, 1);
			Assert.Equal(Total(1), Row(calc.Cijfer(), "Totaal"));
		}

		[Fact]
		public void OpstartenLosesAPointWhileConnectedIsAboveZero() {
			var calc = new CijferCalc();
			Feed(calc, "Opstarten", 1, 1);
			var table = calc.Cijfer();
			Assert.Equal("Opstarten;1;3;3;4", Row(table, "Opstarten"));
			Assert.Equal(Total(3), Row(table, "Totaal"));

			// Cijfer reads Connected on every call, so the same calculator is graded again after
			// each decrement.
			calc.Connected--;
			Assert.Equal("Opstarten;2;3;3;4", Row(calc.Cijfer(), "Opstarten"));
			calc.Connected--;
			Assert.Equal("Opstarten;3;3;4;4", Row(calc.Cijfer(), "Opstarten"));
		}

		[Fact]
		public void CorrectWithoutAnAttemptBeforeItIsIgnored() {
			var calc = new CijferCalc();
			calc.Correct();
			Feed(calc, "Connect", 1, 1);
			// This Correct follows an attempt that was already answered, so, like the first one,
			// it must leave every row unchanged.
			calc.Correct();
			Feed(calc, "Berichten", 1, 0);
			calc.Correct();
			var table = calc.Cijfer();
			Assert.Equal("Connect;1;1;1;1", Row(table, "Connect"));
			Assert.Equal("Berichten;0;1;0;1", Row(table, "Berichten"));
		}
	}
}
