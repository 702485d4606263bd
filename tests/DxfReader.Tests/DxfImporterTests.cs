/*
 * xUnit tests for DxfImporter, run against sample.dxf in the test output folder and against a copy
 * with one layout fewer that the static constructor writes before any test runs. Each test gets a
 * new instance, and its constructor empties the DataManager singleton's lists because every import
 * adds to that shared state. Imported reads that state back into one string, so a single assertion
 * checks both the coordinates and how the edges link the nodes. The theories expect identical
 * results for both files, so removing a layout must not change what is counted or imported.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using CentralDataManager;
using DataModel;
using DxfImport;

using NLog;
using NLog.Targets;
using Xunit;

namespace DxfReader.Tests
{
	public class DxfImporterTests
	{
		private static readonly string Sample = Path.Combine(AppContext.BaseDirectory, "sample.dxf");
		private const string TwoLayouts = "two-layouts.dxf";
		private static readonly List<int> AllLayers = new List<int> { 0, 1, 2 };
		private static readonly List<int> PipesLayer = new List<int> { 2 };

		// the sample drawing without its last paper layout
		static DxfImporterTests()
		{
			// Replace only matches LF line endings with two-space group codes; if sample.dxf is
			// written any other way, nothing is removed and the copy equals the sample.
			File.WriteAllText(Path.Combine(AppContext.BaseDirectory, TwoLayouts), File.ReadAllText(Sample).Replace("  0\nLAYOUT\n  1\nLayout2\n", ""));
		}

		public DxfImporterTests()
		{
			DataManager.Instance.Input.UserNodes.Clear();
			DataManager.Instance.Input.UserEdges.Clear();
		}

		// the imported nodes, then each edge as the indices of its start and end node
		private static string Imported()
		{
			InputModel input = DataManager.Instance.Input;
			// IndexOf compares NodeModel objects by reference, so an edge whose node object is not
			// in UserNodes shows up as -1.
			return string.Join(" ", input.UserNodes.Select(node => $"({node.X},{node.Y})")) + " | "
				+ string.Join(" ", input.UserEdges.Select(edge => $"{input.UserNodes.IndexOf(edge.StartNode)}-{input.UserNodes.IndexOf(edge.EndNode)}"));
		}

		[Fact]
		public void OpensDrawingWithLayerNamesAndCounts()
		{
			var importer = new DxfImporter(Sample);

			Assert.True(importer.IsImportSuccess);
			Assert.Equal(Sample, importer.FileName);
			Assert.Equal(new[] { "0", "Walls", "Pipes" }, importer.LayerNames.Values);
			Assert.Equal(new[] { 0, 3, 2 }, importer.LayerElementCounts.Values);
		}

		[Fact]
		public void MissingFileOrNoDxfFailsAndLogs()
		{
			var target = new MemoryTarget();
			// This replaces the global NLog configuration, so logging in tests that run later also
			// goes to this memory target.
			LogManager.Setup().LoadConfiguration(config => config.ForLogger().WriteTo(target));
			string noDxf = Path.GetTempFileName();
			File.WriteAllText(noDxf, "no drawing here\n");

			Assert.False(new DxfImporter("missing.dxf").IsImportSuccess);
			Assert.False(new DxfImporter(noDxf).IsImportSuccess);
			Assert.Contains(target.Logs, log => log.Contains("FileNotFoundException"));
			Assert.Contains(target.Logs, log => log.Contains(noDxf));
			File.Delete(noDxf);
		}

		[Fact]
		public void UpdateLayerCountsIncludesBlocksAndLeavesOutPoints()
		{
			var importer = new DxfImporter(Sample);

			importer.UpdateLayerCounts(true, false, true);

			// Compared with the 0, 3, 2 after opening, leaving out points lowers Walls from 3 to
			// 2, while Pipes stays at 2.
			Assert.Equal(new[] { 0, 2, 2 }, importer.LayerElementCounts.Values);
		}

		[Theory]
		[InlineData("sample.dxf")]
		[InlineData(TwoLayouts)]
		public void CountsPointsAndLinesOnAllLayersWithBlocks(string file)
		{
			var importer = new DxfImporter(Path.Combine(AppContext.BaseDirectory, file));

			Assert.Equal(Tuple.Create(3, 4), importer.CountDxfElements(true, true, true, AllLayers));
		}

		[Theory]
		[InlineData("sample.dxf")]
		[InlineData(TwoLayouts)]
		public void ImportsMergedNodesAndEdgesMovedToCenterAndScaled(string file)
		{
			new DxfImporter(Path.Combine(AppContext.BaseDirectory, file)).LoadDxfElements(true, true, true, AllLayers, true, 2);

			Assert.Equal("(30,10) (14,20) (0,0) (10,10) (14,31) (2,0) | 3-0 1-4 2-5", Imported());
		}

		[Fact]
		public void ChosenLayerWithoutBlocksCountsAndImportsOnlyItsOwnElements()
		{
			var importer = new DxfImporter(Sample);

			// The flags stand for blocks, points and lines: switching off one kind removes just
			// its count, giving (0,1) or (1,0) from (1,1).
			Assert.Equal(Tuple.Create(1, 1), importer.CountDxfElements(false, true, true, PipesLayer));
			Assert.Equal(Tuple.Create(0, 1), importer.CountDxfElements(false, false, true, PipesLayer));
			Assert.Equal(Tuple.Create(1, 0), importer.CountDxfElements(false, true, false, PipesLayer));
			importer.LoadDxfElements(false, true, true, PipesLayer, false, 2);

			Assert.Equal("(24,30) (24,41) | 0-1", Imported());
		}
	}
}
