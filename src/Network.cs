/*
 * Builds initial topologies as arrays of neighbour lists: entry i holds the indices linked to node
 * i and each link appears in both lists, as the NetChangeTest constructor demands. It offers a
 * complete graph, a path, two fixed layouts, a graph with no links and a random graph.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CalroVex
{
    class Network
    {
        /// <summary>
        /// Every node lists all others in ascending order; for j above i the index j - 1 closes the
        /// gap left by the node itself. Example N = 3: node 1 gets {0, 2}.
        /// </summary>
        public static int[][] Connected(int N) 
        {
            int[][] res = new int[N][];

            for (int i = 0; i < N; i++)
            {
                res[i] = new int[N-1];
                for (int j = 0; j < N; j++)
                    if ( j > i)
                        res[i][j-1] = j;
                    else if ( i != j)
                        res[i][j] = j;
            }

            return res;
        }

        /// <summary>
        /// A path: inner nodes link to both sides, the two ends to one node each. Example N = 4:
        /// node 0 gets {1}, node 3 gets {2}.
        /// </summary>
        public static int[][] Line(int N) 
        {
            int[][] res = new int[N][];

            for (int i = 1; i < N-1; i++)
                res[i] = new int[] { i-1, i+1 };

            res[0] = new int[] { 1 };
            res[N-1] = new int[] { N-2 };

            return res;
        }

        /// <summary>
        /// Six nodes: 0, 1 and 2 form a triangle, 2 links to 3 and 4, and both of these link to 5.
        /// </summary>
        public static int[][] Standaard = new int[][] { new int[] { 1, 2 },
                                                        new int[] { 0, 2 },
                                                        new int[] { 0, 1, 3, 4 },
                                                        new int[] { 2, 5 },
                                                        new int[] { 2, 5 },
                                                        new int[] { 3, 4 } };

        /// <summary>
        /// The same layout twice, nodes 6 to 11 repeating 0 to 5 with no link between the halves,
        /// so the network starts partitioned.
        /// </summary>
        public static int[][] StandaardPlus = new int[][] { new int[] { 1, 2 },
                                                        new int[] { 0, 2 },
                                                        new int[] { 0, 1, 3, 4 },
                                                        new int[] { 2, 5 },
                                                        new int[] { 2, 5 },
                                                        new int[] { 3, 4 },
                                                        new int[] { 7, 8 },
                                                        new int[] { 6, 8 },
                                                        new int[] { 6, 7, 9, 10 },
                                                        new int[] { 8, 11 },
                                                        new int[] { 8, 11 },
                                                        new int[] { 9, 10 } };

        /// <summary>
        /// Every node has an empty neighbour list.
        /// </summary>
        public static int[][] Disconnected(int N)
        {
            int[][] res = new int[N][];

            for (int i = 0; i < N; i++)
                res[i] = new int[0];

            return res;
        }

        /// <summary>
        /// Each pair i &lt; j is drawn once with probability prob and, when chosen, added to both
        /// lists.
        /// </summary>
        public static int[][] Random(int N, double prob)
        {
            List<int>[] netwerk = new List<int>[N];

            for (int i = 0; i < N; i++)
                netwerk[i] = new List<int>();

            for (int i = 0; i < N; i++)
            {
                for (int j = i+1; j < N; j++)
                    if (Tester.Rand.NextDouble() < prob)
                    {
                        netwerk[i].Add(j);
                        netwerk[j].Add(i);
                    }
            }

            int[][] res = new int[N][];

            for (int i = 0; i < N; i++)
                res[i] = netwerk[i].ToArray();

            return res;
        }
    }
}
