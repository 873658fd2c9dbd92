/*
 * Turns drawing records read from unmanaged memory into SVG markup strings. SvgGroup starts a
 * current element (a ShapeElement through ReadTransformedShape or a PathElement through
 * BeginPath), the caller feeds it records, and WriteElement turns it into markup. WriteElement
 * hashes each element's content, which is relative to its own location, and checks the converter's
 * shared dictionaries. An element already seen there is emitted as a <use> reference, otherwise as
 * full markup. PathBuilder turns scaled points into relative path commands, ShapeElement gathers
 * rect and polygon tags, and SvgWriter does the string formatting in a fixed culture.
 */
namespace Svg
{
    using PointF = System.Drawing.PointF;

    /// <summary>
    /// Builds the markup for one group. Every WriteElement and ReadUse call takes the next counter
    /// slot, and elementIds records which element id that slot resolved to, so later ReadUse
    /// records can point back at it by number.
    /// </summary>
    internal class SvgGroup : NorvoZo.Export.SVGElement
    {
        /// <summary>
        /// Prefix of every id this group creates, so ids from different groups sharing one
        /// converter stay distinct.
        /// </summary>
        readonly int index;
        readonly SvgEmfConverter converter;

        /// <summary>
        /// Null until ReadTransformedShape or BeginPath runs; WriteElement calls ToString on it, so
        /// one of those must come first.
        /// </summary>
        NorvoZo.Export.DrawingElement currentElement;

        /// <summary>
        /// Slot number to element id, including slots that were only references to earlier
        /// elements.
        /// </summary>
        System.Collections.Generic.Dictionary<int, string> elementIds = new
         System.Collections.Generic.Dictionary<int, string>();
        /// <summary>
        /// Elements first defined in this group; ReadUse checks these before the converter's shared
        /// table.
        /// </summary>
        System.Collections.Generic.Dictionary<string, NorvoZo.Export.
        DrawingElement> localElements = new System.Collections.Generic.Dictionary<string,
         NorvoZo.Export.DrawingElement>();
        System.Collections.Generic.List<string> markup = new
         System.Collections.Generic.List<string>();

        /// <summary>
        /// Starts at -1 because each call increments before use, so the first slot is 0.
        /// </summary>
        int elementCounter = -1;
        /// <summary>
        /// Overwritten by every WriteElement, so ToString wraps the whole group in the style
        /// captured by the last write.
        /// </summary>
        string style = "";

        /// <summary>
        /// Set by ReadTransformedShape and also handed to paths begun later by BeginPath.
        /// </summary>
        PointF origin = PointF.Empty;

        internal SvgGroup(int index, SvgEmfConverter converter)
        { this.index = index; this.converter = converter; }

        internal NorvoZo.Export.DrawingElement CurrentElement
        { get { return currentElement; } }

        /// <summary>
        /// The point follows the PathRecord header and is scaled by WorldScale before becoming both
        /// the group origin and the new shape's location. UsesTextColor stays true until
        /// WriteElement clears it.
        /// </summary>
        internal void ReadTransformedShape(System.IntPtr record, EmfRenderState state)
        {
            var pointPtr = record + System.Runtime.InteropServices.Marshal.
              SizeOf(typeof(NorvoZo.Export.Structs.PathRecord));

            var point = (NorvoZo.Export.Structs.IntPoint)
             System.Runtime.InteropServices.Marshal.PtrToStructure(pointPtr,
             typeof(NorvoZo.Export.Structs.IntPoint));

            point = point.Scale(state.WorldScale);
            origin = point.ToPointF();
            currentElement = new ShapeElement(origin); state.UsesTextColor = true;
        }

        internal void BeginPath()
        { currentElement = new PathElement(origin); }

