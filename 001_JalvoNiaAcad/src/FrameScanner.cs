/*
 * Finds printable sheet frames in an AutoCAD drawing database and turns each one into a PlotSheet
 * with a size in millimetres, a paper name, title text and a status. Scan opens one transaction,
 * walks every wanted layout, and either emits one whole-layout sheet or calls ScanBlock, which
 * fills shared lists of candidate frames, long axis-aligned edges and text hits. Those frames are
 * then cleaned, can be joined by rectangles that AppendLineRects builds from loose edges, lose
 * blank frames and overlaps, and are finished by ApplyPaper, TitleText.Apply and FinishStatus, in
 * that order. FromSelection runs the same pipeline over picked entities through CollectChosen.
 * CreateManual builds one sheet directly from given corners.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using JalvoNia.Core;

namespace JalvoNia.Acad;

internal static partial class FrameScanner
{
    /// <summary>
    /// Results follow the order of the layout dictionary. Within a layout they follow the order
    /// left after the FrameRules passes. Each frame's SelectionIndex is the frame count at the
    /// moment it was created, counted within its own layout.
    /// </summary>
    public static List<PlotSheet> Scan(Database db, string sourceFile, PlotJob job, IPlotLog? log)
    {
        var results = new List<PlotSheet>();
        // A job with no Recognition settings is scanned with a fresh default RecognitionSettings.
        var settings = job.Recognition == null ? new RecognitionSettings() : job.Recognition;
        // Holds the latest non-blank unit warning from ApplyPaper. It is never reset, so once one
        // sheet sets it, every later sheet in any layout gets it as its status. It is logged only
        // once, after all layouts are done.
        string? warn = null;
        // The raw INSUNITS value is cast to int and handed to PaperCatalog.ToMillimeters for every
        // frame in every layout.
        int unit = (int)db.Insunits;
        // One transaction covers all layouts. Every object is opened for read only, and the
        // transaction is committed once at the end.
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var layouts = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
            foreach (DBDictionaryEntry item in layouts)
            {
                var layout = tr.GetObject(item.Value, OpenMode.ForRead) as Layout;
                if (layout == null || !WantLayout(layout, settings, job.Scope)) continue;
                var space = tr.GetObject(layout.BlockTableRecordId, OpenMode.ForRead) as BlockTableRecord;
                if (space == null) continue;
                // Only paper layouts can be skipped as empty. IsEmptyLayout treats a layout that
                // holds nothing but viewports as empty.
                if (settings.SkipEmptyLayouts && !layout.ModelType && IsEmptyLayout(tr, space)) continue;
                // With Auto scope and paper-model space, WantLayout has already limited the loop
                // to paper layouts. Without a block or layer name filter, each of those layouts
                // becomes one whole-layout sheet and is not scanned for geometry.
                if (job.Scope == ScopePick.Auto && settings.Space == SpaceScope.PaperModel && !HasFrameNameFilter(settings))
                {
                    // results.Count makes the index the sheet's position in the overall result
                    // list, not within the layout.
                    results.Add(LayoutSheet(layout, sourceFile, results.Count));
                    continue;
                }
                settings.EnsureFrameSources();
                var frames = new List<PlotSheet>();
                var edges = new List<Edge>();
                var texts = new List<TextHit>();
                // The frame, edge and text lists are new for each layout, so text from one layout
                // never labels a frame in another. The scan starts at depth 0 with the identity
                // transform and no xref flag.
                ScanBlock(tr, space, Matrix3d.Identity, false, 0, settings, job, frames, edges, texts, sourceFile, layout);
                frames = FrameRules.DedupAndExclude(frames, settings.ExcludeRatio);
                if (settings.UseLineFrames)
                {
                    // Edges that lie inside a frame found from blocks or polylines are removed
                    // first, so the inner lines of a known frame cannot be assembled into extra
                    // rectangles.
                    edges = FilterEdgesOutsideFrames(edges, frames);
                    AppendLineRects(edges, frames, sourceFile, layout);
                    // AcceptWindow is applied again here because AppendLineRects adds rectangles
                    // without checking the job's windows.
                    frames = FrameRules.CleanFrames(frames, settings.ExcludeRatio, 0.01).FindAll(f => AcceptWindow(f, job));
                }
                else if (settings.OuterFramesOnly)
                {
                    // Without line frames, outer-only pruning runs before blank-frame exclusion.
                    // In the line-frame case it runs after it instead, in the check further down.
                    frames = FrameRules.KeepOuterOnly(frames);
                }
                if (settings.ExcludeEmptyFrames)
                {
                    // Blank testing looks only at entities placed directly in this layout's space.
                    frames = ExcludeBlankFrames(tr, space, frames);
                }
                if (settings.OuterFramesOnly && settings.UseLineFrames) frames = FrameRules.KeepOuterOnly(frames);
                frames = FrameRules.PreferLargestOnOverlap(frames);
                // The naming scheme is read once per layout and used for every frame in it.
                ExtendedPaperNaming naming = ResolveNaming(job);
                for (int i = 0; i < frames.Count; i++)
                {
                    var sheet = frames[i];
                    // The order matters. ApplyPaper may set warn, TitleText.Apply runs on the
                    // sheet next, and FinishStatus reads both the warning and the sheet's
                    // DrawingNumber and DrawingName to build the status.
                    ApplyPaper(sheet, unit, settings.ForceMillimeters, settings.UnitsPerMillimeter, naming, ref warn);
                    TitleText.Apply(sheet, texts, settings);
                    FinishStatus(sheet, texts, warn);
                    sheet.State = SheetState.Pending;
                    results.Add(sheet);
                }
            }
            tr.Commit();
        }
        // Only the last non-blank warning is logged, prefixed with the source file.
        if (log != null && !TextUtil.IsBlank(warn)) log.Info(sourceFile + " " + warn!);
        return results;
    }

    /// <summary>
    /// Under Block basis the filter is the block name list. Under any other basis it is the layer
    /// name list.
    /// </summary>
    private static bool HasFrameNameFilter(RecognitionSettings settings)
    {
        return settings.Basis == FrameBasis.Block
            ? !TextUtil.IsBlank(settings.BlockNames)
            : !TextUtil.IsBlank(settings.LayerNames);
    }

    /// <summary>
    /// An explicit Model or Layout scope decides on its own. Window and All accept every layout.
    /// Any other scope defers to settings.Space, and a Space value other than Model or PaperModel
    /// accepts every layout.
    /// </summary>
    private static bool WantLayout(Layout layout, RecognitionSettings settings, ScopePick scope)
    {
        if (scope == ScopePick.Model) return layout.ModelType;
        if (scope == ScopePick.Layout) return !layout.ModelType;
        if (scope == ScopePick.Window || scope == ScopePick.All) return true;
        if (settings.Space == SpaceScope.Model) return layout.ModelType;
        if (settings.Space == SpaceScope.PaperModel) return !layout.ModelType;
        return true;
    }

    /// <summary>
    /// Returns true for a space with no entities. It stops at the first entity that is not a
    /// Viewport.
    /// </summary>
    private static bool IsEmptyLayout(Transaction tr, BlockTableRecord space)
    {
        foreach (ObjectId id in space)
        {
            var entity = tr.GetObject(id, OpenMode.ForRead) as Entity;
            if (entity != null && !(entity is Viewport)) return false;
        }
        return true;
    }

    /// <summary>
    /// The sheet spans from the origin to the plot paper size. If reading the layout's plot
    /// settings throws, the exception is ignored and the sheet is still returned.
    /// </summary>
    private static PlotSheet LayoutSheet(Layout layout, string sourceFile, int index)
    {
        var sheet = new PlotSheet();
        sheet.IsLayoutSheet = true;
        sheet.IsModel = layout.ModelType;
        sheet.LayoutName = layout.LayoutName;
        sheet.SourceFile = sourceFile;
        sheet.SelectionIndex = index;
        // Whole-layout sheets get a fixed paper label instead of a catalogue match.
        sheet.PaperName = "布局";
        sheet.Status = "待打印";
        sheet.State = SheetState.Pending;
        try
        {
            var m = layout.PlotPaperMargins;
            sheet.MinX = 0;
            sheet.MinY = 0;
            sheet.MaxX = layout.PlotPaperSize.X;
            sheet.MaxY = layout.PlotPaperSize.Y;
        }
        catch (Exception) { }
        return sheet;
    }

    /// <summary>
    /// Only external-reference definitions are recursed into, each time combining the reference's
    /// transform with the outer one. The check at depth &gt; 2 limits the scan to the host space
    /// plus two nested xref levels.
    /// </summary>
    private static void ScanBlock(Transaction tr, BlockTableRecord space, Matrix3d transform, bool fromXref, int depth,
        RecognitionSettings settings, PlotJob job, List<PlotSheet> frames, List<Edge> edges, List<TextHit> texts,
        string sourceFile, Layout layout)
    {
        if (depth > 2) return;
        settings.EnsureFrameSources();
        foreach (ObjectId id in space)
        {
            var entity = tr.GetObject(id, OpenMode.ForRead) as Entity;
            if (entity == null) continue;
            var block = entity as BlockReference;
            if (block != null)
            {
                // Attributes are collected from every block reference, whether or not it later
                // becomes a frame. Attribute references already sit in the owner's coordinates, so
                // only the outer transform is applied.
                CollectAttributes(tr, block, transform, texts);
                var definition = tr.GetObject(block.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
                // An xref is searched for frames inside it and is never itself a frame. Ordinary
                // blocks are not recursed into here; their inner polylines are reached only
                // through MakeSheet and LargestInnerFrame.
                if (definition != null && definition.IsFromExternalReference)
                    ScanBlock(tr, definition, transform * block.BlockTransform, true, depth + 1, settings, job, frames, edges, texts, sourceFile, layout);
                else if (settings.WantsBlockFrames() && MatchBlock(tr, block, settings.BlockNames))
                {
                    // frames.Count becomes the sheet's SelectionIndex. The last argument lets
                    // MakeSheet refuse to fall back to the block's extents when no inner rectangle
                    // exists.
                    var sheet = MakeSheet(tr, block, transform, fromXref, sourceFile, layout, frames.Count, settings.UseRectOuterBlocksOnly);
                    if (sheet != null && AcceptWindow(sheet, job)) frames.Add(sheet);
                }
            }
            else
            {
                var poly = entity as Polyline;
                if (poly != null)
                {
                    if (settings.UsePolylineFrames)
                    {
                        // The polyline must sit on one of LayerNames when that list is non-blank.
                        var sheet = MakeQuad(poly, transform, fromXref, settings.LayerNames, sourceFile, layout, frames.Count, false);
                        // A polyline that is not a clean rectangle, or one that is rejected by the
                        // window filter, still gives its straight sides to the edge pool when line
                        // frames are on.
                        if (sheet != null && AcceptWindow(sheet, job)) frames.Add(sheet);
                        else if (settings.UseLineFrames) CollectScanEdges(tr, entity, transform, edges, settings.LayerNames);
                    }
                    else if (settings.UseLineFrames)
                        CollectScanEdges(tr, entity, transform, edges, settings.LayerNames);
                }
                else if (settings.UseLineFrames)
                {
                    CollectScanEdges(tr, entity, transform, edges, settings.LayerNames);
                }
                // Text is gathered from every non-block entity, polylines included, filtered only
                // by TextLayers. Block references contribute text only through their attributes.
                CollectText(entity, transform, texts, settings.TextLayers);
            }
        }
    }

    /// <summary>
    /// Only Line, Polyline and Polyline2d give edges. Any other entity type, and any entity outside
    /// a non-blank LayerNames list, adds nothing.
    /// </summary>
    private static void CollectScanEdges(Transaction tr, Entity entity, Matrix3d transform, List<Edge>? edges, string layerNames)
    {
        if (entity == null || edges == null) return;
        if (!TextUtil.IsBlank(layerNames) && !TextUtil.ListContains(layerNames, entity.Layer)) return;
        var line = entity as Line;
        if (line != null)
        {
            var a = line.StartPoint.TransformBy(transform);
            var b = line.EndPoint.TransformBy(transform);
            TryAddFrameEdge(edges, new Point2d(a.X, a.Y), new Point2d(b.X, b.Y));
            return;
        }
        var poly = entity as Polyline;
        if (poly != null)
        {
            // A polyline with more than 64 vertices gives no edges at all. A Polyline2d is instead
            // cut off after its first 64 segments.
            if (poly.NumberOfVertices <= 64) AddEdges(poly, transform, edges);
            return;
        }
        var poly2d = entity as Polyline2d;
        if (poly2d != null)
        {
            var pts = new List<Point3d>();
            foreach (ObjectId id in poly2d)
            {
                var vertex = tr.GetObject(id, OpenMode.ForRead) as Vertex2d;
                if (vertex != null) pts.Add(vertex.Position.TransformBy(transform));
            }
            // An open polyline gives Count - 1 segments, and a closed one wraps back to its first
            // vertex through the modulo. With no vertices, the limit is -1 and the loop does
            // nothing.
            int limit = poly2d.Closed ? pts.Count : pts.Count - 1;
            if (limit > 64) limit = 64;
            for (int i = 0; i < limit; i++)
            {
                var a = pts[i];
                var b = pts[(i + 1) % pts.Count];
                TryAddFrameEdge(edges, new Point2d(a.X, a.Y), new Point2d(b.X, b.Y));
            }
        }
    }

    /// <summary>
    /// A blank name list matches every block reference.
    /// </summary>
    private static bool MatchBlock(Transaction tr, BlockReference block, string? names)
    {
        if (TextUtil.IsBlank(names)) return true;
        return TextUtil.ListContains(names!, AcadCompat.BlockName(tr, block));
    }

    /// <summary>
    /// The largest rectangular polyline inside the block definition is preferred. Only when there
    /// is none, and rectOuterOnly is off, does the reference's own extents box become the frame.
    /// Any exception yields null, so one unreadable block does not stop the scan.
    /// </summary>
    private static PlotSheet? MakeSheet(Transaction tr, BlockReference block, Matrix3d transform, bool fromXref, string sourceFile, Layout layout, int index, bool rectOuterOnly)
    {
        try
        {
            // total maps the block definition's coordinates into the space being scanned.
            var total = transform * block.BlockTransform;
            PlotSheet? inner = LargestInnerFrame(tr, block, total, fromXref, sourceFile, layout, index);
            if (inner != null) return inner;
            if (rectOuterOnly) return null;
            // A reference's GeometricExtents are already in its owner's coordinates, so only the
            // outer transform is applied here, not total.
            var extents = block.GeometricExtents;
            var min = extents.MinPoint.TransformBy(transform);
            var max = extents.MaxPoint.TransformBy(transform);
            return BoxSheet(min, max, fromXref, sourceFile, layout, index, false);
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Only Polyline entities placed directly in the definition are tried, on any layer. A strict
    /// greater-than keeps the first of two equal areas.
    /// </summary>
    private static PlotSheet? LargestInnerFrame(Transaction tr, BlockReference block, Matrix3d total, bool fromXref, string sourceFile, Layout layout, int index)
    {
        var definition = tr.GetObject(block.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
        if (definition == null) return null;
        PlotSheet? best = null;
        double bestArea = 0.0;
        foreach (ObjectId id in definition)
        {
            var entity = tr.GetObject(id, OpenMode.ForRead) as Entity;
            var poly = entity as Polyline;
            if (poly == null) continue;
            PlotSheet? candidate = MakeQuad(poly, total, fromXref, null, sourceFile, layout, index, true);
            if (candidate != null && candidate.Area > bestArea)
            {
                bestArea = candidate.Area;
                best = candidate;
            }
        }
        return best;
    }

    /// <summary>
    /// Accepts a polyline that reduces to four straight sides meeting at right angles and returns
    /// the axis-aligned box of its transformed corners. A rotated rectangle therefore yields its
    /// enclosing box.
    /// </summary>
    private static PlotSheet? MakeQuad(Polyline polyline, Matrix3d transform, bool fromXref, string? layers, string sourceFile, Layout layout, int index, bool anyLayer)
    {
        if (polyline == null || polyline.NumberOfVertices < 4) return null;
        // The layer filter is skipped when anyLayer is set, as it is for polylines inside block
        // definitions.
        if (!anyLayer && !TextUtil.IsBlank(layers) && !TextUtil.ListContains(layers!, polyline.Layer)) return null;
        var raw = new List<Point2d>();
        int count = polyline.NumberOfVertices;
        for (int i = 0; i < count; i++)
        {
            // One arc segment, with a bulge magnitude above 1e-4, rejects the whole polyline.
            if (Math.Abs(polyline.GetBulgeAt(i)) > 1e-4) return null;
            raw.Add(polyline.GetPoint2dAt(i));
        }
        // An open polyline still counts as closed when its end gap is within 2% of its first side,
        // or under 1e-3. For example, with a first side of 420, a gap of 5 passes (5 ≤ 8.4) and a
        // gap of 10 fails.
        if (!polyline.Closed)
        {
            var a = raw[0];
            var b = raw[raw.Count - 1];
            if (a.GetDistanceTo(b) > Math.Max(a.GetDistanceTo(raw[1]), 1e-4) * 0.02 && a.GetDistanceTo(b) > 1e-3)
                return null;
        }
        // Collinear midpoints and a repeated closing vertex are removed with a 2° tolerance, so a
        // five-vertex rectangle with a point partway along one side still reduces to four corners.
        raw = CollapseCollinear(raw, Math.PI / 180.0 * 2.0);
        if (raw.Count != 4) return null;
        Point3d min = Point3d.Origin, max = Point3d.Origin;
        bool started = false;
        // Each corner is tested on the untransformed vertices: both adjacent sides must be longer
        // than 1e-6 and meet within 3° of 90°. Only the corner points are transformed, to grow the
        // bounding box.
        for (int i = 0; i < 4; i++)
        {
            var p0 = raw[i];
            var p1 = raw[(i + 1) % 4];
            var p2 = raw[(i + 2) % 4];
            var d0 = p1 - p0;
            var d1 = p2 - p1;
            if (d0.Length < 1e-6 || d1.Length < 1e-6) return null;
            if (Math.Abs(d0.GetAngleTo(d1) - Math.PI / 2.0) > Math.PI / 180.0 * 3.0) return null;
            var pt = new Point3d(p0.X, p0.Y, 0.0).TransformBy(transform);
            if (!started)
            {
                min = max = pt;
                started = true;
            }
            else
            {
                min = new Point3d(Math.Min(min.X, pt.X), Math.Min(min.Y, pt.Y), 0);
                max = new Point3d(Math.Max(max.X, pt.X), Math.Max(max.Y, pt.Y), 0);
            }
        }
        if (!started) return null;
        return BoxSheet(min, max, fromXref, sourceFile, layout, index, false);
    }

    /// <summary>
    /// Keeps only the vertices where the direction turns by at least angleTol and does not double
    /// back within angleTol of 180°. The list is treated as closed through the modulo. For
    /// (0,0),(10,0),(20,0),(20,10),(0,10), the point (10,0) turns by 0 and is dropped, leaving four
    /// corners.
    /// </summary>
    private static List<Point2d> CollapseCollinear(List<Point2d> pts, double angleTol)
    {
        var result = new List<Point2d>();
        if (pts == null || pts.Count == 0) return result;
        int count = pts.Count;
        // A last point within 1e-4 of the first is ignored, so a repeated closing vertex does not
        // appear as a zero-length side.
        if (count >= 2 && pts[0].GetDistanceTo(pts[count - 1]) <= 1e-4) count--;
        for (int i = 0; i < count; i++)
        {
            var prev = pts[(i - 1 + count) % count];
            var cur = pts[i];
            var next = pts[(i + 1) % count];
            var d1 = cur - prev;
            var d2 = next - cur;
            // A vertex next to a zero-length segment is dropped instead of being kept as a corner.
            if (d1.Length < 1e-8 || d2.Length < 1e-8) continue;
            double ang = Math.Abs(d1.GetAngleTo(d2));
            if (ang < angleTol) continue;
            if (Math.Abs(ang - Math.PI) < angleTol) continue;
            result.Add(cur);
        }
        return result;
    }

    /// <summary>
    /// The corners may come in either order; they are normalised to min and max. A box with an area
    /// under 1 square drawing unit yields null, and callers treat that as no frame.
    /// </summary>
    private static PlotSheet? BoxSheet(Point3d min, Point3d max, bool fromXref, string sourceFile, Layout layout, int index, bool layoutSheet)
    {
        var sheet = new PlotSheet();
        sheet.MinX = Math.Min(min.X, max.X);
        sheet.MinY = Math.Min(min.Y, max.Y);
        sheet.MaxX = Math.Max(min.X, max.X);
        sheet.MaxY = Math.Max(min.Y, max.Y);
        if (sheet.Area < 1.0) return null;
        sheet.FromXref = fromXref;
        sheet.IsLayoutSheet = layoutSheet;
        sheet.IsModel = layout.ModelType;
        sheet.LayoutName = layout.LayoutName;
        sheet.SourceFile = sourceFile;
        sheet.SelectionIndex = index;
        return sheet;
    }

    /// <summary>
    /// Only Window scope with at least one window filters anything. Every other case accepts the
    /// sheet.
    /// </summary>
    private static bool AcceptWindow(PlotSheet sheet, PlotJob job)
    {
        if (job.Scope != ScopePick.Window || job.Windows.Count == 0) return true;
        return FrameRules.InsideAny(sheet, job.Windows);
    }

    /// <summary>
    /// Falls back to NearestPaper when the job, its scheme or the advanced settings are missing.
    /// </summary>
    private static ExtendedPaperNaming ResolveNaming(PlotJob job)
    {
        if (job != null && job.Scheme != null && job.Scheme.Advanced != null)
            return job.Scheme.Advanced.ExtendedNaming;
        return ExtendedPaperNaming.NearestPaper;
    }

    /// <summary>
    /// Shorter overloads pass 0.0 units per millimetre and NearestPaper naming through to the full
    /// version.
    /// </summary>
    private static void ApplyPaper(PlotSheet sheet, int insunits, bool forceMillimeters, ref string? unitWarning)
    {
        ApplyPaper(sheet, insunits, forceMillimeters, 0.0, ExtendedPaperNaming.NearestPaper, ref unitWarning);
    }

    private static void ApplyPaper(PlotSheet sheet, int insunits, bool forceMillimeters, double unitsPerMillimeter, ref string? unitWarning)
    {
        ApplyPaper(sheet, insunits, forceMillimeters, unitsPerMillimeter, ExtendedPaperNaming.NearestPaper, ref unitWarning);
    }

    /// <summary>
    /// Width and height are converted separately. A non-blank warning from the width conversion is
    /// stored on the sheet and copied into the shared warning; a blank one leaves the shared value
    /// as it was.
    /// </summary>
    private static void ApplyPaper(PlotSheet sheet, int insunits, bool forceMillimeters, double unitsPerMillimeter, ExtendedPaperNaming naming, ref string? unitWarning)
    {
        string warning;
        sheet.WidthMm = PaperCatalog.ToMillimeters(sheet.WorldWidth, insunits, forceMillimeters, unitsPerMillimeter, out warning);
        string warning2;
        sheet.HeightMm = PaperCatalog.ToMillimeters(sheet.WorldHeight, insunits, forceMillimeters, unitsPerMillimeter, out warning2);
        if (!TextUtil.IsBlank(warning))
        {
            unitWarning = warning;
            sheet.UnitWarning = warning;
        }
        var match = PaperCatalog.Match(sheet.WidthMm, sheet.HeightMm, naming);
        // Sizes that PaperCatalog.Match does not recognise get a fixed custom label.
        sheet.PaperName = match.Matched ? match.Name : "自定义";
    }

    /// <summary>
    /// The Tag is kept and IsAttribute is set on each hit. An exception ends the loop quietly,
    /// keeping the hits already added.
    /// </summary>
    private static void CollectAttributes(Transaction tr, BlockReference block, Matrix3d transform, List<TextHit> texts)
    {
        try
        {
            foreach (ObjectId id in block.AttributeCollection)
            {
                var attrib = tr.GetObject(id, OpenMode.ForRead) as AttributeReference;
                if (attrib == null) continue;
                var p = attrib.Position.TransformBy(transform);
                texts.Add(new TextHit { X = p.X, Y = p.Y, Text = attrib.TextString, Tag = attrib.Tag, IsAttribute = true });
            }
        }
        catch (Exception) { }
    }

    public static PlotSheet CreateManual(Database db, string sourceFile, double minX, double minY, double maxX, double maxY, bool model, string layoutName, bool forceMillimeters)
    {
        return CreateManual(db, sourceFile, minX, minY, maxX, maxY, model, layoutName, forceMillimeters, 0.0);
    }

    /// <summary>
    /// Corners are normalised, and the sheet is marked manual and selected. ExcludeBlankFrames
    /// always keeps manual sheets. Paper naming uses NearestPaper, and no title text is applied.
    /// </summary>
    public static PlotSheet CreateManual(Database db, string sourceFile, double minX, double minY, double maxX, double maxY, bool model, string layoutName, bool forceMillimeters, double unitsPerMillimeter)
    {
        var sheet = new PlotSheet
        {
            IsManual = true,
            Selected = true,
            SourceFile = sourceFile,
            IsModel = model,
            LayoutName = layoutName,
            MinX = Math.Min(minX, maxX),
            MinY = Math.Min(minY, maxY),
            MaxX = Math.Max(minX, maxX),
            MaxY = Math.Max(minY, maxY)
        };
        // This warning stays local; it is neither logged nor placed in the status, though
        // ApplyPaper still stores it on the sheet.
        string? warning = null;
        ApplyPaper(sheet, (int)db.Insunits, forceMillimeters, unitsPerMillimeter, ref warning);
        sheet.Status = "待打印";
        return sheet;
    }

    /// <summary>
    /// This overload has no layer filter. CollectChosen uses it, so text in a selection ignores
    /// TextLayers.
    /// </summary>
    private static void CollectText(Entity entity, Matrix3d transform, List<TextHit> texts)
    {
        CollectText(entity, transform, texts, null);
    }

    /// <summary>
    /// Checks run in this order: layer filter, plain DBText (attribute definitions excluded), MText
    /// with its formatting stripped, then entities whose class name passes IsTangent. Those last
    /// ones are placed at the minimum corner of their extents.
    /// </summary>
    private static void CollectText(Entity entity, Matrix3d transform, List<TextHit> texts, string? textLayers)
    {
        if (!TextUtil.IsBlank(textLayers) && !TextUtil.ListContains(textLayers!, entity.Layer)) return;
        var text = entity as DBText;
        if (text != null && !(text is AttributeDefinition))
        {
            var p = text.Position.TransformBy(transform);
            texts.Add(Hit(p, text.TextString, false));
            return;
        }
        var mtext = entity as MText;
        if (mtext != null)
        {
            var p = mtext.Location.TransformBy(transform);
            texts.Add(Hit(p, PlainMText(mtext.Contents), false));
            return;
        }
        string? custom = CustomText(entity);
        bool tangent = IsTangent(entity);
        // An entity that fails IsTangent reaches this point only with custom text, which
        // CustomText never returns for such entities, so it adds no hit.
        if (!tangent && TextUtil.IsBlank(custom)) return;
        try
        {
            var hit = Hit(entity.GeometricExtents.MinPoint.TransformBy(transform), custom, false);
            // A hit of this kind with no readable text is given a fixed tag, and UnreadTangent
            // searches for exactly that tag.
            if (tangent && TextUtil.IsBlank(custom)) hit.Tag = "天正";
            texts.Add(hit);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// The status starts as the unit warning, or the pending label when there is none. When the
    /// sheet has neither a drawing number nor a name but holds an unread tagged hit, a note is
    /// added, either replacing the pending label or following the warning after a full-width
    /// semicolon.
    /// </summary>
    private static void FinishStatus(PlotSheet sheet, IList<TextHit> texts, string? unitWarning)
    {
        string status = TextUtil.IsBlank(unitWarning) ? "待打印" : unitWarning!;
        if (TextUtil.IsBlank(sheet.DrawingNumber) && TextUtil.IsBlank(sheet.DrawingName)
            && UnreadTangent(sheet, texts))
            status = status == "待打印" ? "图签文字未识别" : status + "；图签文字未识别";
        sheet.Status = status;
        sheet.State = SheetState.Pending;
    }

    /// <summary>
    /// Bounds are normalised and tested inclusively. The first tagged hit found inside the sheet
    /// returns true.
    /// </summary>
    private static bool UnreadTangent(PlotSheet sheet, IList<TextHit> texts)
    {
        if (sheet == null || texts == null) return false;
        double minX = Math.Min(sheet.MinX, sheet.MaxX), maxX = Math.Max(sheet.MinX, sheet.MaxX);
        double minY = Math.Min(sheet.MinY, sheet.MaxY), maxY = Math.Max(sheet.MinY, sheet.MaxY);
        for (int i = 0; i < texts.Count; i++)
        {
            var hit = texts[i];
            if (hit == null || hit.Tag != "天正") continue;
            if (hit.X >= minX && hit.X <= maxX && hit.Y >= minY && hit.Y <= maxY) return true;
        }
        return false;
    }

    private static TextHit Hit(Point3d point, string? text, bool attribute)
    {
        return new TextHit { X = point.X, Y = point.Y, Text = text, IsAttribute = attribute };
    }

    /// <summary>
    /// A null RX class gives an empty name, which matches neither substring.
    /// </summary>
    private static bool IsTangent(Entity entity)
    {
        string cls = entity.GetRXClass() == null ? string.Empty : entity.GetRXClass().Name;
        return cls.IndexOf("TDb", StringComparison.OrdinalIgnoreCase) >= 0 ||
            cls.IndexOf("TCH", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Reads text from the COM object by trying the listed property names in order; the first
    /// non-blank value wins. A name that cannot be read is skipped; any other exception gives null.
    /// </summary>
    private static string? CustomText(Entity entity)
    {
        // Entities that fail IsTangent return null without their COM object being touched.
        if (!IsTangent(entity)) return null;
        try
        {
            object acad = entity.AcadObject;
            if (acad == null) return null;
            string[] names = new[] { "TextString", "Text", "Content", "strText", "TextContent" };
            for (int i = 0; i < names.Length; i++)
            {
                // InvokeMember also reaches a COM wrapper's properties through IDispatch, where
                // GetProperty finds none.
                object value;
                try { value = acad.GetType().InvokeMember(names[i], System.Reflection.BindingFlags.GetProperty, null, acad, null); }
                catch (Exception) { continue; }
                if (value != null && !TextUtil.IsBlank(value.ToString())) return value.ToString();
            }
            return null;
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Strips MText formatting. \P, \p and \~ become spaces, \L, \O, \K and their lower-case
    /// forms are dropped, any other backslash code is skipped up to the next ';', and braces are
    /// removed. "{\fArial|b0;AB}\PCD" becomes "AB CD". A backslash with no ';' after it drops only
    /// itself.
    /// </summary>
    private static string PlainMText(string? contents)
    {
        if (contents == null) return string.Empty;
        var sb = new StringBuilder();
        for (int i = 0; i < contents.Length; i++)
        {
            char c = contents[i];
            if (c == '\\')
            {
                // A backslash at the very end of the string skips these checks and goes to the
                // semicolon search, where it is dropped.
                if (i + 1 < contents.Length)
                {
                    char n = contents[i + 1];
                    if (n == 'P' || n == 'p' || n == '~')
                    {
                        sb.Append(' ');
                        i++;
                        continue;
                    }
                    // Underline, overline and strike-through codes have no ';' and are dropped.
                    if ("LlOoKk".IndexOf(n) >= 0)
                    {
                        i++;
                        continue;
                    }
                }
                // Codes that take arguments end at a ';'. Moving i onto that ';' lets the loop's
                // i++ resume on the character after it.
                int semi = contents.IndexOf(';', i);
                if (semi > i) i = semi;
                continue;
            }
            if (c == '{' || c == '}') continue;
            sb.Append(c);
        }
        // Trim removes the spaces added by paragraph codes at either end.
        return sb.ToString().Trim();
    }

    public static List<PlotSheet> FromSelection(Database db, string sourceFile, ObjectId[] ids, RecognitionSettings? settings)
    {
        return FromSelection(db, sourceFile, ids, settings, ExtendedPaperNaming.NearestPaper);
    }

    /// <summary>
    /// Unlike Scan, all picked entities are pooled into one set, there is no window filter, naming
    /// comes from the argument, and the warning is never logged.
    /// </summary>
    public static List<PlotSheet> FromSelection(Database db, string sourceFile, ObjectId[] ids, RecognitionSettings? settings, ExtendedPaperNaming naming)
    {
        var sheets = new List<PlotSheet>();
        // Null or empty input returns an empty list without opening a transaction.
        if (db == null || ids == null || ids.Length == 0) return sheets;
        // A caller's settings object is used as it is, and EnsureFrameSources is called on it.
        RecognitionSettings settingsLocal = settings ?? new RecognitionSettings();
        settingsLocal.EnsureFrameSources();
        string? warn = null;
        int unit = (int)db.Insunits;
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var frames = new List<PlotSheet>();
            var edges = new List<Edge>();
            var texts = new List<TextHit>();
            Layout? layout = null;
            for (int i = 0; i < ids.Length; i++)
            {
                var entity = tr.GetObject(ids[i], OpenMode.ForRead) as Entity;
                if (entity == null) continue;
                // Entities whose owner is not a layout's block table record are skipped.
                Layout? entityLayout = LayoutOf(tr, db, entity);
                if (entityLayout == null) continue;
                // The first resolved entity fixes the layout used for line rectangles and
                // blank-frame checks, even if later picks belong to other layouts.
                if (layout == null) layout = entityLayout;
                CollectChosen(tr, entity, Matrix3d.Identity, false, entityLayout, sourceFile, frames, edges, texts, 0, settingsLocal);
            }
            // CleanFrames runs both before and after line rectangles are added, where Scan uses
            // DedupAndExclude before them.
            frames = FrameRules.CleanFrames(frames, settingsLocal.ExcludeRatio, 0.01);
            if (settingsLocal.UseLineFrames)
            {
                edges = FilterEdgesOutsideFrames(edges, frames);
                // layout is null here only when no pick resolved to a layout, and AppendLineRects
                // then returns at once.
                AppendLineRects(edges, frames, sourceFile, layout);
                frames = FrameRules.CleanFrames(frames, settingsLocal.ExcludeRatio, 0.01);
            }
            if (settingsLocal.OuterFramesOnly)
                frames = FrameRules.KeepOuterOnly(frames);
            // Only the first layout's space is searched for content.
            if (settingsLocal.ExcludeEmptyFrames && layout != null)
            {
                var sp = tr.GetObject(layout.BlockTableRecordId, OpenMode.ForRead) as BlockTableRecord;
                if (sp != null) frames = ExcludeBlankFrames(tr, sp, frames);
            }
            frames = FrameRules.PreferLargestOnOverlap(frames);
            for (int i = 0; i < frames.Count; i++)
            {
                var sheet = frames[i];
                ApplyPaper(sheet, unit, settingsLocal.ForceMillimeters, settingsLocal.UnitsPerMillimeter, naming, ref warn);
                TitleText.Apply(sheet, texts, settingsLocal);
                FinishStatus(sheet, texts, warn);
                sheet.State = SheetState.Pending;
                sheets.Add(sheet);
            }
            tr.Commit();
        }
        return sheets;
    }

    /// <summary>剔除没有内部内容的图幅（空白框）。
    /// 手工矩形与布局视口始终保留；内含可见内容（任意实体）即视为有图幅内容。</summary>
    private static List<PlotSheet> ExcludeBlankFrames(Transaction tr, BlockTableRecord space, List<PlotSheet> frames)
    {
        var kept = new List<PlotSheet>();
        if (frames == null) return kept;
        for (int i = 0; i < frames.Count; i++)
        {
            var sheet = frames[i];
            // Null entries are dropped from the result.
            if (sheet == null) continue;
            if (sheet.IsManual || sheet.IsLayoutSheet || FrameHasInteriorContent(tr, space, sheet))
                kept.Add(sheet);
        }
        return kept;
    }

    /// <summary>
    /// Returns true at the first directly placed entity that counts as content. The bounding-box
    /// centre test uses a 2% inset; the overlap fallback uses 0.5%.
    /// </summary>
    private static bool FrameHasInteriorContent(Transaction tr, BlockTableRecord space, PlotSheet sheet)
    {
        // A false here means no content, so ExcludeBlankFrames drops the frame.
        if (tr == null || space == null || sheet == null) return false;
        double minX = Math.Min(sheet.MinX, sheet.MaxX), maxX = Math.Max(sheet.MinX, sheet.MaxX);
        double minY = Math.Min(sheet.MinY, sheet.MaxY), maxY = Math.Max(sheet.MinY, sheet.MaxY);
        double sheetW = maxX - minX, sheetH = maxY - minY;
        // A sheet with width or height under 1e-6 counts as blank.
        if (sheetW < 1e-6 || sheetH < 1e-6) return false;
        foreach (ObjectId id in space)
        {
            var entity = tr.GetObject(id, OpenMode.ForRead, false) as Entity;
            if (entity == null || entity.IsErased) continue;
            // If reading Visible throws, the entity is treated as visible.
            try { if (!entity.Visible) continue; } catch (Exception) { }
            // Viewports never count as content, matching IsEmptyLayout.
            if (entity is Viewport) continue;
            Extents3d ext;
            try { ext = entity.GeometricExtents; } catch (Exception) { continue; } // 测不到包围盒的跳过
            double eMinX = Math.Min(ext.MinPoint.X, ext.MaxPoint.X);
            double eMaxX = Math.Max(ext.MinPoint.X, ext.MaxPoint.X);
            double eMinY = Math.Min(ext.MinPoint.Y, ext.MaxPoint.Y);
            double eMaxY = Math.Max(ext.MinPoint.Y, ext.MaxPoint.Y);
            // 与图幅外边基本重合、合并后几乎铺满图幅的实体 = 图框外边（线框上图签角落的
            // 线/标题框属此类），不算图幅内容
            if (FrameRules.ExtentsLookLikeFrameBorder(eMinX, eMinY, eMaxX, eMaxY, minX, minY, maxX, maxY, 0.90))
            {
                // 但内嵌的块框可能画在外边框包围盒内，需按块定义内部认定
                var outerBlock = entity as BlockReference;
                if (outerBlock != null && BlockDefinitionHasInteriorContent(tr, outerBlock, minX, minY, maxX, maxY))
                    return true;
                // A border-like entity that is not a block with inner content is ignored, and the
                // loop moves on.
                continue;
            }
            // 实体包围盒中心落在内部收缩矩形内 → 图幅内部有内容
            double centerX = (eMinX + eMaxX) * 0.5, centerY = (eMinY + eMaxY) * 0.5;
            if (FrameRules.PointInContentInterior(centerX, centerY, minX, minY, maxX, maxY, 0.02))
                return true;
            // 延伸线这类两端跨出外边、但主体在图框内的实体：
            // 取包围盒与图幅的相交区，只要相交区足够大且中心仍在图幅内部就算图幅内容
            double overlapW = Math.Min(maxX, eMaxX) - Math.Max(minX, eMinX);
            double overlapH = Math.Min(maxY, eMaxY) - Math.Max(minY, eMinY);
            if (overlapW <= 0.0 || overlapH <= 0.0) continue;
            // Example: for a 420 by 297 sheet, the overlap must exceed 249.48. A 500 by 10 line
            // box crossing it overlaps by 4200, which is over 20% of its 5000, so it counts if its
            // centre lies inside the 0.5% inset.
            double overlapArea = overlapW * overlapH;
            if (overlapArea <= sheetW * sheetH * 0.002) continue; // 交集小于图幅 0.2%，忽略
            double entArea = Math.Abs(eMaxX - eMinX) * Math.Abs(eMaxY - eMinY);
            if (entArea <= 0.0 || overlapArea <= entArea * 0.2) continue; // 交占实体小于 20%，大概率只是外边窄条
            if (!FrameRules.PointInContentInterior(centerX, centerY, minX, minY, maxX, maxY, 0.005)) continue;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Returns a new list; the input is not changed. With no frames, every edge is copied across.
    /// With frames, an edge is dropped when FrameRules.EdgeInsideAnyFrame places it inside one,
    /// using a 1e-4 tolerance.
    /// </summary>
    private static List<Edge> FilterEdgesOutsideFrames(List<Edge> edges, List<PlotSheet> frames)
    {
        var kept = new List<Edge>();
        if (edges == null || edges.Count == 0) return kept;
        if (frames == null || frames.Count == 0)
        {
            for (int i = 0; i < edges.Count; i++) kept.Add(edges[i]);
            return kept;
        }
        double tol = 0.0001;
        for (int i = 0; i < edges.Count; i++)
        {
            var e = edges[i];
            if (!FrameRules.EdgeInsideAnyFrame(e.A.X, e.A.Y, e.B.X, e.B.Y, frames, tol))
                kept.Add(e);
        }
        return kept;
    }

    /// <summary>
    /// Recurses into every block definition, not only xrefs, down to depth 3. It ignores
    /// LayerNames, TextLayers and windows. fromXref becomes true once any definition along the path
    /// is an external reference.
    /// </summary>
    private static void CollectChosen(Transaction tr, Entity entity, Matrix3d transform, bool fromXref,
        Layout layout, string sourceFile, List<PlotSheet> frames, List<Edge> edges, List<TextHit> texts, int depth,
        RecognitionSettings settings)
    {
        // A null entity, such as a non-Entity object met in a definition, ends the call here.
        if (entity == null || layout == null || depth > 3) return;
        if (settings == null) settings = new RecognitionSettings();
        settings.EnsureFrameSources();
        var block = entity as BlockReference;
        if (block != null)
        {
            CollectAttributes(tr, block, transform, texts);
            Matrix3d total = transform * block.BlockTransform;
            // Comparing against before keeps a block that already gave a frame from its contents
            // from adding a second frame from its own extents.
            int before = frames.Count;
            var def = tr.GetObject(block.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
            if (def != null)
            {
                foreach (ObjectId id in def)
                {
                    var e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    CollectChosen(tr, e!, total, fromXref || def.IsFromExternalReference, layout, sourceFile, frames, edges, texts, depth + 1, settings);
                }
            }
            if (frames.Count == before && settings.WantsBlockFrames() && MatchBlock(tr, block, settings.BlockNames))
            {
                // MakeSheet gets the outer transform, not total, because it combines the block
                // transform itself.
                var sheet = MakeSheet(tr, block, transform, fromXref, sourceFile, layout, frames.Count, settings.UseRectOuterBlocksOnly);
                if (sheet != null) frames.Add(sheet);
            }
            return;
        }
        var poly = entity as Polyline;
        if (poly != null)
        {
            if (settings.UsePolylineFrames)
            {
                var sheet = MakeQuad(poly, transform, fromXref, null, sourceFile, layout, frames.Count, true);
                // A polyline accepted as a frame adds no edges. Otherwise its straight sides go to
                // the edge pool, but only when it has 64 vertices or fewer.
                if (sheet != null) { frames.Add(sheet); return; }
            }
            if (settings.UseLineFrames && poly.NumberOfVertices <= 64)
                AddEdges(poly, transform, edges);
            return;
        }
        var line = entity as Line;
        if (line != null)
        {
            if (!settings.UseLineFrames) return;
            var a = line.StartPoint.TransformBy(transform);
            var b = line.EndPoint.TransformBy(transform);
            TryAddFrameEdge(edges, new Point2d(a.X, a.Y), new Point2d(b.X, b.Y));
            return;
        }
        var poly2d = entity as Polyline2d;
        if (poly2d != null)
        {
            if (settings.UsePolylineFrames || settings.UseLineFrames)
                AddPolyline2dEdges(tr, poly2d, transform, edges, frames, fromXref, sourceFile, layout, settings);
            return;
        }
        // Every other entity type is offered as text, without the TextLayers filter.
        CollectText(entity, transform, texts);
    }

    /// <summary>
    /// First tries the polyline as a frame: it needs at least four vertices, to be closed or have
    /// its ends within 1e-3, and to reduce to exactly four corners at a 3° tolerance. The box
    /// around those four corners then becomes the frame. Otherwise its segments become candidate
    /// edges.
    /// </summary>
    private static void AddPolyline2dEdges(Transaction tr, Polyline2d poly2d, Matrix3d transform, List<Edge> edges, List<PlotSheet> frames, bool fromXref, string sourceFile, Layout layout, RecognitionSettings settings)
    {
        if (poly2d == null) return;
        var pts = new List<Point3d>();
        foreach (ObjectId id in poly2d)
        {
            var vertex = tr.GetObject(id, OpenMode.ForRead) as Vertex2d;
            if (vertex == null) continue;
            pts.Add(vertex.Position.TransformBy(transform));
        }
        if (settings != null && settings.UsePolylineFrames && pts.Count >= 4)
        {
            var seed = new List<Point2d>();
            for (int i = 0; i < pts.Count; i++) seed.Add(new Point2d(pts[i].X, pts[i].Y));
            bool usable = poly2d.Closed || (seed.Count >= 2 && seed[0].GetDistanceTo(seed[seed.Count - 1]) <= 1e-3);
            if (usable)
            {
                var collapsed = CollapseCollinear(seed, Math.PI / 180.0 * 3.0);
                if (collapsed.Count == 4)
                {
                    Point3d qmin = new Point3d(collapsed[0].X, collapsed[0].Y, 0);
                    Point3d qmax = qmin;
                    for (int ci = 1; ci < 4; ci++)
                    {
                        qmin = new Point3d(Math.Min(qmin.X, collapsed[ci].X), Math.Min(qmin.Y, collapsed[ci].Y), 0);
                        qmax = new Point3d(Math.Max(qmax.X, collapsed[ci].X), Math.Max(qmax.Y, collapsed[ci].Y), 0);
                    }
                    var qsheet = BoxSheet(qmin, qmax, fromXref, sourceFile, layout, frames.Count, false);
                    if (qsheet != null) { frames.Add(qsheet); return; }
                }
            }
        }
        // With null settings the segments are still collected. Only when UseLineFrames is off does
        // the method return without edges.
        if (settings != null && !settings.UseLineFrames) return;
        int limit = poly2d.Closed ? pts.Count : pts.Count - 1;
        if (limit > 64) limit = 64;
        for (int i = 0; i < limit; i++)
        {
            var a = pts[i];
            var b = pts[(i + 1) % pts.Count];
            TryAddFrameEdge(edges, new Point2d(a.X, a.Y), new Point2d(b.X, b.Y));
        }
    }

    /// <summary>
    /// Unlike MakeQuad, an arc segment here is skipped on its own and does not reject the whole
    /// polyline. A closed polyline adds the segment from its last vertex back to its first.
    /// </summary>
    private static void AddEdges(Polyline polyline, Matrix3d transform, List<Edge> edges)
    {
        int n = polyline.NumberOfVertices;
        int count = polyline.Closed ? n : n - 1;
        for (int i = 0; i < count; i++)
        {
            if (Math.Abs(polyline.GetBulgeAt(i % n)) > 1e-4) continue;
            var p1 = polyline.GetPoint3dAt(i).TransformBy(transform);
            var p2 = polyline.GetPoint3dAt((i + 1) % n).TransformBy(transform);
            TryAddFrameEdge(edges, new Point2d(p1.X, p1.Y), new Point2d(p2.X, p2.Y));
        }
    }

    /// <summary>
    /// Keeps an edge only if it is at least 80 drawing units long and within 3° of horizontal or
    /// vertical. Folding the angle into 0 to 90° treats both directions alike. For example, (100,0)
    /// to (0,2) gives about 3.12 rad, which folds to 0.02 rad (about 1.1°), so it is kept as
    /// horizontal.
    /// </summary>
    private static void TryAddFrameEdge(List<Edge> edges, Point2d a, Point2d b)
    {
        if (edges == null) return;
        var edge = new Edge(a, b);
        if (edge.Length < 80.0) return;
        double angle = Math.Abs(Math.Atan2(b.Y - a.Y, b.X - a.X));
        if (angle > Math.PI) angle -= Math.PI;
        if (angle > Math.PI / 2.0) angle = Math.PI - angle;
        if (angle > Math.PI / 180.0 * 3.0 && Math.Abs(angle - Math.PI / 2.0) > Math.PI / 180.0 * 3.0) return;
        edges.Add(edge);
    }

    /// <summary>
    /// Builds rectangles from loose edges in four steps. It splits them into horizontal and
    /// vertical axis segments and merges collinear pieces. It keeps only segments whose ends meet a
    /// perpendicular segment. For each pair of horizontals it then finds the verticals spanning
    /// between them, and each pair of those verticals closes a rectangle if both horizontals cover
    /// the gap.
    /// </summary>
    private static void AppendLineRects(List<Edge> edges, List<PlotSheet> frames, string sourceFile, Layout? layout)
    {
        if (layout == null || edges == null || edges.Count < 4) return;
        // Only the frames present before this call act as seeds for size matching, so rectangles
        // added here never become seeds.
        int seedCount = frames == null ? 0 : frames.Count;
        double maxLen = 0.0;
        for (int i = 0; i < edges.Count; i++) maxLen = Math.Max(maxLen, edges[i].Length);
        if (maxLen < 1e-6) return;
        double angleTol = Math.PI / 180.0 * 3.0;
        // The tolerance scales with the longest edge. A longest edge of 1000 gives 0.1, and the
        // floor is 1e-4.
        double gapTol = Math.Max(maxLen * 0.0001, 1e-4);
        var horizontals = new List<AxisSeg>();
        var verticals = new List<AxisSeg>();
        for (int i = 0; i < edges.Count; i++)
        {
            var e = edges[i];
            if (e.Length < 80.0) continue;
            double angle = Math.Abs(Math.Atan2(e.B.Y - e.A.Y, e.B.X - e.A.X));
            if (angle > Math.PI) angle -= Math.PI;
            if (angle > Math.PI / 2.0) angle = Math.PI - angle;
            if (angle <= angleTol)
            {
                double y = (e.A.Y + e.B.Y) * 0.5;
                double minX = Math.Min(e.A.X, e.B.X);
                double maxX = Math.Max(e.A.X, e.B.X);
                horizontals.Add(new AxisSeg(y, minX, maxX));
            }
            else if (Math.Abs(angle - Math.PI / 2.0) <= angleTol)
            {
                double x = (e.A.X + e.B.X) * 0.5;
                double minY = Math.Min(e.A.Y, e.B.Y);
                double maxY = Math.Max(e.A.Y, e.B.Y);
                verticals.Add(new AxisSeg(x, minY, maxY));
            }
        }
        horizontals = MergeAxis(horizontals, gapTol);
        verticals = MergeAxis(verticals, gapTol);
        horizontals.Sort(CompareAxisPos);
        verticals.Sort(CompareAxisPos);
        // Fewer than two segments in either direction cannot close a rectangle.
        if (horizontals.Count < 2 || verticals.Count < 2) return;

        // Both link filters test against the full merged lists, not against each other's output.
        var vPairs = FilterVerticalsLinkedByHorizontals(horizontals, verticals, gapTol);
        var hPairs = FilterHorizontalsLinkedByVerticals(horizontals, verticals, gapTol);
        vPairs.Sort(CompareAxisPos);
        hPairs.Sort(CompareAxisPos);
        if (hPairs.Count < 2 || vPairs.Count < 2) return;

        var used = new List<string>();
        for (int i = 0; i < hPairs.Count; i++)
        {
            for (int j = i + 1; j < hPairs.Count; j++)
            {
                AxisSeg top = hPairs[i], bottom = hPairs[j];
                // After the swap, top is the segment with the smaller Pos. Pairs closer together
                // than four tolerances are skipped.
                if (bottom.Pos < top.Pos) { var tmp = top; top = bottom; bottom = tmp; }
                if (bottom.Pos - top.Pos < gapTol * 4.0) continue;
                var spanned = new List<AxisSeg>();
                for (int k = 0; k < vPairs.Count; k++)
                {
                    AxisSeg v = vPairs[k];
                    // The vertical must run from top to bottom within tolerance, and its x must
                    // fall inside the x range of both horizontals.
                    if (v.A > top.Pos + gapTol || v.B < bottom.Pos - gapTol) continue;
                    if (!Covers(top, v.Pos, gapTol) || !Covers(bottom, v.Pos, gapTol)) continue;
                    bool reachesTop = Math.Abs(v.A - top.Pos) <= gapTol || (v.A <= top.Pos + gapTol && v.B >= top.Pos - gapTol);
                    bool reachesBottom = Math.Abs(v.B - bottom.Pos) <= gapTol || (v.A <= bottom.Pos + gapTol && v.B >= bottom.Pos - gapTol);
                    if (!reachesTop || !reachesBottom) continue;
                    spanned.Add(v);
                }
                if (spanned.Count < 2) continue;
                spanned.Sort(CompareAxisPos);
                for (int a = 0; a < spanned.Count; a++)
                {
                    for (int b = a + 1; b < spanned.Count; b++)
                    {
                        double left = spanned[a].Pos;
                        double right = spanned[b].Pos;
                        if (right - left < gapTol * 4.0) continue;
                        // Both horizontals must stretch across the whole span from left to right.
                        if (!SpanCovers(top, left, right, gapTol) || !SpanCovers(bottom, left, right, gapTol)) continue;
                        // The key rounds the corners to three decimals in the invariant culture,
                        // so a rectangle reached through different segment pairs is added only
                        // once.
                        string key = Math.Round(left, 3).ToString(System.Globalization.CultureInfo.InvariantCulture)
                            + "," + Math.Round(top.Pos, 3).ToString(System.Globalization.CultureInfo.InvariantCulture)
                            + "," + Math.Round(right, 3).ToString(System.Globalization.CultureInfo.InvariantCulture)
                            + "," + Math.Round(bottom.Pos, 3).ToString(System.Globalization.CultureInfo.InvariantCulture);
                        if (used.Contains(key)) continue;
                        used.Add(key);
                        // Line rectangles are never marked as coming from an xref. frames.Count
                        // gives each one its index.
                        var sheet = BoxSheet(new Point3d(left, top.Pos, 0), new Point3d(right, bottom.Pos, 0), false, sourceFile, layout, frames!.Count, false);
                        if (sheet == null) continue;
                        // A rectangle is rejected if it lies inside an existing frame, including
                        // ones added earlier in this loop. It is also rejected if there are seeds
                        // and its size is not within 12% of one, or if its sides fall outside 100
                        // to 900 units. Example: an 830 by 590 rectangle matches an 841 by 594
                        // seed, since 11 ≤ 100.92.
                        if (FrameRules.EdgeInsideAnyFrame(sheet.MinX, sheet.MinY, sheet.MaxX, sheet.MaxY, frames, 1e-4) ||
                            (seedCount > 0 && !MatchesSeedSize(sheet, frames, seedCount, 0.12)) ||
                            Math.Min(sheet.WorldWidth, sheet.WorldHeight) < 100.0 ||
                            Math.Max(sheet.WorldWidth, sheet.WorldHeight) > 900.0) continue;
                        frames.Add(sheet);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Keeps a vertical only when some horizontal whose x range reaches it lies at its A end and
    /// some horizontal lies at its B end, all within gapTol. The two may be different horizontals.
    /// </summary>
    private static List<AxisSeg> FilterVerticalsLinkedByHorizontals(List<AxisSeg> horizontals, List<AxisSeg> verticals, double gapTol)
    {
        var kept = new List<AxisSeg>();
        if (horizontals == null || verticals == null) return kept;
        for (int v = 0; v < verticals.Count; v++)
        {
            AxisSeg vSeg = verticals[v];
            bool hasTop = false;
            bool hasBottom = false;
            for (int h = 0; h < horizontals.Count; h++)
            {
                AxisSeg hSeg = horizontals[h];
                if (vSeg.Pos < hSeg.A - gapTol || vSeg.Pos > hSeg.B + gapTol) continue;
                if (Math.Abs(hSeg.Pos - vSeg.A) <= gapTol) hasTop = true;
                if (Math.Abs(hSeg.Pos - vSeg.B) <= gapTol) hasBottom = true;
            }
            if (hasTop && hasBottom) kept.Add(vSeg);
        }
        return kept;
    }

    /// <summary>
    /// The mirror of the vertical filter: a horizontal needs verticals at both its A and B ends.
    /// </summary>
    private static List<AxisSeg> FilterHorizontalsLinkedByVerticals(List<AxisSeg> horizontals, List<AxisSeg> verticals, double gapTol)
    {
        var kept = new List<AxisSeg>();
        if (horizontals == null || verticals == null) return kept;
        for (int h = 0; h < horizontals.Count; h++)
        {
            AxisSeg hSeg = horizontals[h];
            bool hasLeft = false;
            bool hasRight = false;
            for (int v = 0; v < verticals.Count; v++)
            {
                AxisSeg vSeg = verticals[v];
                if (hSeg.Pos < vSeg.A - gapTol || hSeg.Pos > vSeg.B + gapTol) continue;
                if (Math.Abs(vSeg.Pos - hSeg.A) <= gapTol) hasLeft = true;
                if (Math.Abs(vSeg.Pos - hSeg.B) <= gapTol) hasRight = true;
            }
            if (hasLeft && hasRight) kept.Add(hSeg);
        }
        return kept;
    }

    /// <summary>
    /// Returns true when there are no seeds. Only the first seedCount entries are compared, and
    /// seeds with a non-positive area are skipped. A match in either orientation counts.
    /// </summary>
    private static bool MatchesSeedSize(PlotSheet sheet, List<PlotSheet> frames, int seedCount, double tol)
    {
        if (sheet == null || frames == null || seedCount <= 0) return true;
        double w = sheet.WorldWidth;
        double h = sheet.WorldHeight;
        for (int i = 0; i < seedCount && i < frames.Count; i++)
        {
            var seed = frames[i];
            if (seed == null || seed.Area <= 0) continue;
            double sw = seed.WorldWidth;
            double sh = seed.WorldHeight;
            if (RelClose(w, sw, tol) && RelClose(h, sh, tol)) return true;
            if (RelClose(w, sh, tol) && RelClose(h, sw, tol)) return true;
        }
        return false;
    }

    /// <summary>
    /// The tolerance is relative to the larger magnitude. For example, 100 and 110 with 0.12 gives
    /// 10 ≤ 13.2, so they count as close. When both values are below 1e-6, an absolute 1e-6 test is
    /// used.
    /// </summary>
    private static bool RelClose(double a, double b, double tol)
    {
        double denom = Math.Max(Math.Abs(a), Math.Abs(b));
        if (denom < 1e-6) return Math.Abs(a - b) < 1e-6;
        return Math.Abs(a - b) <= denom * tol;
    }

    private static bool Covers(AxisSeg seg, double value, double tol)
    {
        // Both ends of the range are inclusive and widened by tol.
        return value >= seg.A - tol && value <= seg.B + tol;
    }

    private static bool SpanCovers(AxisSeg seg, double from, double to, double tol)
    {
        // True when the segment runs at least from `from` to `to`, within tol at each end.
        return seg.A <= from + tol && seg.B >= to - tol;
    }

    private static int CompareAxisPos(AxisSeg a, AxisSeg b)
    {
        return a.Pos.CompareTo(b.Pos);
    }

    /// <summary>
    /// Pos is the fixed coordinate, y for horizontals and x for verticals. A to B is the span along
    /// the other axis, with A ≤ B because every constructor call passes a min and a max.
    /// </summary>
    private struct AxisSeg
    {
        public double Pos;
        public double A;
        public double B;
        public AxisSeg(double pos, double a, double b) { Pos = pos; A = a; B = b; }
    }

    /// <summary>
    /// Each segment, in Pos order, joins the first merged entry whose Pos is within tol and whose
    /// span overlaps or touches within tol. The joined Pos is the mean of the two. Example: Pos 10
    /// spanning [0,50] and Pos 10.00005 spanning [49.99,100], with tol 1e-4, merge into Pos
    /// 10.000025 spanning [0,100]. Merged entries are not compared with each other again.
    /// </summary>
    private static List<AxisSeg> MergeAxis(List<AxisSeg> source, double tol)
    {
        var merged = new List<AxisSeg>();
        if (source == null || source.Count == 0) return merged;
        var sorted = new List<AxisSeg>(source);
        sorted.Sort(CompareAxisPos);
        for (int i = 0; i < sorted.Count; i++)
        {
            var cur = sorted[i];
            bool placed = false;
            for (int j = 0; j < merged.Count; j++)
            {
                var hit = merged[j];
                if (Math.Abs(hit.Pos - cur.Pos) > tol) continue;
                if (cur.B < hit.A - tol || cur.A > hit.B + tol) continue;
                double newA = Math.Min(hit.A, cur.A);
                double newB = Math.Max(hit.B, cur.B);
                double newPos = (hit.Pos + cur.Pos) * 0.5;
                merged[j] = new AxisSeg(newPos, newA, newB);
                placed = true;
                break;
            }
            if (!placed) merged.Add(cur);
        }
        return merged;
    }

    private static void Include(ref Point2d min, ref Point2d max, Point2d point)
    {
        min = new Point2d(Math.Min(min.X, point.X), Math.Min(min.Y, point.Y));
        max = new Point2d(Math.Max(max.X, point.X), Math.Max(max.Y, point.Y));
    }

    /// <summary>
    /// When the edges are perpendicular, corner is set to the end of first that lies within
    /// tolerance of either end of second, checking A before B.
    /// </summary>
    private static bool JoinedPerpendicular(Edge first, Edge second, double tolerance, out Point2d corner)
    {
        corner = Point2d.Origin;
        if (!Perpendicular(first, second, tolerance)) return false;
        if (first.Near(first.A, second.A, tolerance) || first.Near(first.A, second.B, tolerance)) corner = first.A;
        else if (first.Near(first.B, second.A, tolerance) || first.Near(first.B, second.B, tolerance)) corner = first.B;
        else return false;
        return true;
    }

    /// <summary>
    /// Edges no longer than the tolerance are never perpendicular. The angle test itself uses a
    /// fixed 2° window.
    /// </summary>
    private static bool Perpendicular(Edge first, Edge second, double tolerance)
    {
        if (first.Length <= tolerance || second.Length <= tolerance) return false;
        double angle = Math.Abs(first.Vector.GetAngleTo(second.Vector));
        return Math.Abs(angle - Math.PI / 2.0) <= Math.PI / 180.0 * 2.0;
    }

    /// <summary>
    /// Finds the layout whose block table record owns the entity, by a linear search of the layout
    /// dictionary. An entity nested inside a block definition matches no layout and returns null.
    /// </summary>
    private static Layout? LayoutOf(Transaction tr, Database db, Entity entity)
    {
        ObjectId ownerId = entity.OwnerId;
        var insert = entity as BlockReference;
        if (insert != null) ownerId = insert.OwnerId;
        var dict = tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead) as DBDictionary;
        if (dict == null) return null;
        foreach (DBDictionaryEntry item in dict)
        {
            var layout = tr.GetObject(item.Value, OpenMode.ForRead) as Layout;
            if (layout != null && layout.BlockTableRecordId == ownerId) return layout;
        }
        return null;
    }

    /// <summary>
    /// A straight segment in the scanned space's 2D coordinates. Length and Vector are computed on
    /// every call.
    /// </summary>
    private struct Edge
    {
        public Point2d A;
        public Point2d B;

        public Edge(Point2d a, Point2d b) { A = a; B = b; }

        public double Length { get { return A.GetDistanceTo(B); } }

        public Vector2d Vector { get { return B - A; } }

        /// <summary>
        /// Compares only the two given points; the edge's own endpoints are not involved.
        /// </summary>
        public bool Near(Point2d a, Point2d b, double tolerance)
        {
            return a.GetDistanceTo(b) <= tolerance;
        }

        public bool Touches(Point2d point, double tolerance)
        {
            return Near(A, point, tolerance) || Near(B, point, tolerance);
        }

        /// <summary>
        /// Returns B when A is within tolerance of the point, and otherwise A, even if neither end
        /// touches it.
        /// </summary>
        public Point2d Other(Point2d point, double tolerance)
        {
            return Near(A, point, tolerance) ? B : A;
        }
    }
}
