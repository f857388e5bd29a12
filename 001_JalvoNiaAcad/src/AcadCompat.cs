/*
 * Returns a block reference's name, or the name of its dynamic block definition when the reference
 * is a dynamic block.
 */
using Autodesk.AutoCAD.DatabaseServices;

namespace JalvoNia.Acad;

internal static class AcadCompat
{
    public static string BlockName(Transaction tr, BlockReference block)
    {
        var result = block.Name;
        if (block.IsDynamicBlock)
        {
            if (tr.GetObject(block.DynamicBlockTableRecord, OpenMode.ForRead) is BlockTableRecord btr)
            {
                result = btr.Name;
            }
        }

        return result;
    }
}