        /// <summary>
        /// Reads a reference to an element written earlier in this group, identified by its slot
        /// number, and emits a &lt;use&gt; placed at a new location.
        /// </summary>
        internal void ReadUse(System.IntPtr record)
        {
            // The 16-bit slot index sits right after the PathRecord header, and the IntPoint
            // location starts 2 bytes after it.
            var sourceIndex = System.Runtime.InteropServices.Marshal.ReadInt16(record,
              System.Runtime.InteropServices.Marshal.SizeOf(
               typeof(NorvoZo.Export.Structs.PathRecord)));

            var location = ((NorvoZo.Export.Structs.IntPoint)
             System.Runtime.InteropServices.Marshal.PtrToStructure(
              record + System.Runtime.InteropServices.Marshal.SizeOf(
               typeof(NorvoZo.Export.Structs.PathRecord)) + 2,
               typeof(NorvoZo.Export.Structs.IntPoint))).ToPointF();

            // The reference takes a slot of its own, mapped to the same id, so later references
            // can chain through it.
            elementCounter++;

            // Throws KeyNotFoundException if sourceIndex names a slot not yet filled.
            var id = elementIds[sourceIndex];
            elementIds.Add(elementCounter, id);

            NorvoZo.Export.DrawingElement element;

            // An id missing from both tables makes the converter's indexer throw.
            if (localElements.ContainsKey(id)) { element = localElements[id]; }
            else { element = converter.DrawingElementsByName[id]; }

            // An empty element still uses up its slot but adds no markup.
            if (element.IsEmpty) { return; }

            // The <use> gets x and y equal to location minus the element's CharacterLocation; for
            // location (10,5) and an element at (4,5) that is x="6" y="0".
            var useMarkup = SvgWriter.UseMarkup(element, location);
            markup.Add(useMarkup);
        }

        internal void WriteElement(EmfRenderState state)
        {
            elementCounter++;

            // Index 3 and slot 0 give the id "3_0".
            string id = index.ToString() + "_" + elementCounter.ToString();

            // ToString runs before GetHashCode because both element classes in this file set
            // m_iHashCode from their content inside ToString.
            string elementMarkup = currentElement.ToString(id);
            int hashCode = currentElement.GetHashCode();

            NorvoZo.Export.DrawingElement existing;

            // An equal element written earlier, in this or another group, is reused. This slot
            // maps to its id and only a <use> positioned at the current element's location is
            // emitted.
            if (converter.DrawingElementsById.TryGetValue(hashCode, out existing))
            {
                elementIds.Add(elementCounter, existing.ID); // mapping

                var useMarkup = SvgWriter.UseMarkup(existing, currentElement.CharacterLocation);
                markup.Add(useMarkup);
            }
            else
            {
                // First occurrence: the element keeps the new id, is registered locally and in the
                // converter under both hash and name, and its full markup is emitted.
                currentElement.ID = id;
                localElements.Add(currentElement.ID, currentElement); // local
                elementIds.Add(elementCounter, currentElement.ID); // mapping

                if (!converter.DrawingElementsById.ContainsKey(hashCode))
                {
                    converter.DrawingElementsById.Add(hashCode, currentElement);
                    converter.DrawingElementsByName.Add(id, currentElement);
                }

                markup.Add(elementMarkup);
            }

            // Cleared before the style is captured, so the stored style is computed with
            // UsesTextColor false.
            state.UsesTextColor = false;
            style = state.ToSvgStyleAttribute();
        }

        /// <summary>
        /// Without a style the fragments are concatenated with no enclosing &lt;g&gt;.
        /// </summary>
        public override string ToString()
        {
            return SvgWriter.GroupMarkup(markup, style);
        }
    }

    /// <summary>
    /// Static string builders for SVG tags, attributes and path commands, shared by the element
    /// classes.
    /// </summary>
    internal class SvgWriter
    {
        /// <summary>
        /// Fixed en-US formatting makes every number use '.' as the decimal separator, so 1.5 is
        /// written as "1.5" whatever the thread culture is.
        /// </summary>
        internal static System.Globalization.CultureInfo UsCulture =
                new System.Globalization.CultureInfo("en-US");

        /// <summary>
        /// Point coordinates are written relative to origin when one is given.
        /// </summary>
        internal static string PolygonMarkup(PointF? origin, params PointF[] points)
        {
            string pointList = PolygonPoints(origin, points);
            return "<polygon points=\"" + pointList + "\"/>";
        }

        /// <summary>
        /// A command such as (3,-2) becomes "l3-2" and (3,2) becomes "l3 2", because FormatOffset
        /// adds a space only before non-negative values.
        /// </summary>
        internal static string LineToCommand(PointF point)
        {
            return "l" + point.X.ToString(UsCulture) + FormatOffset(point.Y);
        }

        internal static string HorizontalToCommand(float value)
        {
            return "h" + value.ToString(UsCulture);
        }

