// Part of a plain stand-in for AutoCAD LT 2027 (not Autodesk code): reads the stand-in's plain text drawing format (see stubs/README.md).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace AcadLt
{
    public static class DrawingFile
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>Reads a drawing file (UTF-8 text, one record per line) into a new Database.</summary>
        public static Database Load(string path)
        {
            string full = Path.GetFullPath(path);
            var db = new Database();
            db.Filename = full;
            var reader = new Reader(db, full, null, string.Empty, 0);
            reader.Run();
            if (reader.CurrentLayout != null) db.CurrentLayoutName = reader.CurrentLayout;
            return db;
        }

        private sealed class Token
        {
            public string Key;
            public string Value;
            public bool Quoted;
        }

        private sealed class Reader
        {
            private readonly Database _db;
            private readonly string _path;
            private readonly BlockTableRecord _xrefTarget;
            private readonly string _prefix;
            private readonly int _depth;
            private BlockTableRecord _space;
            private BlockTableRecord _block;
            private BlockTableRecord _spaceBeforeBlock;
            private int _line;
            public string CurrentLayout;

            public Reader(Database db, string path, BlockTableRecord xrefTarget, string prefix, int depth)
            {
                _db = db;
                _path = path;
                _xrefTarget = xrefTarget;
                _prefix = prefix;
                _depth = depth;
                _space = xrefTarget ?? db.ModelSpace;
            }

            private bool InXref => _xrefTarget != null;

            public void Run()
            {
                var lines = File.ReadAllLines(_path, Encoding.UTF8);
                for (_line = 1; _line <= lines.Length; _line++)
                {
                    string text = lines[_line - 1].Trim();
                    if (text.Length == 0 || text.StartsWith("#")) continue;
                    List<Token> tokens = Split(text);
                    try
                    {
                        Record(tokens[0].Value.ToUpperInvariant(), tokens);
                    }
                    catch (FormatException ex) when (ex.Message.StartsWith(_path, StringComparison.Ordinal)) { throw; }
                    catch (Exception ex) { throw Fail(ex.Message); }
                }
                if (_block != null) throw Fail("BLOCK " + _block.Name + " has no END");
            }

            private FormatException Fail(string message)
            {
                return new FormatException(_path + ":" + _line + ": " + message);
            }

            private void Record(string kind, List<Token> t)
            {
                switch (kind)
                {
                    case "ACADLT-DRAWING":
                        return;
                    case "INSUNITS":
                        if (!InXref) _db.Insunits = (UnitsValue)int.Parse(Pos(t, 0), Inv);
                        return;
                    case "LAYER":
                        var layer = _db.AddLayer(_prefix + Pos(t, 0));
                        layer.Color = (short)Int(t, "color", layer.Color);
                        layer.IsOff = Flag(t, "off");
                        layer.IsFrozen = Flag(t, "frozen");
                        layer.IsPlottable = !Flag(t, "noplot");
                        return;
                    case "STYLE":
                        var style = _db.AddTextStyle(_prefix + Pos(t, 0));
                        style.FileName = Opt(t, "font") ?? style.FileName;
                        style.BigFontFileName = Opt(t, "bigfont") ?? style.BigFontFileName;
                        return;
                    case "MODEL":
                    case "LAYOUT":
                        if (InXref) return;
                        var layout = kind == "MODEL" ? _db.ModelLayout : _db.FindLayout(Pos(t, 0)) ?? _db.AddLayout(Pos(t, 0));
                        PageSetup(layout, t);
                        return;
                    case "CURRENT":
                        if (!InXref) CurrentLayout = Pos(t, 0);
                        return;
                    case "SPACE":
                        if (_block != null) throw Fail("SPACE inside BLOCK");
                        if (InXref)
                        {
                            _space = string.Equals(Pos(t, 0), "Model", StringComparison.OrdinalIgnoreCase) ? _xrefTarget : null;
                            return;
                        }
                        var target = _db.FindLayout(Pos(t, 0));
                        if (target == null) throw Fail("unknown layout " + Pos(t, 0));
                        _space = (BlockTableRecord)_db.GetObjectById(target.BlockTableRecordId);
                        return;
                    case "BLOCK":
                        if (_block != null) throw Fail("nested BLOCK");
                        var block = _db.AddBlock(_prefix + Pos(t, 0));
                        block.Origin = Point(Opt(t, "base") ?? "0,0");
                        string xref = Opt(t, "xref");
                        if (xref != null)
                        {
                            block.PathName = xref;
                            string file = Path.Combine(Path.GetDirectoryName(_path), xref);
                            if (File.Exists(file) && _depth < 4)
                                new Reader(_db, file, block, block.Name + "|", _depth + 1).Run();
                            return;
                        }
                        _spaceBeforeBlock = _space;
                        _space = _block = block;
                        return;
                    case "END":
                        if (_block == null) throw Fail("END without BLOCK");
                        _space = _spaceBeforeBlock;
                        _block = null;
                        return;
                }
                if (_space == null) return;
                Entity e = MakeEntity(kind, t);
                string layerName = Opt(t, "layer") ?? "0";
                e.Layer = layerName == "0" ? "0" : _prefix + layerName;
                if (e.Layer != "0") _db.AddLayer(e.Layer);
                e.ColorIndex = Int(t, "color", 256);
                e.Visible = !Flag(t, "hidden");
                _space.Append(e);
            }

            private Entity MakeEntity(string kind, List<Token> t)
            {
                switch (kind)
                {
                    case "LINE":
                        return new Line(Point(Pos(t, 0)), Point(Pos(t, 1)));
                    case "PLINE":
                    {
                        var pl = new Polyline { Closed = Flag(t, "closed"), Elevation = Num(Opt(t, "elev") ?? "0") };
                        double width = Num(Opt(t, "width") ?? "0");
                        int i = 0;
                        foreach (var v in Positional(t))
                        {
                            var n = Nums(v);
                            pl.AddVertexAt(i++, new Point2d(n[0], n[1]), n.Length > 2 ? n[2] : 0, width, width);
                        }
                        if (pl.NumberOfVertices < 2) throw Fail("PLINE needs 2 vertices");
                        return pl;
                    }
                    case "PLINE2D":
                    {
                        var p2 = new Polyline2d { Closed = Flag(t, "closed") };
                        foreach (var v in Positional(t))
                        {
                            var n = Nums(v);
                            p2.AppendVertex(new Vertex2d(new Point3d(n[0], n[1], 0), n.Length > 2 ? n[2] : 0, 0, 0, 0));
                        }
                        return p2;
                    }
                    case "TEXT":
                    case "ATTDEF":
                    {
                        bool att = kind == "ATTDEF";
                        if (att && _block == null) throw Fail("ATTDEF outside BLOCK");
                        var text = att ? new AttributeDefinition { Tag = Pos(t, 2), Invisible = Flag(t, "invisible"), Constant = Flag(t, "constant"), Prompt = Opt(t, "prompt") ?? string.Empty } : new DBText();
                        text.Position = text.AlignmentPoint = Point(Pos(t, 0));
                        text.Height = Num(Pos(t, 1));
                        text.TextString = Pos(t, att ? 3 : 2, "");
                        text.Rotation = Num(Opt(t, "rot") ?? "0") * Math.PI / 180;
                        text.WidthFactor = Num(Opt(t, "widthfactor") ?? "1");
                        Justify(text, Opt(t, "just"));
                        return text;
                    }
                    case "MTEXT":
                        return new MText
                        {
                            Location = Point(Pos(t, 0)), TextHeight = Num(Pos(t, 1)), Contents = Pos(t, 2),
                            Rotation = Num(Opt(t, "rot") ?? "0") * Math.PI / 180
                        };
                    case "INSERT":
                        return Insert(t);
                    case "VIEWPORT":
                    {
                        var vp = new Viewport { CenterPoint = Point(Pos(t, 0)), Width = Num(Pos(t, 1)), Height = Num(Pos(t, 2)) };
                        var view = Opt(t, "view");
                        if (view != null)
                        {
                            var n = Nums(view);
                            vp.ViewCenter = new Point2d(n[0], n[1]);
                        }
                        vp.ViewHeight = Num(Opt(t, "viewheight") ?? "0");
                        return vp;
                    }
                    case "FOREIGN":
                        return new ForeignEntity(Pos(t, 0), Point(Pos(t, 1)), Point(Pos(t, 2)), Positional(t).Count > 3 ? Pos(t, 3) : null);
                }
                throw Fail("unknown record " + kind);
            }

            private Entity Insert(List<Token> t)
            {
                string name = _prefix + Pos(t, 0);
                if (!_db.BlockTable.Has(name)) throw Fail("unknown block " + name);
                var defId = _db.BlockTable[name];
                var br = new BlockReference(Point(Pos(t, 1)), defId) { Rotation = Num(Opt(t, "rot") ?? "0") * Math.PI / 180 };
                var scale = Opt(t, "scale");
                if (scale != null)
                {
                    var n = Nums(scale);
                    br.ScaleFactors = new Scale3d(n[0], n.Length > 1 ? n[1] : n[0], n.Length > 2 ? n[2] : n[0]);
                }
                var dyn = Opt(t, "dyn");
                if (dyn != null) br.DynamicBlockTableRecord = _db.BlockTable[_prefix + dyn];
                var def = (BlockTableRecord)_db.GetObjectById(defId);
                var xf = br.BlockTransform;
                foreach (ObjectId id in def)
                {
                    var ad = _db.GetObjectById(id) as AttributeDefinition;
                    if (ad == null || ad.Constant) continue;
                    var ar = new AttributeReference();
                    ar.SetAttributeFromBlock(ad, xf);
                    string value = Opt(t, "@" + ad.Tag);
                    if (value != null) ar.TextString = value;
                    br.AttributeCollection.AppendAttribute(ar);
                }
                return br;
            }

            private static void Justify(DBText text, string just)
            {
                if (just == null) return;
                switch (just.ToLowerInvariant())
                {
                    case "center": text.HorizontalMode = TextHorizontalMode.TextCenter; break;
                    case "right": text.HorizontalMode = TextHorizontalMode.TextRight; break;
                    case "middle": text.HorizontalMode = TextHorizontalMode.TextMid; break;
                    case "mc": text.HorizontalMode = TextHorizontalMode.TextCenter; text.VerticalMode = TextVerticalMode.TextVerticalMid; break;
                    case "ml": text.VerticalMode = TextVerticalMode.TextVerticalMid; break;
                    case "mr": text.HorizontalMode = TextHorizontalMode.TextRight; text.VerticalMode = TextVerticalMode.TextVerticalMid; break;
                    case "left": break;
                    default: throw new FormatException("unknown just=" + just);
                }
                text.AdjustAlignment(null);
            }

            private void PageSetup(Layout layout, List<Token> t)
            {
                layout.TabOrder = Int(t, "tab", layout.TabOrder);
                if (layout.ModelType) layout.PlotType = PlotType.Extents;
                var paper = Opt(t, "paper");
                if (paper != null)
                {
                    var n = paper.ToLowerInvariant().Split('x');
                    layout.PaperSizeMm = new Point2d(Num(n[0]), Num(n[1]));
                }
                layout.PlotConfigurationName = Opt(t, "device") ?? layout.PlotConfigurationName;
                layout.CanonicalMediaName = Opt(t, "media") ?? layout.CanonicalMediaName;
                layout.CurrentStyleSheet = Opt(t, "style") ?? layout.CurrentStyleSheet;
                int rot = Int(t, "rotation", (int)layout.PlotRotation * 90);
                if (rot % 90 != 0) throw Fail("rotation must be 0, 90, 180 or 270");
                layout.PlotRotation = (PlotRotation)(rot / 90 % 4);
                var margins = Opt(t, "margins");
                if (margins != null)
                {
                    var m = Nums(margins);
                    layout.MarginsMm = new Extents2d(m[0], m[1], m[2], m[3]);
                }
                layout.PlotCentered = Flag(t, "centered");
                var origin = Opt(t, "origin");
                if (origin != null)
                {
                    var o = Nums(origin);
                    layout.PlotOrigin = new Point2d(o[0], o[1]);
                }
            }

            // ---- tokens ----

            private static List<Token> Split(string line)
            {
                var list = new List<Token>();
                var sb = new StringBuilder();
                string key = null;
                bool quoted = false, inQuote = false, any = false;
                for (int i = 0; i <= line.Length; i++)
                {
                    char c = i < line.Length ? line[i] : ' ';
                    if (inQuote)
                    {
                        if (c == '\\' && i + 1 < line.Length && (line[i + 1] == '"' || line[i + 1] == '\\')) sb.Append(line[++i]);
                        else if (c == '"') inQuote = false;
                        else sb.Append(c);
                        continue;
                    }
                    if (char.IsWhiteSpace(c))
                    {
                        if (any) list.Add(new Token { Key = key, Value = sb.ToString(), Quoted = quoted });
                        sb.Clear();
                        key = null;
                        quoted = any = false;
                        continue;
                    }
                    any = true;
                    if (c == '"') { inQuote = quoted = true; continue; }
                    if (c == '=' && key == null && !quoted)
                    {
                        key = sb.ToString().ToLowerInvariant();
                        sb.Clear();
                        continue;
                    }
                    sb.Append(c);
                }
                if (inQuote) throw new FormatException("unclosed quote in: " + line);
                return list;
            }

            private static List<string> Positional(List<Token> t)
            {
                var list = new List<string>();
                foreach (var tok in t.GetRange(1, t.Count - 1))
                    if (tok.Key == null && (tok.Quoted || !IsFlag(tok.Value))) list.Add(tok.Value);
                return list;
            }

            private static bool IsFlag(string v)
            {
                switch (v.ToLowerInvariant())
                {
                    case "closed": case "off": case "frozen": case "noplot": case "hidden": case "invisible": case "constant": case "centered":
                        return true;
                }
                return false;
            }

            private string Pos(List<Token> t, int index, string fallback = null)
            {
                var list = Positional(t);
                if (index < list.Count) return list[index];
                if (fallback != null) return fallback;
                throw Fail("missing value #" + index);
            }

            private static string Opt(List<Token> t, string key)
            {
                foreach (var tok in t)
                    if (tok.Key != null && string.Equals(tok.Key, key, StringComparison.OrdinalIgnoreCase)) return tok.Value;
                return null;
            }

            private static bool Flag(List<Token> t, string name)
            {
                foreach (var tok in t)
                    if (tok.Key == null && !tok.Quoted && string.Equals(tok.Value, name, StringComparison.OrdinalIgnoreCase)) return true;
                return false;
            }

            private int Int(List<Token> t, string key, int fallback)
            {
                var v = Opt(t, key);
                return v == null ? fallback : (int)Num(v);
            }

            private static double Num(string s)
            {
                return double.Parse(s, NumberStyles.Float, Inv);
            }

            private static double[] Nums(string s)
            {
                var parts = s.Split(',');
                var r = new double[parts.Length];
                for (int i = 0; i < parts.Length; i++) r[i] = Num(parts[i]);
                return r;
            }

            private static Point3d Point(string s)
            {
                var n = Nums(s);
                if (n.Length < 2) throw new FormatException("point x,y expected: " + s);
                return new Point3d(n[0], n[1], n.Length > 2 ? n[2] : 0);
            }
        }
    }
}
