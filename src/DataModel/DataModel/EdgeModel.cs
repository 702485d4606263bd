/*
 * An edge, given as references to its start and end node objects.
 */
namespace DataModel
{
	public class EdgeModel
	{
		public NodeModel StartNode;
		public NodeModel EndNode;
	}
}
