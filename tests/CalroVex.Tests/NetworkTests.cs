/*
 * Checks that every network generator gives neighbour lists with no link from a node to itself,
 * where each link is listed from both ends.
 */
using System;
using CalroVex;
using Xunit;

namespace CalroVex.Tests {
	public class NetworkTests {
		[Fact]
		public void GeneratorsGiveListsThatTheSymmetryRuleAccepts() {
			// A fixed seed makes the Random network the same on each run.
			Tester.Rand = new Random(1);
			var networks = new[] { Network.Connected(17), Network.Line(15), Network.Standaard, Network.StandaardPlus, Network.Random(9, 0.6) };
			foreach (var network in networks)
				for (int i = 0; i < network.Length; i++)
					foreach (int j in network[i]) {
						Assert.NotEqual(i, j);
						Assert.Contains(i, network[j]);
					}
			Assert.All(networks[0], neighbours => Assert.Equal(16, neighbours.Length));
			Assert.Equal(new[] { 13 }, networks[1][14]);
		}
	}
}