        internal static string VerticalToCommand(float value)
        {
            return "v" + value.ToString(UsCulture);
        }

        /// <summary>
        /// Expects at least one point. Points (1,2) and (3,-4) give "c1 2 3-4", and each further
        /// coordinate is separated by a space or by its minus sign.
        /// </summary>
        internal static string CurveToCommand(PointF[] points)
        {
            PointF point = points[0];
            var builder = new System.Text.StringBuilder("c" + point.X.ToString(UsCulture) + FormatOffset(point.Y));

            for (int i = 1; i < points.Length; i++)
            {
                point = points[i];
                builder.Append(FormatOffset(point.X) + FormatOffset(point.Y));
            }

            return builder.ToString();
        }

        /// <summary>
        /// The caller's attributes must end in a space. Subtracting origin keeps coordinates
        /// relative to the translate transform that the owning element adds later.
        /// </summary>
        internal static string RectMarkup(string attributes, PointF? origin, float x, float y, float width, float height)
        {
            if (origin != null)
            {
                x -= origin.Value.X;
                y -= origin.Value.Y;
            }

            string xText = x.ToString(UsCulture);
            string yText = y.ToString(UsCulture);
            string widthText = width.ToString(UsCulture);
            string heightText = height.ToString(UsCulture);

            string geometry = "x=\"" + xText + "\" y=\"" + yText +
              "\" width=\"" + widthText + "\" height=\"" + heightText + "\"";

            return "<rect " + attributes +
              "shape-rendering=\"crispEdges\" " + geometry + "/>";
        }

        /// <summary>
        /// Null or empty ids produce no attribute at all.
        /// </summary>
        internal static string IdAttribute(string id)
        {
            if (string.IsNullOrEmpty(id)) { return ""; }
            return "id=\"" + id + "\"";
        }

        /// <summary>
        /// Includes its own leading space so it can follow an id attribute directly; a null origin
        /// gives "".
        /// </summary>
        internal static string TransformAttribute(PointF? origin)
        {
            if (origin == null) { return ""; }

            return " transform=\"translate(" + origin.Value.X.ToString(UsCulture) +
              "," + origin.Value.Y.ToString(UsCulture) + ")\"";
        }

        /// <summary>
        /// Returns null rather than an empty clipPath when there are no regions.
        /// </summary>
        internal static string ClipPathMarkup(System.Collections.Generic.List<ClipRegion> regions, string id)
        {
            if (regions.Count > 0)
            {
                var builder = new System.Text.StringBuilder("<clipPath id=\"" + id + "\">");
                builder.Append(ClipRectsMarkup(regions));
                builder.Append("</clipPath>");
                return builder.ToString();
            }

            return null;
        }

        /// <summary>
        /// With empty attributes no &lt;g&gt; wrapper is written and the elements are simply
        /// joined.
        /// </summary>
        internal static string GroupMarkup(System.Collections.Generic.List<string> elements, string attributes)
        {
            bool hasAttributes = !string.IsNullOrEmpty(attributes);

            var builder = new System.Text.StringBuilder(hasAttributes ? "<g " + attributes + ">" : "");

            foreach (string element in elements) { builder.Append(element); }

            if (hasAttributes) { builder.Append("</g>"); }

            return builder.ToString();
        }

        /// <summary>
        /// The id has no leading space while the transform brings one, giving for example &lt;g
        /// id="a" transform="translate(1,2)"&gt;.
        /// </summary>
        internal static string GroupWrap(string idAttribute, string transform, string content)
        {
            return "<g " + idAttribute + transform + ">" + content + "</g>";
        }

        /// <summary>
        /// A non-null location requires element.CharacterLocation to be set, otherwise reading its
        /// Value throws.
        /// </summary>
        internal static string UseMarkup(NorvoZo.Export.DrawingElement element, PointF? location)
        {
            string position = "";

            if (location != null)
            {
                float offsetX = location.Value.X - element.CharacterLocation.Value.X;
                float offsetY = location.Value.Y - element.CharacterLocation.Value.Y;

                position = PositionAttributes(new PointF(offsetX, offsetY));
            }

            return "<use xlink:href=\"#" + element.ID + "\"" + position + "/>";
        }

