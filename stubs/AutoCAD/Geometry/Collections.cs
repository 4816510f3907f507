// Stand-in for the CAD host API (geometry): written from the callers in this repo.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.Geometry
{
    public class Point3dCollection : IEnumerable, IDisposable
    {
        private readonly List<Point3d> _items = new List<Point3d>();
        public Point3d this[int index] { get => _items[index]; set => _items[index] = value; }
        public int Count => _items.Count;
        public int Add(Point3d p) { _items.Add(p); return _items.Count - 1; }
        public void Clear() => _items.Clear();
        /// <summary>
        /// Dispose does nothing here. The host collection is a disposable wrapper that releases its
        /// native point array.
        /// </summary>
        public void Dispose() { }
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public class Point2dCollection : IEnumerable<Point2d>, IDisposable
    {
        private readonly List<Point2d> _items = new List<Point2d>();
        public Point2d this[int index] => _items[index];
        public int Count => _items.Count;
        public int Add(Point2d p) { _items.Add(p); return _items.Count - 1; }
        public void AddRange(Point2d[] points) => _items.AddRange(points);
        public void Clear() => _items.Clear();
        public void Dispose() { }
        public Point2dCollectionEnumerator GetEnumerator() => new Point2dCollectionEnumerator(_items);
        IEnumerator<Point2d> IEnumerable<Point2d>.GetEnumerator() => GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class Point2dCollectionEnumerator : IEnumerator<Point2d>
    {
        private readonly List<Point2d> _items;
        private int _i = -1;
        internal Point2dCollectionEnumerator(List<Point2d> items) { _items = items; }
        public Point2d Current => _items[_i];
        object IEnumerator.Current => Current;
        public bool MoveNext() => ++_i < _items.Count;
        public void Reset() => _i = -1;
        public void Dispose() { }
    }
}
