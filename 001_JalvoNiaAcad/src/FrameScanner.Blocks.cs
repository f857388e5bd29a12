using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using JalvoNia.Core;

namespace JalvoNia.Acad;

internal static partial class FrameScanner
{
    /// <summary>
    /// A block reference whose outline matches the frame border may still hold the title block
    /// and drawing inside its definition. Its entities, placed by the reference's transform, count
    /// as content when their centre lies inside the frame's interior and they are not border-like
    /// themselves; nested references are searched the same way.
    /// </summary>
    private static bool BlockDefinitionHasInteriorContent(Transaction tr, BlockReference block, double minX, double minY, double maxX, double maxY)
    {
        return BlockHasInterior(tr, block, Matrix3d.Identity, minX, minY, maxX, maxY, 0);
    }

    private static bool BlockHasInterior(Transaction tr, BlockReference block, Matrix3d outer, double minX, double minY, double maxX, double maxY, int depth)
    {
        if (depth > 8) return false;
        var definition = tr.GetObject(block.BlockTableRecord, OpenMode.ForRead, false) as BlockTableRecord;
        if (definition == null) return false;
        Matrix3d transform = outer * block.BlockTransform;
        foreach (ObjectId id in definition)
        {
            var entity = tr.GetObject(id, OpenMode.ForRead, false) as Entity;
            if (entity == null || entity.IsErased || entity is AttributeDefinition) continue;
            Extents3d ext;
            try { ext = entity.GeometricExtents; } catch (Exception) { continue; }
            Point3d a = ext.MinPoint.TransformBy(transform), b = ext.MaxPoint.TransformBy(transform);
            double eMinX = Math.Min(a.X, b.X), eMaxX = Math.Max(a.X, b.X);
            double eMinY = Math.Min(a.Y, b.Y), eMaxY = Math.Max(a.Y, b.Y);
            if (FrameRules.ExtentsLookLikeFrameBorder(eMinX, eMinY, eMaxX, eMaxY, minX, minY, maxX, maxY, 0.90))
            {
                var nested = entity as BlockReference;
                if (nested != null && BlockHasInterior(tr, nested, transform, minX, minY, maxX, maxY, depth + 1)) return true;
                continue;
            }
            if (FrameRules.PointInContentInterior((eMinX + eMaxX) * 0.5, (eMinY + eMaxY) * 0.5, minX, minY, maxX, maxY, 0.02))
                return true;
        }
        return false;
    }
}