        /// <summary>
        /// Expects one self-closing tag containing a space. The tag name runs up to the first space
        /// and the body from there to the last '/'. With id="a" and a transform, &lt;polygon
        /// points="0,0"/&gt; becomes &lt;polygon id="a" transform="..." points="0,0"/&gt;.
        /// </summary>
        internal static string ReplaceTagAttributes(string idAttribute, string transform, string element)
        {
            int tagEnd = element.IndexOf(" ");
            int bodyLength = element.LastIndexOfAny(new char[] { '/' }) - tagEnd;

            string tag = element.Substring(0, tagEnd);
            string body = element.Substring(tagEnd, bodyLength);
            string closing = "/>";

            string attributes = idAttribute + transform;
            string separator = attributes.Length > 0 ? " " : "";

            return tag + separator + attributes + body + closing;
        }

        /// <summary>
        /// Non-negative values get a leading space as separator; negative values rely on their '-'
        /// sign.
        /// </summary>
        private static string FormatOffset(float value)
        {
            return (value >= 0 ? " " : "") + value.ToString(UsCulture);
        }

        /// <summary>
        /// Needs at least one point, since the last point is read outside the loop. Origin (10,10)
        /// with points (12,10) and (10,15) gives "2,0 0,5".
        /// </summary>
        private static string PolygonPoints(PointF? origin, params PointF[] points)
        {
            float originX = 0F; float originY = 0F;

            if (origin != null)
            { originX = origin.Value.X;  originY = origin.Value.Y; }

            var builder = new System.Text.StringBuilder();
            PointF point;

            for (int i = 0; i < points.Length - 1; i++)
            {
                point = points[i];
                builder.Append(FormatRelativePoint(originX, originY, point) + " ");
            }

            point = points[points.Length - 1];
            builder.Append(FormatRelativePoint(originX, originY, point));

            return builder.ToString();
        }

        private static string FormatRelativePoint(float originX, float originY, PointF point)
        {
            var relative = new PointF(point.X - originX, point.Y - originY);
            return relative.X.ToString(UsCulture) + "," + relative.Y.ToString(UsCulture);
        }

        private static string PositionAttributes(PointF? position)
        {
            if (position == null) { return ""; }

            return " x=\"" + position.Value.X.ToString(UsCulture) +
              "\" y=\"" + position.Value.Y.ToString(UsCulture) + "\"";
        }

        private static string ClipRectsMarkup(System.Collections.Generic.List<ClipRegion> regions)
        {
            System.Drawing.RectangleF[] rects = GetRegionRects(regions);
            var builder = new System.Text.StringBuilder();

            for (int i = 0; i < rects.Length; i++)
            {
                System.Drawing.RectangleF rect = rects[i];
                builder.Append("<rect x=\"" + rect.X.ToString(UsCulture) + "\" y=\"" + rect.Y.
                  ToString(UsCulture) + "\" width=\"" + rect.Width.ToString(UsCulture) + "\" height=\"" +
                  rect.Height.ToString(UsCulture) + "\"/>");
            }

            return builder.ToString();
        }

        /// <summary>
        /// The first region's bounds are the starting area whatever its Kind. Later Included
        /// regions are added, Excluded ones are cut out, and other kinds are skipped.
        /// </summary>
        private static System.Drawing.RectangleF[] GetRegionRects(System.Collections.Generic.List<ClipRegion> regions)
        {
            if (regions.Count > 0)
            {
                var region = new System.Drawing.Region(regions[0].Bounds);

                for (int i = 1; i < regions.Count; i++)
                {
                    ClipRegion clip = regions[i];

                    switch (clip.Kind)
                    {
                        case ClipRegion.RegionKind.Included: region.Union(clip.Bounds); continue;
                        case ClipRegion.RegionKind.Excluded: region.Exclude(clip.Bounds); continue;
                    }
                }

                // GetRegionScans with an identity matrix splits the combined area into rectangles;
                // the region and matrix are disposed afterwards.
                using (region)
                using (var matrix = new System.Drawing.Drawing2D.Matrix())
                { return region.GetRegionScans(matrix); }
            }

            // No regions gives an empty array.
            return new System.Drawing.RectangleF[] { };
        }
    }

