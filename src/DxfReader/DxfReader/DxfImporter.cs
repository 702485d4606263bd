/*
 * Reads a DXF drawing with netDxf and turns the points and lines on chosen layers into nodes and
 * edges in the shared DataManager input. The constructor loads the file, numbers the layers and
 * counts elements per layer, and callers pick layer ids from LayerNames. They can then call
 * CountDxfElements to preview totals and LoadDxfElements to write into UserNodes and UserEdges.
 * Coordinates are shifted by an offset and multiplied by a scale factor, both held in fields that
 * LoadDxfElements sets before any node is created. Nodes with equal transformed coordinates, and
 * edges with the same start and end node, are reused rather than added again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

using CentralDataManager;
using DataModel;

using netDxf;
using netDxf.Blocks;
using netDxf.Entities;
using netDxf.Objects;
using netDxf.Collections;
using netDxf.Tables;


using NLog;

namespace DxfImport
{
	public class DxfImporter
	{
		private DxfDocument dxfDoc;
		/// <summary>
		/// Keys are positions in the enumeration order of dxfDoc.Layers.Items, shared with
		/// LayerNames and LayerElementCounts; every layer id passed to the public methods must be
		/// one of these keys.
		/// </summary>
		private Dictionary<int, Layer> idLayerMap;

		public string FileName;
		public Dictionary<int, string> LayerNames;
		public Dictionary<int, int> LayerElementCounts;

		/// <summary>
		/// Subtracted from raw coordinates before scaling in NodeAtPosition; they stay zero unless
		/// moveToCenter runs CalculateOffset, and otherwise keep their last computed value.
		/// </summary>
		private double xOffset = 0;
		private double yOffset = 0;

		/// <summary>
		/// When false, dxfDoc is null and the layer maps are unset, so the other public methods
		/// cannot be used.
		/// </summary>
		public bool IsImportSuccess;

		private double scaleFactor = 1;

		public DxfImporter(string filename)
		{
			IsImportSuccess = false;
			try
			{
				bool isBinary;
				// An exception from either call is logged and leaves dxfDoc null, which the check
				// below turns into a failed import.
				DxfDocument.CheckDxfFileVersion(filename, out isBinary);
				dxfDoc = DxfDocument.Load(filename);
			}
			catch (Exception e)
			{
				logger.Error(e, "Error during dxf import");
			}

			if (dxfDoc == null)
			{
				logger.Error("Error during dxf import: {0} is no readable dxf file", filename);
				IsImportSuccess = false;
				return;
			}

			FileName = filename;

			LoadLayers();

			// The initial counts include points and lines but leave out block contents.
			UpdateLayerCounts(false, true, true);

			IsImportSuccess = true;
		}

		/// <summary>
		/// Rebuilds the count for every layer by scanning all points and lines once per layer.
		/// Example: a layer holding 3 points and 2 lines gets 3 with includePoints true and
		/// includeLines false.
		/// </summary>
		public void UpdateLayerCounts(bool includeBlocks, bool includePoints, bool includeLines)
		{
			if (LayerElementCounts == null)
				LayerElementCounts = new Dictionary<int, int>();

			// Clearing keeps the same dictionary instance, so a caller holding a reference sees
			// the new counts.
			LayerElementCounts.Clear();
			foreach (var idLayerMapEntry in idLayerMap)
			{
				Layer layer = idLayerMapEntry.Value;
				int id = idLayerMapEntry.Key;

				int count = 0;
				if (includePoints)
				{
					foreach (Point point in dxfDoc.Points)
					{
						if (point.Layer == layer)
							count++;
					}
				}

				if (includeLines)
				{
					foreach (Line line in dxfDoc.Lines)
					{
						if (line.Layer == layer)
							count++;
					}
				}

				if (includeBlocks)
				{
					foreach (Block block in dxfDoc.Blocks)
					{
						// Block contents count toward the block's own layer, whatever layer each
						// entity inside it has.
						if (block.Layer == layer)
						{
							foreach (EntityObject entity in block.Entities)
							{
								if ((entity is Point && includePoints)
									|| (entity is Line && includeLines))
								{
									count++;
								}
							}
						}
					}
				}

				LayerElementCounts.Add(id, count);
			}
		}

		private void LoadLayers()
		{
			idLayerMap = new Dictionary<int, Layer>();
			LayerNames = new Dictionary<int, string>();

			int layerIndex = 0;

			foreach (Layer layer in dxfDoc.Layers.Items)
			{
				idLayerMap.Add(layerIndex, layer);
				LayerNames.Add(layerIndex, layer.Name);
				layerIndex++;
			}
		}

		/// <summary>
		/// Has the same effect as LoadLayers followed by UpdateLayerCounts(includeBlocks, true,
		/// true), but does both in one pass over the layers.
		/// </summary>
		private void LoadLayersAndCount(bool includeBlocks)
		{
			idLayerMap = new Dictionary<int, Layer>();
			LayerNames = new Dictionary<int, string>();
			LayerElementCounts = new Dictionary<int, int>();

			int layerIndex = 0;
			foreach (Layer layer in dxfDoc.Layers.Items)
			{
				idLayerMap.Add(layerIndex, layer);

				int count = 0;
				foreach (Point point in dxfDoc.Points)
				{
					if (point.Layer == layer)
						count++;
				}
				foreach (Line line in dxfDoc.Lines)
				{
					if (line.Layer == layer)
						count++;
				}

				if (includeBlocks)
				{
					foreach (Block block in dxfDoc.Blocks)
					{
						if (block.Layer == layer)
						{
							foreach (EntityObject entity in block.Entities)
							{
								if (entity is Point || entity is Line)
								{
									count++;
								}
							}
						}
					}
				}

				LayerNames.Add(layerIndex, layer.Name);
				LayerElementCounts.Add(layerIndex, count);

				layerIndex++;
			}
		}

		/// <summary>
		/// Returns (points, lines) using the same layer and block filters as loading. It counts raw
		/// entities, so it can exceed what loading adds: two lines sharing an endpoint count as 2
		/// lines but create only 3 nodes.
		/// </summary>
		public Tuple<int, int> CountDxfElements(bool includeBlocks, bool loadPoints, bool loadLines, List<int> layerIds)
		{
			int nodeCount = loadPoints ? CountPoints(includeBlocks, layerIds) : 0;
			int edgeCount = loadLines ? CountLines(includeBlocks, layerIds) : 0;

			return new Tuple<int, int>(nodeCount, edgeCount);
		}

		public void LoadDxfElements(bool includeBlocks, bool loadPoints, bool loadLines, List<int>
			layerIds, bool moveToCenter, double scalefactor)
		{
			// Set before CalculateOffset and the loads, because NodeAtPosition reads scaleFactor
			// and the offsets for every node it creates.
			scaleFactor = scalefactor;

			if (moveToCenter)
			{
				CalculateOffset(includeBlocks, loadPoints, loadLines, layerIds);
			}

			if (loadPoints)
			{
				LoadPoints(includeBlocks, layerIds);
			}

			if (loadLines)
			{
				LoadLines(includeBlocks, layerIds);
			}
		}

		/// <summary>
		/// Takes the smallest X and Y over the selected geometry, so that corner moves to the
		/// origin. Example: point (5,3) and line (2,8)-(7,1) give offset (2,1), and the point
		/// becomes (3,2) before scaling. If nothing matches, both stay double.MaxValue, but then
		/// the loads create no nodes.
		/// </summary>
		private void CalculateOffset(bool includeBlocks, bool loadPoints, bool loadLines, List<int> layerIds)
		{
			double minX = double.MaxValue;
			double minY = double.MaxValue;

			List<Layer> loadLayers = LayersFromIds(layerIds);

			if (loadPoints)
			{
				foreach (Point point in dxfDoc.Points)
				{
					if (loadLayers.Contains(point.Layer))
					{
						minX = Math.Min(minX, point.Position.X);
						minY = Math.Min(minY, point.Position.Y);
                    }
				}
			}

			if (loadLines)
			{
				foreach (Line line in dxfDoc.Lines)
				{
					if (loadLayers.Contains(line.Layer))
					{
						minX = Math.Min(minX, line.StartPoint.X);
						minY = Math.Min(minY, line.StartPoint.Y);
						minX = Math.Min(minX, line.EndPoint.X);
						minY = Math.Min(minY, line.EndPoint.Y);
					}
				}
			}

			if (includeBlocks)
			{
				foreach (Block block in dxfDoc.Blocks)
				{
					if (loadLayers.Contains(block.Layer))
					{
						foreach (EntityObject entity in block.Entities)
						{
							if (loadPoints && entity is Point)
							{
								minX = Math.Min(minX, (entity as Point).Position.X);
								minY = Math.Min(minY, (entity as Point).Position.Y);
							}
							if (loadLines && entity is Line)
							{
								minX = Math.Min(minX, (entity as Line).StartPoint.X);
								minY = Math.Min(minY, (entity as Line).StartPoint.Y);
								minX = Math.Min(minX, (entity as Line).EndPoint.X);
								minY = Math.Min(minY, (entity as Line).EndPoint.Y);
							}
						}
					}
				}
			}

			xOffset = minX;
			yOffset = minY;
		}

		private void LoadPoints(bool includeBlocks, List<int> layerIds)
		{
			// activate all layouts so entities can be handled normally, handling workaround ('object reference not set to an instance'-bug, see netDxf documentation)
			List<Layout> layouts = dxfDoc.Layouts.Items.ToList();
			foreach (Layout layout in layouts)
			{
				dxfDoc.ActiveLayout = layout.Name;
			}
			dxfDoc.ActiveLayout = Layout.ModelSpaceName;

			List<Layer> loadLayers = LayersFromIds(layerIds);

			foreach (Point point in dxfDoc.Points)
			{
				if (loadLayers.Contains(point.Layer))
				{
					NodeAtPosition(point.Position.X, point.Position.Y);
				}
			}
			if (!includeBlocks)
			{
				return;
			}
			// Unlike the block branch in UpdateLayerCounts, this iterates Blocks.Items.
			foreach (Block block in dxfDoc.Blocks.Items)
			{
				if (loadLayers.Contains(block.Layer))
				{
					foreach (EntityObject entity in block.Entities)
					{
						if (entity is Point)
						{
							Point point = (Point)entity;
							// Block points use the coordinates stored in the block definition,
							// with no insertion transform applied.
							NodeAtPosition(point.Position.X, point.Position.Y);
						}
					}
				}
			}
		}

		private void LoadLines(bool includeBlocks, List<int> layerIds)
		{
			List<Layer> loadLayers = LayersFromIds(layerIds);

			foreach (Line line in dxfDoc.Lines)
			{
				if (loadLayers.Contains(line.Layer))
				{
					// Endpoints go through NodeAtPosition, so lines that meet at an exact shared
					// coordinate share one node.
					var nodeStart = NodeAtPosition(line.StartPoint.X, line.StartPoint.Y);
					var nodeEnd = NodeAtPosition(line.EndPoint.X, line.EndPoint.Y);

					EdgeWithPoints(nodeStart, nodeEnd);
				}
			}

			if (!includeBlocks)
			{
				return;
			}

			foreach (Block block in dxfDoc.Blocks.Items)
			{
				if (loadLayers.Contains(block.Layer))
				{
					foreach (EntityObject entity in block.Entities)
					{
						if (entity is Line)
						{
							Line line = (Line)entity;
							var nodeStart = NodeAtPosition(line.StartPoint.X, line.StartPoint.Y);
							var nodeEnd = NodeAtPosition(line.EndPoint.X, line.EndPoint.Y);

							EdgeWithPoints(nodeStart, nodeEnd);
						}
					}
				}
			}
		}

		/// <summary>
		/// Repeats the layout activation from LoadPoints so counting works even when it is called
		/// before any load.
		/// </summary>
		private int CountPoints(bool includeBlocks, List<int> layerIds)
		{
			int pointCount = 0;
			// activate all layouts so entities can be handled normally, handling workaround ('object reference not set to an instance'-bug, see netDxf documentation)
			List<Layout> layouts = dxfDoc.Layouts.Items.ToList();
			foreach (Layout layout in layouts)
			{
				dxfDoc.ActiveLayout = layout.Name;
			}
			dxfDoc.ActiveLayout = Layout.ModelSpaceName;

			List<Layer> loadLayers = LayersFromIds(layerIds);


			foreach (Point point in dxfDoc.Points)
			{
				if (loadLayers.Contains(point.Layer))
				{
					pointCount++;
				}
			}
			if (!includeBlocks)
			{
				return pointCount;
			}
			foreach (Block block in dxfDoc.Blocks.Items)
			{
				if (loadLayers.Contains(block.Layer))
				{
					foreach (EntityObject entity in block.Entities)
					{
						if (entity is Point)
						{
							pointCount++;
						}
					}
				}
			}
			return pointCount;
		}

		private int CountLines(bool includeBlocks, List<int> layerIds)
		{
			int lineCount = 0;

			List<Layer> loadLayers = LayersFromIds(layerIds);

			foreach (Line line in dxfDoc.Lines)
			{
				if (loadLayers.Contains(line.Layer))
				{
					lineCount++;
				}
			}

			if (!includeBlocks)
			{
				return lineCount;
			}

			foreach (Block block in dxfDoc.Blocks.Items)
			{
				if (loadLayers.Contains(block.Layer))
				{
					foreach (EntityObject entity in block.Entities)
					{
						if (entity is Line)
						{
							lineCount++;
						}
					}
				}
			}
			return lineCount;
		}

		/// <summary>
		/// Transforms first and then compares with exact double equality. Example: x=12, xOffset=2,
		/// scaleFactor=0.5 gives 5. It searches linearly through every existing user node,
		/// including ones that were not created by this importer.
		/// </summary>
		private NodeModel NodeAtPosition(double x, double y)
		{
			x = (x - xOffset) * scaleFactor;
			y = (y - yOffset) * scaleFactor;

			foreach (NodeModel node in DataManager.Instance.Input.UserNodes)
			{
				if (node.X == x && node.Y == y)
				{
					return node;
				}
			}
			var newNode = new NodeModel();
			newNode.X = x;
			newNode.Y = y;
			DataManager.Instance.Input.UserNodes.Add(newNode);
			return newNode;
		}

		/// <summary>
		/// Matches by node reference and direction, so A→B and B→A are stored as two separate
		/// edges.
		/// </summary>
		private EdgeModel EdgeWithPoints(NodeModel startNode, NodeModel endNode)
		{
			foreach (EdgeModel edge in DataManager.Instance.Input.UserEdges)
			{
				if (edge.StartNode == startNode && edge.EndNode == endNode)
				{
					return edge;
				}
			}
			var newEdge = new EdgeModel();
			newEdge.StartNode = startNode;
			newEdge.EndNode = endNode;

			DataManager.Instance.Input.UserEdges.Add(newEdge);

			return newEdge;
		}

		private List<Layer> LayersFromIds(List<int> layerIds)
		{
			List<Layer> loadLayers = new List<Layer>();
			foreach (int layerid in layerIds)
			{
				// An id that is not a key throws KeyNotFoundException. Duplicate ids only add the
				// same layer twice, and Contains on this list is a linear search.
				loadLayers.Add(idLayerMap[layerid]);
			}
			return loadLayers;
		}

		private static Logger logger = LogManager.GetCurrentClassLogger();
	}
}
