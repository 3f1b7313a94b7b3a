namespace TeldaVan.DesignerTools
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using TeldaVan.Core.DesignerTools;

    /// <summary>
    /// Lays out the diagram: places newly added tables in layers by their references (a table goes right
    /// of a table it is joined with, or into free space) and routes the reference lines between the
    /// columns they join, as lines of horizontal and vertical segments.
    /// </summary>
    public class LayoutEngine
    {
        public enum LayoutAlgorithm
        {
            /// <summary>Lines of horizontal and vertical segments.</summary>
            Polygonal,
        }

        private readonly Dictionary<DesignerTableBase, LayoutTable> _tables = new Dictionary<DesignerTableBase, LayoutTable>();
        private readonly List<DesignerReferenceBase> _references = new List<DesignerReferenceBase>();

        public LayoutEngine(LayoutAlgorithm algorithm)
        {
        }

        public LayoutTable AddTable(DesignerTableBase table, Rect rect)
        {
            var res = new LayoutTable(table, rect);
            _tables[table] = res;
            return res;
        }

        public void AddReference(DesignerReferenceBase reference)
        {
            _references.Add(reference);
        }

        private IEnumerable<DesignerTableBase> Neighbours(DesignerTableBase table)
        {
            foreach (var r in _references)
            {
                if (r.TableBase1 == table && r.TableBase2 != null) yield return r.TableBase2;
                if (r.TableBase2 == table && r.TableBase1 != null) yield return r.TableBase1;
            }
        }

        /// <summary>
        /// Places the given tables, leaving the others where they are. Tables joined with a placed table
        /// come first (breadth first), each in the layer right of the table it is joined with, or left of
        /// it when the right is beyond the diagram's width; a table joined with nothing placed goes into
        /// the first free place, row by row.
        /// </summary>
        public void PlaceTables(List<DesignerTableBase> tables)
        {
            var pending = new HashSet<DesignerTableBase>(tables.Where(_tables.ContainsKey));
            var placed = _tables.Values.Where(t => !pending.Contains(t.Table)).ToList();
            var queue = new Queue<DesignerTableBase>(placed.Select(t => t.Table));

            while (pending.Count > 0)
            {
                if (queue.Count == 0)
                {
                    // A table joined with no placed table starts a new group in free space.
                    var first = tables.First(pending.Contains);
                    var lt = _tables[first];
                    lt.Rect = FindFreePlace(placed, lt.Rect.Size);
                    Place(lt, placed, pending, queue);
                    continue;
                }
                var parent = _tables[queue.Dequeue()];
                foreach (var child in Neighbours(parent.Table).Where(pending.Contains).Distinct().ToList())
                {
                    var lt = _tables[child];
                    double right = parent.Rect.Right + LayoutConstants.MinHorizontalDistance;
                    double x = right + lt.Rect.Width <= LayoutConstants.MaxDiagramWidth || parent.Rect.Left - LayoutConstants.MinHorizontalDistance - lt.Rect.Width < 0
                        ? right : parent.Rect.Left - LayoutConstants.MinHorizontalDistance - lt.Rect.Width;
                    lt.Rect = FindFreePlaceBelow(placed, new Rect(new Point(x, parent.Rect.Top), lt.Rect.Size));
                    Place(lt, placed, pending, queue);
                }
            }
        }

        private static void Place(LayoutTable lt, List<LayoutTable> placed, HashSet<DesignerTableBase> pending, Queue<DesignerTableBase> queue)
        {
            lt.Table.Left = lt.Rect.Left;
            lt.Table.Top = lt.Rect.Top;
            placed.Add(lt);
            pending.Remove(lt.Table);
            queue.Enqueue(lt.Table);
        }

        private static bool IsFree(List<LayoutTable> placed, Rect rect)
        {
            var inflated = Rect.Inflate(rect, LayoutConstants.MinHorizontalDistance / 2.0, LayoutConstants.MinVerticalDistance / 2.0);
            return placed.All(t => !t.Rect.IntersectsWith(inflated));
        }

        /// <summary>
        /// The rect moved down, past the tables in its way, until it overlaps none.
        /// </summary>
        private static Rect FindFreePlaceBelow(List<LayoutTable> placed, Rect rect)
        {
            while (!IsFree(placed, rect))
            {
                var inflated = Rect.Inflate(rect, LayoutConstants.MinHorizontalDistance / 2.0, LayoutConstants.MinVerticalDistance / 2.0);
                double bottom = placed.Where(t => t.Rect.IntersectsWith(inflated)).Max(t => t.Rect.Bottom);
                rect.Y = bottom + LayoutConstants.MinVerticalDistance;
            }
            return rect;
        }

        /// <summary>
        /// The first free place scanning rows from the top left, in steps of the minimal distances; below
        /// everything when no row within the diagram's width has room.
        /// </summary>
        private static Rect FindFreePlace(List<LayoutTable> placed, Size size)
        {
            double bottom = placed.Count == 0 ? 0 : placed.Max(t => t.Rect.Bottom);
            for (double y = LayoutConstants.MinVerticalDistance; y <= bottom; y += LayoutConstants.MinVerticalDistance)
            {
                for (double x = LayoutConstants.MinHorizontalDistance; x + size.Width <= Math.Max(LayoutConstants.MaxDiagramWidth, size.Width + LayoutConstants.MinHorizontalDistance); x += LayoutConstants.MinHorizontalDistance)
                {
                    var rect = new Rect(new Point(x, y), size);
                    if (IsFree(placed, rect))
                        return rect;
                }
            }
            return new Rect(new Point(LayoutConstants.MinHorizontalDistance, bottom + LayoutConstants.MinVerticalDistance), size);
        }

        /// <summary>
        /// Routes every reference from its column in the first table to its column in the second: out of the
        /// facing sides (or both right sides when the tables are above one another), then along a
        /// vertical bus; references sharing a bus are set apart by the bus width.
        /// </summary>
        public void GenerateReferencePoints()
        {
            var busUse = new Dictionary<long, int>();
            foreach (var reference in _references)
            {
                LayoutTable t1, t2;
                if (reference.TableBase1 == null || reference.TableBase2 == null
                    || !_tables.TryGetValue(reference.TableBase1, out t1) || !_tables.TryGetValue(reference.TableBase2, out t2))
                    continue;
                var col = reference.ColumnsBase.FirstOrDefault();
                double y1 = t1.GetColumnY(col == null ? null : col.ColumnBase1);
                double y2 = t2.GetColumnY(col == null ? null : col.ColumnBase2);
                double ext = LayoutConstants.PolygonExtensionWidth;

                double x1, x2, bus;
                if (t2.Rect.Left >= t1.Rect.Right + 2 * ext)
                {
                    x1 = t1.Rect.Right; x2 = t2.Rect.Left;
                    bus = (x1 + x2) / 2;
                    reference.EndSide = "Left";
                }
                else if (t1.Rect.Left >= t2.Rect.Right + 2 * ext)
                {
                    x1 = t1.Rect.Left; x2 = t2.Rect.Right;
                    bus = (x1 + x2) / 2;
                    reference.EndSide = "Right";
                }
                else
                {
                    x1 = t1.Rect.Right; x2 = t2.Rect.Right;
                    bus = Math.Max(x1, x2) + ext;
                    reference.EndSide = "Right";
                }

                int used;
                long key = (long)Math.Round(bus);
                busUse.TryGetValue(key, out used);
                busUse[key] = used + 1;
                bus += (used % 2 == 0 ? 1 : -1) * ((used + 1) / 2) * LayoutConstants.PolygonBusWidth;

                var points = new List<Point> { new Point(x1, y1), new Point(bus, y1), new Point(bus, y2), new Point(x2, y2) };
                var line = new ConnectionLine();
                line.Points.AddRange(points);
                reference.SetConnectioPoints(points, new List<ConnectionLine> { line });
            }
        }
    }
}