    /// <summary>
    /// A path made of PathBuilder figures. Its hash comes from the relative path data only, so
    /// identical outlines at different start points compare equal.
    /// </summary>
    internal class PathElement : NorvoZo.Export.DrawingElement
    {
        /// <summary>
        /// The figure under construction; null after CommitSegment until ReadSegment creates the
        /// next one.
        /// </summary>
        PathBuilder m_Fig;
        /// <summary>
        /// Committed figures in order; only these are written by ToString.
        /// </summary>
        System.Collections.Generic.List<PathBuilder> m_lstFig =
         new System.Collections.Generic.List<PathBuilder>();

        /// <summary>
        /// Cached on the first ToString call, so the id given first is the one that stays in the
        /// markup.
        /// </summary>
        string markup = "", pathData = "";

        internal PathElement (PointF? location) : base(location) 
        {
            // This first figure has no start point, so it gets one from its first curve in
            // AppendCurve.
            m_Fig = new PathBuilder (null); 
        }

        internal PathBuilder CurrentSegment { get { return m_Fig; } }

        /// <summary>
        /// Commits the current figure and marks the element non-empty; the next ReadSegment must
        /// supply a new figure before more points arrive.
        /// </summary>
        internal void CommitSegment()
        { m_lstFig.Add(m_Fig); m_Fig = null; m_bIsEmpty = false; }

        internal void CloseSegment() { m_Fig.CloseSubpath(); CommitSegment(); }

        /// <summary>
        /// The start point sits at the very beginning of the record. Any uncommitted figure is
        /// replaced by the new one.
        /// </summary>
        internal void ReadSegment(System.IntPtr record, EmfRenderState state)
        {
            PointF start; 

            var point = (NorvoZo.Export.Structs.IntPoint)
             System.Runtime.InteropServices.Marshal.PtrToStructure(record,
             typeof(NorvoZo.Export.Structs.IntPoint));
            point = point.Scale(state.WorldScale);

            start = point.ToPointF();
            m_Fig = new PathBuilder(start);
        }

        /// <summary>
        /// Null entries in the figure list are skipped.
        /// </summary>
        internal override string ToString(string pathID)
        {
            if (string.IsNullOrEmpty(markup))
            {
                var commands = new System.Text.StringBuilder();
                var data = new System.Text.StringBuilder();

                for (int i = 0; i < m_lstFig.Count; i++)
                {
                    PathBuilder figure = m_lstFig[i];

                    if (figure != null)
                    {
                        commands.Append(figure.ToString());
                        data.Append(figure.PathData);
                    }
                }

                pathData = data.ToString(); 

                // The hash covers only the relative commands, leaving out each figure's "M" start,
                // which is what lets WriteElement match repeated shapes.
                m_iHashCode = pathData.GetHashCode();

                string idAttribute = SvgWriter.IdAttribute(pathID);

                markup = "<path " + idAttribute + " d=\"" + commands.ToString() + "\"/>";
            }

            return markup;
        }
    }

    /// <summary>
    /// Accumulates one subpath as relative commands; current tracks the absolute pen position that
    /// each new offset is measured from.
    /// </summary>
    internal class PathBuilder
    {
        PointF? start;
        string pathData = "";
        /// <summary>
        /// Overwritten by the constructor; a null start also leaves current null.
        /// </summary>
        PointF? current = System.Drawing.PointF.Empty;

        internal PathBuilder(PointF? startPoint)
        { current = start = startPoint; }

        internal string PathData { get { return pathData; } }

        /// <summary>
        /// The count comes from a RegionInfo read at the record start, while the points begin after
        /// a RegionHeader. Each point is scaled and drawn as a line from the previous one.
        /// </summary>
        internal void AddPointSequence (System.IntPtr record, EmfRenderState state)
        {
            var info = (NorvoZo.Export.Structs.RegionInfo)System.
              Runtime.InteropServices.Marshal.PtrToStructure(record, typeof(NorvoZo.
              Export.Structs.RegionInfo));

            System.IntPtr pointsPtr = record + System.Runtime.InteropServices.Marshal.SizeOf(
              typeof(NorvoZo.Export.Structs.RegionHeader));

            int pointSize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(NorvoZo.
              Export.Structs.ShortPoint));

            for (int i = 0; i < info.Count; i++)
            {
                PointF point;

                var shortPoint = (NorvoZo.Export.Structs.ShortPoint)
                System.Runtime.InteropServices.Marshal.PtrToStructure(pointsPtr + i * pointSize,
                typeof(NorvoZo.Export.Structs.ShortPoint));
                shortPoint = shortPoint.Scale(state.WorldScale);

                point = shortPoint.ToPointF();
                this.AppendLine(point);
            }
        }

