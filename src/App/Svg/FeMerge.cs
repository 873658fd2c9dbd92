namespace App.Svg
{
    #region Used Namespaces
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Xml;
    #endregion

    /// <summary>
    /// The feMerge primitive: the inputs of its feMergeNode children laid over each other in
    /// document order, the first at the bottom.
    /// </summary>
    internal class FeMerge : NorvoZo.FilterPrimitive
    {
        internal FeMerge(XmlElement node)
            : base(node)
        {
            m_strName = "feMerge";

            foreach (XmlNode child in node.ChildNodes)
            {
                XmlElement element = child as XmlElement;
                if (element != null && element.LocalName == "feMergeNode")
                    m_lstInputs.Add(element.GetAttribute("in"));
            }
        }

        /// <summary>
        /// Looks each node's input up in the results; SourceAlpha and BackgroundAlpha are made
        /// (and kept there) from SourceGraphic and BackgroundImage when asked for first here. A
        /// node whose input cannot be found is skipped.
        /// </summary>
        internal Bitmap Apply(Dictionary<string, Bitmap> results, RectangleF filterPathBounds, float fontSize)
        {
            Bitmap source;
            results.TryGetValue("SourceGraphic", out source);

            Bitmap merged = null;

            foreach (string name in m_lstInputs)
            {
                Bitmap image = FindInput(results, name);
                if (image == null)
                    continue;

                // The first layer lies over nothing: composing it with no second image copies
                // it, clipped to the subregion.
                Bitmap over = FeComposite.Compose(image, merged, 1f,
                    ToClipBounds(filterPathBounds, fontSize));
                if (merged != null)
                    merged.Dispose();
                merged = over;
            }

            // Nothing found: a transparent image of the source graphic's size.
            if (merged == null && source != null)
                merged = SvgHelper.CreateBitmap(
                    new byte[source.Width * source.Height * 4], source.Width, source.Height);

            return merged;
        }

        private static Bitmap FindInput(Dictionary<string, Bitmap> results, string name)
        {
            Bitmap image;
            if (string.IsNullOrEmpty(name))
                return null;
            if (results.TryGetValue(name, out image) && image != null)
                return image;

            // FillPaint and StrokePaint stand for the source graphic, as the filter's input
            // lookup has them.
            bool alpha = name == "SourceAlpha" || name == "BackgroundAlpha";
            string from = name == "BackgroundAlpha" ? "BackgroundImage" :
                alpha || name == "FillPaint" || name == "StrokePaint" ? "SourceGraphic" : null;

            Bitmap origin;
            if (from == null || !results.TryGetValue(from, out origin) || origin == null)
                return null;
            if (!alpha)
                return origin;

            image = SvgHelper.ToAlphaBitmap(origin, Rank.Rank3);
            results[name] = image;
            return image;
        }

        private List<string> m_lstInputs = new List<string>();
    }
}
