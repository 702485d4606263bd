/*
 * Mutable lists of nodes, and of edges that refer to those node objects.
 */
using System.Collections.Generic;

namespace DataModel
{
	public class InputModel
	{
		public List<NodeModel> UserNodes = new List<NodeModel>();
		public List<EdgeModel> UserEdges = new List<EdgeModel>();
	}
}
