// Part of a plain stand-in for AutoCAD LT 2027 (not Autodesk code): the editor (messages, prompts, UCS, view).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using AcadLt;

namespace Autodesk.AutoCAD.EditorInput
{
    /// <summary>
    /// The command line of one document. Prompts write their text to the history and read their answer
    /// through Host.ReadAnswer; points are typed as "x,y[,z]" or "@dx,dy" in the current UCS.
    /// </summary>
    public class Editor
    {
        private const string Esc = "\u001b";
        private readonly Document _doc;
        private ViewTableRecord _view;
        private Point3d _last;

        internal Editor(Document doc)
        {
            _doc = doc;
            CurrentUserCoordinateSystem = Matrix3d.Identity;
        }

        public Document Document { get { return _doc; } }

        public Matrix3d CurrentUserCoordinateSystem { get; set; }

        public void WriteMessage(string message)
        {
            Host.Write(message);
        }

        public PromptPointResult GetPoint(string message)
        {
            return GetPoint(new PromptPointOptions(message));
        }

        public PromptPointResult GetPoint(PromptPointOptions options)
        {
            return AskPoint(options, options.UseBasePoint ? options.BasePoint : _last);
        }

        public PromptPointResult GetCorner(PromptCornerOptions options)
        {
            return AskPoint(options, options.BasePoint);
        }

        public PromptResult GetKeywords(PromptKeywordOptions options)
        {
            while (true)
            {
                string a = Host.ReadAnswer(options.Message, false);
                if (a == Esc)
                    return new PromptResult(PromptStatus.Cancel, null);
                if (a.Length == 0 && options.AllowNone)
                    return new PromptResult(PromptStatus.None, string.Empty);
                string kw = options.Keywords.Match(a);
                if (kw != null)
                    return new PromptResult(PromptStatus.OK, kw);
                Host.Write("\nInvalid option keyword.");
            }
        }

        /// <summary>Picks the entity of the current space whose extents edge lies nearest the typed point.</summary>
        public PromptEntityResult GetEntity(PromptEntityOptions options)
        {
            while (true)
            {
                string a = Host.ReadAnswer(options.Message, false);
                if (a == Esc)
                    return new PromptEntityResult(PromptStatus.Cancel, ObjectId.Null, new Point3d());
                if (a.Length == 0 && options.AllowNone)
                    return new PromptEntityResult(PromptStatus.None, ObjectId.Null, new Point3d());
                Point3d p;
                if (!TryParsePoint(a, _last, out p))
                {
                    string kw = options.Keywords.Match(a);
                    if (kw != null)
                        return new PromptEntityResult(PromptStatus.Keyword, ObjectId.Null, new Point3d());
                    Host.Write("\nInvalid point.");
                    continue;
                }
                _last = p;
                DBObject picked;
                ObjectId id = Pick(p.TransformBy(CurrentUserCoordinateSystem), out picked);
                if (id.IsNull)
                    Host.Write("\nNothing selected.");
                else if (!options.Accepts(picked))
                    Host.Write(options.RejectMessage ?? "\nInvalid selection.");
                else
                    return new PromptEntityResult(PromptStatus.OK, id, p);
            }
        }

        public PromptSelectionResult SelectWindow(Point3d pt1, Point3d pt2)
        {
            return Select(pt1, pt2, false);
        }

        public PromptSelectionResult SelectCrossingWindow(Point3d pt1, Point3d pt2)
        {
            return Select(pt1, pt2, true);
        }

