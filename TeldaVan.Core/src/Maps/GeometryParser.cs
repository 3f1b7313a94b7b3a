/*
 * Parses a well-known-text geometry string by recursive descent over a character cursor and turns
 * the result into GeoObject lists. ParseGeometry reads a type name, optional Z/M flags and then
 * EMPTY, a bracketed list of child geometries for a collection, or nested figures; ParseFigure
 * recurses on each '(' and ends in point lists. Errors either throw or, in TryParseGeometry, set
 * IsError, which the loops check so parsing unwinds and null is returned. Coordinates are read as
 * X then Y and stored as longitude and latitude.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace TeldaVan.Core.Maps
{
    public class GeometryParser
    {
        string _wdt;
        int _index;
        bool _throwOnError = true;
        Geometry Root;
        public bool IsError;

        /// <summary>
        /// Throws on the first syntax error, with the text split by ^^^ at the failing position.
        /// </summary>
        public static List<GeoObject> ParseGeometry(string wkt)
        {
            GeometryParser parser = new GeometryParser(wkt);
            parser.Parse();
            List<GeoObject> objs = new List<GeoObject>();
            parser.Root.GetObjects(objs);
            return objs;
        }

        /// <summary>
        /// Returns null instead of throwing when the text does not parse.
        /// </summary>
        public static List<GeoObject> TryParseGeometry(string wkt)
        {
            GeometryParser parser = new GeometryParser(wkt);
            parser._throwOnError = false;
            parser.Parse();
            if (parser.IsError)
                return null;

            List<GeoObject> objs = new List<GeoObject>();
            parser.Root.GetObjects(objs);
            return objs;
        }

        public GeometryParser(string wdt)
        {
            _wdt = wdt;
        }

        bool IsEof
        {
            get
            {
                return _index >= _wdt.Length;
            }
        }

        char Current
        {
            get
            {
                // Returns '\0' past the end so callers can compare without bounds checks; '\0' is
                // neither a letter, a digit nor any expected symbol.
                return IsEof ? '\0' : _wdt[_index];
            }
        }

        void Next()
        {
            _index++;
        }

        void JumpWhite()
        {
            while (!IsEof && Char.IsWhiteSpace(Current))
            {
                if (IsError)
                    return;
                Next();
            }
        }

        /// <summary>
        /// Reads letters only, so a digit or underscore ends the name; an empty name is an error.
        /// </summary>
        string ParseIdentifier()
        {
            JumpWhite();
            var sb = new StringBuilder();
            while (!IsEof && Char.IsLetter(Current))
            {
                if (IsError)
                    return "";
                sb.Append(Current);
                Next();
            }
            if (sb.Length == 0)
                ParseError("Identifier expected");
            if (IsError)
                return "";
            return sb.ToString();
        }

        void Parse()
        {
            Root = ParseGeometry();
        }

        public class Geometry
        {
            public string Name;
            public bool IsZ, IsM;

            /// <summary>
            /// Collection children are visited first, in order; then the figure tree is turned into
            /// objects of the type given by Name. A geometry with any other name, or one marked
            /// EMPTY, adds nothing.
            /// </summary>
            public void GetObjects(List<GeoObject> objs)
            {
                foreach (var geom in Geometries)
                    geom.GetObjects(objs);
                if (Figure != null)
                {
                    if (IsType("polygon") || IsType("multipolygon"))
                        Figure.GetObjects(objs, GeoObjectType.Polygon);
                    if (IsType("point") || IsType("multipoint"))
                        Figure.GetObjects(objs, GeoObjectType.Points);
                    if (IsType("linestring") || IsType("multilinestring"))
                        Figure.GetObjects(objs, GeoObjectType.Linestring);
                }
            }

            public bool IsType(string type)
            {
                return String.Compare(Name, type, StringComparison.OrdinalIgnoreCase) == 0;
            }

            public List<Geometry> Geometries = new List<Geometry>();
            public Figure Figure;
        }

        public class Figure
        {
            /// <summary>
            /// Every figure that holds points becomes one GeoObject, and child figures are visited
            /// depth-first. For example MULTIPOINT ((1 2), (3 4)) gives two objects, MULTIPOINT (1
            /// 2, 3 4) gives one object with two points, and each ring of a polygon with holes
            /// becomes its own polygon object.
            /// </summary>
            public void GetObjects(List<GeoObject> objs, GeoObjectType type)
            {
                if (Points.Count > 0)
                {
                    var obj = new GeoObject { GeoType = type };
                    // WKT lists X before Y, so Y becomes the latitude and X the longitude; Z and M
                    // are dropped.
                    obj.Points.AddRange(Points.Select(p => new GeoPoint(p.Y, p.X)));
                    objs.Add(obj);
                }
                foreach (var f in Figures)
                    f.GetObjects(objs, type);
            }
            public List<Point> Points = new List<Point>();
            public List<Figure> Figures = new List<Figure>();
        }

        public class Point
        {
            public double X;
            public double Y;
            public double? Z;
            public double? M;
        }

        /// <summary>
        /// A letter right after the type and Z/M flags can only start EMPTY, which leaves the
        /// geometry without a figure, as in POINT EMPTY.
        /// </summary>
        Geometry ParseGeometry()
        {
            var id = ParseIdentifier();
            var geom = new Geometry { Name = id };
            ParseZMSpec(geom);
            if (IsError)
                return null;
            JumpWhite();
            if (Char.IsLetter(Current))
            {
                SkipIdentifier("empty");
                return geom;
            }
            if (geom.IsType("geometrycollection"))
            {
                SkipChar('(');
                // Child geometries are separated by commas. The loop stops at ')' without
                // consuming it, and the closing bracket of the collection is skipped after it.
                while (true)
                {
                    if (IsError)
                        return null;
                    geom.Geometries.Add(ParseGeometry());
                    JumpWhite();
                    if (Current == ')')
                        break;
                    SkipChar(',');
                }
                SkipChar(')');
                return geom;
            }
            JumpWhite();
            if (Current == '(')
                geom.Figure = ParseFigure();
            else
                SkipIdentifier("empty");
            return geom;
        }

        /// <summary>
        /// Each '(' adds one figure level and recurses; a figure starting with anything else is a
        /// point list, which stops at ')' without consuming it so the enclosing level can skip it.
        /// POLYGON ((0 0, 1 1)) therefore yields a figure, a child figure and a grandchild figure
        /// holding two points.
        /// </summary>
        Figure ParseFigure()
        {
            var fig = new Figure();
            JumpWhite();
            if (Current == '(')
            {
                Next();
                while (true)
                {
                    if (IsError)
                        return null;
                    fig.Figures.Add(ParseFigure());
                    JumpWhite();
                    if (Current == ')')
                        break;
                    SkipChar(',');
                }
                SkipChar(')');
            }
            else
            {
                while (true)
                {
                    if (IsError)
                        return null;
                    fig.Points.Add(ParsePoint());
                    // ParsePoint ends with IsNumber, which has already skipped whitespace, so
                    // Current is the next delimiter.
                    if (Current == ')')
                        break;
                    SkipChar(',');
                }
            }
            return fig;
        }

        /// <summary>
        /// X and Y are required; a third and fourth number, when they follow, fill Z and M.
        /// </summary>
        Point ParsePoint()
        {
            if (IsError)
                return null;
            var x = ParseNumber();
            var y = ParseNumber();
            var p = new Point { X = x, Y = y };
            if (IsNumber)
                p.Z = ParseNumber();
            if (IsNumber)
                p.M = ParseNumber();
            return p;
        }

        /// <summary>
        /// Skips whitespace as a side effect; a value counts as a number only if it starts with '-'
        /// or a digit.
        /// </summary>
        bool IsNumber
        {
            get
            {
                JumpWhite();
                return Current == '-' || Char.IsDigit(Current);
            }
        }

        /// <summary>
        /// Collects an optional minus, digits and an optional fraction, then parses them in
        /// invariant culture; an empty text, such as at a stray comma, fails TryParse and reports
        /// "Number expected". Returns 0 after an error.
        /// </summary>
        double ParseNumber()
        {
            JumpWhite();
            var sb = new StringBuilder();
            if (Current == '-')
            {
                sb.Append(Current);
                Next();
            }
            while (Char.IsDigit(Current))
            {
                if (IsError)
                    return 0;
                sb.Append(Current);
                Next();
            }
            if (Current == '.')
            {
                sb.Append(Current);
                Next();
                while (Char.IsDigit(Current))
                {
                    if (IsError)
                        return 0;
                    sb.Append(Current);
                    Next();
                }
            }
            double res;
            if (Double.TryParse(sb.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out res))
                return res;
            ParseError("Number expected, " + sb.ToString() + " found");
            return 0;
        }

        void SkipChar(char c)
        {
            JumpWhite();
            if (Current != c)
                ParseError(c + " expected");
            if (IsError)
                return;
            Next();
        }

        void SkipIdentifier(string id)
        {
            JumpWhite();
            if (String.Compare(ParseIdentifier(), id, StringComparison.OrdinalIgnoreCase) != 0)
                ParseError(id + " expected");
        }

        /// <summary>
        /// In non-throwing mode the cursor stays put and IsError makes the loops above return
        /// early.
        /// </summary>
        void ParseError(string message)
        {
            if (_throwOnError)
                throw new Exception(String.Format("Parse error: {0}; {1}^^^{2}", message, _wdt.Substring(0, _index), _wdt.Substring(_index)));
            IsError = true;
        }

        /// <summary>
        /// Consecutive Z and M letters in any order set the flags, e.g. "POINT ZM (1 2 3 4)" sets
        /// both; a letter touching the type name, as in POINTZ, is read by ParseIdentifier as part
        /// of the name instead.
        /// </summary>
        void ParseZMSpec(Geometry geom)
        {
            JumpWhite();
            while (Current == 'z' || Current == 'Z' || Current == 'm' || Current == 'M')
            {
                if (IsError)
                    return;
                if (Current == 'z' || Current == 'Z')
                    geom.IsZ = true;
                if (Current == 'm' || Current == 'M')
                    geom.IsM = true;
                Next();
            }
        }


    }
}
