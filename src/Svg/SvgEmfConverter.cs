/*
 * Turns an enhanced metafile into an SVG string. ConvertToSvg sets the output scale and has GDI
 * pass every record to ProcessRecord, which strips the 8-byte header. ProcessEmfRecord then routes
 * each payload: state records go to the shared EmfRenderState, drawing records to the current
 * SvgGroup and its element, and clip records to the handlers below. Clip regions gather in one
 * active ClipPath, which is archived into clipPaths when a new one starts. ToString writes the
 * archived paths as defs, then the elements in record order, wrapping each run that shares a clip
 * path in one clipped group.
 */
using System;
using System.Runtime.InteropServices;
using System.Drawing.Imaging;
using System.Drawing;
using System.Collections.Generic;
using System.Text;
using NorvoZo.Export;

namespace Svg
{
    class SvgEmfConverter
    {
        #region DLL
        /// <summary>
        /// With a zero device context, GDI only enumerates the records through the callback and
        /// draws nothing.
        /// </summary>
        [DllImport("gdi32.dll", EntryPoint = "EnumEnhMetaFile", ExactSpelling = true)]
        internal static extern bool EnumEnhMetaFile(IntPtr hdc, IntPtr hemf, EnumProc proc,
            IntPtr ibParam, IntPtr rect);
        #endregion

        #region properties
        internal Dictionary<Int32, DrawingElement> DrawingElementsById
        {
            get { return elementsByHash; }
        }

        internal Dictionary<string, DrawingElement> DrawingElementsByName
        {
            get { return elementsById; }
        }

        /// <summary>
        /// Null until the first Op12 comment record arrives; any record routed to it before then
        /// throws NullReferenceException.
        /// </summary>
        internal SvgGroup CurrentGroup
        {
            get { return currentGroup; }
        }
        #endregion

        /// <summary>
        /// The callback GDI calls for each record; hMetaRecord points at the record header, and a
        /// zero return stops the enumeration.
        /// </summary>
        internal delegate Int32 EnumProc(
           IntPtr hdc,
           IntPtr lpht,
           IntPtr hMetaRecord,
           Int32 nObj,
           IntPtr lpClientData);

        /// <summary>
        /// Set from dpi on each ConvertToSvg call and written by ToString as the scale transform of
        /// the outer group.
        /// </summary>
        float scale;

        #region public methods
        internal string ConvertToSvg(IntPtr metafileHandle, float dpi)
        {
            // The scale is dpi / 1440, so a dpi of 2880 gives a scale of 2.
            scale = dpi / 1440;
            // The call is synchronous, so every record has been handled when it returns and the
            // clip and element lists below are complete.
            EnumEnhMetaFile(IntPtr.Zero, metafileHandle, new EnumProc(ProcessRecord), IntPtr.Zero, IntPtr.Zero);
            // The clip path still active at the end is written with the archived ones.
            if (clipPath.ID != null)
                clipPaths.Add(clipPath);

            // Nothing resets the lists or the groups, so a second conversion on the same instance
            // carries the first file's elements into its output.
            return this.ToString();
        }
        #endregion

