// Stand-in for the netDxf library, which no package registry here serves. It holds only the members
// that DxfImporter uses, and reads ASCII DXF files: layers, layouts, blocks, points and lines.
// Points and Lines hold the entities of the active layout, which is model space after Load.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

using netDxf.Blocks;
using netDxf.Collections;
using netDxf.Entities;
using netDxf.Objects;
using netDxf.Tables;

namespace netDxf
{
	public struct Vector2
	{
		public double X;
		public double Y;
	}

	public class DxfDocument
	{
		private List<Point> points = new List<Point>();
		private List<Line> lines = new List<Line>();
		public IEnumerable<Point> Points => points.Where(point => point.LayoutName == ActiveLayout);
		public IEnumerable<Line> Lines => lines.Where(line => line.LayoutName == ActiveLayout);
		public ObjectCollection<Block> Blocks = new ObjectCollection<Block>();
		public ObjectCollection<Layer> Layers = new ObjectCollection<Layer>();
		public ObjectCollection<Layout> Layouts = new ObjectCollection<Layout>();
		public string ActiveLayout = Layout.ModelSpaceName;

		// returns the header's $ACADVER value, or null where there is none or the file is a binary DXF
		public static string CheckDxfFileVersion(string file, out bool isBinary)
		{
			return Version(File.ReadAllLines(file), out isBinary);
		}

		public static DxfDocument Load(string file)
		{
			string[] lines = File.ReadAllLines(file);
			// A binary DXF, or a file without $ACADVER, gives null here, unlike netDxf, which also
			// reads binary DXF files.
			if (Version(lines, out _) == null)
			{
				return null;
			}

			// group code and value pairs, one record from each group 0 to the next
			var records = new List<List<(int Code, string Value)>>();
			for (int i = 0; i + 1 < lines.Length; i += 2)
			{
				int code = int.Parse(lines[i]);
				if (code == 0)
				{
					records.Add(new List<(int Code, string Value)>());
				}
				records[records.Count - 1].Add((code, lines[i + 1].Trim()));
			}

			var document = new DxfDocument();
			Block block = null;
			foreach (var record in records)
			{
				string type = record[0].Value;
				if (type == "LAYER")
				{
					document.LayerNamed(Value(record, 2));
				}
				else if (type == "LAYOUT")
				{
					document.Layouts.Items.Add(new Layout { Name = record.Last(pair => pair.Code == 1).Value });
				}
				else if (type == "BLOCK")
				{
					block = new Block { Layer = document.LayerNamed(Value(record, 8)) };
					document.Blocks.Items.Add(block);
				}
				else if (type == "ENDBLK")
				{
					block = null;
				}
				else if (type == "POINT" || type == "LINE")
				{
					// Only POINT and LINE records become entities in this stub; netDxf also reads
					// other entity types, such as circles, arcs and polylines.
					EntityObject entity = type == "POINT"
						? new Point { Position = Position(record, 10) }
						: new Line { StartPoint = Position(record, 10), EndPoint = Position(record, 11) };
					entity.Layer = document.LayerNamed(Value(record, 8));
					entity.LayoutName = Value(record, 410) ?? Layout.ModelSpaceName;
					if (block != null)
						block.Entities.Add(entity);
					else if (entity is Point point)
						document.points.Add(point);
					else
						document.lines.Add((Line)entity);
				}
			}
			return document;
		}

		private static string Version(string[] lines, out bool isBinary)
		{
			isBinary = lines.Length > 0 && lines[0].StartsWith("AutoCAD Binary DXF");
			int index = Array.FindIndex(lines, line => line.Trim() == "$ACADVER");
			return isBinary || index < 0 ? null : lines.ElementAtOrDefault(index + 2)?.Trim();
		}

		private Layer LayerNamed(string name)
		{
			Layer layer = Layers.Items.FirstOrDefault(item => item.Name == name);
			if (layer == null)
			{
				layer = new Layer { Name = name };
				Layers.Items.Add(layer);
			}
			return layer;
		}

		private static string Value(List<(int Code, string Value)> record, int code)
		{
			return record.FirstOrDefault(pair => pair.Code == code).Value;
		}

		/// <summary>
		/// Only X (code) and Y (code + 10) are read, so Z is dropped, unlike netDxf, whose point
		/// and line positions are Vector3 values with a Z.
		/// </summary>
		private static Vector2 Position(List<(int Code, string Value)> record, int code)
		{
			return new Vector2
			{
				X = double.Parse(Value(record, code), CultureInfo.InvariantCulture),
				Y = double.Parse(Value(record, code + 10), CultureInfo.InvariantCulture)
			};
		}
	}
}

namespace netDxf.Collections
{
	public class ObjectCollection<T> : IEnumerable<T>
	{
		public List<T> Items = new List<T>();

		public IEnumerator<T> GetEnumerator()
		{
			return Items.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return Items.GetEnumerator();
		}
	}
}

namespace netDxf.Tables
{
	public class Layer
	{
		public string Name;
	}
}

namespace netDxf.Objects
{
	public class Layout
	{
		public const string ModelSpaceName = "Model";
		public string Name;
	}
}

namespace netDxf.Blocks
{
	public class Block
	{
		public Layer Layer;
		public List<EntityObject> Entities = new List<EntityObject>();
	}
}

namespace netDxf.Entities
{
	public abstract class EntityObject
	{
		public Layer Layer;
		internal string LayoutName;
	}

	public class Point : EntityObject
	{
		public Vector2 Position;
	}

	public class Line : EntityObject
	{
		public Vector2 StartPoint;
		public Vector2 EndPoint;
	}
}
