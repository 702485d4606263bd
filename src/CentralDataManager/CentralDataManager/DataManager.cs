/*
 * Process-wide single instance holding the shared InputModel that imports fill.
 */
using DataModel;

namespace CentralDataManager
{
	public class DataManager
	{
		public static readonly DataManager Instance = new DataManager();

		public InputModel Input = new InputModel();

		private DataManager()
		{
		}
	}
}