        #region handle incoming records and store them locally
        Int32 ProcessRecord(IntPtr hdc, IntPtr lpht, IntPtr hMetaRecord, Int32 nObj, IntPtr lpClientData)
        {
            IntPtr data = IntPtr.Zero;
            Structs.RecordHeader record = (Structs.RecordHeader)Marshal.PtrToStructure(hMetaRecord, typeof(Structs.RecordHeader));

            // Size 8 is a header with no payload, so data stays IntPtr.Zero; otherwise data points
            // just past the header.
            if (record.Size != 8)
                data = hMetaRecord + Marshal.SizeOf(typeof(Structs.RecordHeader));

            // The payload length excludes the header: a 20-byte record gives nDataSize 12.
            if (!ProcessEmfRecord((EmfPlusRecordType)record.Type, 0, (int)record.Size - 8, data, null))
                return 0;

            return 1;
        }

		
        /// <summary>
        /// Record types without a case fall through and are ignored. The path cases cast
        /// CurrentElement with as, so the matching element kind must already be open, or the null
        /// result throws on the member call.
        /// </summary>
        bool ProcessEmfRecord(EmfPlusRecordType type, int nFlags, int nDataSize, IntPtr data, PlayRecordCallback callback)
        {
            switch (type)
            {
                case EmfPlusRecordType.EmfHeader:
                    renderState.ComputeBounds(data);
                    break;
                case EmfPlusRecordType.EmfCreateDibPatternBrushPt:
                    renderState.AddPatternBrush(data);
                    break;
                case EmfPlusRecordType.EmfSelectObject:
                    renderState.SelectBrush(data);
                    break;
                case EmfPlusRecordType.EmfDeleteObject:
                    renderState.RemoveBrush(data);
                    break;
                case EmfPlusRecordType.EmfCreateBrushIndirect:
                    renderState.AddBrush(data);
                    break;
                case EmfPlusRecordType.EmfSetTextColor:
                    renderState.SetTextColor(data);
                    break;
                case EmfPlusRecordType.EmfModifyWorldTransform:
                    renderState.ApplyWorldTransform(data, type);
                    break;
                case EmfPlusRecordType.EmfBitBlt:
                    ProcessEmfBitBlt(data);
                    break;
                case EmfPlusRecordType.EmfBeginPath:
                    // The MoveTo, LineTo, CloseFigure and Bezier cases below expect CurrentElement
                    // to be a PathElement after this.
                    CurrentGroup.BeginPath();
                    break;
                case EmfPlusRecordType.EmfEndPath:
                    (CurrentGroup.CurrentElement as PathElement).CommitSegment();
                    break;
                case EmfPlusRecordType.EmfMoveToEx:
                    (CurrentGroup.CurrentElement as PathElement).ReadSegment(data, renderState);
                    break;
                case EmfPlusRecordType.EmfCloseFigure:
                    (CurrentGroup.CurrentElement as PathElement).CloseSegment();
                    break;
                case EmfPlusRecordType.EmfLineTo:
                    (CurrentGroup.CurrentElement as PathElement).CurrentSegment.AddLineSegment(data, renderState);
                    break;
                case EmfPlusRecordType.EmfPolyPolygon16:
                    (CurrentGroup.CurrentElement as ShapeElement).ReadIndexedPolygon(data, renderState);
                    break;
                case EmfPlusRecordType.EmfPolyBezier16:
                    (CurrentGroup.CurrentElement as PathElement).CurrentSegment.AddCubicCurves(data, renderState);
                    break;
                case EmfPlusRecordType.EmfPolyBezierTo16:
                    (CurrentGroup.CurrentElement as PathElement).CurrentSegment.AddCurveRun(data, renderState);
                    break;
                case EmfPlusRecordType.EmfPolylineTo16:
                    (CurrentGroup.CurrentElement as PathElement).CurrentSegment.AddPointSequence(data, renderState);
                    break;
                case EmfPlusRecordType.EmfPolygon16:
                    (CurrentGroup.CurrentElement as ShapeElement).ReadPolygon(data, renderState);
                    break;
                case EmfPlusRecordType.EmfExtSelectClipRgn:
                    ProcessEmfExtSelectClipRgn(data, nDataSize, renderState);
                    break;
                case EmfPlusRecordType.EmfExcludeClipRect:
                    ProcessEmfExcludeClipRect(data, renderState);
                    break;
                case EmfPlusRecordType.EmfGdiComment:
                    ProcessEmfGdiComment(data);
                    break;
            }

            return true;
		}