        /// <summary>
        /// Reads Count scaled points after the RegionHeader and adds them as one run of cubic
        /// curves.
        /// </summary>
        internal void AddCubicCurves (System.IntPtr record, EmfRenderState state)
        {
            var header = (NorvoZo.Export.Structs.RegionHeader)
              System.Runtime.InteropServices.Marshal.PtrToStructure(record,
              typeof(NorvoZo.Export.Structs.RegionHeader));

            System.IntPtr pointsPtr = record + System.Runtime.InteropServices.Marshal.
              SizeOf(typeof(NorvoZo.Export.Structs.RegionHeader));

            int pointSize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(NorvoZo.
              Export.Structs.ShortPoint));

            PointF[] points = new PointF[(int)header.Count];

            for (int i = 0; i < points.Length; i++)
            {
                points[i] = ((NorvoZo.Export.Structs.ShortPoint)
                 System.Runtime.InteropServices.Marshal.PtrToStructure(pointsPtr + (pointSize * i),
                 typeof(NorvoZo.Export.Structs.ShortPoint))).Scale(state.WorldScale).ToPointF();
            }

            this.AppendCurve(points);
        }

        /// <summary>
        /// Same as AddCubicCurves, except that the header read and skipped is a RegionData.
        /// </summary>
        internal void AddCurveRun (System.IntPtr record, EmfRenderState state)
        {
            var data = (NorvoZo.Export.Structs.RegionData)
            System.Runtime.InteropServices.Marshal.PtrToStructure(record,
            typeof(NorvoZo.Export.Structs.RegionData));

            System.IntPtr pointsPtr = record + System.Runtime.InteropServices.Marshal.
            SizeOf(typeof(NorvoZo.Export.Structs.RegionData));

            int pointSize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(NorvoZo.
            Export.Structs.ShortPoint));

            PointF[] points = new PointF[(int)data.Count];

            for (int i = 0; i < points.Length; i++)
            {
                points[i] = ((NorvoZo.Export.Structs.ShortPoint)System.Runtime.InteropServices
                .Marshal.PtrToStructure(pointsPtr + (pointSize * i),
                typeof(NorvoZo.Export.Structs.ShortPoint))).Scale(state.WorldScale).ToPointF();
            }

            this.AppendCurve(points);
        }

        /// <summary>
        /// A single scaled point drawn as a line.
        /// </summary>
        internal void AddLineSegment (System.IntPtr record, EmfRenderState state)
        {
            var pointRecord = (NorvoZo.Export.Structs.IntPointRecord)
             System.Runtime.InteropServices.Marshal.PtrToStructure(record,
             typeof(NorvoZo.Export.Structs.IntPointRecord));

            PointF point = pointRecord.Point.Scale(state.WorldScale).ToPointF();
            this.AppendLine(point);
        }

        /// <summary>
        /// An empty char array makes TrimEnd strip whitespace, so "l3 2 " becomes "l3 2z".
        /// </summary>
        internal void CloseSubpath ()
        {
            pathData = pathData.TrimEnd(new char[]{}) + "z";
        }

        /// <summary>
        /// Requires current to be set, which a figure created with a null start point does not have
        /// yet.
        /// </summary>
        private void AppendLine (PointF point)
        {
            var offset = new PointF(point.X - current.Value.X, point.Y - current.Value.Y);
            string command;

            // Straight moves use the shorter commands: from (0,0), a point at (0,4) gives "v4" and
            // (5,0) gives "h5", while (5,-3) gives "l5-3". A zero offset gives "v0".
            if (offset.X == 0 || offset.Y == 0)
            {
                if (offset.X == 0)
                { command = SvgWriter.VerticalToCommand(offset.Y); }
                else
                { command = SvgWriter.HorizontalToCommand(offset.X); }
            }
            else
            { command = SvgWriter.LineToCommand(offset); }

            // The previous trailing space is trimmed before the new command is added, so commands
            // end up adjacent, for example "h5v4 ".
            pathData = pathData.TrimEnd(new char[]{}) + command + " ";
            current = new PointF(point.X, point.Y);
        }

        /// <summary>
        /// Rewrites the caller's array in place into relative offsets and appends them as one "c"
        /// command.
        /// </summary>
        private void AppendCurve (PointF[] points)
        {
            PointF last = points[points.Length - 1];

            // Without a position yet, the third point becomes both start and current; this needs
            // at least three points.
            if (current == null) { current = start = new PointF(points[2].X, points[2].Y); }

            for (int i = 0; i < points.Length; i++)
            {
                PointF point = points[i];
                points[i] = new PointF(point.X - current.Value.X, point.Y - current.Value.Y);

                // SVG measures each curve in a run from the end of the previous one. After every
                // third point, current moves to that point's absolute position: from (0,0), points
                // (1,1),(2,2),(3,0),(4,1) give (1,1),(2,2),(3,0) and then (1,1).
                if ((i + 1) % 3 == 0) { current = new PointF(point.X, point.Y); }
            }

            pathData = pathData.TrimEnd(new char[]{}) + SvgWriter.CurveToCommand(points) + " ";
            current = new PointF(last.X, last.Y);
        }

        /// <summary>
        /// Needs a start point. The absolute "M" move comes first, followed by the relative
        /// commands.
        /// </summary>
        public override string ToString()
        {
            return "M" + start.Value.X.ToString(SvgWriter.UsCulture) + " " + start.Value.Y.ToString(SvgWriter.UsCulture) + " " + PathData;
        }
    }

    /// <summary>
    /// Gathers rect and polygon tags written relative to the element's location and emits them
    /// under a translate transform.
    /// </summary>
    internal class ShapeElement : NorvoZo.Export.DrawingElement
    {
        System.Collections.Generic.List<string> shapes =
         new System.Collections.Generic.List<string>();

        string markup = "";

        internal ShapeElement(PointF? location) : base(location) { }

        /// <summary>
        /// Adds a rectangle chosen by RasterOperation and returns true, or returns false and adds
        /// nothing for any other value.
        /// </summary>
        internal bool TryReadShape(System.IntPtr record, EmfRenderState state)
        {
            var context = (NorvoZo.Export.Structs.DeviceContextRecord)
             System.Runtime.InteropServices.Marshal.PtrToStructure(record,
             typeof(NorvoZo.Export.Structs.DeviceContextRecord));

            var bounds = context.Bounds;
            var extent = context.Extent;

            switch (context.RasterOperation)
            {
                // Color15 and Color16 use the state's fill, taking the extent and the bounds
                // respectively.
                case NorvoZo.Export.Structs.NamedColor.Color15: this.AddRect(state, extent); break;
                case NorvoZo.Export.Structs.NamedColor.Color16: this.AddRect(state, bounds); break;

                // Color1 and Color14 use fixed black and white fills with the state's WorldScale.
                case NorvoZo.Export.Structs.NamedColor.Color1:
                    this.AddRect(new EmfRenderState(System.Drawing.Color.Black, state.WorldScale), extent); break;

                case NorvoZo.Export.Structs.NamedColor.Color14:
                    this.AddRect(new EmfRenderState(System.Drawing.Color.White, state.WorldScale), extent); break;

                default: return false;
            }

            return true;
        }

        /// <summary>
        /// PointCount scaled points follow the FrameInfo header and form one polygon.
        /// </summary>
        internal void ReadPolygon(System.IntPtr record, EmfRenderState state)
        {
            var frame = (NorvoZo.Export.Structs.FrameInfo)
              System.Runtime.InteropServices.Marshal.PtrToStructure(record,
              typeof(NorvoZo.Export.Structs.FrameInfo));

            int pointSize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(NorvoZo.
              Export.Structs.ShortPoint));
            PointF[] points = new PointF[(int)frame.PointCount];

            System.IntPtr pointsPtr = record + System.Runtime.InteropServices.Marshal.SizeOf(typeof(NorvoZo.
              Export.Structs.FrameInfo));

            for (int i = 0; i < points.Length; i++)
            {
                points[i] = ((NorvoZo.Export.Structs.ShortPoint)
                 System.Runtime.InteropServices.Marshal.PtrToStructure(pointsPtr + i * pointSize,
                 typeof(NorvoZo.Export.Structs.ShortPoint))).Scale(state.WorldScale).ToPointF();
            }

            this.AddPolygon(points);
        }

        /// <summary>
        /// Reads PolygonCount 32-bit counts, starting after an IntRect plus 8 bytes. They only
        /// locate where the points begin; all PointCount points become a single polygon.
        /// </summary>
        internal void ReadIndexedPolygon (System.IntPtr record, EmfRenderState state)
        {
            var pathBounds = (NorvoZo.Export.Structs.PathBounds)
             System.Runtime.InteropServices.Marshal.PtrToStructure(record,
             typeof(NorvoZo.Export.Structs.PathBounds));

            int[] counts = new int[(int)pathBounds.PolygonCount];
            System.IntPtr countsPtr = record + System.Runtime.InteropServices.Marshal.SizeOf(typeof(NorvoZo.
              Export.Structs.IntRect)) + 8;

            for (int i = 0; i < counts.Length; i++)
            {
                counts[i] = System.Runtime.InteropServices.Marshal.ReadInt32(countsPtr, i * 4);
            }

            PointF[] points = new PointF[(int)pathBounds.PointCount];

            System.IntPtr pointsPtr = countsPtr + (counts.Length * 4);

            int pointSize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(NorvoZo.
              Export.Structs.ShortPoint));

            for (int i = 0; i < points.Length; i++)
            {
                points[i] = ((NorvoZo.Export.Structs.ShortPoint)
                 System.Runtime.InteropServices.Marshal.PtrToStructure(pointsPtr + i * pointSize,
                 typeof(NorvoZo.Export.Structs.ShortPoint))).Scale(state.WorldScale).ToPointF();
            }

            this.AddPolygon(points);
        }

        /// <summary>
        /// Width and height are Right minus Left and Bottom minus Top, so Left 2 and Right 10 give
        /// width 8. The coordinates are used as stored, without WorldScale.
        /// </summary>
        private void AddRect(EmfRenderState state, NorvoZo.Export.Structs.IntRect rect)
        {
            int x = rect.Left, y = rect.Top;
            int width = rect.Right - x, height = rect.Bottom - y;

            string rectMarkup = this.RectMarkup(state, x, y, width, height);
            shapes.Add(rectMarkup);

            m_bIsEmpty = false;
        }

        private void AddRect(EmfRenderState state, NorvoZo.Export.Structs.IntBox box)
        {
            string rectMarkup = this.RectMarkup(state, box.X, box.Y, box.Width, box.Height);
            shapes.Add(rectMarkup);

            m_bIsEmpty = false;
        }

        /// <summary>
        /// A space is added after the fill so that the rect's own attributes can follow it.
        /// </summary>
        private string RectMarkup(EmfRenderState state, int x, int y, int width, int height)
        {
            return SvgWriter.RectMarkup(state.ToSvgFillAttribute() + " ", m_pntCharacterLocation, x, y, width, height);
        }

        private void AddPolygon (params PointF[] points)
        {
            string polygon = SvgWriter.PolygonMarkup(m_pntCharacterLocation, points);
            shapes.Add(polygon);

            m_bIsEmpty = false;
        }

        /// <summary>
        /// Computed once and cached. Shapes are cleared afterwards, so shapes added later never
        /// appear.
        /// </summary>
        internal override string ToString(string shapeID)
        {
            // An element with no shapes and no cached markup produces an empty string.
            if (shapes.Count == 0 && string.IsNullOrEmpty(markup)) { return ""; }

            if (string.IsNullOrEmpty(markup))
            {
                string idAttribute = SvgWriter.IdAttribute(shapeID);
                string transform = SvgWriter.TransformAttribute(m_pntCharacterLocation);

                var builder = new System.Text.StringBuilder();
                string content = "";

                for (int i = 0; i < shapes.Count - 1; i++)
                { builder.Append(shapes[i]); }

                builder.Append(shapes[shapes.Count - 1]);

                // Several shapes are wrapped in a <g> carrying the id and transform; a single
                // shape gets them written into its own tag instead.
                if (shapes.Count > 1)
                { markup = SvgWriter.GroupWrap(idAttribute, transform, content = builder.ToString()); }
                else
                { markup = SvgWriter.ReplaceTagAttributes(idAttribute, transform, content = builder.ToString()); }

                shapes.Clear();
                // The hash is taken from the shape content without the id and transform, so equal
                // shapes at different locations match in WriteElement.
                m_iHashCode = content.GetHashCode();
            }

            return markup;
        }

        /// <summary>
        /// The no-argument form writes no id attribute.
        /// </summary>
        public override string ToString() { return ToString(""); }
    }
}
