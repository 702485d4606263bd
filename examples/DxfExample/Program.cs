/*
 * Command-line demo that imports the DXF file named by the first argument and prints each layer
 * with its element count. It then counts and loads the points and lines of every layer, and prints
 * the nodes and edges that end up in the shared DataManager input. It returns 2 when no argument
 * is given, 1 when the import fails and 0 otherwise.
 */
using System;
using System.Globalization;
using System.Linq;

using CentralDataManager;
using DataModel;
using DxfImport;

using NLog;

namespace DxfExample
{
	internal class Program
	{
		private static int Main(string[] args)
		{
			if (args.Length == 0)
			{
				Console.WriteLine("usage: DxfExample <file.dxf> [scalefactor]");
				return 2;
			}
			LogManager.Setup().LoadConfiguration(config => config.ForLogger().WriteToConsole());

			var importer = new DxfImporter(args[0]);
			if (!importer.IsImportSuccess)
			{
				Console.WriteLine("Could not import " + args[0]);
				return 1;
			}

			foreach (var layer in importer.LayerNames)
			{
				Console.WriteLine($"Layer {layer.Key} '{layer.Value}': {importer.LayerElementCounts[layer.Key]} elements");
			}

			var allLayerIds = importer.LayerNames.Keys.ToList();
			var counts = importer.CountDxfElements(true, true, true, allLayerIds);
			Console.WriteLine($"To import: {counts.Item1} points, {counts.Item2} lines");

			// The optional scale is parsed with the invariant culture, so 0.5 needs a dot in any
			// locale; text that is not a number throws FormatException.
			double scale = args.Length > 1 ? double.Parse(args[1], CultureInfo.InvariantCulture) : 1;
			importer.LoadDxfElements(true, true, true, allLayerIds, true, scale);

			InputModel input = DataManager.Instance.Input;
			foreach (NodeModel node in input.UserNodes)
			{
				Console.WriteLine($"Node ({node.X}, {node.Y})");
			}
			foreach (EdgeModel edge in input.UserEdges)
			{
				Console.WriteLine($"Edge ({edge.StartNode.X}, {edge.StartNode.Y}) - ({edge.EndNode.X}, {edge.EndNode.Y})");
			}
			return 0;
		}
	}
}