        /// <summary>
        /// On a clip path with no regions yet, seeds the whole drawing bounds as included and the
        /// rectangle as excluded, so the exclusion is cut out of the full area; later calls only
        /// add exclusions. Once a BitBlt has cleared IsVisible on a non-empty path, further
        /// rectangles are dropped and false is returned.
        /// </summary>
        bool ProcessEmfExcludeClipRect(IntPtr ptrEmfRect, EmfRenderState state)
        {
            bool firstPath = false;
			// The assignment inside the condition records whether the path is empty, and the ||
			// then skips the IsVisible check for an empty path.
			if ((firstPath = (clipPath.RegionCount == 0)) || clipPath.IsVisible)
			{
				if (firstPath)
				{
					clipPath.IsVisible = true;
				}

				Structs.IntRect clipRect = (Structs.IntRect)Marshal.PtrToStructure(ptrEmfRect, typeof(Structs.IntRect));
				clipRect = clipRect.Scale(state.WorldScale);
				RectangleF currentRect = clipRect.ToRectangleF();
				ClipRegion[] clipRegions = firstPath ?
					new ClipRegion[] { new ClipRegion(state.Bounds, ClipRegion.RegionKind.Included), new ClipRegion(currentRect, ClipRegion.RegionKind.Excluded) } :
					new ClipRegion[] { new ClipRegion(currentRect, ClipRegion.RegionKind.Excluded) };

				clipPath.AddRegions(clipRegions);

				return true;
			}

			return false;
        }

        /// <summary>
        /// Builds included regions from the rectangles after the 40-byte DrawRecord header. In
        /// Flag5 mode it first closes the active clip path and opens a new one, so these regions
        /// start a fresh path.
        /// </summary>
        void ProcessEmfExtSelectClipRgn(IntPtr ptrEmfRect, int lenEmfRect, EmfRenderState state)
        {
            Structs.DrawRecord drawRecord = (Structs.DrawRecord)Marshal.PtrToStructure(
                ptrEmfRect, typeof(Structs.DrawRecord));

            ClipRegion[] clipRegions = null;
            // A payload no longer than the header carries no rectangles; clipRegions then stays
            // null and is never read.
            bool hasNoRects = lenEmfRect <= Marshal.SizeOf(typeof(Structs.DrawRecord));
            if (!hasNoRects)
            {
                IntPtr elementPtr = ptrEmfRect + Marshal.SizeOf(typeof(Structs.DrawRecord));
                int rectSize = Marshal.SizeOf(typeof(Structs.IntRect));
                int availableRects = (lenEmfRect - Marshal.SizeOf(typeof(Structs.DrawRecord))) / rectSize;
                // Bounded by both the declared count and what fits in the payload: 72 bytes leave
                // (72 - 40) / 16 = 2 rectangles, so a declared count of 5 reads only 2.
                int rectCount = (int)Math.Min(drawRecord.Nested.Extent.CountRects, (uint)availableRects);
                clipRegions = new ClipRegion[rectCount];
                for (int i = 0; i < clipRegions.Length; i++)
                {
                    Structs.IntRect rect = ((Structs.IntRect)Marshal.PtrToStructure(elementPtr + (i * rectSize), typeof(Structs.IntRect))).Scale(state.WorldScale);
                    clipRegions[i] = new ClipRegion(
                        new RectangleF(rect.Left, rect.Top, rect.Right - rect.Left, rect.Bottom - rect.Top),
                        ClipRegion.RegionKind.Included);
                }
            }

            // Archives the active path and starts one numbered by the archive size, so the first
            // switch from path 0 creates path 1. This is skipped only when there are no rectangles
            // and the render state uses its text color; the old path then stays active and
            // unchanged.
            if (drawRecord.Mode == Structs.ModeFlag.Flag5)
            {
                if (!hasNoRects || !state.UsesTextColor)
                {
                    clipPaths.Add(clipPath);
                    clipPath = new ClipPath(clipPaths.Count);
                }
            }

            if (!hasNoRects && clipRegions.Length > 0)
                clipPath.AddRegions(clipRegions);
        }

        void ProcessEmfBitBlt(IntPtr ptrEmfRect)
        {
            // The shape takes the active clip path's ID before it is read. Only a shape that reads
            // successfully is kept, and keeping it stops the path from accepting ExcludeClipRect
            // rectangles.
            ShapeElement shape = new ShapeElement(default(PointF?));
            shape.ClipPathID = clipPath.ID;
            if (shape.TryReadShape(ptrEmfRect, renderState))
            {
                clipPath.IsVisible = false;
                elements.Add(shape);
            }
        }