        /// <summary>
        /// The first call builds a view fitted to the visible entities of the current space. Later
        /// calls return that same cached object until SetCurrentView replaces it. AutoCAD instead
        /// reports the active viewport's view, so here a change of space or new geometry does not
        /// change the result.
        /// </summary>
        public ViewTableRecord GetCurrentView()
        {
            if (_view == null)
            {
                _view = new ViewTableRecord();
                Extents3d ext;
                if (SpaceExtents(out ext))
                {
                    _view.CenterPoint = new Point2d((ext.MinPoint.X + ext.MaxPoint.X) / 2, (ext.MinPoint.Y + ext.MaxPoint.Y) / 2);
                    _view.Width = Math.Max(ext.MaxPoint.X - ext.MinPoint.X, 1e-6);
                    _view.Height = Math.Max(ext.MaxPoint.Y - ext.MinPoint.Y, 1e-6);
                }
            }
            return _view;
        }

        public void SetCurrentView(ViewTableRecord value)
        {
            _view = value;
            UpdateScreen();
        }

        public void UpdateScreen()
        {
            Autodesk.AutoCAD.ApplicationServices.Core.Application.UpdateScreen();
        }

        public void Regen()
        {
            Host.Write("\nRegenerating model.");
            UpdateScreen();
        }

        public void SwitchToPaperSpace()
        {
            _doc.Database.TileMode = false;
        }

        /// <summary>Hides the owner window while the user answers prompts; Dispose shows it again.</summary>
        public IDisposable StartUserInteraction(Control owner)
        {
            return new UserInteraction(owner);
        }

        private PromptPointResult AskPoint(PromptOptions options, Point3d basePoint)
        {
            while (true)
            {
                string a = Host.ReadAnswer(options.Message, false);
                if (a == Esc)
                    return new PromptPointResult(PromptStatus.Cancel, null, new Point3d());
                if (a.Length == 0)
                {
                    if (options.AllowNone)
                        return new PromptPointResult(PromptStatus.None, string.Empty, new Point3d());
                    Host.Write("\nPoint or option keyword required.");
                    continue;
                }
                Point3d p;
                if (TryParsePoint(a, basePoint, out p))
                {
                    _last = p;
                    return new PromptPointResult(PromptStatus.OK, null, p);
                }
                string kw = options.Keywords.Match(a);
                if (kw != null)
                    return new PromptPointResult(PromptStatus.Keyword, kw, new Point3d());
                Host.Write("\nInvalid point.");
            }
        }

        /// <summary>"x,y", "x,y,z" or "@dx,dy[,dz]" relative to the base point.</summary>
        internal static bool TryParsePoint(string text, Point3d basePoint, out Point3d p)
        {
            p = new Point3d();
            string s = text.Trim();
            bool rel = s.StartsWith("@");
            if (rel)
                s = s.Substring(1);
            string[] parts = s.Split(',');
            if (parts.Length < 2 || parts.Length > 3)
                return false;
            var v = new double[3];
            for (int i = 0; i < parts.Length; i++)
            {
                if (!double.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v[i]))
                    return false;
            }
            p = rel ? new Point3d(basePoint.X + v[0], basePoint.Y + v[1], basePoint.Z + v[2]) : new Point3d(v[0], v[1], v[2]);
            return true;
        }

        private delegate void EntityVisitor(ObjectId id, Entity entity, Extents3d ext);

