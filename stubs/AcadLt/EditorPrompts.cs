// Part of a plain stand-in for AutoCAD LT 2027 (not Autodesk code): prompt options and results.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus
    {
        None = 5000,
        Error = -5001,
        Cancel = -5002,
        Keyword = -5005,
        OK = 5100,
    }

    public class Keyword
    {
        internal Keyword(string globalName, string localName, string displayName)
        {
            GlobalName = globalName;
            LocalName = localName;
            DisplayName = displayName;
        }

        public string GlobalName { get; private set; }
        public string LocalName { get; private set; }
        public string DisplayName { get; private set; }
    }

    public class KeywordCollection : List<Keyword>
    {
        public void Add(string globalName, string localName, string displayName)
        {
            Add(new Keyword(globalName, localName, displayName));
        }

        /// <summary>The global name of the keyword the input names (global, local or display name, or a unique prefix of the local name).</summary>
        internal string Match(string input)
        {
            string found = null;
            int prefixHits = 0;
            foreach (Keyword k in this)
            {
                if (string.Equals(input, k.GlobalName, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(input, k.LocalName, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(input, k.DisplayName, StringComparison.OrdinalIgnoreCase))
                    return k.GlobalName;
                if (input.Length > 0 && k.LocalName.StartsWith(input, StringComparison.OrdinalIgnoreCase))
                {
                    found = k.GlobalName;
                    prefixHits++;
                }
            }
            return prefixHits == 1 ? found : null;
        }
    }

    public abstract class PromptOptions
    {
        private readonly KeywordCollection _keywords = new KeywordCollection();

        protected PromptOptions(string message)
        {
            Message = message;
        }

        public string Message { get; set; }
        public bool AllowNone { get; set; }
        public KeywordCollection Keywords { get { return _keywords; } }
    }

    public class PromptPointOptions : PromptOptions
    {
        public PromptPointOptions(string message)
            : base(message)
        {
        }

        public Point3d BasePoint { get; set; }
        public bool UseBasePoint { get; set; }
    }

    public class PromptCornerOptions : PromptOptions
    {
        public PromptCornerOptions(string message, Point3d basePoint)
            : base(message)
        {
            BasePoint = basePoint;
        }

        public Point3d BasePoint { get; set; }
    }

    public class PromptEntityOptions : PromptOptions
    {
        internal readonly List<KeyValuePair<Type, bool>> Allowed = new List<KeyValuePair<Type, bool>>();
        internal string RejectMessage;

        public PromptEntityOptions(string message)
            : base(message)
        {
        }

        public void SetRejectMessage(string message)
        {
            RejectMessage = message;
        }

        /// <summary>
        /// This stub accepts AddAllowedClass before any SetRejectMessage call, while AutoCAD throws
        /// unless SetRejectMessage has been called first.
        /// </summary>
        public void AddAllowedClass(Type type, bool exactMatch)
        {
            Allowed.Add(new KeyValuePair<Type, bool>(type, exactMatch));
        }

        internal bool Accepts(DBObject obj)
        {
            if (Allowed.Count == 0)
                return true;
            foreach (KeyValuePair<Type, bool> a in Allowed)
            {
                if (a.Value ? obj.GetType() == a.Key : a.Key.IsInstanceOfType(obj))
                    return true;
            }
            return false;
        }
    }

    public class PromptKeywordOptions : PromptOptions
    {
        public PromptKeywordOptions(string message)
            : base(message)
        {
        }
    }

    public class PromptResult
    {
        internal PromptResult(PromptStatus status, string text)
        {
            Status = status;
            StringResult = text;
        }

        public PromptStatus Status { get; private set; }
        public string StringResult { get; private set; }

        public override string ToString()
        {
            return "(" + Status + "," + StringResult + ")";
        }
    }

    public class PromptPointResult : PromptResult
    {
        internal PromptPointResult(PromptStatus status, string text, Point3d value)
            : base(status, text)
        {
            Value = value;
        }

        public Point3d Value { get; private set; }
    }

    public class PromptEntityResult : PromptResult
    {
        internal PromptEntityResult(PromptStatus status, ObjectId id, Point3d picked)
            : base(status, null)
        {
            ObjectId = id;
            PickedPoint = picked;
        }

        public ObjectId ObjectId { get; private set; }
        public Point3d PickedPoint { get; private set; }
    }

    public class SelectionSet
    {
        private readonly ObjectId[] _ids;

        internal SelectionSet(ObjectId[] ids)
        {
            _ids = ids;
        }

        public int Count { get { return _ids.Length; } }

        public ObjectId[] GetObjectIds()
        {
            return (ObjectId[])_ids.Clone();
        }
    }

    public class PromptSelectionResult
    {
        internal PromptSelectionResult(PromptStatus status, SelectionSet value)
        {
            Status = status;
            Value = value;
        }

        public PromptStatus Status { get; private set; }
        public SelectionSet Value { get; private set; }
    }
}
