/*
 * Holds a list of suggestion nodes together with a Start and a Length, and copies and compares
 * them node by node in list order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Solrivik
{
	public class ChordSuggestion
	{
		public volatile List<SuggestionNode> Nodes = new List<SuggestionNode>();
		public volatile int Start;
		public volatile int Length;

		public void SetInitialValue()
		{
			// Start -1 with Length 0 is the reset state.
			Start = -1;
			Length = 0;
			Nodes.Clear();
		}


		public ChordSuggestion Clone()
		{
			var clone = new ChordSuggestion();
			clone.Start = Start;
			clone.Length = Length;
			foreach (var node in Nodes)
				clone.Nodes.Add(node.Clone());
			return clone;
		}

		public override bool Equals(object obj)
		{
			if (this == obj)
				return true;

			var other = obj as ChordSuggestion;
			if (other == null)
				return false;

			if (other.Start == Start && other.Length == Length && other.Nodes.Count == Nodes.Count)
			{
				for (int i = 0; i < other.Nodes.Count; i++)
				{
					if (!other.Nodes[i].Equals(Nodes[i])) return false;
				}
				return true;
			}
			return false;
		}

		public override int GetHashCode()
		{
			// A constant hash stays consistent with Equals, though every instance lands in the
			// same hash bucket.
			return 0;
		}
	}
}