        private void ForEachEntity(EntityVisitor visit)
        {
            Database db = _doc.Database;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead);
                foreach (ObjectId id in space)
                {
                    var e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    // Entities on layers that are off or frozen are still visited here. AutoCAD
                    // does not pick or window-select objects on frozen layers.
                    if (e == null || e.IsErased || !e.Visible)
                        continue;
                    Extents3d ext;
                    try
                    {
                        ext = e.GeometricExtents;
                    }
                    catch (System.Exception)
                    {
                        continue;
                    }
                    visit(id, e, ext);
                }
                tr.Commit();
            }
        }

        private bool SpaceExtents(out Extents3d all)
        {
            bool any = false;
            Extents3d acc = new Extents3d();
            ForEachEntity((id, e, ext) =>
            {
                if (!any)
                    acc = ext;
                acc.AddPoint(ext.MinPoint);
                acc.AddPoint(ext.MaxPoint);
                any = true;
            });
            all = acc;
            return any;
        }

        /// <summary>
        /// The entity whose extents edge passes within the pick box of the point (the nearest, later ones on top);
        /// failing that, the smallest extents containing the point.
        /// </summary>
        private ObjectId Pick(Point3d wcs, out DBObject picked)
        {
            Extents3d all;
            // The pick box here is 0.5% of the larger side of the space's extents, not AutoCAD's
            // PICKBOX size in screen pixels. For example, extents of 200 by 100 give a tolerance
            // of 1 drawing unit; an empty space gives 1e-6.
            double tol = SpaceExtents(out all) ? Math.Max(all.MaxPoint.X - all.MinPoint.X, all.MaxPoint.Y - all.MinPoint.Y) * 0.005 : 1e-6;
            ObjectId best = ObjectId.Null, inside = ObjectId.Null;
            Entity bestE = null, insideE = null;
            double bestD = double.MaxValue, insideA = double.MaxValue;
            ForEachEntity((id, e, ext) =>
            {
                double x0 = ext.MinPoint.X, y0 = ext.MinPoint.Y, x1 = ext.MaxPoint.X, y1 = ext.MaxPoint.Y;
                if (wcs.X < x0 - tol || wcs.X > x1 + tol || wcs.Y < y0 - tol || wcs.Y > y1 + tol)
                    return;
                double d = Math.Min(Math.Min(Math.Abs(wcs.X - x0), Math.Abs(wcs.X - x1)), Math.Min(Math.Abs(wcs.Y - y0), Math.Abs(wcs.Y - y1)));
                if (d <= tol && d <= bestD)
                {
                    bestD = d;
                    best = id;
                    bestE = e;
                }
                double area = (x1 - x0) * (y1 - y0);
                if (area <= insideA)
                {
                    insideA = area;
                    inside = id;
                    insideE = e;
                }
            });
            picked = best.IsNull ? (DBObject)insideE : bestE;
            return best.IsNull ? inside : best;
        }

        private PromptSelectionResult Select(Point3d pt1, Point3d pt2, bool crossing)
        {
            Point3d a = pt1.TransformBy(CurrentUserCoordinateSystem), b = pt2.TransformBy(CurrentUserCoordinateSystem);
            double x0 = Math.Min(a.X, b.X), x1 = Math.Max(a.X, b.X), y0 = Math.Min(a.Y, b.Y), y1 = Math.Max(a.Y, b.Y);
            var ids = new List<ObjectId>();
            ForEachEntity((id, e, ext) =>
            {
                // Containment and overlap are tested on the axis-aligned WCS X and Y extents of
                // every visible entity in the current space, whether or not it is on screen.
                // AutoCAD's window selection works on what the current view displays.
                bool inWindow = ext.MinPoint.X >= x0 && ext.MaxPoint.X <= x1 && ext.MinPoint.Y >= y0 && ext.MaxPoint.Y <= y1;
                bool overlaps = ext.MaxPoint.X >= x0 && ext.MinPoint.X <= x1 && ext.MaxPoint.Y >= y0 && ext.MinPoint.Y <= y1;
                if (inWindow || (crossing && overlaps))
                    ids.Add(id);
            });
            return ids.Count == 0
                ? new PromptSelectionResult(PromptStatus.Error, null)
                : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(ids.ToArray()));
        }

        private sealed class UserInteraction : IDisposable
        {
            private Control _owner;
            private readonly bool _wasVisible;

            internal UserInteraction(Control owner)
            {
                _owner = owner;
                _wasVisible = owner != null && !owner.IsDisposed && owner.Visible;
                if (_wasVisible)
                    owner.Hide();
            }

            public void Dispose()
            {
                if (_owner != null && _wasVisible && !_owner.IsDisposed && !_owner.Visible)
                    _owner.Show();
                _owner = null;
            }
        }
    }
}
