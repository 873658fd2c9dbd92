using System.Drawing;

namespace NorvoZo.Export
{
	/// <summary>
	/// Specifies a base class for SVG drawing elements.
	/// </summary>
	internal abstract class DrawingElement : SVGElement
	{
	// Fields
		protected int m_iHashCode;
		/// <summary>
		/// The constructor always overwrites this initializer, so CharacterLocation is whatever the
		/// caller passed, including null.
		/// </summary>
		protected PointF? m_pntCharacterLocation = PointF.Empty;

		/// <summary>
		/// Only derived classes can clear this, since the field is protected.
		/// </summary>
		protected bool m_bIsEmpty = true;

	// Constructor

		internal DrawingElement(PointF? characterLocation)
		{
			m_pntCharacterLocation = characterLocation;
		}

	// Properties

		/// <summary>
		/// Specifies whether the SVG element has any content.
		/// </summary>
		internal bool IsEmpty
		{
			get { return m_bIsEmpty; }
		}

		/// <summary>
		/// Specifies the ID of the SVG element.
		/// </summary>
		internal string ID { get; set; }

		/// <summary>
		/// Specifies the location, where the current  character has to be drawn.
		/// </summary>
		internal PointF? CharacterLocation
		{
			get { return m_pntCharacterLocation; }
		}

	// Methods

		/// <summary>
		/// Creates the XML markup representation of the SVG element.
		/// </summary>
		/// <param name="id">The ID of the SVG element.</param>
		internal virtual string ToString(string id)
		{
			// The base returns null, so a subclass that does not override this produces no markup.
			return null;
		}

		/// <summary>
		/// Returns a calculated hash code for the current SVG element.
		/// </summary>
		public override int GetHashCode()
		{
			// The hash is whatever a derived class stored, 0 by default; it is not derived from
			// the element's content.
			return m_iHashCode;
		}
	}
}
