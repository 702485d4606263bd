/*
 * A node as a plain 2D point with public X and Y.
 */
namespace DataModel
{
	public class NodeModel
	{
		public double X;
		public double Y;
	}
}
