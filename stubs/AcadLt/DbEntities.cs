// Part of a plain stand-in for AutoCAD LT 2027 (not Autodesk code): the entities a drawing holds and their geometry.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// Imitates AutoCAD's drawing entities with plain geometry. Each entity draws itself through
    /// Emit into a DrawSink, which collects point paths and text boxes stamped with the resolved
    /// layer and colour. Extents, viewport contents and block inserts are all worked out from those
    /// collected pieces rather than from AutoCAD's graphics system.
    /// </summary>
    public enum TextHorizontalMode { TextLeft = 0, TextCenter = 1, TextRight = 2, TextAlign = 3, TextMid = 4, TextFit = 5 }
    public enum TextVerticalMode { TextBase = 0, TextBottom = 1, TextVerticalMid = 2, TextTop = 3 }

    public abstract class Entity : DBObject
    {
        private string _layer = "0";

        public string Layer
        {
            get { return _layer; }
            // A null or empty name gives layer 0, and any other name is kept as given whether or
            // not such a layer exists; AutoCAD rejects a layer name that is missing from the layer
            // table.
            set { _layer = string.IsNullOrEmpty(value) ? "0" : value; }
        }

        /// <summary>ACI colour: 0 ByBlock, 1..255, 256 ByLayer.</summary>
        public int ColorIndex { get; set; } = 256;
        public bool Visible { get; set; } = true;

        /// <summary>Box of the entity's geometry; throws when it has none.</summary>
        public Extents3d GeometricExtents
        {
            get
            {
                // Extents come from the drawn pieces with visibility and layer state ignored. Text
                // is measured by the EstimatedWidth guess, not by its font as in AutoCAD.
                var sink = new AcadLt.DrawSink(Database, false, false);
                DrawInto(sink, Matrix3d.Identity);
                var ext = sink.Extents();
                if (ext == null) throw new InvalidOperationException("eInvalidExtents");
                return ext.Value;
            }
        }

        /// <summary>Stands in for the COM wrapper: the entity itself (its public properties are what
        /// late-bound callers see).</summary>
        public virtual object AcadObject => this;

        /// <summary>Draws this entity (resolving layer 0 / ByBlock against the enclosing insert).</summary>
        internal void DrawInto(AcadLt.DrawSink sink, Matrix3d xf)
        {
            string layer = Layer == "0" && sink.BlockLayer != null ? sink.BlockLayer : Layer;
            if (sink.Filter && (!Visible || !sink.LayerShown(layer, this is BlockReference))) return;
            int color = ColorIndex == 256 ? sink.LayerColor(layer) : ColorIndex == 0 ? sink.BlockColor : ColorIndex;
            string oldLayer = sink.Layer;
            int oldColor = sink.Color;
            sink.Layer = layer;
            sink.Color = color;
            Emit(sink, xf);
            sink.Layer = oldLayer;
            sink.Color = oldColor;
        }

        internal abstract void Emit(AcadLt.DrawSink sink, Matrix3d xf);
    }

    public class Line : Entity
    {
        public Line()
        {
        }

        public Line(Point3d start, Point3d end)
        {
            StartPoint = start;
            EndPoint = end;
        }

        public Point3d StartPoint { get; set; }
        public Point3d EndPoint { get; set; }

        internal override void Emit(AcadLt.DrawSink sink, Matrix3d xf)
        {
            sink.Path(new[] { StartPoint.TransformBy(xf), EndPoint.TransformBy(xf) }, false, 0);
        }
    }

    /// <summary>Lightweight polyline: 2D vertices with bulges at an elevation.</summary>
    public class Polyline : Entity
    {
        private readonly List<Point2d> _points = new List<Point2d>();
        private readonly List<double> _bulges = new List<double>();
        private readonly List<double> _widths = new List<double>();

        public bool Closed { get; set; }
        public double Elevation { get; set; }
        public int NumberOfVertices => _points.Count;

        public void AddVertexAt(int index, Point2d pt, double bulge, double startWidth, double endWidth)
        {
            AssertWrite();
            _points.Insert(index, pt);
            _bulges.Insert(index, bulge);
            // Only the larger of the two widths is kept, and Emit draws the whole polyline at its
            // widest vertex width. AutoCAD keeps a separate start and end width for each vertex.
            _widths.Insert(index, Math.Max(startWidth, endWidth));
        }

        public double GetBulgeAt(int index) => _bulges[index];
        public Point2d GetPoint2dAt(int index) => _points[index];
        public Point3d GetPoint3dAt(int index) => new Point3d(_points[index].X, _points[index].Y, Elevation);
        internal override string ClassName => "AcDbPolyline";

        internal override void Emit(AcadLt.DrawSink sink, Matrix3d xf)
        {
            var pts = new List<Point3d>();
            for (int i = 0; i < _points.Count; i++) pts.Add(GetPoint3dAt(i));
            double width = 0;
            foreach (var w in _widths) width = Math.Max(width, w);
            sink.Path(AcadLt.DrawSink.Arcs(pts, _bulges, Closed, xf), Closed, width);
        }
    }

    /// <summary>Old-style 2D polyline; its vertices are separate Vertex2d objects.</summary>
    public class Polyline2d : Entity, IEnumerable<ObjectId>
    {
        private readonly List<Vertex2d> _vertices = new List<Vertex2d>();

        public bool Closed { get; set; }

        public ObjectId AppendVertex(Vertex2d vertex)
        {
            AssertWrite();
            _vertices.Add(vertex);
            return Database == null ? ObjectId.Null : Database.Register(vertex, ObjectId);
        }

        internal override void OnRegistered()
        {
            foreach (var v in _vertices)
                if (v.Database == null) Database.Register(v, ObjectId);
        }

        internal override string ClassName => "AcDb2dPolyline";

        public IEnumerator<ObjectId> GetEnumerator()
        {
            foreach (var v in _vertices.ToArray())
                if (!v.IsErased && !v.ObjectId.IsNull) yield return v.ObjectId;
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        internal override void Emit(AcadLt.DrawSink sink, Matrix3d xf)
        {
            var pts = new List<Point3d>();
            var bulges = new List<double>();
            foreach (var v in _vertices)
            {
                if (v.IsErased) continue;
                pts.Add(v.Position);
                bulges.Add(v.Bulge);
            }
            sink.Path(AcadLt.DrawSink.Arcs(pts, bulges, Closed, xf), Closed, 0);
        }
    }

    public class Vertex2d : Entity
    {
        /// <summary>
        /// The startWidth, endWidth and tangent arguments are ignored here, while AutoCAD stores
        /// them on the vertex.
        /// </summary>
        public Vertex2d(Point3d position, double bulge, double startWidth, double endWidth, double tangent)
        {
            Position = position;
            Bulge = bulge;
        }

        public Point3d Position { get; set; }
        public double Bulge { get; set; }
        internal override string ClassName => "AcDb2dVertex";

        internal override void Emit(AcadLt.DrawSink sink, Matrix3d xf)
        {
        }
    }

    /// <summary>A paper space viewport: a window (CenterPoint, Width, Height, paper units) onto model space
    /// showing the model region around ViewCenter, ViewHeight high.</summary>
    public class Viewport : Entity
    {
        public Point3d CenterPoint { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public Point2d ViewCenter { get; set; }
        /// <summary>Model units shown over the viewport's height (0 = shows nothing).</summary>
        public double ViewHeight { get; set; }

        internal override void Emit(AcadLt.DrawSink sink, Matrix3d xf)
        {
            double hw = Width / 2, hh = Height / 2, cx = CenterPoint.X, cy = CenterPoint.Y;
            sink.Path(new[]
            {
                new Point3d(cx - hw, cy - hh, 0).TransformBy(xf), new Point3d(cx + hw, cy - hh, 0).TransformBy(xf),
                new Point3d(cx + hw, cy + hh, 0).TransformBy(xf), new Point3d(cx - hw, cy + hh, 0).TransformBy(xf)
            }, true, 0);
            if (sink.Filter && ViewHeight > 0 && Height > 0) sink.ViewportContent(this, xf);
        }
    }

    public class DBText : Entity
    {
        public string TextString { get; set; } = string.Empty;
        public double Height { get; set; } = 2.5;
        /// <summary>Radians, counter-clockwise.</summary>
        public double Rotation { get; set; }
        public double WidthFactor { get; set; } = 1.0;
        public TextHorizontalMode HorizontalMode { get; set; }
        public TextVerticalMode VerticalMode { get; set; }
        public Point3d Position { get; set; }
        public Point3d AlignmentPoint { get; set; }
        internal override string ClassName => "AcDbText";

        /// <summary>Estimated text width: CJK glyphs one height wide, others 0.7 (spaces 0.5).</summary>
        public double EstimatedWidth
        {
            get
            {
                double w = 0;
                foreach (char c in TextString ?? string.Empty) w += c > 0x2E7F ? 1.0 : c == ' ' ? 0.5 : 0.7;
                return w * Height * WidthFactor;
            }
        }

        /// <summary>For any justification but left/baseline, places Position so the text sits at AlignmentPoint.</summary>
        public void AdjustAlignment(Database db)
        {
            if (HorizontalMode == TextHorizontalMode.TextLeft && VerticalMode == TextVerticalMode.TextBase)
            {
                AlignmentPoint = Position;
                return;
            }
            double w = EstimatedWidth;
            // TextAlign and TextFit get no horizontal offset, so here they behave like left
            // justification. AutoCAD instead fits such text between Position and AlignmentPoint.
            double dx = HorizontalMode == TextHorizontalMode.TextCenter || HorizontalMode == TextHorizontalMode.TextMid ? -w / 2
                : HorizontalMode == TextHorizontalMode.TextRight ? -w : 0;
            double dy = HorizontalMode == TextHorizontalMode.TextMid || VerticalMode == TextVerticalMode.TextVerticalMid ? -Height / 2
                : VerticalMode == TextVerticalMode.TextTop ? -Height : VerticalMode == TextVerticalMode.TextBottom ? Height * 0.2 : 0;
            double c = Math.Cos(Rotation), s = Math.Sin(Rotation);
            Position = new Point3d(AlignmentPoint.X + dx * c - dy * s, AlignmentPoint.Y + dx * s + dy * c, AlignmentPoint.Z);
        }

        internal override void Emit(AcadLt.DrawSink sink, Matrix3d xf)
        {
            sink.Text(TextString, Position, EstimatedWidth, Height, Rotation, xf);
        }
    }

    public class AttributeDefinition : DBText
    {
        public string Tag { get; set; } = string.Empty;
        public string Prompt { get; set; } = string.Empty;
        public bool Invisible { get; set; }
        public bool Constant { get; set; }
        internal override string ClassName => "AcDbAttributeDefinition";
    }

    /// <summary>An attribute of an insert, positioned in the insert's owner space.</summary>
    public class AttributeReference : DBText
    {
        public string Tag { get; set; } = string.Empty;
        public bool Invisible { get; set; }
        internal override string ClassName => "AcDbAttribute";

        /// <summary>Copies tag, text, style and the transformed position of a definition.</summary>
        public void SetAttributeFromBlock(AttributeDefinition definition, Matrix3d blockTransform)
        {
            Tag = definition.Tag;
            TextString = definition.TextString;
            Invisible = definition.Invisible;
            Layer = definition.Layer;
            ColorIndex = definition.ColorIndex;
            HorizontalMode = definition.HorizontalMode;
            VerticalMode = definition.VerticalMode;
            WidthFactor = definition.WidthFactor;
            Position = definition.Position.TransformBy(blockTransform);
            AlignmentPoint = definition.AlignmentPoint.TransformBy(blockTransform);
            var x = Vector3d.XAxis.TransformBy(blockTransform);
            var y = Vector3d.YAxis.TransformBy(blockTransform);
            Height = definition.Height * y.Length;
            Rotation = definition.Rotation + Math.Atan2(x.Y, x.X);
        }

        internal override void Emit(AcadLt.DrawSink sink, Matrix3d xf)
        {
            if (!Invisible) base.Emit(sink, xf);
        }
    }

    /// <summary>Paragraph text; Location is the top-left corner.</summary>
    public class MText : Entity
    {
        public Point3d Location { get; set; }
        public string Contents { get; set; } = string.Empty;
        public double TextHeight { get; set; } = 2.5;
        /// <summary>Radians.</summary>
        public double Rotation { get; set; }
        internal override string ClassName => "AcDbMText";

        /// <summary>Contents without formatting codes, one entry per paragraph.</summary>
        public string[] PlainLines
        {
            get
            {
                var sb = new StringBuilder();
                string c = Contents ?? string.Empty;
                for (int i = 0; i < c.Length; i++)
                {
                    if (c[i] == '{' || c[i] == '}') continue;
                    if (c[i] != '\\') { sb.Append(c[i]); continue; }
                    char n = i + 1 < c.Length ? c[i + 1] : ' ';
                    if (n == 'P') { sb.Append('\n'); i++; continue; }
                    if (n == '~') { sb.Append(' '); i++; continue; }
                    if (n == '\\' || n == '{' || n == '}') { sb.Append(n); i++; continue; }
                    int semi = c.IndexOf(';', i);
                    if ("fFHWQTACcpS".IndexOf(n) >= 0 && semi > i) i = semi;
                    else i++;
                }
                return sb.ToString().Split('\n');
            }
        }

        internal override void Emit(AcadLt.DrawSink sink, Matrix3d xf)
        {
            var lines = PlainLines;
            double c = Math.Cos(Rotation), s = Math.Sin(Rotation);
            for (int i = 0; i < lines.Length; i++)
            {
                var probe = new DBText { TextString = lines[i], Height = TextHeight };
                // Lines break only at \P codes, whereas AutoCAD also wraps paragraph text at the
                // MText width.
                double down = TextHeight + i * TextHeight * 1.667;
                var p = new Point3d(Location.X + down * s, Location.Y - down * c, Location.Z);
                sink.Text(lines[i], p, probe.EstimatedWidth, TextHeight, Rotation, xf);
            }
        }
    }

    /// <summary>Ids of the attribute references of an insert.</summary>
    public class AttributeCollection : IEnumerable<ObjectId>
    {
        private readonly BlockReference _owner;
        internal readonly List<AttributeReference> Items = new List<AttributeReference>();

        internal AttributeCollection(BlockReference owner)
        {
            _owner = owner;
        }

        public int Count => Items.Count;

        public ObjectId AppendAttribute(AttributeReference attribute)
        {
            _owner.AssertWrite();
            Items.Add(attribute);
            return _owner.Database == null ? ObjectId.Null : _owner.Database.Register(attribute, _owner.ObjectId);
        }

        public IEnumerator<ObjectId> GetEnumerator()
        {
            foreach (var a in Items.ToArray())
                if (!a.IsErased && !a.ObjectId.IsNull) yield return a.ObjectId;
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>An insert of a block definition (or xref): Position, Rotation (radians) and ScaleFactors.</summary>
    public class BlockReference : Entity
    {
        private ObjectId _dynamic;

        public BlockReference(Point3d position, ObjectId blockTableRecord)
        {
            Position = position;
            BlockTableRecord = blockTableRecord;
            AttributeCollection = new AttributeCollection(this);
        }

        public Point3d Position { get; set; }
        public double Rotation { get; set; }
        public Scale3d ScaleFactors { get; set; } = new Scale3d(1);
        public ObjectId BlockTableRecord { get; set; }
        public AttributeCollection AttributeCollection { get; }
        internal override string ClassName => "AcDbBlockReference";

        public string Name => (BlockTableRecord.IsNull ? null : BlockTableRecord.Database.GetObjectById(BlockTableRecord) as BlockTableRecord)?.Name ?? string.Empty;

        /// <summary>The definition the (anonymous) dynamic block instance came from; the own definition otherwise.</summary>
        public ObjectId DynamicBlockTableRecord
        {
            get { return _dynamic.IsNull ? BlockTableRecord : _dynamic; }
            set { _dynamic = value; }
        }

        public bool IsDynamicBlock => !_dynamic.IsNull && _dynamic != BlockTableRecord;

        /// <summary>Maps block definition coordinates into the owner space.</summary>
        public Matrix3d BlockTransform
        {
            get
            {
                var def = BlockTableRecord.IsNull ? null : BlockTableRecord.Database.GetObjectById(BlockTableRecord) as BlockTableRecord;
                var origin = def == null ? Point3d.Origin : def.Origin;
                return Matrix3d.Displacement(Position - Point3d.Origin)
                    * Matrix3d.Rotation(Rotation, Vector3d.ZAxis, Point3d.Origin)
                    * Matrix3d.Scaling(ScaleFactors, Point3d.Origin)
                    * Matrix3d.Displacement(Point3d.Origin - origin);
            }
        }

        internal override void OnRegistered()
        {
            foreach (var a in AttributeCollection.Items)
                if (a.Database == null) Database.Register(a, ObjectId);
        }

        internal override void Emit(AcadLt.DrawSink sink, Matrix3d xf)
        {
            var def = BlockTableRecord.IsNull ? null : BlockTableRecord.Database.GetObjectById(BlockTableRecord) as BlockTableRecord;
            if (def != null && sink.Depth < 16)
            {
                var inner = xf * BlockTransform;
                string oldBlockLayer = sink.BlockLayer;
                int oldBlockColor = sink.BlockColor;
                sink.BlockLayer = sink.Layer;
                sink.BlockColor = sink.Color;
                sink.Depth++;
                foreach (ObjectId id in def)
                {
                    var e = def.Database.GetObjectById(id) as Entity;
                    if (e == null || (e is AttributeDefinition ad && !ad.Constant)) continue;
                    e.DrawInto(sink, inner);
                }
                sink.Depth--;
                sink.BlockLayer = oldBlockLayer;
                sink.BlockColor = oldBlockColor;
            }
            foreach (var a in AttributeCollection.Items)
                if (!a.IsErased) a.DrawInto(sink, xf);
        }
    }
}

namespace AcadLt
{
    using Autodesk.AutoCAD.DatabaseServices;

    /// <summary>One drawable piece in the coordinates of the drawn space. A text piece has Text set and
    /// Points = its box (baseline start, baseline end, top end, top start).</summary>
    public sealed class DrawItem
    {
        public Point3d[] Points;
        public bool Closed;
        public string Text;
        /// <summary>Resolved ACI colour 1..255.</summary>
        public int ColorIndex;
        public string Layer;
        /// <summary>Polyline width in drawing units (0 = thinnest).</summary>
        public double Width;

        /// <summary>True when (x,y) lies within tol of a segment, or inside a text box.</summary>
        public bool Hits(double x, double y, double tol)
        {
            int n = Points.Length;
            if (Text != null && n == 4)
            {
                bool inside = true;
                for (int i = 0; i < 4 && inside; i++)
                {
                    var a = Points[i];
                    var b = Points[(i + 1) % 4];
                    inside = (b.X - a.X) * (y - a.Y) - (b.Y - a.Y) * (x - a.X) >= -tol * tol;
                }
                if (inside) return true;
            }
            int segs = Closed || Text != null ? n : n - 1;
            for (int i = 0; i < segs; i++)
            {
                var a = Points[i];
                var b = Points[(i + 1) % n];
                double dx = b.X - a.X, dy = b.Y - a.Y, len2 = dx * dx + dy * dy;
                double t = len2 < 1e-24 ? 0 : Math.Max(0, Math.Min(1, ((x - a.X) * dx + (y - a.Y) * dy) / len2));
                double px = a.X + t * dx - x, py = a.Y + t * dy - y;
                if (px * px + py * py <= tol * tol) return true;
            }
            return false;
        }
    }

    /// <summary>Collects the drawable pieces of entities (for display, plotting, picking and extents).</summary>
    internal sealed class DrawSink
    {
        private readonly Database _db;
        public readonly bool Filter;
        public readonly bool ForPlot;
        public readonly List<DrawItem> Items = new List<DrawItem>();
        public string Layer = "0";
        public int Color = 7;
        public string BlockLayer;
        public int BlockColor = 7;
        public int Depth;

        public DrawSink(Database db, bool filter, bool forPlot)
        {
            _db = db;
            Filter = filter;
            ForPlot = forPlot;
        }

        public bool LayerShown(string name, bool insert)
        {
            var layer = _db?.GetLayer(name);
            if (layer == null) return true;
            if (insert) return !layer.IsFrozen;
            return !layer.IsOff && !layer.IsFrozen && (!ForPlot || layer.IsPlottable);
        }

        public int LayerColor(string name) => _db?.GetLayer(name)?.Color ?? 7;

        public void Path(Point3d[] pts, bool closed, double width)
        {
            if (pts.Length == 0) return;
            Items.Add(new DrawItem { Points = pts, Closed = closed, Layer = Layer, ColorIndex = Color, Width = width });
        }

        public void Text(string text, Point3d position, double width, double height, double rotation, Matrix3d xf)
        {
            double c = Math.Cos(rotation), s = Math.Sin(rotation);
            Func<double, double, Point3d> at = (u, v) => new Point3d(position.X + u * c - v * s, position.Y + u * s + v * c, position.Z).TransformBy(xf);
            Items.Add(new DrawItem
            {
                Points = new[] { at(0, 0), at(width, 0), at(width, height), at(0, height) },
                Text = text ?? string.Empty, Layer = Layer, ColorIndex = Color
            });
        }

        /// <summary>Model space pieces inside the viewport's view, mapped onto the viewport (pieces
        /// reaching outside the view are left out).</summary>
        public void ViewportContent(Viewport vp, Matrix3d xf)
        {
            double scale = vp.Height / vp.ViewHeight;
            double halfW = vp.Width / scale / 2, halfH = vp.ViewHeight / 2;
            var map = xf * Matrix3d.Displacement(vp.CenterPoint - Point3d.Origin) * Matrix3d.Scaling(scale, Point3d.Origin)
                * Matrix3d.Displacement(new Vector3d(-vp.ViewCenter.X, -vp.ViewCenter.Y, 0));
            var inner = new DrawSink(_db, true, ForPlot);
            foreach (var e in _db.EntitiesOf(_db.ModelSpaceId)) e.DrawInto(inner, Matrix3d.Identity);
            foreach (var item in inner.Items)
            {
                bool inside = true;
                foreach (var p in item.Points)
                    inside &= Math.Abs(p.X - vp.ViewCenter.X) <= halfW && Math.Abs(p.Y - vp.ViewCenter.Y) <= halfH;
                if (!inside) continue;
                var pts = new Point3d[item.Points.Length];
                for (int i = 0; i < pts.Length; i++) pts[i] = item.Points[i].TransformBy(map);
                Items.Add(new DrawItem { Points = pts, Closed = item.Closed, Text = item.Text, Layer = item.Layer, ColorIndex = item.ColorIndex, Width = item.Width * scale });
            }
        }

        public Extents3d? Extents()
        {
            Extents3d? ext = null;
            foreach (var item in Items)
                foreach (var p in item.Points)
                {
                    if (ext == null) ext = new Extents3d(p, p);
                    else
                    {
                        var e = ext.Value;
                        e.AddPoint(p);
                        ext = e;
                    }
                }
            return ext;
        }

        /// <summary>Vertices with bulge arcs expanded (arc extremes on the axes included), transformed.</summary>
        public static Point3d[] Arcs(List<Point3d> pts, List<double> bulges, bool closed, Matrix3d xf)
        {
            var result = new List<Point3d>();
            int n = pts.Count;
            for (int i = 0; i < n; i++)
            {
                result.Add(pts[i].TransformBy(xf));
                double b = bulges[i];
                if (Math.Abs(b) < 1e-9 || (!closed && i == n - 1)) continue;
                var p1 = pts[i];
                var p2 = pts[(i + 1) % n];
                double dx = p2.X - p1.X, dy = p2.Y - p1.Y;
                double f = (1 - b * b) / (4 * b);
                double cx = (p1.X + p2.X) / 2 - dy * f, cy = (p1.Y + p2.Y) / 2 + dx * f;
                double r = Math.Sqrt((p1.X - cx) * (p1.X - cx) + (p1.Y - cy) * (p1.Y - cy));
                double a0 = Math.Atan2(p1.Y - cy, p1.X - cx), sweep = 4 * Math.Atan(b);
                var ts = new List<double>();
                int steps = Math.Max(2, (int)Math.Ceiling(Math.Abs(sweep) / (Math.PI / 32)));
                for (int k = 1; k < steps; k++) ts.Add((double)k / steps);
                for (int q = -8; q <= 8; q++)
                {
                    double t = (q * Math.PI / 2 - a0) / sweep;
                    if (t > 1e-9 && t < 1 - 1e-9) ts.Add(t);
                }
                ts.Sort();
                foreach (var t in ts)
                {
                    double a = a0 + sweep * t;
                    result.Add(new Point3d(cx + r * Math.Cos(a), cy + r * Math.Sin(a), p1.Z).TransformBy(xf));
                }
            }
            return result.ToArray();
        }
    }

    /// <summary>An object of a third-party application (e.g. a Tangent "TDbText"): known only by its class
    /// name, a box and the text its COM object exposes.</summary>
    public class ForeignEntity : Entity
    {
        public ForeignEntity(string className, Point3d min, Point3d max, string text)
        {
            ForeignClass = className;
            Min = min;
            Max = max;
            AcadText = text;
        }

        public string ForeignClass { get; }
        public Point3d Min { get; }
        public Point3d Max { get; }
        /// <summary>Text exposed by the COM wrapper (null = none readable).</summary>
        public string AcadText { get; }
        internal override string ClassName => ForeignClass;
        public override object AcadObject => AcadText == null ? (object)new ComObject() : new ComTextObject { Text = AcadText };

        internal override void Emit(DrawSink sink, Matrix3d xf)
        {
            sink.Path(new[]
            {
                Min.TransformBy(xf), new Point3d(Max.X, Min.Y, Min.Z).TransformBy(xf),
                Max.TransformBy(xf), new Point3d(Min.X, Max.Y, Min.Z).TransformBy(xf)
            }, true, 0);
        }

        public class ComObject
        {
        }

        public class ComTextObject
        {
            public string Text { get; set; }
        }
    }
}