        void ProcessEmfGdiComment(IntPtr ptrEmfRect)
        {
			Structs.PathRecord emrGdiComment = (Structs.PathRecord)Marshal.PtrToStructure(ptrEmfRect, typeof(Structs.PathRecord));
			// Comments with any other identifier are ignored entirely.
			if (emrGdiComment.Identifier != 21592u)
			{
				return;
			}

			// Op12 and Op13 bracket a group; the other operations act on CurrentGroup, so they
			// need an Op12 before them.
			switch (emrGdiComment.Operation)
			{
                case Structs.PathOperation.Op12:
                    ProcessEmfPlusBeginGroup();
					break;
                case Structs.PathOperation.Op14:
                    CurrentGroup.ReadTransformedShape(ptrEmfRect, renderState);
					break;
                case Structs.PathOperation.Op15:
                    CurrentGroup.WriteElement(renderState);
                    break;
                case Structs.PathOperation.Op13:
                    ProcessEmfPlusEndGroup();
					break;
                case Structs.PathOperation.Op16:
                    CurrentGroup.ReadUse(ptrEmfRect);
                    break;
				default:
					return;
            }
        }

		void ProcessEmfPlusBeginGroup()
        {
            // groupIndex starts at -1, so the first group gets index 0. The previous group is
            // replaced without being stored; only Op13 appends a group to the output.
            groupIndex++;
            currentGroup = new SvgGroup(groupIndex, this);
        }

        void ProcessEmfPlusEndGroup()
        {
            // currentGroup is not cleared, so records after this still go to the group just
            // appended.
            elements.Add(currentGroup);
        }
        #endregion

        #region output generation(SVG)
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(
                "<svg xmlns=" + '"' + "http://www.w3.org/2000/svg" + '"' + 
			        " xmlns:xlink=" + '"' + "http://www.w3.org/1999/xlink" + '"' + ">");
            // Every element is written inside this group, so the scale set in ConvertToSvg applies
            // to all coordinates.
            sb.Append("<g " + "transform=" + '"' + "scale(" + scale.ToString(SvgWriter.UsCulture) + ")" + '"' + ">");
            // clip operations
            if (clipPaths.Count > 0)
            {
                // Written only when at least one clip path was archived; a clip path whose
                // ToString returns null adds nothing.
                sb.Append("<defs>");
                foreach (var it in clipPaths)
                {
                    string svgString = it.ToString();
					if ( null != svgString)
						sb.Append(svgString);
                }
                sb.Append("</defs>");
            }

            // Opens a clip-path group each time the ID changes and closes the previous one. For
            // elements with IDs A, A, none, B, the first two share one group, the third stands
            // unwrapped, and the fourth gets its own group.
            string activeClipPathID = null;
            foreach (var it in elements)
            {
                if ( activeClipPathID != it.ClipPathID)
                {
                    if (activeClipPathID != null)
                        sb.Append("</g>");

                    if ((activeClipPathID = it.ClipPathID) != null)
                        sb.Append(
                        "<g " + "clip-path=" + '"' + "url(#" + activeClipPathID + ")" + '"' + ">");
                }

                sb.Append(it.ToString());
            }

            // Closes the last clip group when the final element had a clip path.
            if ( activeClipPathID != null)
                sb.Append("</g>");

            sb.Append("</g>");
            
            sb.Append("</svg>");

            return sb.ToString();
        }
        #endregion

        #region fields
        /// <summary>
        /// The active clip path; it starts as number 0 and is replaced on each Flag5 region select.
        /// </summary>
        ClipPath clipPath = new ClipPath(0);

        Int32 groupIndex = -1;

		/// <summary>
		/// Output in record order: BitBlt shapes as they are read, and groups when their end
		/// comment arrives.
		/// </summary>
		List<SVGElement> elements = new List<SVGElement>();

		/// <summary>
		/// Closed clip paths, written into defs; the active one joins them at the end of
		/// ConvertToSvg.
		/// </summary>
		List<ClipPath> clipPaths = new List<ClipPath>();

        Dictionary<Int32, DrawingElement> elementsByHash = new Dictionary<int, DrawingElement>();
        Dictionary<string, DrawingElement> elementsById = new Dictionary<string, DrawingElement>();
        /// <summary>
        /// State shared by every record handler and passed to elements while they read their data.
        /// </summary>
        EmfRenderState renderState = new EmfRenderState();

        SvgGroup currentGroup;
        #endregion
    }
}
